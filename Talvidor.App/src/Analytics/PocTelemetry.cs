/*
 * Sends app usage events to a loopback HTTP endpoint, and only when an environment variable names
 * a config file with a valid token and a local /events URL. TryCreate checks that config. The
 * constructor then loads or creates a persisted installation identity and starts a background
 * sender and a 30-second heartbeat. Track merges the latest hardware snapshot with fixed
 * properties and queues an envelope. The single sender posts each envelope with up to three
 * attempts. Dispose completes the queue, cancels the shared token, and frees the HTTP client once
 * both loops end.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.IO;
using System.Text.Json;
using System.Threading.Channels;

namespace Talvidor.App.Analytics;

/// <summary>Loopback analytics PoC; disabled unless a local sink is configured.</summary>
internal sealed class PocTelemetry : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly Uri _endpoint;
    private readonly Identity _identity;
    private readonly string _firstLaunchReceipt;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Holds at most 64 pending envelopes; when full, TryWrite in Track returns false and the event
    /// is dropped instead of blocking the caller.
    /// </summary>
    private readonly Channel<Envelope> _queue = Channel.CreateBounded<Envelope>(new BoundedChannelOptions(64) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
    private readonly Task _sender;
    private readonly Task _heartbeat;
    private Dictionary<string, object?> _hardware = new();
    private bool _disposed;

    internal static bool IsLocalEndpoint(Uri uri) => uri.Scheme == "http" && (uri.Host is "127.0.0.1" or "localhost" or "[::1]") && string.IsNullOrEmpty(uri.UserInfo) && uri.AbsolutePath == "/events" && string.IsNullOrEmpty(uri.Query);

    internal static Identity LoadIdentity(string directory, string? attributionToken)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "identity.json");
        if (File.Exists(path))
        {
            var loaded = JsonSerializer.Deserialize<Identity>(File.ReadAllText(path), Json);
            // An existing file must hold a 32-hex-digit "N" GUID and a set join time, or loading
            // throws instead of minting a new identity.
            if (loaded is null || !Guid.TryParseExact(loaded.InstallationId, "N", out _) || loaded.JoinedAt == default) throw new InvalidDataException("Invalid analytics identity.");
            return loaded;
        }

        var created = new Identity(Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow, attributionToken);
        // CreateNew throws IOException if another process created the file after the Exists check,
        // rather than overwriting it.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        JsonSerializer.Serialize(stream, created, Json);
        return created;
    }

    internal static PocTelemetry? TryCreate()
    {
        var configPath = Environment.GetEnvironmentVariable("TALVIDOR_ANALYTICS_POC_CONFIG");
        if (string.IsNullOrWhiteSpace(configPath)) return null;
        try
        {
            var config = JsonSerializer.Deserialize<Config>(File.ReadAllText(configPath), Json);
            // The token must be 24 to 128 characters of ASCII letters, digits, '-' or '_'; any
            // failure yields null, so telemetry stays off.
            if (config is null || config.Token is null || config.Token.Length is < 24 or > 128 || !config.Token.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
                || !Uri.TryCreate(config.Endpoint, UriKind.Absolute, out var uri) || !IsLocalEndpoint(uri)) return null;
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TALVIDOR", "analytics-poc");
            return new PocTelemetry(config, directory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException) { return null; }
    }

    internal PocTelemetry(Config config, string directory, HttpMessageHandler? handler = null)
    {
        _endpoint = new(config.Endpoint);
        if (!IsLocalEndpoint(_endpoint)) throw new ArgumentException("POC telemetry only accepts loopback HTTP.");
        _identity = LoadIdentity(directory, config.AttributionToken);
        _firstLaunchReceipt = Path.Combine(directory, "first-launch-accepted");
        // Redirects are not followed, so a response cannot move the post away from the checked
        // loopback address.
        _http = handler is null ? new(new HttpClientHandler { AllowAutoRedirect = false }) : new(handler);
        _http.Timeout = TimeSpan.FromSeconds(4);
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", config.Token);
        // The sender starts before the first Track so the startup events are drained at once.
        _sender = Task.Run(SendAsync);
        // A fixed event id of "first-" plus the installation id makes every resend before the
        // receipt exists carry the same id; the receipt is written only after a successful post.
        if (!File.Exists(_firstLaunchReceipt)) Track("first_launch", "first-" + _identity.InstallationId);
        Track("app_started");
        _heartbeat = Task.Run(HeartbeatAsync);
    }

    internal void SetHardware(Dictionary<string, object?> hardware)
    {
        // Stores a copy, so later changes to the caller's dictionary cannot reach queued events;
        // Track reads it with Volatile.Read and copies it again.
        Interlocked.Exchange(ref _hardware, new Dictionary<string, object?>(hardware));
        Track("hardware_updated");
    }

    internal void Track(string name, string? eventId = null)
    {
        if (_disposed) return;
        var properties = new Dictionary<string, object?>(Volatile.Read(ref _hardware))
        {
            ["app_id"] = "talvidor",
            ["environment"] = "local-poc",
            ["app_version"] = typeof(PocTelemetry).Assembly.GetName().Version?.ToString(),
            ["synthetic"] = false,
        };
        // Without a given id, each event gets a fresh 32-hex-digit GUID.
        _queue.Writer.TryWrite(new(eventId ?? Guid.NewGuid().ToString("N"), _identity.InstallationId, name, DateTimeOffset.UtcNow, _identity.JoinedAt, _identity.AttributionToken, properties));
    }

    private async Task HeartbeatAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        try { while (await timer.WaitForNextTickAsync(_stop.Token)) Track("heartbeat"); }
        catch (OperationCanceledException) { }
    }

    private async Task SendAsync()
    {
        try
        {
            await foreach (var item in _queue.Reader.ReadAllAsync(_stop.Token))
            {
                for (var attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        using var response = await _http.PostAsJsonAsync(_endpoint, item, Json, _stop.Token);
                        if (response.IsSuccessStatusCode)
                        {
                            if (item.Name == "first_launch") await File.WriteAllTextAsync(_firstLaunchReceipt, item.EventId, _stop.Token);
                            break;
                        }
                        // Client errors give up at once, e.g. 400 stops, while 429 and any 5xx
                        // such as 503 are retried.
                        if ((int)response.StatusCode is < 500 and not 429) break;
                    }
                    catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException) { }
                    // Reached after a retryable status or a caught exception, waiting attempt+1
                    // seconds (1, 2, then 3 s; the last wait also delays the next item).
                    await Task.Delay(TimeSpan.FromSeconds(attempt + 1), _stop.Token);
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Completing the writer makes later writes fail; cancelling then ends ReadAllAsync, so
        // envelopes still queued are not sent.
        _queue.Writer.TryComplete();
        _stop.Cancel();
        // Disposal of the client and token source waits for both loops to finish, but Dispose
        // itself returns without waiting.
        _ = Task.WhenAll(_sender, _heartbeat).ContinueWith(_ => { _http.Dispose(); _stop.Dispose(); }, TaskScheduler.Default);
    }

    internal sealed record Config(string Endpoint, string Token, string? AttributionToken = null);
    internal sealed record Identity(string InstallationId, DateTimeOffset JoinedAt, string? AttributionToken);
    /// <summary>
    /// Serialized with web defaults, so property names go out in camelCase.
    /// </summary>
    internal sealed record Envelope(string EventId, string InstallationId, string Name, DateTimeOffset OccurredAt, DateTimeOffset JoinedAt, string? AttributionToken, Dictionary<string, object?> Properties);
}
