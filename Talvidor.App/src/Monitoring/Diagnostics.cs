/*
 * Reads AMD graphics diagnostics without changing anything. Read takes a hardware inventory,
 * queries the native ADLX API, then takes a second inventory, and passes all three to Assess.
 * Assess keeps the AMD candidates from the first inventory and checks each one against its
 * counterpart in the second inventory and against exactly one ADLX GPU matched by PnP string.
 * Every disagreement becomes a per-device issue, and a binding fingerprint is produced only for
 * devices with no issues.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;

namespace Talvidor.App.Monitoring;

/// <summary>Complete ADLXHelper capability readout. Presence of a value is not proof that Talvidor may write it.</summary>
public sealed record AmdAdlxApiSnapshot(string LibraryPath, string LibraryVersion, string LibrarySha256, ulong RuntimeVersion, IReadOnlyList<AmdAdlxGpu> Gpus);

/// <summary>Per-device result exactly preserving inventory order and cardinality. No mutation method exists.</summary>
public sealed record AmdAdlxAssessment(string InstanceId, string Name, string? Binding, bool IdentityVerified, IReadOnlyList<AmdAdlxFeature> Features, IReadOnlyList<string> Issues)
{
    /// <summary>
    /// This is constant false for every assessment, even one whose identity is verified.
    /// </summary>
    public bool CanMutate => false;
    public string MutationUnavailableReason =>
        AmdAdlxDiagnostics.ExactRestoreUnavailable;
}
public sealed record AmdAdlxDiagnosticSnapshot(DateTimeOffset CapturedAtUtc, AmdAdlxApiSnapshot? Api, IReadOnlyList<AmdAdlxAssessment> Adapters, IReadOnlyList<string> Issues);

/// <summary>Diagnostics orchestration; intentionally exposes no registry mutation capability.</summary>
public static class AmdAdlxDiagnostics
{
    internal const string ExactRestoreUnavailable = "AMD driver preferences remain read-only: the reviewed ADLX API does not expose original override presence or a targeted clear operation. Anti-Lag can also change Radeon Chill. Exact rollback has not been established.";
    public static AmdAdlxDiagnosticSnapshot Read()
    {
        var before = HardwareInventory.Read();
        AmdAdlxApiSnapshot? api = null;
        var apiIssues = new List<string>();
        // Only the listed exception types are caught and turned into issues; any other exception
        // propagates out of Read. After a caught failure, api stays null, so Assess gives every
        // AMD device the no-observation issue.
        try { api = new NativeAmdAdlxApi().Read(); }
        catch (Exception ex) when (ex is IOException or Win32Exception or InvalidOperationException or DllNotFoundException or EntryPointNotFoundException or BadImageFormatException or UnauthorizedAccessException or PlatformNotSupportedException) { apiIssues.Add(ex.Message); }
        var after = HardwareInventory.Read();
        return Assess(before, after, api, apiIssues);
    }

    internal static AmdAdlxDiagnosticSnapshot Assess(HardwareInventorySnapshot before, HardwareInventorySnapshot after, AmdAdlxApiSnapshot? api, IReadOnlyList<string>? apiIssues = null)
    {
        // Issues from both inventories and the API are merged without duplicates. Any issue here
        // later marks every device as incomplete, so no device can be verified while one exists.
        var issues = before.Issues.Concat(after.Issues).Concat(apiIssues ?? []).Distinct().ToList();
        // Candidates come only from the first inventory, so a device that appears only in the
        // second read is not assessed.
        var devices = before.GraphicsAdapters.Where(IsAmdCandidate).ToArray();
        var assessments = new List<AmdAdlxAssessment>();
        foreach (var device in devices)
        {
            var localIssues = new List<string>();
            if (issues.Count > 0) localIssues.Add("Inventory or AMD driver diagnostics are incomplete.");
            if (!ValidDevice(device)) localIssues.Add("AMD requires a present, started, verified PCI display identity and driver fingerprint.");
            // Re-validate before and after the ADLX transition, by device identity rather than list position.
            var afterDevice = after.GraphicsAdapters.Where(d => SamePnp(d.InstanceId, device.InstanceId)).ToArray();
            // This fails if the device vanished or appears twice, is no longer valid, or its
            // binding changed, for example because its driver fingerprint differs between the two
            // reads.
            if (afterDevice.Length != 1 || !ValidDevice(afterDevice[0]) || DeviceBinding(afterDevice[0]) != DeviceBinding(device)) localIssues.Add("AMD device or driver identity changed during capture.");
            var match = api?.Gpus.Where(g => SamePnp(g.PnpString, device.InstanceId)).ToArray() ?? [];
            // The first inventory must also hold the instance ID once, so duplicate devnodes fail
            // even when ADLX matches once.
            if (match.Length != 1 || before.GraphicsAdapters.Count(d => SamePnp(d.InstanceId, device.InstanceId)) != 1) localIssues.Add("ADLX PNP identity must match exactly one present graphics devnode.");
            var gpu = match.Length == 1 ? match[0] : null;
            // IDs are compared as parsed hex, so "0x1002" and "1002" are equal. Driver paths are
            // compared in canonical form.
            if (gpu is not null && !(ParseHex(gpu.VendorId) == AdapterCapabilityRules.AmdVendorId && ParseHex(gpu.DeviceId) == device.Pci?.DeviceId && CanonicalDriverPath(gpu.DriverPath) == CanonicalDriverPath(device.Driver.SoftwareKeyPath))) localIssues.Add("ADLX PCI IDs or driver path disagree with the exact Windows devnode.");
            if (gpu is null) localIssues.Add("No unambiguous installed-driver ADLX observation is available for this AMD device.");
            // A binding exists only when there are no issues. In that case gpu was matched, so api
            // is non-null. The binding includes the library hash and runtime version, so a
            // different ADLX library yields a different binding. Features are passed through even
            // when there are issues.
            assessments.Add(new(device.InstanceId, device.Name, localIssues.Count == 0 ? AdapterCapabilityRules.Fingerprint((DeviceBinding(device), api!.LibrarySha256, api.RuntimeVersion)) : null, localIssues.Count == 0, gpu?.Features ?? [], localIssues.AsReadOnly()));
        }

        // This adds only a global issue and leaves the device assessments already built unchanged.
        if (api is not null && api.Gpus.Any(g => !devices.Any(d => SamePnp(g.PnpString, d.InstanceId)))) issues.Add("ADLX reported an unmatched GPU; no identity was inferred from friendly names or driver strings.");
        return new(DateTimeOffset.UtcNow, api, assessments.AsReadOnly(), issues.AsReadOnly());
    }

    /// <summary>
    /// Any single AMD signal is enough. The stricter ValidDevice check runs later, so an unhealthy
    /// AMD device is listed with issues rather than dropped.
    /// </summary>
    private static bool IsAmdCandidate(GraphicsAdapterCapability d) => d.Vendor == GpuVendor.Amd || d.Pci?.VendorId == AdapterCapabilityRules.AmdVendorId || d.InstanceId.StartsWith("PCI\\VEN_1002&", StringComparison.OrdinalIgnoreCase) || d.HardwareIds.Any(id => id.StartsWith("PCI\\VEN_1002&", StringComparison.OrdinalIgnoreCase));
    private static bool ValidDevice(GraphicsAdapterCapability d) => d.IdentityVerified && d.Present && d.Started && d.ProblemCode == 0 && d.ClassGuid == AdapterCapabilityRules.DisplayClass && d.Pci?.VendorId == AdapterCapabilityRules.AmdVendorId && !string.IsNullOrWhiteSpace(d.Driver.Fingerprint) && !string.IsNullOrWhiteSpace(d.Driver.SoftwareKeyPath);
    private static string DeviceBinding(GraphicsAdapterCapability d) => AdapterCapabilityRules.Fingerprint((d.InstanceId.ToUpperInvariant(), d.ClassGuid, d.Pci!, d.ContainerId, d.Driver.Fingerprint));
    /// <summary>
    /// A blank or null left never matches, even when right is also blank.
    /// </summary>
    private static bool SamePnp(string? left, string? right) => !string.IsNullOrWhiteSpace(left) && string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// An optional 0x prefix is stripped. Text that does not parse yields null.
    /// </summary>
    private static uint? ParseHex(string value) => uint.TryParse(value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? value[2..] : value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v) ? v : null;
    private static string? CanonicalDriverPath(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var classPrefix = AdapterCapabilityRules.DisplayClass.ToString("B") + "\\";
        // A bare display-class key ({class-guid}\000N) is rooted under the machine class key;
        // every text form below still has to denote the same 000N key.
        if (value.Length == classPrefix.Length + 4 && value.StartsWith(classPrefix, StringComparison.OrdinalIgnoreCase) && value[classPrefix.Length..].All(char.IsAsciiDigit))
            value = @"SYSTEM\CurrentControlSet\Control\Class\" + value;
        // After this step and prefix removal, "HKLM\SYSTEM\...\0001\" and
        // "\REGISTRY\MACHINE\SYSTEM\...\0001" yield the same upper-case text. Only the first
        // matching hive prefix is removed.
        value = value.Replace('/', '\\').TrimEnd('\\');
        foreach (var prefix in new[] { @"\REGISTRY\MACHINE\", @"HKEY_LOCAL_MACHINE\", @"HKLM\" })
            if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { value = value[prefix.Length..]; break; }
        return value.ToUpperInvariant();
    }
}
