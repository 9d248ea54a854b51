using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Talvidor.App.Monitoring;

/// <summary>
/// Read-only ADLX readout through the installed amdadlx64.dll: GPU list plus the Anti-Lag, Chill,
/// Boost and Enhanced Sync support/enabled state. No setter is ever called. Throws only
/// InvalidOperationException, IOException, DllNotFoundException, EntryPointNotFoundException,
/// BadImageFormatException, UnauthorizedAccessException and PlatformNotSupportedException.
/// </summary>
internal sealed class NativeAmdAdlxApi
{
    private const string LibraryName = "amdadlx64.dll";
    private const int MaxGpus = 64;

    // ADLX C vtable slots (IADLXInterface: Acquire 0, Release 1, QueryInterface 2).
    private const int ReleaseSlot = 1;
    private const int SystemGetGpus = 1, SystemGet3DSettingsServices = 7;
    private const int ListSize = 3, ListAtGpu = 11;
    private const int GpuVendorId = 3, GpuName = 7, GpuDriverPath = 8, GpuPnpString = 9, GpuDeviceId = 14;
    private const int FeatureIsSupported = 3, FeatureIsEnabled = 4;
    private static readonly (string Name, int Slot)[] Features = [("Anti-Lag", 3), ("Chill", 4), ("Boost", 5), ("Enhanced Sync", 7)];

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int QueryFullVersion(out ulong version);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Initialize(ulong version, out nint system);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Terminate();
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int ReleaseFn(nint self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetInterfaceFn(nint self, out nint result);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint SizeFn(nint self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int AtFn(nint self, uint location, out nint item);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TextFn(nint self, out nint text);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int FeatureFn(nint self, nint gpu, out nint feature);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int BoolFn(nint self, out byte value);

    public AmdAdlxApiSnapshot Read()
    {
        if (!OperatingSystem.IsWindows() || !Environment.Is64BitProcess)
            throw new PlatformNotSupportedException("AMD ADLX diagnostics require a 64-bit Windows process.");
        var path = Path.Combine(Environment.SystemDirectory, LibraryName);
        if (!File.Exists(path)) throw new FileNotFoundException("The installed AMD ADLX library is unavailable.", path);
        var version = FileVersionInfo.GetVersionInfo(path).FileVersion ?? "";
        string sha256;
        using (var stream = File.OpenRead(path)) sha256 = Convert.ToHexString(SHA256.HashData(stream));

        var module = NativeLibrary.Load(path);
        try
        {
            var query = Export<QueryFullVersion>(module, "ADLXQueryFullVersion");
            var initialize = Export<Initialize>(module, "ADLXInitialize");
            var terminate = Export<Terminate>(module, "ADLXTerminate");
            Check(query(out var runtime), "query the ADLX version");
            Check(initialize(runtime, out var system), "initialize ADLX");
            try
            {
                if (system == 0) throw new InvalidOperationException("ADLX returned no system interface.");
                return new(path, version, sha256, runtime, ReadGpus(system));
            }
            finally { terminate(); }
        }
        finally { NativeLibrary.Free(module); }
    }

    private static IReadOnlyList<AmdAdlxGpu> ReadGpus(nint system)
    {
        // The system interface is a singleton owned by ADLX and is never released.
        Check(Slot<GetInterfaceFn>(system, SystemGetGpus)(system, out var list), "list AMD GPUs");
        var servicesResult = Slot<GetInterfaceFn>(system, SystemGet3DSettingsServices)(system, out var services);
        try
        {
            var count = Slot<SizeFn>(list, ListSize)(list);
            if (count > MaxGpus) throw new InvalidOperationException("ADLX reported an implausible GPU count.");
            var gpus = new List<AmdAdlxGpu>();
            for (uint i = 0; i < count; i++)
            {
                Check(Slot<AtFn>(list, ListAtGpu)(list, i, out var gpu), "read an AMD GPU");
                try
                {
                    var features = Features.Select(f => ReadFeature(f.Name, f.Slot, services, servicesResult, gpu)).ToArray();
                    gpus.Add(new(Text(gpu, GpuPnpString), Text(gpu, GpuVendorId), Text(gpu, GpuDeviceId), Text(gpu, GpuName), Text(gpu, GpuDriverPath), features));
                }
                finally { Release(gpu); }
            }
            return gpus.AsReadOnly();
        }
        finally { Release(services); Release(list); }
    }

    /// <summary>Gets one 3D setting interface and reads IsSupported and IsEnabled, keeping each result code.</summary>
    private static AmdAdlxFeature ReadFeature(string name, int slot, nint services, int servicesResult, nint gpu)
    {
        if (!Succeeded(servicesResult) || services == 0) return new(name, servicesResult, null, null, null, null);
        var result = Slot<FeatureFn>(services, slot)(services, gpu, out var feature);
        if (!Succeeded(result) || feature == 0) return new(name, result, null, null, null, null);
        try
        {
            var supportedResult = Slot<BoolFn>(feature, FeatureIsSupported)(feature, out var supported);
            var enabledResult = Slot<BoolFn>(feature, FeatureIsEnabled)(feature, out var enabled);
            return new(name, result, supportedResult, Succeeded(supportedResult) ? supported != 0 : null,
                enabledResult, Succeeded(enabledResult) ? enabled != 0 : null);
        }
        finally { Release(feature); }
    }

    /// <summary>A GPU text property (UTF-8, owned by the GPU interface); an unreadable one is empty.</summary>
    private static string Text(nint gpu, int slot) =>
        Succeeded(Slot<TextFn>(gpu, slot)(gpu, out var text)) && text != 0 ? Marshal.PtrToStringUTF8(text) ?? "" : "";

    private static T Slot<T>(nint self, int index) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(self), index * IntPtr.Size));

    private static T Export<T>(nint module, string name) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(module, name));

    private static void Release(nint self) { if (self != 0) Slot<ReleaseFn>(self, ReleaseSlot)(self); }

    /// <summary>ADLX_OK, ADLX_ALREADY_ENABLED and ADLX_ALREADY_INITIALIZED count as success.</summary>
    private static bool Succeeded(int result) => result is 0 or 1 or 2;

    private static void Check(int result, string action)
    {
        if (!Succeeded(result)) throw new InvalidOperationException($"Could not {action} (ADLX result {result}).");
    }
}
