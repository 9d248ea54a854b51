/*
 * Builds a best-effort picture of the machine's current network route without starting any
 * external process. Read takes the interfaces that are up, excluding loopback and tunnel types.
 * Among them it picks the first that looks like a VPN, and the physical adapter with a real
 * gateway, preferring wired over wireless. For that adapter it gathers the DNS servers and asks
 * the registry whether DNS is assigned automatically, then adds the current user's proxy setting.
 * The caught enumeration and registry failures become null or false rather than exceptions.
 */
using Microsoft.Win32;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Talvidor.App.Monitoring;

/// <summary>Identity of a network adapter in the form the UI formats: record, not raw NIC.</summary>
public sealed record AdapterInfo(
    string Id,
    string Name,
    string Description,
    bool IsWireless,
    IReadOnlyList<IPAddress> DnsServers,
    bool? DnsAutomatic)
{
    public string KindText => IsWireless ? "Wi-Fi" : "Ethernet";
}

/// <summary>Best-effort summary of the active route, for context in the Network panel.</summary>
public sealed record NetworkSnapshot(
    AdapterInfo? Active,
    bool NetworkAvailable,
    string? VpnAdapter,
    string? Proxy)
{
    /// <summary>
    /// Prefers the first IPv4 server and falls back to the first server of any family; null when
    /// there is no active adapter or its list is empty.
    /// </summary>
    public IPAddress? PrimaryDns => Active?.DnsServers.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
        ?? Active?.DnsServers.FirstOrDefault();
}

/// <summary>
/// Reads the network stack without leaving the process: no ipconfig, route, or netsh.
/// Each DNS server is then probed with a real query (see <see cref="DnsProbe"/>).
/// </summary>
public static partial class NetworkInfoReader
{
    public static NetworkSnapshot Read()
    {
        NetworkInterface[] interfaces;
        try { interfaces = NetworkInterface.GetAllNetworkInterfaces(); }
        catch (NetworkInformationException)
        {
            // Enumeration failed, so there is no adapter and the network counts as unavailable,
            // but the proxy is still read because it comes from the registry.
            return new NetworkSnapshot(null, false, null, ReadProxy());
        }

        var usable = interfaces
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .ToList();

        var vpn = usable.FirstOrDefault(IsVpn);
        // OrderBy is stable: wired adapters (key 0) sort before wireless ones (key 1), and ties
        // keep enumeration order. A VPN adapter is never chosen here even if it has a gateway.
        var physical = usable.Where(n => !IsVpn(n) && HasGateway(n))
            .OrderBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? 1 : 0)
            .FirstOrDefault();

        AdapterInfo? active = null;
        if (physical is not null)
        {
            var ip = physical.GetIPProperties();
            // IPv6 link-local and fec0: site-local DNS entries are dropped, so they can never
            // become PrimaryDns.
            active = new AdapterInfo(
                physical.Id,
                physical.Name,
                physical.Description,
                physical.NetworkInterfaceType == NetworkInterfaceType.Wireless80211,
                ip.DnsAddresses.Where(a => !a.IsIPv6LinkLocal && !IsSiteLocalV6(a)).ToList(),
                ReadDnsAutomatic(physical.Id));
        }

        return new NetworkSnapshot(
            active,
            NetworkInterface.GetIsNetworkAvailable(),
            vpn?.Description,
            ReadProxy());
    }

    private static bool HasGateway(NetworkInterface nic)
    {
        try
        {
            return nic.GetIPProperties().GatewayAddresses
                .Any(g => !g.Address.Equals(IPAddress.Any) && !g.Address.Equals(IPAddress.IPv6Any));
        }
        catch (NetworkInformationException)
        {
            return false;
        }
    }

    /// <summary>
    /// The PPP type alone is enough; otherwise the description or the name must match the pattern.
    /// </summary>
    internal static bool IsVpn(NetworkInterface nic) =>
        nic.NetworkInterfaceType == NetworkInterfaceType.Ppp
        || LooksLikeVpn(nic.Description) || LooksLikeVpn(nic.Name);

    internal static bool LooksLikeVpn(string text) => VpnPattern().IsMatch(text);

    private static bool IsSiteLocalV6(IPAddress address) =>
        address.AddressFamily == AddressFamily.InterNetworkV6
        && address.ToString().StartsWith("fec0:", StringComparison.OrdinalIgnoreCase);

    private static bool? ReadDnsAutomatic(string interfaceId)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + interfaceId);
            // Null when the interface has no key. True when NameServer is missing, blank or not a
            // string; any other text yields false.
            return key is null ? null : string.IsNullOrWhiteSpace(key.GetValue("NameServer") as string);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    private static string? ReadProxy()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
            if (key is null) return null;
            // An explicit proxy wins over a configuration script. ProxyEnable must be a nonzero
            // DWORD and ProxyServer non-empty, and the server string is returned as stored.
            if (key.GetValue("ProxyEnable") is int on && on != 0 && key.GetValue("ProxyServer") is string server && server.Length > 0)
                return server;
            // A non-empty script setting yields a fixed label, never the script location itself.
            return key.GetValue("AutoConfigURL") is string pac && pac.Length > 0 ? "Automatic configuration script" : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// The word boundaries require whole-word matches, case-insensitively: "VPN Adapter" matches,
    /// but "MyVPN" does not, because no boundary sits between "y" and "V".
    /// </summary>
    [GeneratedRegex(@"\b(vpn|wireguard|openvpn|tap-windows|wintun|nordlynx|anyconnect|fortinet|globalprotect|pangp|tailscale|zerotier|protonvpn|expressvpn|mullvad|surfshark|cloudflare warp)\b", RegexOptions.IgnoreCase)]
    private static partial Regex VpnPattern();
}
