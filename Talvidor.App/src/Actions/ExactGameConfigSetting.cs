/*
 * Reads one game configuration file into a versioned JSON snapshot, computes the recipe's target
 * bytes from it, and writes or restores the file only while the disk still matches the caller's
 * expected snapshot. Each entry point that takes a snapshot goes through Parse, which ties it to
 * this recipe key, the store's user and resource identities and the optional eligibility value. A
 * snapshot taken for another game, file or user is therefore rejected. Write and restore check
 * their target against a freshly computed one before Put. Put stops the game, rechecks the file,
 * replaces it, verifies the result and rolls back when the replace or the verification fails.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Talvidor.App.Actions;

internal sealed class ExactGameConfigSetting : IOptimizationSetting
{
    /// <summary>
    /// Recipe with every array copied in the constructor, so later changes to the caller's arrays
    /// do not alter the stored edits, required values or process names.
    /// </summary>
    private readonly GameConfigDefinition _definition;
    private readonly IGameConfigFileStore _store;
    /// <summary>
    /// Optional value stored as the snapshot's Binding. It is invoked on every Read and Parse, so
    /// once it returns something different, earlier snapshots stop parsing.
    /// </summary>
    private readonly Func<string?>? _eligibilityIdentity;

    internal ExactGameConfigSetting(
        GameConfigDefinition definition,
        string trustedRoot,
        IGameConfigFileStore? store = null,
        Func<string?>? eligibilityIdentity = null)
    {
        // Id must start with a lowercase letter or digit and be 1 to 80 characters of lowercase
        // letters, digits, dots and hyphens. There must be 1 to 20 edits and 1 to 10 executable
        // names. Required values may be null or hold at most 20 entries.
        if (!Regex.IsMatch(definition.Id, "^[a-z0-9][a-z0-9.-]{0,79}$") ||
            string.IsNullOrWhiteSpace(definition.Title) ||
            definition.Edits is not { Length: > 0 and <= 20 } ||
            definition.GameExecutableNames is not { Length: > 0 and <= 10 } ||
            definition.RequiredValues is { Length: > 20 })
        {
            throw new ArgumentException("The game configuration recipe is invalid.");
        }
        ValidateRelativePath(definition.RelativePath);
        // Each process name must be a bare file name ending in .exe: "game.exe" passes, while
        // "bin\game.exe" fails because backslash is outside the character set.
        if (definition.GameExecutableNames.Any(name =>
                !Regex.IsMatch(name, @"^[A-Za-z0-9_!. -]+\.exe$", RegexOptions.IgnoreCase)))
        {
            throw new ArgumentException("Game process names must be bounded executable basenames.");
        }
        // Copies each edit's AllowedValues so the stored recipe shares no array with the caller.
        static GameConfigEdit Freeze(GameConfigEdit edit) => edit with
        {
            AllowedValues = edit.AllowedValues?.ToArray()
        };
        _definition = definition with
        {
            Edits = definition.Edits.Select(Freeze).ToArray(),
            RequiredValues = definition.RequiredValues?.Select(Freeze).ToArray(),
            GameExecutableNames = definition.GameExecutableNames.ToArray()
        };
        _eligibilityIdentity = eligibilityIdentity;
        // An injected store is used as given; trustedRoot and the relative path only matter when
        // the native store is built here.
        _store = store ?? new NativeGameConfigFileStore(trustedRoot, definition.RelativePath, definition.GameExecutableNames);
    }

    public string Key => "game-config:" + _definition.Id;
    public string Title => _definition.Title;

    /// <summary>
    /// The version is fixed at 1, and Parse rejects any other. Put detects changes by comparing
    /// this string output, so equal state must serialize to equal text.
    /// </summary>
    public string Read()
    {
        return Serialize(new GameConfigSnapshot(
            1,
            Key,
            _store.UserIdentity,
            _store.ResourceIdentity,
            _store.Read(),
            _eligibilityIdentity?.Invoke()));
    }

    /// <summary>
    /// Fails when the file does not exist yet, because edits only apply to existing bytes. The
    /// result keeps the snapshot's identity and metadata and replaces only the Base64 bytes.
    /// </summary>
    internal string Target(string before)
    {
        var snapshot = Parse(before);
        if (snapshot.File is null)
            throw new InvalidOperationException("The game has not created this configuration yet. Open its settings once, close it, and scan again.");
        var file = Convert.FromBase64String(snapshot.File.Bytes);
        var targetBytes = GameConfigFormat.Apply(
            file,
            _definition.Edits,
            _definition.RequiredValues,
            _definition.AllowGlobalSection,
            _definition.Dialect);
        return Serialize(snapshot with
        {
            File = snapshot.File with { Bytes = Convert.ToBase64String(targetBytes) }
        });
    }

    /// <summary>
    /// A value is desired when applying the recipe leaves its serialized form unchanged.
    /// </summary>
    internal bool IsDesired(string value) => Target(value) == value;

    public string Describe(string value)
    {
        var snapshot = Parse(value);
        if (snapshot.File is null) return "Game configuration absent";
        try
        {
            var values = GameConfigFormat.ReadValues(
                Convert.FromBase64String(snapshot.File.Bytes),
                _definition.Edits,
                _definition.RequiredValues,
                _definition.AllowGlobalSection,
                _definition.Dialect);
            // Relies on ReadValues returning one value per edit in edit order, since the label for
            // edit i reads values[i].
            return string.Join(" · ", _definition.Edits.Select((edit, index) => DescribePreference(edit.Key, values[index])));
        }
        catch (Exception error) when (error is InvalidDataException or ArgumentException or TimeoutException)
        {
            // Format, argument and timeout errors become a readable status line; any other
            // exception still propagates.
            return "Game configuration does not match the supported settings format";
        }
    }

    /// <summary>
    /// Recipe-specific checks come first, then key-only rules shared by all recipes, then the
    /// lowercase label table. A pair that matches nothing prints as key, space and value, as in
    /// "fov 90".
    /// </summary>
    private string DescribePreference(string key, string value)
    {
        if (_definition.Id == "dota-2-vsync-off" && key == "setting.mat_vsync")
            return value == "0"
                ? "VSync Off"
                : "VSync On";
        if (_definition.Id == "halo-infinite-hdr-off" && key == "value")
            return value == "0"
                ? "HDR output Off (SDR)"
                : "HDR output On";
        if (_definition.Id == "apex-low-model-detail" && key == "setting.r_lod_switch_scale")
            return "Model detail " + (value == "0.6" ? "Low (0.6)" : value == "0.8" ? "Medium (0.8)" : "High (1)");
        if (_definition.Id == "overwatch-vsync-off" && key == "VerticalSyncEnabled")
            return "VSync " + (value == "0" ? "Off (0)" : "On (1)");
        if (_definition.Id == "cs2-low-shader-detail" && key == "setting.shaderquality")
            return "Shader detail " + (value == "0" ? "Low (0)" : "High (1)");
        if (_definition.Id == "smite-vsync-off" && key == "UseVSync")
            return "VSync " + (value.Equals("True", StringComparison.OrdinalIgnoreCase) ? "On" : "Off");
        if (_definition.Id == "roblox-low-graphics-quality" && key == "SavedQualityLevel")
            return value == "0" ? "Graphics quality Automatic (0)" : "Graphics quality Manual level " + value;
        if (_definition.Id == "destiny-2-windowed-mode" && key == "window_mode")
            return value switch
            {
                "0" => "Window mode Windowed (0)",
                "1" => "Window mode Borderless windowed (1)",
                "2" => "Window mode Windowed fullscreen (2)",
                "3" => "Window mode Fullscreen (3)",
                _ => "Window mode " + value
            };
        if (_definition.Id.StartsWith("tf2-", StringComparison.Ordinal) &&
            key is "r_waterforceexpensive" or "pyro_dof")
            return (key == "r_waterforceexpensive" ? "Expensive water forcing " : "Pyrovision depth of field ") +
                (value == "1" ? "On (1)" : "Off (0)");
        if (_definition.Id.StartsWith("minecraft-java-", StringComparison.Ordinal))
            return key switch
            {
                "enableVsync" => "VSync " + (value == "true" ? "On" : "Off"),
                "entityShadows" => "Entity shadows " + (value == "true" ? "On" : "Off"),
                "particles" => "Particles " + (value == "2" ? "Minimal (2)" : value == "1" ? "Decreased (1)" : "All (0)"),
                _ => key + " " + value
            };
        if (_definition.Id.StartsWith("league-of-legends-", StringComparison.Ordinal) &&
            key is "EnableFXAA" or "WaitForVerticalSync")
            return (key == "EnableFXAA" ? "FXAA " : "VSync ") + (value == "1" ? "On" : "Off");
        if (_definition.Id.StartsWith("rocket-league-", StringComparison.Ordinal) &&
            key is "MotionBlur" or "DepthOfField")
            return (key == "MotionBlur" ? "Motion blur " : "Depth of field ") +
                (value.Equals("True", StringComparison.OrdinalIgnoreCase) ? "On" : "Off");
        // Values other than True or False are shown raw, so bUseVSync with "1" reads "VSync 1".
        if (key.Equals("bUseVSync", StringComparison.OrdinalIgnoreCase))
            return "VSync " + (value.Equals("True", StringComparison.OrdinalIgnoreCase) ? "On" :
                value.Equals("False", StringComparison.OrdinalIgnoreCase) ? "Off" : value);
        if (key.Equals("bMotionBlur", StringComparison.OrdinalIgnoreCase))
            return "Motion blur " + (value.Equals("True", StringComparison.OrdinalIgnoreCase) ? "On" :
                value.Equals("False", StringComparison.OrdinalIgnoreCase) ? "Off" : value);
        if (key.Equals("sg.ShadowQuality", StringComparison.OrdinalIgnoreCase) && value == "0" && _definition.Id.StartsWith("fortnite-", StringComparison.Ordinal))
            return "Shadows Off (0)";
        if (key.Equals("sg.ViewDistanceQuality", StringComparison.OrdinalIgnoreCase) && value == "0" && _definition.Id.StartsWith("fortnite-", StringComparison.Ordinal))
            return "View distance Near (0)";
        if (key is "MyPcSucks" or "LowResolution")
            return (key == "MyPcSucks" ? "Reduced effects " : "SD skin graphics ") + (value == "1" ? "On" : "Off");
        // Keys are matched case-insensitively. "0" reads "Low (0)" and any other value is appended
        // unchanged, so sg.TextureQuality "3" gives "Textures 3".
        var label = key.ToLowerInvariant() switch
        {
            "sg.shadowquality" => "Shadows",
            "sg.postprocessquality" => "Post processing",
            "sg.effectsquality" => "Effects",
            "sg.viewdistancequality" => "View distance",
            "sg.texturequality" => "Textures",
            _ => null
        };
        if (label is not null)
            return label + " " + (value == "0" ? "Low (0)" : value);
        return key + " " + value;
    }

    /// <summary>
    /// Only an in-place edit of an existing file is accepted, and value must be exactly
    /// Target(expected), so no bytes beyond what the recipe produces can be written.
    /// </summary>
    public void Write(string expected, string value)
    {
        var before = Parse(expected);
        var desired = Parse(value);
        if (before.File is null || desired.File is null || before.File.Identity != desired.File.Identity)
            throw new InvalidOperationException("Game configuration creation, deletion or replacement is not supported.");
        if (Target(expected) != value)
            throw new InvalidDataException("The requested change is outside the game configuration recipe.");
        Put(expected, before, desired);
    }

    /// <summary>
    /// Treats value as the original state and its recipe target as the applied state.
    /// RestorePrepared then recomputes the prepared target before anything is written.
    /// </summary>
    public void Restore(string expected, string value)
    {
        RestorePrepared(expected, value, Target(value), PrepareRestore(expected, value, Target(value)));
    }

    /// <summary>
    /// All three snapshots must hold a file with the same identity. GameConfigFormat.Restore
    /// combines the original, applied and current bytes. The result keeps the current snapshot's
    /// metadata so Put can compare it with a fresh read.
    /// </summary>
    public string PrepareRestore(string current, string original, string applied)
    {
        var currentSnapshot = Parse(current);
        var originalSnapshot = Parse(original);
        var appliedSnapshot = Parse(applied);
        if (currentSnapshot.File is null || originalSnapshot.File is null || appliedSnapshot.File is null ||
            currentSnapshot.File.Identity != originalSnapshot.File.Identity ||
            appliedSnapshot.File.Identity != originalSnapshot.File.Identity)
            throw new InvalidDataException("The saved game configuration does not match this recipe's applied state.");
        var restoredBytes = GameConfigFormat.Restore(
            Convert.FromBase64String(originalSnapshot.File.Bytes),
            Convert.FromBase64String(appliedSnapshot.File.Bytes),
            Convert.FromBase64String(currentSnapshot.File.Bytes),
            _definition.Edits,
            _definition.RequiredValues,
            _definition.AllowGlobalSection,
            _definition.Dialect);
        return Serialize(currentSnapshot with
        {
            File = currentSnapshot.File with { Bytes = Convert.ToBase64String(restoredBytes) }
        });
    }

    public void RestorePrepared(string expected, string original, string applied, string target)
    {
        // If the current file or the recipe's output differs from when target was prepared, this
        // aborts before the store is touched.
        if (PrepareRestore(expected, original, applied) != target)
            throw new InvalidDataException("The prepared game configuration restore target changed.");
        Put(expected, Parse(expected), Parse(target));
    }

    /// <summary>
    /// expected is compared as a string against a fresh Read, so any byte, identity or binding
    /// change since the caller's snapshot aborts with the file kept.
    /// </summary>
    private void Put(string expected, GameConfigSnapshot before, GameConfigSnapshot desired)
    {
        // EnsureStopped runs before the freshness check, and again before any rollback replace.
        _store.EnsureStopped();
        if (Read() != expected)
            throw new InvalidOperationException("The game configuration changed before the write. Its contents were kept.");
        try
        {
            _store.Replace(before.File!, Convert.FromBase64String(desired.File!.Bytes));
            // Verification compares the whole reread snapshot, identity included, against the
            // desired one.
            if (Read() != Serialize(desired))
                throw new InvalidOperationException("The exact game configuration could not be verified.");
        }
        catch (Exception error) when (OptimizationEngine.Recoverable(error))
        {
            try
            {
                // If the file holds the desired bytes, it is put back to the original and checked
                // again. If it still equals the original, nothing is written. Any third state is
                // left alone and reported.
                var current = _store.Read();
                if (current == desired.File)
                {
                    _store.EnsureStopped();
                    _store.Replace(current!, Convert.FromBase64String(before.File!.Bytes));
                    if (Read() != expected)
                        throw new IOException("Exact original-state verification failed.");
                }
                else if (current != before.File)
                {
                    throw new InvalidOperationException("Another writer changed the game configuration; automatic recovery refused.");
                }
            }
            catch (Exception recoveryError) when (OptimizationEngine.Recoverable(recoveryError))
            {
                // A failed recovery is wrapped with both messages and keeps the first error as the
                // inner exception. Non-recoverable errors from either stage propagate unchanged.
                throw new InvalidOperationException(
                    error.Message + " Recovery is incomplete: " + recoveryError.Message +
                    " The saved original remains in Activity.", error);
            }
            // Reached after a successful rollback or when the file never changed; the original
            // failure is rethrown with its stack.
            throw;
        }
    }

    internal GameConfigSnapshot Parse(string value)
    {
        // Length counts UTF-16 characters, so input over 4,194,304 characters is refused before
        // any JSON parsing.
        if (value.Length > 4 * 1024 * 1024) throw new InvalidDataException("The configuration snapshot is too large.");
        var snapshot = JsonSerializer.Deserialize<GameConfigSnapshot>(value) ??
                       throw new InvalidDataException("Missing game configuration snapshot.");
        // Each metadata field must equal this instance's current values. A present file needs a
        // non-blank identity of at most 160 characters and bytes whose decoded size is within
        // GameConfigFormat.MaxBytes. Invalid Base64 throws FormatException instead. A null file
        // passes and means the configuration is absent.
        if (snapshot.Version != 1 || snapshot.Resource != Key ||
            snapshot.User != _store.UserIdentity || snapshot.Location != _store.ResourceIdentity ||
            snapshot.Binding != _eligibilityIdentity?.Invoke() ||
            (snapshot.File is not null && (string.IsNullOrWhiteSpace(snapshot.File.Identity) ||
             snapshot.File.Identity.Length > 160 || snapshot.File.Bytes is null ||
             Convert.FromBase64String(snapshot.File.Bytes).Length > GameConfigFormat.MaxBytes)))
            throw new InvalidDataException("The configuration snapshot does not match this game, file or Windows user.");
        return snapshot;
    }

    /// <summary>
    /// Rejects rooted paths, colons, NUL and wildcards, and any segment that is empty, "." or "..",
    /// or ends in a dot or space. So "cfg/video.txt" passes, while "cfg//x", "../x" and "cfg./x"
    /// fail.
    /// </summary>
    internal static void ValidateRelativePath(string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) ||
            relative.IndexOfAny([':', '\0', '*', '?']) >= 0 ||
            relative.Split('/', '\\').Any(p =>
                p is "" or "." or ".." || p.EndsWith('.') || p.EndsWith(' ')))
            throw new ArgumentException("A game configuration must use a bounded relative path.");
    }

    /// <summary>
    /// Every snapshot is written with the same default options, which keeps the string comparisons
    /// in Put, IsDesired and RestorePrepared consistent.
    /// </summary>
    private static string Serialize(GameConfigSnapshot value) => JsonSerializer.Serialize(value);
}
