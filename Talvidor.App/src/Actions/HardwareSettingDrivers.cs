/*
 * Captures, describes and changes one driver setting on the NVIDIA base profile as versioned JSON
 * snapshots tied to a fingerprint of the NVIDIA GPUs and their drivers. Read binds the hardware,
 * reads the value through an INvidiaDrsApi and serializes both. Target derives the desired
 * snapshot from a captured one. Write compares the live snapshot text with the expected text
 * before changing anything, then verifies the result and tries to restore on failure. When
 * elevation is requested and the process is not an administrator, Write relaunches the executable
 * with runas, and TryRunHelper performs the same Write there with elevation off.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace Talvidor.App.Actions;

internal sealed record NvidiaDrsValue(string ProfileName, uint ProfilePredefined, uint SettingId, uint Type, uint Location, bool CurrentPredefined, bool PredefinedValid, uint? PredefinedValue, uint CurrentValue, bool Exists = true);
internal sealed record NvidiaDrsSnapshot(int Version, string Resource, string Binding, NvidiaDrsValue Value);
/// <summary>
/// The default Preview models a written value as a custom base-profile entry (Location 0, not
/// predefined), which is the combination Describe reports as an override.
/// </summary>
internal interface INvidiaDrsApi { NvidiaDrsValue Read(); void Change(NvidiaDrsValue expected, NvidiaDrsValue desired); NvidiaDrsValue Preview(NvidiaDrsValue expected, uint value) => expected with { Exists = true, Location = 0, CurrentPredefined = false, CurrentValue = value }; }

internal sealed class NvidiaDrsSetting : IOptimizationSetting
{
    private INvidiaDrsApi api; private Func<string> binding; private bool elevate;
    internal const string ResourceKey="gpu:nvidia:base-profile:preferred-pstate";
    internal const uint SettingId=0x1057EB71, PreferMaximumPerformance=1;
    public NvidiaDrsSetting(INvidiaDrsApi api, Func<string> binding, bool elevate=false) { this.api=api; this.binding=binding; this.elevate=elevate; }
    public string Key=>ResourceKey; public string Title=>"NVIDIA power management · all NVIDIA GPUs";
    /// <summary>
    /// The binding delegate rereads the hardware inventory on each call, so every binding() call
    /// reflects the devices present at that moment.
    /// </summary>
    internal static NvidiaDrsSetting CreateNative(bool elevate=true) => new(new NativeNvidiaDrsApi(), () => Bind(Talvidor.App.Monitoring.HardwareInventory.Read()), elevate);
    internal static string Bind(Talvidor.App.Monitoring.HardwareInventorySnapshot inventory)
    {
        if (inventory.Issues.Count!=0) throw new InvalidOperationException("GPU inventory is incomplete; NVIDIA changes are withheld.");
        // A device counts as an NVIDIA GPU if any one signal matches: the vendor enum, PCI vendor
        // ID 0x10DE, or that ID as an instance or hardware ID prefix. Sorting by instance ID keeps
        // the fingerprint independent of enumeration order.
        var gpus=inventory.GraphicsAdapters.Where(d=>d.Vendor==Talvidor.App.Monitoring.GpuVendor.Nvidia||d.Pci?.VendorId==0x10DE||d.InstanceId.StartsWith("PCI\\VEN_10DE&",StringComparison.OrdinalIgnoreCase)||d.HardwareIds.Any(id=>id.StartsWith("PCI\\VEN_10DE&",StringComparison.OrdinalIgnoreCase))).OrderBy(d=>d.InstanceId,StringComparer.OrdinalIgnoreCase).ToArray();
        if (gpus.Length==0) throw new InvalidOperationException("No present NVIDIA graphics device was identified.");
        // Every matched device must be verified, present, started, free of problem codes, in the
        // display class and carry that PCI vendor ID. Duplicate instance IDs, compared ignoring
        // case, are also rejected.
        if (gpus.Any(d=>!d.IdentityVerified||!d.Present||!d.Started||d.ProblemCode!=0||d.ClassGuid!=Talvidor.App.Monitoring.AdapterCapabilityRules.DisplayClass||d.Pci?.VendorId !=0x10DE)||gpus.Select(d=>d.InstanceId).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=gpus.Length) throw new InvalidOperationException("Every NVIDIA GPU must have an unambiguous present PCI display identity and driver fingerprint.");
        return Talvidor.App.Monitoring.AdapterCapabilityRules.Fingerprint(gpus.Select(d=>(d.InstanceId.ToUpperInvariant(),d.Pci,d.ContainerId,d.Driver.Fingerprint)).ToArray());
    }
    /// <summary>
    /// The binding is taken before and after the driver read, so a device or driver change during
    /// capture cannot yield a snapshot bound to the wrong identity.
    /// </summary>
    public string Read() { string identity=binding(); var value=api.Read(); Validate(value); if(binding()!=identity) throw new InvalidOperationException("NVIDIA device or driver identity changed during capture."); return Serialize(new(1,Key,identity,value)); }
    internal string Target(string before)
    {
        // An existing entry already at 1 returns the captured text unchanged.
        var s=Parse(before); if(s.Value.Exists&&s.Value.CurrentValue==PreferMaximumPerformance) return before;
        return Serialize(s with{Value=api.Preview(s.Value,PreferMaximumPerformance)});
    }
    internal bool IsDesired(string value)
    {
        var v=Parse(value).Value; return v is not null&&v.Exists&&v.CurrentValue==PreferMaximumPerformance;
    }
    public string Describe(string value)
    {
        var v=Parse(value).Value;
        if(!v.Exists) return "No saved base-profile entry (driver default; effective value not inferred)"; string s=v.CurrentValue switch{0=>"Adaptive",1=>"Prefer maximum performance",2=>"Driver controlled",3=>"Prefer consistent performance",4=>"Prefer minimum power",5=>"Optimal power",_=>$"Driver value {v.CurrentValue}"};
        // Example: Location 0, CurrentPredefined false and CurrentValue 1 give "Prefer maximum
        // performance (custom base-profile override)". Any other location, or a predefined value,
        // is reported as inherited.
        return s+(v.Location==0&&!v.CurrentPredefined?" (custom base-profile override)":$" (predefined/inherited; location {v.Location})");
    }
    public void Write(string expected,string value)
    {
        // Both snapshots must name the same binding and profile, so only the value part may
        // differ.
        var before=Parse(expected); var desired=Parse(value); if(before.Binding!=desired.Binding||before.Value.ProfileName!=desired.Value.ProfileName||before.Value.ProfilePredefined!=desired.Value.ProfilePredefined) throw new InvalidDataException("NVIDIA snapshot metadata does not describe the same driver profile.");
        // The comparison is on the full serialized text, binding included, so any drift since
        // capture aborts before a change.
        if(Read()!=expected) throw new InvalidOperationException("NVIDIA setting or driver changed; no write was made.");
        // On a recoverable failure, the state is read again. If the new value landed, it is
        // reverted and verified. If the state still equals expected, the original error is
        // rethrown. Any third state is refused. A failure during recovery is wrapped with both
        // messages.
        try { if(binding()!=before.Binding) throw new InvalidOperationException("NVIDIA device/driver binding changed; no write was made."); if(elevate&&!IsAdministrator()) RunHelper(expected,value); else api.Change(before.Value,desired.Value); if(Read()!=value) throw new InvalidOperationException("NVIDIA persistent setting verification failed; original snapshot retained."); }
        catch(Exception e) when(OptimizationEngine.Recoverable(e)) { try{ string now=Read(); if(now==value){ if(elevate&&!IsAdministrator()) RunHelper(value,expected); else api.Change(desired.Value,before.Value); if(Read()!=expected) throw new InvalidOperationException("NVIDIA original-state verification failed."); } else if(now!=expected) throw new InvalidOperationException("NVIDIA state changed outside TALVIDOR; automatic recovery refused."); } catch(Exception r) when(OptimizationEngine.Recoverable(r)) { throw new InvalidOperationException(e.Message+" Recovery remains available in Activity: "+r.Message,e); } throw; }
    }
    internal static bool TryRunHelper(string[] args,out int code)
    {
        // Returns false only when the arguments are not a helper request, letting normal startup
        // continue. Code stays 1 unless the write completes.
        code=1; if(args.Length==0||args[0]!="--set-nvidia-power") return false;
        // A wrong argument count, oversized arguments or a non-administrator process end the
        // request with code 1 and no write. The helper builds its setting with elevation off, so
        // it calls the driver directly instead of relaunching again.
        try{ if(args.Length!=3||args[1].Length>16000||args[2].Length>16000||!IsAdministrator()) return true; var expected=Encoding.UTF8.GetString(Convert.FromBase64String(args[1])); var desired=Encoding.UTF8.GetString(Convert.FromBase64String(args[2])); CreateNative(false).Write(expected,desired); code=0; }
        catch(Exception e) when(OptimizationEngine.Recoverable(e)) { code=1; }
        return true;
    }
    internal static bool IsAdministrator() { using var id=WindowsIdentity.GetCurrent(); return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator); }
    private static void RunHelper(string expected,string desired)
    {
        // The snapshots are Base64-encoded UTF-8, so JSON quotes and spaces survive as single
        // command-line arguments.
        var psi=new ProcessStartInfo(Environment.ProcessPath??throw new InvalidOperationException("App path unavailable.")){UseShellExecute=true,Verb="runas"}; psi.ArgumentList.Add("--set-nvidia-power"); psi.ArgumentList.Add(Convert.ToBase64String(Encoding.UTF8.GetBytes(expected))); psi.ArgumentList.Add(Convert.ToBase64String(Encoding.UTF8.GetBytes(desired)));
        // Blocks until the helper exits. Only exit code 0 counts as success, and Write still
        // confirms the result with its own Read.
        try { using var process=Process.Start(psi)??throw new InvalidOperationException("NVIDIA settings helper did not start."); process.WaitForExit(); if(process.ExitCode!=0) throw new InvalidOperationException("NVIDIA settings helper could not verify the operation. Saved original retained in Activity."); }
        catch(System.ComponentModel.Win32Exception w) when(w.NativeErrorCode==1223) { throw new InvalidOperationException("NVIDIA settings permission was cancelled. Saved original retained.",w); }
    }
    internal NvidiaDrsSnapshot Parse(string text)
    {
        // Rejects anything but version 1 for this resource with a nonblank binding, then applies
        // the same value rules as live reads.
        var s=JsonSerializer.Deserialize<NvidiaDrsSnapshot>(text)??throw new InvalidDataException("Missing NVIDIA snapshot."); if(s.Version!=1||s.Resource!=Key||string.IsNullOrWhiteSpace(s.Binding)||s.Value is null) throw new InvalidDataException("NVIDIA snapshot resource/version is invalid."); Validate(s.Value); return s;
    }
    /// <summary>
    /// Type must be 0, location at most 3, and PredefinedValid must match whether PredefinedValue
    /// is present. A missing entry must be location 3, predefined, with no predefined value and
    /// current value 0.
    /// </summary>
    private static void Validate(NvidiaDrsValue value) { if(string.IsNullOrWhiteSpace(value.ProfileName)||value.SettingId!=SettingId||value.Type!=0||value.Location>3||value.PredefinedValid!=value.PredefinedValue.HasValue||(!value.Exists&&(value.Location!=3||!value.CurrentPredefined||value.PredefinedValid||value.CurrentValue!=0))) throw new InvalidDataException("NVIDIA power management is unavailable or has an unsupported driver schema."); }
    private static string Serialize(NvidiaDrsSnapshot value)=>JsonSerializer.Serialize(value);
}
