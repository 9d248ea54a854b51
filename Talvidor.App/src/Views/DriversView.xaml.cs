/*
 * Shows the primary GPU's driver details from the shared app services and keeps them current while
 * the page is visible. Loading subscribes to the services' hardware-change event and renders the
 * current snapshot, and unloading unsubscribes. Show is the one rendering path that every entry
 * point goes through. The download button uses the GPU that Show stored last, and the check-again
 * button rereads GPUs off the UI thread, then renders a modified copy of the services' snapshot.
 */
using System.Windows;
using System.Windows.Controls;
using Talvidor.App.Monitoring;

namespace Talvidor.App.Views;

/// <summary>Guides installed GPU driver updates without modifying the system.</summary>
public partial class DriversView : UserControl
{
    private readonly AppServices _services;
    /// <summary>
    /// Set by every Show call and read by OnOpenDownload, so the link follows the last rendered
    /// GPU; null falls back to Windows Update.
    /// </summary>
    private GpuInfo? _gpu;
    private DateTime? _checkedAt;

    /// <summary>Initializes the drivers page.</summary>
    public DriversView()
    {
        InitializeComponent();
        _services = App.Current.Services;
        DataContext = _services;
        Loaded += (_, _) =>
        {
            // Subscribing here and unsubscribing on Unloaded stops the services event from keeping
            // this view alive after it leaves the tree.
            _services.HardwareChanged += OnHardwareChanged;
            Show(_services.Hardware);
        };
        Unloaded += (_, _) => _services.HardwareChanged -= OnHardwareChanged;
    }

    private void OnHardwareChanged(object? sender, EventArgs e) => Show(_services.Hardware);

    private void Show(HardwareSnapshot? hardware)
    {
        // ??= keeps the first non-null time, so later hardware events don't reset the age. A null
        // snapshot leaves it null until real data arrives.
        _checkedAt ??= hardware == null ? null : DateTime.Now;
        _gpu = hardware?.PrimaryGpu;
        var supported = _gpu is { Vendor: not GpuVendor.Unknown };

        // Null hardware means data is still loading and takes the else branch with its "Reading…"
        // placeholder; only a loaded snapshot with no GPU counts as unidentified.
        if (hardware != null && _gpu == null)
        {
            HeadingStart.Text = "We couldn't identify ";
            HeadingAccent.Text = "your GPU.";
            Lead.Text = "Windows did not report a supported graphics adapter. Your installed driver has not been changed.";
            GpuName.Text = "Graphics card not identified";
            GpuSubtitle.Text = "This can happen in virtual machines or with a basic display driver";
            StatusText.Text = "Driver status unavailable";
        }
        else
        {
            HeadingStart.Text = "Keep your ";
            HeadingAccent.Text = "graphics ready.";
            Lead.Text = "See the installed driver and get updates from the official vendor.";
            GpuName.Text = _gpu?.Name ?? "Reading graphics card…";
            GpuSubtitle.Text = "Graphics card";
            StatusText.Text = "Could not verify";
        }

        InstalledVersion.Text = _gpu?.DisplayDriverVersion ?? "—";
        var windowsVersion = _gpu?.DriverVersion;
        // windowsVersion is non-null only when _gpu is, so the ! dereference holds; the extra line
        // appears only when both versions differ.
        WindowsVersion.Text = windowsVersion is not null && windowsVersion != _gpu!.DisplayDriverVersion ? $"Windows driver {windowsVersion}" : "";
        VendorText.Text = _gpu?.VendorName ?? "—";
        // Zero or unknown dedicated memory shows "Not available" instead of a zero size.
        MemoryText.Text = _gpu is { DedicatedMemoryBytes: > 0 } ? Common.Display.Bytes((long)_gpu!.DedicatedMemoryBytes) : "Not available";
        DriverDateText.Text = _gpu?.DriverDate?.ToString("d", System.Globalization.CultureInfo.CurrentCulture) ?? "Not available";
        CheckedText.Text = Common.Display.Ago(_checkedAt);
        VendorName.Text = supported ? _gpu!.VendorName : "Windows Update";
        VendorTitle.Text = supported ? _gpu!.VendorName + " official drivers" : "Drivers from Windows Update";
        DownloadText.Text = supported ? "Open official download" : "Open Windows Update";
    }

    private void OnOpenDownload(object sender, RoutedEventArgs e)
    {
        // A null GPU or an unrecognised vendor maps to the Windows Update settings URI.
        var uri = _gpu?.Vendor switch
        {
            GpuVendor.Nvidia => "https://www.nvidia.com/en-us/drivers/",
            GpuVendor.Amd => "https://www.amd.com/en/support/download/drivers.html",
            GpuVendor.Intel => "https://www.intel.com/content/www/us/en/download-center/home.html",
            _ => "ms-settings:windowsupdate",
        };
        // UseShellExecute lets the shell hand a web URL or an ms-settings URI to its registered
        // handler.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        { StatusText.Text = "Could not open the browser"; }
    }

    private async void OnCheckAgain(object sender, RoutedEventArgs e)
    {
        GpuSubtitle.Text = "Checking…";
        // Runs the hardware query on the thread pool; the continuation resumes on the UI thread,
        // so Show can update controls.
        var gpus = await Task.Run(HardwareReader.ReadGpus);
        // Set before Show so the ??= there keeps this time.
        _checkedAt = DateTime.Now;
        var hardware = _services.Hardware;
        // The with-expression renders a copy and leaves the services' snapshot unchanged, so the
        // next hardware event replaces these results.
        Show(hardware is null ? null : hardware with { Gpus = gpus });
    }
}
