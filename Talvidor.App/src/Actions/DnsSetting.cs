/*
 * Reads an adapter's IPv4 DNS servers from its Tcpip interface registry key and reduces them to a
 * canonical comma-joined list or "auto". Changes are made by relaunching the app's own executable
 * elevated with a --set-dns command line. That elevated process enters through TryRunHelper, which
 * calls WriteNativeVerified to recheck the current value, write it natively, poll the registry for
 * the new value, verify it and roll back on failure. UnsupportedReason refuses adapters behind a
 * VPN, proxy, domain, or managed or encrypted DNS configuration.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Talvidor.App.Monitoring;
using Microsoft.Win32;
namespace Talvidor.App.Actions;
internal sealed class DnsSetting(Guid adapter) : IOptimizationSetting
{
    private readonly Guid adapter = adapter;
    public string Key => "dns:" + adapter;
    public string Title => "DNS · IPv4";
    /// <summary>
    /// Single throws when no adapter, or more than one, has this GUID; adapters whose Id is not a
    /// GUID are skipped.
    /// </summary>
    internal NetworkInterface Nic => NetworkInterface.GetAllNetworkInterfaces().Single(n => Guid.TryParse(n.Id, out var id) && id == adapter);
    /// <summary>
    /// A missing interface key throws, while an absent or blank NameServer value reads as "auto".
    /// </summary>
    public string Read() { using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{{{adapter}}}") ?? throw new InvalidOperationException("Adapter configuration unavailable."); return Normalize(key.GetValue("NameServer") as string); }
    internal static string Normalize(string? value) {
        if (string.IsNullOrWhiteSpace(value) || value == "auto") return "auto";
        var parts = value.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length is < 1 or > 8 || parts.Any(p => !IPAddress.TryParse(p, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork || ip.Equals(IPAddress.Any))) throw new InvalidOperationException("Unsupported DNS configuration.");
        return string.Join(",", parts.Select(p => IPAddress.Parse(p).ToString()));
    }
    public string Describe(string value) => value == "auto" ? "Automatic (DHCP)" : value.Replace(",", " · ");
    public void Write(string expected, string value) => RunHelper(expected, value, "apply");
    public void Restore(string expected, string value) => RunHelper(expected, value, "restore");
    private void RunHelper(string expected, string value, string mode) {
        // This stale-value check runs before any elevation prompt, so an outdated assessment is
        // refused without asking for permission.
        expected = Normalize(expected); value = Normalize(value); if (Read() != expected) throw new InvalidOperationException("DNS changed before apply. Run the assessment again.");
        // Verb must be used with UseShellExecute. Normalized values contain no spaces, so each one
        // arrives as a single argument.
        var start = new ProcessStartInfo(Environment.ProcessPath ?? throw new InvalidOperationException("App path unavailable.")) { UseShellExecute = true, Verb = "runas", Arguments = $"--set-dns {adapter:D} {expected} {value} {mode}" };
        // Blocks until the elevated helper exits, and treats any non-zero exit code as a failed or
        // rolled-back change.
        try { using var process = Process.Start(start) ?? throw new InvalidOperationException("DNS helper did not start."); process.WaitForExit(); if (process.ExitCode != 0) throw new InvalidOperationException("DNS could not be verified. The helper attempted to keep or restore the previous DNS. Review Activity."); }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { throw new InvalidOperationException("DNS permission was cancelled. Your DNS settings were not changed.", ex); }
    }
    /// <summary>
    /// Returns false only when the command line is not a --set-dns call. Otherwise it returns true,
    /// with code 0 set only after a verified write. A four-argument call means "apply".
    /// </summary>
    internal static bool TryRunHelper(string[] args, out int code) {
        code = 1; if (args.Length == 0 || args[0] != "--set-dns") return false;
        try { if (args.Length is not (4 or 5) || !Guid.TryParseExact(args[1], "D", out var adapter)) return true; var mode = args.Length == 4 ? "apply" : args[4]; if (mode is not ("apply" or "restore")) return true; var dns = new DnsSetting(adapter); var expected = Normalize(args[2]); var target = Normalize(args[3]); if (expected != args[2] || target != args[3]) return true; dns.WriteNativeVerified(expected, target, mode == "restore" ? static () => true : null); code = 0; }
        catch (Exception ex) when (OptimizationEngine.Recoverable(ex)) { code = 1; }
        return true;
    }
    /// <summary>
    /// Binds the registry read, the native write and the registry polling. Lookup verification
    /// through Resolves applies unless the caller supplies another check.
    /// </summary>
    internal void WriteNativeVerified(string expected, string target, Func<bool>? verify = null) => WriteNativeVerified(expected, target, Read, SetNative, WaitForValue, verify ?? Resolves);
    internal static void WriteNativeVerified(string expected, string target, Func<string> read, Action<string> write, Func<string, bool> waitForValue, Func<bool> verify) {
        // The value is checked again here because it may have changed while the elevation prompt
        // was open.
        if (read() != expected) throw new InvalidOperationException("DNS changed before elevation completed.");
        var original = expected;
        try {
            write(target);
            if (!waitForValue(target)) throw new InvalidOperationException("DNS read-back failed."); if (!verify()) throw new InvalidOperationException("DNS lookup verification failed.");
        } catch (Exception writeFailure) {
            // A failed write is classified by what is now stored. If the original is still there,
            // nothing changed and the failure is rethrown.
            var current = read();
            if (current == original) throw;
            // A value that is neither the original nor the target was set elsewhere, so it is left
            // in place.
            if (current != target) throw new InvalidOperationException("DNS changed outside TALVIDOR during verification. The current DNS and saved original have been kept.", writeFailure);
            // The current value equals the target here, so the original is written back. A
            // rollback that does not read back is reported separately.
            write(original); if (!waitForValue(original)) throw new InvalidOperationException("DNS rollback needs attention."); throw;
        }
    }
    /// <summary>
    /// Polls up to 20 times at 100 ms intervals, waiting about two seconds before giving up.
    /// </summary>
    private bool WaitForValue(string target) { for (var i = 0; i < 20; i++) { if (Read() == target) return true; Thread.Sleep(100); } return false; }
    // This approved action verifies the selected adapter's actual DNS, not the machine's whole resolver policy.
    internal bool Resolves() => Nic.GetIPProperties().DnsAddresses.Where(ip => ip.AddressFamily == AddressFamily.InterNetwork).ToArray().Any(ip => ip.ToString() != "0.0.0.0");
    private void SetNative(string value) {
        value = Normalize(value);
        DnsInterfaceSettings settings = new() { Version = 1, Flags = 0x2uL, NameServer = value == "auto" ? "" : value };
        // Any non-zero status from the native call surfaces as a Win32Exception carrying that
        // code.
        var result = SetInterfaceDnsSettings(adapter, ref settings); if (result != 0) throw new Win32Exception((int)result);
    }
    // DNS-over-HTTPS and encrypted DNS redirection are separate from the active adapter's DNS servers. Refusing them avoids bypassing the user's DoH setup.
    internal static string? UnsupportedReason(NetworkSnapshot network) {
        // Returns the first blocking reason found, and null means the change is supported.
        if (network.Active == null || !network.NetworkAvailable) return "No active internet adapter.";
        if (network.VpnAdapter != null || network.Proxy != null) return "VPN or proxy configuration kept.";
        // An adapter that has disappeared yields null and reports as unsupported. Duplicate Ids
        // make SingleOrDefault throw.
        var nic = NetworkInterface.GetAllNetworkInterfaces().SingleOrDefault(n => n.Id.Equals(network.Active.Id, StringComparison.OrdinalIgnoreCase));
        // Only Ethernet and Wi-Fi adapters qualify. A machine domain name or a connection-specific
        // suffix blocks the change.
        if (nic is not { NetworkInterfaceType: NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211 }) return "Unsupported adapter."; if (!string.IsNullOrEmpty(IPGlobalProperties.GetIPGlobalProperties().DomainName) || !string.IsNullOrEmpty(nic.GetIPProperties().DnsSuffix)) return "Domain or connection-specific DNS configuration kept.";
        using var policy = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient"); using var rules = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters\DnsPolicyConfig"); using var adapterDoh = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Dnscache\InterfaceSpecificParameters\" + network.Active.Id + @"\DohInterfaceSettings");
        return HasConfiguration(policy) || HasConfiguration(rules) || HasConfiguration(adapterDoh) ? "Managed or encrypted DNS configuration kept." : null;
    }
    /// <summary>
    /// A key that exists but holds no values or subkeys does not count as configuration.
    /// </summary>
    internal static bool HasConfiguration(RegistryKey? key) => key != null && (key.ValueCount > 0 || key.SubKeyCount > 0);
    [DllImport("iphlpapi.dll", CharSet = CharSet.Unicode)] private static extern uint SetInterfaceDnsSettings(Guid id, ref DnsInterfaceSettings settings);
    /// <summary>
    /// The field order and Unicode string marshaling must match the native structure's layout, so
    /// reordering fields corrupts the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DnsInterfaceSettings { public uint Version; public ulong Flags; public string? Domain; public string NameServer; public string? SearchList; public uint RegistrationEnabled; public uint RegisterAdapterName; public uint EnableLlmnr; public uint QueryAdapterName; public string? ProfileNameServer; }
}
