using System.IO;
using System.IO.Pipes;

namespace Talvidor.App.Shell;

/// <summary>
/// One TALVIDOR per user session: a named mutex marks the running instance, and a named pipe that
/// only the current user can open carries "show", "quit" and "check-updates" requests to it. Each
/// request is answered "ok" when the running instance took it, or "no".
/// </summary>
internal sealed class SingleInstance : IDisposable
{
    private const string Show = "show";
    private const string QuitRequest = "quit";
    private const string CheckUpdates = "check-updates";

    /// <summary>Local\ scopes the mutex to this session, like the DRS mutex naming.</summary>
    private const string MutexName = @"Local\TALVIDOR.SingleInstance.v1";

    /// <summary>Pipe names are machine-wide, so the user and session are part of the name.</summary>
    private static readonly string PipeName = CreatePipeName();

    private readonly Mutex _mutex;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _gate = new();
    private Action? _show;
    private Action? _quit;
    private Action? _checkUpdates;
    private Task? _server;
    private bool _disposed;

    private SingleInstance(Mutex mutex) => _mutex = mutex;

    /// <summary>
    /// Returns the instance for this process, or null when another one runs; that one is asked to
    /// bring its window forward.
    /// </summary>
    public static SingleInstance? TryAcquire()
    {
        SingleInstance? instance = TryAcquireQuietly();
        if (instance is null) Send(Show);
        return instance;
    }

    /// <summary>Like TryAcquire, but leaves a running instance alone (tray and maintenance launches).</summary>
    public static SingleInstance? TryAcquireQuietly()
    {
        // The handle is the claim: createdNew is false while any other handle to the name is open.
        var mutex = new Mutex(initiallyOwned: false, MutexName, out bool createdNew);
        if (createdNew) return new SingleInstance(mutex);
        mutex.Dispose();
        return null;
    }

    /// <summary>True only when a running instance that listens for update checks accepted one.</summary>
    public static bool RequestUpdateCheck() => Send(CheckUpdates);

    /// <summary>Starts answering requests; the callbacks run on the pipe thread.</summary>
    public void Listen(Action show, Action quit)
    {
        lock (_gate)
        {
            _show = show;
            _quit = quit;
            StartServer();
        }
    }

    public void ListenForUpdates(Action check)
    {
        lock (_gate)
        {
            _checkUpdates = check;
            StartServer();
        }
    }

    /// <summary>Stops the pipe first and releases the mutex last, so no new instance starts mid-teardown.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        _stop.Cancel();
        try { _server?.Wait(TimeSpan.FromSeconds(2)); }
        catch (AggregateException) { }
        _mutex.Dispose();
    }

    private void StartServer()
    {
        if (_disposed || _server is not null) return;
        _server = Task.Run(() => ServeAsync(_stop.Token));
    }

    private async Task ServeAsync(CancellationToken token)
    {
        NamedPipeServerStream? pipe = null;
        while (!token.IsCancellationRequested)
        {
            try
            {
                pipe ??= CreateServer();
                await pipe.WaitForConnectionAsync(token);
                // The next instance is listening before this one closes, so a request that follows
                // at once is not refused.
                NamedPipeServerStream current = pipe;
                pipe = CreateServer();
                await using (current) await AnswerAsync(current, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                pipe?.Dispose();
                pipe = null;
                try { await Task.Delay(TimeSpan.FromSeconds(1), token); }
                catch (OperationCanceledException) { break; }
            }
        }
        pipe?.Dispose();
    }

    /// <summary>Reads one request line and answers it; a stalled or broken client costs only its own request.</summary>
    private async Task AnswerAsync(NamedPipeServerStream pipe, CancellationToken token)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            using var reader = new StreamReader(pipe, leaveOpen: true);
            await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
            string? request = await reader.ReadLineAsync(timeout.Token);
            Action? handler = request switch
            {
                Show => _show,
                QuitRequest => _quit,
                CheckUpdates => _checkUpdates,
                _ => null
            };
            handler?.Invoke();
            await writer.WriteLineAsync((handler is null ? "no" : "ok").AsMemory(), timeout.Token);
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
        }
    }

    /// <summary>CurrentUserOnly restricts the pipe to this user (ACL on Windows, peer check elsewhere).</summary>
    private static NamedPipeServerStream CreateServer() => new(PipeName, PipeDirection.InOut, 2,
        PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    private static string CreatePipeName()
    {
        using var process = System.Diagnostics.Process.GetCurrentProcess();
        return $"TALVIDOR.SingleInstance.v1.{Environment.UserName}.{process.SessionId}";
    }

    /// <summary>Sends one request to the running instance; false when none answers "ok".</summary>
    private static bool Send(string request)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            pipe.Connect(1500);
            using var reader = new StreamReader(pipe, leaveOpen: true);
            using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
            writer.WriteLine(request);
            return reader.ReadLine() == "ok";
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or UnauthorizedAccessException or InvalidOperationException)
        {
            return false;
        }
    }
}
