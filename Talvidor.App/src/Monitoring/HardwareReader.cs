using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Talvidor.App.Monitoring.Native;
using Microsoft.Win32;

namespace Talvidor.App.Monitoring;

public sealed record HardwareSnapshot(
    string CpuName,
    int LogicalProcessors,
    IReadOnlyList<GpuInfo> Gpus,
    double? InstalledMemoryGb,
    string OsName,
    string OsDetail)
{
    /// <summary>Discrete first (most dedicated memory); falls back to the first adapter.</summary>
    public GpuInfo? PrimaryGpu =>
        Gpus.OrderByDescending(g => g.DedicatedMemoryBytes).FirstOrDefault();
}

public static partial class HardwareReader
{
    private const string DisplayClassKey =
        @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    public static HardwareSnapshot Read()
    {
        var os = ReadOsName(out var osDetail);
        return new HardwareSnapshot(
            CpuName: ReadCpuName() ?? "Processor not identified",
            LogicalProcessors: Environment.ProcessorCount,
            Gpus: ReadGpus(),
            InstalledMemoryGb: ReadInstalledMemoryGb(),
            OsName: os,
            OsDetail: osDetail);
    }

    public static string? ReadCpuName()
    {
        try
        {
            // Only processor 0 is read; its name stands for the whole package.
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            return key?.GetValue("ProcessorNameString") is string raw ? CleanCpuName(raw) : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    /// <summary>SMBIOS-reported installed RAM; unlike Total Physical it includes iGPU-reserved memory.</summary>
    public static double? ReadInstalledMemoryGb()
    {
        // This call reports kilobytes, so 16777216 KB / 1024 / 1024 = 16.0. A failed call or a
        // zero count falls back to the total physical memory the OS can use.
        if (NativeMethods.GetPhysicallyInstalledSystemMemory(out var kb) && kb > 0)
        {
            return kb / 1024.0 / 1024.0;
        }

        // GlobalMemoryStatusEx requires Length to be set to the struct size before the call.
        var status = new NativeMethods.MemoryStatusEx { Length = (uint)System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.MemoryStatusEx>() };
        return NativeMethods.GlobalMemoryStatusEx(ref status)
            ? (double)status.TotalPhys / 1024 / 1024 / 1024 // real GiB, not decimal GB
            : null;
    }

    /// <summary>
    /// The display class key carries each GPU's driver version, provider and date.
    /// Keys are matched to DXGI adapters by description (the only key we can tie back to an
    /// adapter); adapters without a key keep DXGI's dedicated-memory value and no driver details.
    /// When DXGI reports no adapters, the keys themselves are listed, with
    /// HardwareInformation.qwMemorySize as the memory size.
    /// </summary>
    public static IReadOnlyList<GpuInfo> ReadGpus()
    {
        var drivers = ReadDisplayDrivers();
        var adapters = Dxgi.EnumerateHardwareAdapters();
        var gpus = new List<GpuInfo>();
        foreach (var adapter in adapters)
        {
            // The first registry entry with the same description wins, so two identical cards both
            // take the driver details of the lowest-numbered key. Adapters with no matching key
            // get null driver fields.
            var driver = drivers.FirstOrDefault(d => string.Equals(d.Description, adapter.Description, StringComparison.OrdinalIgnoreCase));
            var vendor = VendorFromId(adapter.VendorId);
            gpus.Add(new GpuInfo(
                Name: adapter.Description,
                Vendor: vendor,
                DedicatedMemoryBytes: adapter.DedicatedVideoMemory,
                LuidLow: adapter.LuidLow,
                LuidHigh: adapter.LuidHigh,
                DriverVersion: driver?.Version,
                DisplayDriverVersion: FormatDriverVersion(vendor, driver?.Version, driver?.RadeonVersion),
                DriverDate: driver?.Date,
                DriverProvider: driver?.Provider));
        }

        // DXGI reported no hardware adapter; fall back to the registry entries.
        if (gpus.Count == 0)
        {
            // Only reached when DXGI lists nothing. Basic, remote and Hyper-V display drivers are
            // left out so they don't show up as real GPUs. These entries have no LUID, so it stays
            // 0.
            foreach (var d in drivers.Where(d => !IsVirtualAdapter(d.Description)))
            {
                // Registry entries carry no PCI vendor ID, so the vendor is taken from the
                // provider and description text. NVIDIA is checked before AMD, and AMD before
                // Intel.
                var vendor = VendorFromText($"{d.Provider} {d.Description}");
                gpus.Add(new GpuInfo(
                    Name: d.Description,
                    Vendor: vendor,
                    DedicatedMemoryBytes: d.MemoryBytes ?? 0,
                    LuidLow: 0,
                    LuidHigh: 0,
                    DriverVersion: d.Version,
                    DisplayDriverVersion: FormatDriverVersion(vendor, d.Version, d.RadeonVersion),
                    DriverDate: d.Date,
                    DriverProvider: d.Provider));
            }
        }

        return gpus;
    }

    public static string ReadOsName(out string? detail)
    {
        // Detail stays null when the key is missing or can't be read, and the name falls back to
        // plain "Windows".
        detail = null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (key is null)
            {
                return "Windows";
            }

            var build = int.TryParse(key.GetValue("CurrentBuildNumber") as string, out var b) ? b : 0;
            // Windows reports internal edition IDs (Professional / Core / ProfessionalWorkstation);
            // auditors read what is printed on the packaging.
            var edition = (key.GetValue("EditionID") as string) switch
            {
                "Professional" => "Pro",
                "Core" => "Home",
                "CoreSingleLanguage" => "Home",
                "Enterprise" => "Enterprise",
                "Education" => "Education",
                "ProfessionalWorkstation" => "Pro for Workstations",
                var other => other,
            };
            // Both releases report version 10 in the registry. Builds from 22000 up are named
            // Windows 11, and a missing or unparsable build counts as Windows 10.
            var name = build >= 22000 ? "Windows 11" : "Windows 10";
            var display = key.GetValue("DisplayVersion") as string; // e.g. 24H2, replaces the old ReleaseId
            // Missing parts are dropped, e.g. "Pro · 24H2 · Build 26100". The result is empty when
            // none of the parts can be read.
            detail = string.Join(" · ",
                new[] { edition, display, build > 0 ? $"Build {build}" : null }
                    .Where(s => !string.IsNullOrEmpty(s)));
            return name;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return "Windows";
        }
    }

    /// <summary>
    /// Vendors put all kinds of "SKU noise" into the Win32 name that auditors never print
    /// (Intel's PR templates say plain "Intel Core i7-14700K"). Strips the trademarks, the
    /// generic tail and the clock speed, so the on-screen and clipboard values are PR-ready.
    /// </summary>
    internal static string CleanCpuName(string raw)
    {
        var name = raw.Replace("(R)", "", StringComparison.OrdinalIgnoreCase)
                   .Replace("(TM)", "", StringComparison.OrdinalIgnoreCase);
        // The suffix pattern matches only at the end, so trademarks are removed first: "AMD Ryzen
        // 7 7800X3D 8-Core Processor" becomes "AMD Ryzen 7 7800X3D".
        name = CpuSuffix().Replace(name, "");
        name = CpuSpeed().Replace(name, ""); // the base clock is reported where readings appear
        // "Intel(R) Core(TM) i7-9700K CPU @ 3.60GHz" becomes "Intel Core i7-9700K".
        name = name.Replace(" CPU", "", StringComparison.Ordinal);
        // Each removal can leave double spaces behind, so runs of whitespace are collapsed last.
        return Spaces().Replace(name, " ").Trim();
    }

    /// <summary>
    /// AMD's installer writes the real Adrenalin package version (24.12.1) to its own key
    /// value, while the Windows version (32.0.x.x, 35.x) is an internal DCH revision.
    /// NVIDIA does not write a marketing version; the 8-digit build embeds the 5-digit one.
    /// </summary>
    internal static string? FormatDriverVersion(GpuVendor vendor, string? windowsVersion, string? radeonVersion = null)
    {
        // The Radeon value is used only for AMD, and it wins over the Windows version even when
        // the Windows version is missing.
        if (vendor == GpuVendor.Amd && !string.IsNullOrWhiteSpace(radeonVersion))
        {
            return radeonVersion.Trim();
        }
        if (string.IsNullOrWhiteSpace(windowsVersion))
        {
            return null;
        }
        if (vendor == GpuVendor.Nvidia)
        {
            var digits = new string(windowsVersion.Where(char.IsAsciiDigit).ToArray());
            if (digits.Length >= 5)
            {
                // The last five digits give the version: 32.0.15.7186 becomes digits 320157186,
                // tail 57186, shown as 571.86. A tail of 09123 would show as 91.23. With fewer
                // than five digits, the Windows version is returned as it is.
                var tail = digits[^5..];
                // PR specimens print the full version (571.86); drop only a leading zero.
                return $"{tail[..3].TrimStart('0')}.{tail[3..]}";
            }
        }
        return windowsVersion.Trim();
    }

    /// <summary>
    /// These are PCI vendor IDs. Both AMD IDs map to AMD.
    /// </summary>
    internal static GpuVendor VendorFromId(uint vendorId) => vendorId switch
    {
        0x10DE => GpuVendor.Nvidia,
        0x1002 or 0x1022 => GpuVendor.Amd,
        0x8086 => GpuVendor.Intel,
        _ => GpuVendor.Unknown,
    };

    private static GpuVendor VendorFromText(string text) =>
        text.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Nvidia :
        text.Contains("AMD", StringComparison.OrdinalIgnoreCase) || text.Contains("Advanced Micro Devices", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Amd :
        text.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Intel : GpuVendor.Unknown;

    private static bool IsVirtualAdapter(string description) =>
        description.Contains("Basic Display", StringComparison.OrdinalIgnoreCase) ||
        description.Contains("Basic Render", StringComparison.OrdinalIgnoreCase) ||
        description.Contains("Remote Display", StringComparison.OrdinalIgnoreCase) ||
        description.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase);

    private sealed record DisplayDriver(
        string Description,
        string? Provider,
        string? Version,
        string? RadeonVersion,
        DateTime? Date,
        ulong? MemoryBytes);

    /// <summary>Driver entries are the four-digit sub-keys ("0000", "0001", ...) of the display class.</summary>
    private static List<DisplayDriver> ReadDisplayDrivers()
    {
        var results = new List<DisplayDriver>();
        try
        {
            using var classKey = Registry.LocalMachine.OpenSubKey(DisplayClassKey);
            if (classKey is null)
            {
                return results;
            }

            // Only four-digit numeric sub-keys are driver entries. Other sub-keys such as
            // "Properties" are skipped.
            foreach (var name in classKey.GetSubKeyNames().Where(n => n.Length == 4 && n.All(char.IsAsciiDigit)))
            {
                // If one entry can't be read, only that entry is skipped; the rest are still
                // collected.
                try
                {
                    using var key = classKey.OpenSubKey(name);
                    if (key?.GetValue("DriverDesc") is not string description)
                    {
                        continue;
                    }

                    // The memory size may be stored as a QWORD or as an 8-byte binary value. A
                    // zero or negative QWORD, a binary value of any other length, or any other
                    // type leaves the size unknown.
                    ulong? memory = key.GetValue("HardwareInformation.qwMemorySize") switch
                    {
                        long l and > 0 => (ulong)l,
                        byte[] { Length: 8 } b => BitConverter.ToUInt64(b),
                        _ => null,
                    };
                    // Driver dates may be written with or without leading zeros (3-7-2024 or
                    // 03-07-2024). Anything else, including a missing value, gives a null date.
                    DateTime? date = DateTime.TryParseExact(
                        key.GetValue("DriverDate") as string,
                        ["M-d-yyyy", "MM-dd-yyyy"],
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out var parsedDate) ? parsedDate : null;

                    results.Add(new DisplayDriver(
                        description.Trim(),
                        key.GetValue("ProviderName") as string,
                        key.GetValue("DriverVersion") as string,
                        key.GetValue("RadeonSoftwareVersion") as string,
                        date,
                        memory));
                }
                catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
                {
                }
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
        }

        return results;
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"\s+\d+-Core Processor\s*$|\s+Processor\s*$|\s+with Radeon( Vega)? Graphics\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex CpuSuffix();
    [System.Text.RegularExpressions.GeneratedRegex(@"\s*@\s*[\d.]+\s*GHz", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex CpuSpeed();
    [System.Text.RegularExpressions.GeneratedRegex(@"\s{2,}")]
    private static partial System.Text.RegularExpressions.Regex Spaces();
}
