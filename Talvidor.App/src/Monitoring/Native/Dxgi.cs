using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.DXGI;

namespace Talvidor.App.Monitoring.Native;

/// <summary>One hardware adapter as DXGI describes it; the LUID ties it to PDH and D3DKMT.</summary>
internal sealed record DxgiAdapter(string Description, uint VendorId, ulong DedicatedVideoMemory, uint LuidLow, int LuidHigh);

internal static class Dxgi
{
    /// <summary>
    /// Lists the adapters of a DXGI 1.1 factory, skipping software adapters such as the Microsoft
    /// Basic Render Driver. A machine where DXGI cannot be created gives an empty list, so the
    /// caller falls back to the registry.
    /// </summary>
    public static IReadOnlyList<DxgiAdapter> EnumerateHardwareAdapters()
    {
        var adapters = new List<DxgiAdapter>();
        try
        {
            if (DXGI.CreateDXGIFactory1(out IDXGIFactory1? factory).Failure || factory is null)
                return adapters;
            using (factory)
            {
                // EnumAdapters1 fails with DXGI_ERROR_NOT_FOUND past the last adapter.
                for (uint i = 0; factory.EnumAdapters1(i, out IDXGIAdapter1? adapter).Success && adapter is not null; i++)
                {
                    using (adapter)
                    {
                        var description = adapter.Description1;
                        if ((description.Flags & AdapterFlags.Software) != 0)
                            continue;
                        adapters.Add(new DxgiAdapter(
                            description.Description,
                            description.VendorId,
                            (ulong)description.DedicatedVideoMemory,
                            description.Luid.LowPart,
                            description.Luid.HighPart));
                    }
                }
            }
        }
        catch (Exception ex) when (ex is SharpGenException or COMException or DllNotFoundException or EntryPointNotFoundException)
        {
            // Adapters read before the failure are kept.
        }
        return adapters;
    }
}
