using System.IO;
using System.Text.Json;

namespace Talvidor.App.Updates;

/// <summary>
/// Where updates come from: read from update.json, which ships beside the executable. FeedUrl is a
/// local folder or an http(s) address that serves the Velopack release files.
/// </summary>
internal sealed record UpdateConfiguration(string FeedUrl, string? Channel)
{
    public const string FileName = "update.json";

    /// <summary>Throws when the file is missing or holds no usable feed location.</summary>
    public static UpdateConfiguration Load(string baseDirectory)
    {
        string path = Path.Combine(baseDirectory, FileName);
        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
        JsonElement root = document.RootElement;
        string? feed = root.TryGetProperty("feedUrl", out JsonElement feedElement) && feedElement.ValueKind == JsonValueKind.String ? feedElement.GetString() : null;
        if (string.IsNullOrWhiteSpace(feed)) throw new InvalidDataException($"{FileName} has no feedUrl.");
        string? channel = root.TryGetProperty("channel", out JsonElement channelElement) && channelElement.ValueKind == JsonValueKind.String ? channelElement.GetString() : null;
        return new UpdateConfiguration(feed.Trim(), string.IsNullOrWhiteSpace(channel) ? null : channel.Trim());
    }
}
