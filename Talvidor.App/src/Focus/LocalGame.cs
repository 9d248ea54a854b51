/*
 * Describes one installed game from Steam, Epic or a local executable and turns it into a process
 * launch. The platform string and the shape of Target decide which branch applies, and Available,
 * LaunchTarget and CreateStartInfo branch the same way. Launch goes through CreateStartInfo, which
 * refuses unavailable games and runs ValidateProfile first. Computed members carry JsonIgnore, so
 * only the constructor values, ExecutablePath and Profile are serialized.
 */
namespace Talvidor.App.Focus;

using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

internal sealed record LocalGame(
    string Name,
    string Platform,
    string Target,
    string? InstallDirectory = null)
{
    public string? ExecutablePath { get; init; }

    /// <summary>
    /// Target must be all ASCII digits and parse as a positive int, so "440" qualifies but "+440"
    /// or "0" do not.
    /// </summary>
    [JsonIgnore]
    public bool IsSteam =>
        Platform == "Steam" && int.TryParse(Target, out var id) && id > 0 && Target.All(char.IsAsciiDigit);

    [JsonIgnore]
    public bool IsEpic
    {
        get
        {
            if (Platform != "Epic Games" || Target is null) return false;

            var parts = Target.Split(':');
            // Exactly three colon-separated parts are required, each 1 to 256 letters, digits, '-'
            // or '_'.
            if (parts is not [var ns, var item, var app]) return false;

            return SafeId(ns) && SafeId(item) && SafeId(app);
        }
    }

    [JsonIgnore]
    public bool IsLocal =>
        Platform == "Local";

    public GameLaunchProfile Profile { get; init; } = new(string.Empty, null, false);

    /// <summary>
    /// For local games GetFullPath normalizes the target, so spellings such as forward slashes or
    /// doubled separators map to one key.
    /// </summary>
    [JsonIgnore]
    public string Identity =>
        Platform + ":" + (IsLocal && GamePaths.IsAbsolute(Target) ? Path.GetFullPath(Target) : Target);

    [JsonIgnore]
    public string Arguments => Profile.Arguments;
    [JsonIgnore]
    public string? WorkingDirectory => Profile.WorkingDirectory;

    [JsonIgnore]
    public bool Available =>
        IsSteam ? GamePaths.IsDirectory(InstallDirectory) :
        IsEpic ? GamePaths.IsDirectory(InstallDirectory) &&
                 GamePaths.IsExecutable(ExecutablePath) &&
                 GamePaths.IsContained(InstallDirectory!, ExecutablePath!) :
        IsLocal && GamePaths.IsExecutable(Target);

    /// <summary>
    /// Epic's whole Target is escaped, so its colons travel as %3A inside the URI.
    /// </summary>
    [JsonIgnore]
    public string LaunchTarget => IsSteam
        ? "steam://rungameid/" + Target
        : IsEpic
            ? "com.epicgames.launcher://apps/" +
              Uri.EscapeDataString(Target) + "?action=launch&silent=true"
            : Target;

    internal ProcessStartInfo CreateStartInfo()
    {
        if (!Available)
            throw new InvalidOperationException(
                "The game's launch target is unavailable. Locate its installed executable or refresh your library.");
        ValidateProfile(this, Profile);

        // Local games start the executable directly with their arguments, and the working
        // directory defaults to the executable's folder. Steam and Epic URIs go through the shell
        // with no arguments.
        return new ProcessStartInfo(LaunchTarget) {
            UseShellExecute = !IsLocal,
            Arguments = IsLocal ? Profile.Arguments : "",
            WorkingDirectory = IsLocal ? Profile.WorkingDirectory ?? Path.GetDirectoryName(Target)! : ""
        };
    }

    public void Launch() => Process.Start(CreateStartInfo());

    internal static void ValidateProfile(LocalGame game, GameLaunchProfile profile)
    {
        // The null check comes first so the length and character checks below can read Arguments.
        if (profile.Arguments is null || profile.Arguments.Length > 4096 ||
            profile.Arguments.Any(c => c is '\0' or '\n' or '\r'))
            throw new InvalidDataException("Launch arguments must be a single line of at most 4096 characters.");
        // Steam and Epic launches accept only an empty argument string and no working directory.
        if (!game.IsLocal && (profile.Arguments.Length > 0 || !string.IsNullOrEmpty(profile.WorkingDirectory)))
            throw new InvalidDataException("Manage Steam and Epic launch arguments in their launchers.");
        if (profile.WorkingDirectory is not null && !GamePaths.IsDirectory(profile.WorkingDirectory))
            throw new InvalidDataException("Choose an existing absolute working directory.");
    }

    private static bool SafeId(string value) => value.Length is > 0 and <= 256 && value.All(c =>
        char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
}
