using System.Net;
using System.Text.Json;
using Talvidor.App.Analytics;

namespace Talvidor.Tests.Shell;

public sealed class PocTelemetryTests : IDisposable
{
    private const string Token = "abcdefghijklmnopqrstuvwx-_12";
    private readonly string _folder = Directory.CreateTempSubdirectory("talvidor-poc-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Theory]
    [InlineData("http://localhost:5000/events", "short")]
    [InlineData("http://localhost:5000/events", "abcdefghijklmnopqrstuvwx!!")]
    [InlineData("https://localhost:5000/events", Token)]
    [InlineData("http://example.invalid/events", Token)]
    [InlineData("http://user@127.0.0.1:5000/events", Token)]
    [InlineData("http://127.0.0.1:5000/events?x=1", Token)]
    [InlineData("http://127.0.0.1:5000/other", Token)]
    [InlineData("not a uri", Token)]
    public void InvalidConfigLeavesTelemetryOff(string endpoint, string token)
    {
        string config = Path.Combine(_folder, "config.json");
        File.WriteAllText(config, JsonSerializer.Serialize(new { endpoint, token }));
        Environment.SetEnvironmentVariable("TALVIDOR_ANALYTICS_POC_CONFIG", config);
        try
        {
            Assert.Null(PocTelemetry.TryCreate());
        }
        finally
        {
            Environment.SetEnvironmentVariable("TALVIDOR_ANALYTICS_POC_CONFIG", null);
        }
    }

    [Fact]
    public async Task FirstLaunchIsRetriedThenPrecedesAppStartedOnlyOnce()
    {
        var config = new PocTelemetry.Config("http://127.0.0.1:9/events", Token, "campaign");
        var first = new Recorder { FailFirst = true };
        using (var telemetry = new PocTelemetry(config, _folder, first))
            await first.WaitForAsync(3);

        // A 503 is retried with the same event id; the receipt is written once it is accepted.
        Assert.Equal(["first_launch", "first_launch", "app_started"], first.Names);
        Assert.Equal(first.Bodies[0].GetProperty("eventId").GetString(), first.Bodies[1].GetProperty("eventId").GetString());
        Assert.Equal("Bearer " + Token, first.Authorization);
        Assert.True(File.Exists(Path.Combine(_folder, "first-launch-accepted")));

        var second = new Recorder();
        using (var telemetry = new PocTelemetry(config, _folder, second))
            await second.WaitForAsync(1);
        Assert.Equal("app_started", second.Names[0]);
        Assert.Equal(first.Bodies[0].GetProperty("installationId").GetString(), second.Bodies[0].GetProperty("installationId").GetString());
    }

    private sealed class Recorder : HttpMessageHandler
    {
        private readonly object _gate = new();
        public bool FailFirst { get; init; }
        public List<JsonElement> Bodies { get; } = [];
        public List<string> Names { get { lock (_gate) return Bodies.Select(b => b.GetProperty("name").GetString()!).ToList(); } }
        public string? Authorization { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            JsonElement body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken)).RootElement.Clone();
            Authorization = request.Headers.Authorization?.ToString();
            lock (_gate)
            {
                Bodies.Add(body);
                return new HttpResponseMessage(FailFirst && Bodies.Count == 1 ? HttpStatusCode.ServiceUnavailable : HttpStatusCode.OK);
            }
        }

        public async Task WaitForAsync(int count)
        {
            for (int i = 0; i < 100 && Names.Count < count; i++) await Task.Delay(50);
        }
    }
}
