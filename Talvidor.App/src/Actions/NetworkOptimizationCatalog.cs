/*
 * Screens each physical network adapter for disabling interrupt moderation through the standard
 * *InterruptModeration advanced property, and rebuilds a setting object from a saved key. Assess
 * takes or reads an inventory snapshot and runs each physical adapter through UnsupportedReason.
 * For adapters that pass, it reads the current value through NetworkAdvancedPropertySetting and
 * keeps that text as ExpectedSnapshot. Create parses a key back to an interface GUID, rereads the
 * inventory, requires exactly one matching adapter, repeats the same screen and returns an
 * elevating setting. Both sides agree on Prefix followed by the GUID in "N" format.
 */
using Talvidor.App.Monitoring;
using System.IO;
using System.Runtime.InteropServices;

namespace Talvidor.App.Actions;

public sealed record NetworkOptimizationAssessment(
    string Key,
    string Title,
    string AdapterName,
    Guid InterfaceGuid,
    bool Supported,
    bool IsDesired,
    bool RequiresElevation,
    string CurrentText,
    string TargetText,
    string Detail)
{
    /// <summary>
    /// Holds the text read during assessment; stays empty for rows that were refused or failed.
    /// </summary>
    internal string ExpectedSnapshot { get; init; } = "";
}

public static class NetworkOptimizationCatalog
{
    internal const string Keyword = "*InterruptModeration";
    internal const string Prefix = "network:interrupt-moderation:";
    internal const string Pending = "Configured state only; driver reload pending. Runtime state and latency have not been verified.";

    public static IReadOnlyList<NetworkOptimizationAssessment> Assess(HardwareInventorySnapshot? snapshot = null)
    {
        // With no snapshot supplied, a fresh inventory read is used for every adapter in this
        // pass.
        snapshot ??= HardwareInventory.Read();

        var output = new List<NetworkOptimizationAssessment>();
        foreach (var adapter in snapshot.NetworkAdapters.Where(a => a.HardwareRole == NetworkHardwareRole.Physical))
        {
            var unsupported = UnsupportedReason(snapshot, adapter);
            // Gives Prefix plus 32 hex digits without hyphens; a null InterfaceGuid leaves only
            // the prefix, which Create rejects because an empty suffix fails TryParseExact.
            var key = Prefix + adapter.InterfaceGuid?.ToString("N");
            if (unsupported is not null)
            {
                output.Add(new NetworkOptimizationAssessment(
                    key,
                    "Interrupt moderation · " + adapter.Name,
                    adapter.Name,
                    adapter.InterfaceGuid ?? Guid.Empty,
                    false,
                    false,
                    true,
                    "Unavailable",
                    "Disabled (configured)",
                    unsupported));
                continue;
            }

            try
            {
                // The provider returns this same snapshot, so the read agrees with the screen just
                // passed; Create instead passes HardwareInventory.Read so each use reads the
                // inventory again.
                var setting = new NetworkAdvancedPropertySetting(adapter, () => snapshot, new NativeNetworkRegistryStore());
                var snapshotText = setting.Read();

                output.Add(new NetworkOptimizationAssessment(
                    key,
                    "Interrupt moderation · " + adapter.Name,
                    adapter.Name,
                    adapter.InterfaceGuid!.Value,
                    true,
                    setting.IsDesired(snapshotText),
                    true,
                    setting.Describe(snapshotText),
                    "Disabled (configured; driver reload pending)",
                    "Stages the driver's advertised low-latency option. Disabling moderation may increase CPU use. Configured state only; driver reload pending. Runtime state and latency have not been verified.")
                {
                    ExpectedSnapshot = snapshotText
                });
            }
            catch (Exception ex) when (OptimizationEngine.Recoverable(ex))
            {
                // Only exceptions that OptimizationEngine.Recoverable accepts become an
                // Unavailable row carrying the exception message; any other exception propagates
                // out of Assess.
                output.Add(new NetworkOptimizationAssessment(
                    key,
                    "Interrupt moderation · " + adapter.Name,
                    adapter.Name,
                    adapter.InterfaceGuid!.Value,
                    false,
                    false,
                    true,
                    "Unavailable",
                    "Disabled (configured)",
                    ex.Message));
            }
        }

        return output;
    }

    internal static NetworkAdvancedPropertySetting Create(string key)
    {
        // For example, a hyphenated GUID after the prefix fails the "N" format, and an all-zero
        // GUID is rejected even though it parses.
        if (!key.StartsWith(Prefix, StringComparison.Ordinal) ||
            !Guid.TryParseExact(key[Prefix.Length..], "N", out var id) ||
            id == Guid.Empty)
            throw new InvalidDataException("Unknown network optimization resource.");

        // The inventory is read again rather than reused, so the adapter must still be present
        // now.
        var snapshot = HardwareInventory.Read();
        var matches = snapshot.NetworkAdapters
            .Where(a => a.InterfaceGuid == id)
            .ToArray();
        // Zero matches (device removed) or several matches (duplicate GUID) both refuse.
        if (matches.Length != 1)
            throw new InvalidOperationException("The saved interface does not identify exactly one present network device.");
        if (UnsupportedReason(snapshot, matches[0]) is { } refusal)
            throw new InvalidOperationException(refusal);

        // Unlike the Assess path, this setting gets a live inventory reader and elevate: true.
        return new NetworkAdvancedPropertySetting(matches[0], HardwareInventory.Read, new NativeNetworkRegistryStore(), elevate: true);
    }

    /// <summary>
    /// Exposes Create through the IOptimizationSetting interface for callers that resolve settings
    /// by key.
    /// </summary>
    internal static IOptimizationSetting Resolve(string key) => Create(key);

    internal static string? UnsupportedReason(HardwareInventorySnapshot inventory, NetworkAdapterCapability adapter)
    {
        // Any inventory issue refuses every adapter, not just the one being checked.
        if (inventory.Issues.Count != 0)
            return "Hardware inventory is incomplete; no network configuration will be changed.";
        if (!adapter.IdentityVerified ||
            !adapter.Present ||
            !adapter.Started ||
            adapter.ProblemCode != 0 ||
            adapter.ClassGuid != AdapterCapabilityRules.NetworkClass ||
            adapter.HardwareRole != NetworkHardwareRole.Physical ||
            adapter.InterfaceGuid is null ||
            adapter.InterfaceGuid == Guid.Empty ||
            inventory.NetworkAdapters.Count(a => a.InterfaceGuid == adapter.InterfaceGuid) != 1 ||
            inventory.NetworkAdapters.Count(a => a.InstanceId.Equals(adapter.InstanceId, StringComparison.OrdinalIgnoreCase)) != 1)
        {
            return "A unique present, started physical NIC with verified interface and device identity is required.";
        }
        if (string.IsNullOrWhiteSpace(adapter.Driver.Fingerprint) ||
            string.IsNullOrWhiteSpace(adapter.CapabilityFingerprint) ||
            string.IsNullOrWhiteSpace(adapter.Driver.InfPath) ||
            string.IsNullOrWhiteSpace(adapter.Driver.Version))
        {
            return "Driver identity and capability schema are required.";
        }

        // The keyword is matched ordinally with exact case, and it must appear exactly once;
        // duplicates refuse just like absence.
        var matches = adapter.AdvancedProperties.Where(p => p.RegistryKeyword == Keyword).ToArray();
        var exact = matches.Length == 1 ? matches[0] : null;
        // The schema must be an available enum with exactly two choices whose values sort
        // ordinally to "0","1", an error-free current value and a default of "0" or "1".
        if (exact is not { ParameterType: "enum", UnavailableReason: null } ||
            exact.Choices.Count != 2 ||
            !exact.Choices.Select(c => c.RegistryValue).Order().SequenceEqual(["0", "1"], StringComparer.Ordinal) ||
            exact.CurrentValue.Error is not null ||
            (exact.DefaultValue is not ("0" or "1")))
        {
            return "The driver does not advertise the standard *InterruptModeration 0/1 schema. Vendor-specific Wi-Fi settings are kept.";
        }

        // An absent value passes, but an existing one needs both its native type and raw data so
        // it can be restored exactly.
        if (exact.CurrentValue.Exists && (exact.CurrentValue.NativeType is null || exact.CurrentValue.RawDataBase64 is null))
            return "Exact current registry data is unavailable.";

        // Null means the adapter passed every check.
        return null;
    }

}
