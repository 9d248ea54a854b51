using Velopack;
using Talvidor.Lifecycle;

namespace Talvidor.App.Updates;

/// <summary>
/// Update policy around Velopack's UpdateManager: when to reach the feed, download, and hand a
/// ready release to the app, which decides whether it can be applied now.
/// </summary>
internal sealed class AutoUpdater : IDisposable
{
    private readonly UpdateManager _manager;
    private readonly Func<UpdateManager, VelopackAsset, Task<bool>> _tryApply;
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private DateTimeOffset? _lastAttempt;
    private bool _lastFailed;
    private VelopackAsset? _pending;
    private string _status = "Updates have not been checked yet.";
    private bool _disposed;

    public AutoUpdater(UpdateConfiguration configuration, Func<UpdateManager, VelopackAsset, Task<bool>> tryApply)
        : this(new UpdateManager(configuration.FeedUrl, new UpdateOptions { ExplicitChannel = configuration.Channel }), tryApply)
    {
    }

    internal AutoUpdater(UpdateManager manager, Func<UpdateManager, VelopackAsset, Task<bool>> tryApply)
    {
        _manager = manager;
        _tryApply = tryApply;
    }

    /// <summary>User-facing text for Settings; Changed may be raised from any thread.</summary>
    public string Status => Volatile.Read(ref _status);

    public event EventHandler? Changed;

    /// <summary>
    /// Reaches the feed at most once per update interval, or once per retry interval after a
    /// failure, unless the user asked. A downloaded release that the app postponed is offered again
    /// on every call. Never throws: callers discard the task.
    /// </summary>
    public async Task CheckAsync(bool userInitiated = false)
    {
        // A call while another check runs is dropped rather than queued.
        if (_disposed || !await _gate.WaitAsync(0)) return;
        try
        {
            if (_pending is null)
            {
                DateTimeOffset now = DateTimeOffset.UtcNow;
                TimeSpan interval = _lastFailed ? LifecycleTaskPolicy.RetryInterval : LifecycleTaskPolicy.UpdateInterval;
                if (!userInitiated && _lastAttempt is { } last && now - last < interval) return;
                _lastAttempt = now;
                // A release downloaded earlier (by this or a previous process) needs no new check.
                _pending = _manager.UpdatePendingRestart;
                if (_pending is null)
                {
                    SetStatus("Checking for updates…");
                    UpdateInfo? info = await _manager.CheckForUpdatesAsync();
                    if (info is null)
                    {
                        _lastFailed = false;
                        SetStatus($"TALVIDOR is up to date (checked {DateTime.Now:t}).");
                        return;
                    }
                    SetStatus($"Downloading version {info.TargetFullRelease.Version}…");
                    await _manager.DownloadUpdatesAsync(info, null, _stop.Token);
                    _pending = info.TargetFullRelease;
                }
                _lastFailed = false;
                SetStatus($"Version {_pending.Version} is ready and installs when TALVIDOR is in the background.");
            }

            // False means postponed (window visible, optimizer busy, install in use); the release
            // stays pending for the next call.
            if (await _tryApply(_manager, _pending))
                SetStatus($"Installing version {_pending.Version}…");
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            _lastFailed = true;
            SetStatus($"Update check failed: {exception.Message} Next try after {DateTime.Now + LifecycleTaskPolicy.RetryInterval:t}.");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Cancels a download in flight.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _stop.Cancel();
    }

    private void SetStatus(string status)
    {
        Volatile.Write(ref _status, status);
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
