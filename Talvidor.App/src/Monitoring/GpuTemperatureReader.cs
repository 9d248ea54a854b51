/*
 * Reads an adapter's temperature through the kernel-mode display interface. The constructor opens
 * a handle from the adapter's LUID, each Read queries performance data through an unmanaged
 * buffer, and Dispose closes the handle. A zero handle means no adapter, so Read returns null
 * whenever opening failed or the reader was disposed.
 */
using System.Runtime.InteropServices;
using Talvidor.App.Monitoring.Native;

namespace Talvidor.App.Monitoring;

internal sealed class GpuTemperatureReader : IDisposable
{
    private uint _adapter;

    public GpuTemperatureReader(GpuInfo? gpu)
    {
        // A null GPU or an all-zero LUID counts as no adapter and leaves the handle at zero.
        if (gpu is null || gpu.LuidLow == 0 && gpu.LuidHigh == 0)
        {
            return;
        }

        var open = new NativeMethods.D3dkmtOpenAdapterFromLuid
        {
            AdapterLuid = new NativeMethods.Luid { LowPart = gpu.LuidLow, HighPart = gpu.LuidHigh }
        };
        // The handle is stored only on a zero status, so a failed open leaves Read returning null.
        if (NativeMethods.D3DKMTOpenAdapterFromLuid(ref open) == 0)
        {
            _adapter = open.Adapter;
        }
    }

    public double? Read()
    {
        if (_adapter == 0)
        {
            return null;
        }

        var size = Marshal.SizeOf<NativeMethods.D3dkmtAdapterPerfData>();
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            // The request is copied into the buffer first so the query sees physical adapter index
            // zero.
            var data = new NativeMethods.D3dkmtAdapterPerfData { PhysicalAdapterIndex = 0 };
            Marshal.StructureToPtr(data, buffer, false);
            var query = new NativeMethods.D3dkmtQueryAdapterInfo
            {
                Adapter = _adapter,
                Type = NativeMethods.AdapterPerformanceData,
                PrivateDriverData = buffer,
                PrivateDriverDataSize = (uint)size
            };
            if (NativeMethods.D3DKMTQueryAdapterInfo(ref query) != 0)
            {
                return null;
            }

            var result = Marshal.PtrToStructure<NativeMethods.D3dkmtAdapterPerfData>(buffer);
            // The raw value is divided by ten and kept only if it is strictly between 0 and 150.
            // So 655 yields 65.5, while 0 or 1500 yield null.
            return result.Temperature / 10.0 is > 0 and < 150 ? result.Temperature / 10.0 : null;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    public void Dispose()
    {
        if (_adapter != 0)
        {
            var close = new NativeMethods.D3dkmtCloseAdapter { Adapter = _adapter };
            NativeMethods.D3DKMTCloseAdapter(ref close);
            // Zeroing the handle makes a second Dispose do nothing and makes later Reads return
            // null.
            _adapter = 0;
        }
    }
}
