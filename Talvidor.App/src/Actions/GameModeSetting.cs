/*
 * Reads and writes the current user's Game Mode registry value, which is either a DWORD that is
 * present or no value at all. GameModeValue treats an absent value or 1 as enabled. Read maps a
 * missing key or value to (false, 0) and rejects any other kind or number. Write sets the DWORD,
 * or deletes the value to return to the absent state.
 */
using Microsoft.Win32;

namespace Talvidor.App.Actions;

/// <summary>Reversible current-user Windows Game Mode value.</summary>
public sealed record GameModeValue(bool Exists, int Value)
{
    /// <summary>Unset and one are the supported enabled states.</summary>
    public bool Enabled => !Exists || Value is 1;

    /// <summary>Plain-language current state.</summary>
    public string Display => !Exists
        ? "On (Windows default)"
        : Enabled ? "On" : "Off";

    /// <summary>
    /// Only (true, 0), (true, 1) and (false, 0) pass, which are exactly the results Read can
    /// return, so any value that was read can be written back.
    /// </summary>
    internal bool Valid => Value is 0 or 1 && (Exists || Value is 0);

    /// <summary>The classic explicit enabled state.</summary>
    public static readonly GameModeValue On = new(true, 1);
}

internal sealed class GameModeSetting : IGameModeSetting
{
    internal const string KeyPath = @"Software\Microsoft\GameBar";
    internal const string ValueName = "AutoGameModeEnabled";

    /// <inheritdoc />
    public GameModeValue Read()
    {
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
        // Value names are compared ignoring case, as registry lookups do.
        if (key is null || !key.GetValueNames().Contains(ValueName, StringComparer.OrdinalIgnoreCase))
        {
            return new(false, 0);
        }
        // A value that is not a DWORD, or a number other than 0 or 1, is refused rather than
        // interpreted.
        if (key.GetValueKind(ValueName) != RegistryValueKind.DWord
            || key.GetValue(ValueName) is not int value || value is not (0 or 1))
        {
            throw new InvalidOperationException("Game Mode has an unsupported value. Open Windows Settings to review it.");
        }
        return new(true, value);
    }

    /// <inheritdoc />
    public void Write(GameModeValue value)
    {
        if (!value.Valid)
        {
            throw new InvalidOperationException("Unsupported Game Mode value.");
        }
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath, writable: true);
        if (value.Exists)
        {
            key.SetValue(ValueName, value.Value, RegistryValueKind.DWord);
        }
        else
        {
            // Absent means the Windows default, so restoring that state deletes the value; an
            // already missing value is not an error.
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        key.Flush();
    }
}
