/*
 * Holds one startup item for display: fixed data read from the registry or a startup folder, plus
 * a selection flag. Selection is also exposed as a 0/1 index for binding. Only enabled,
 * unprotected entries from the per-user registry can be selected.
 */
using System.Windows.Media;
using Talvidor.App.Common;

namespace Talvidor.App.Monitoring;

/// <summary>
/// Keeps the command together with its registry value kind.
/// </summary>
internal sealed record StartupRegistrySnapshot(string Command, Microsoft.Win32.RegistryValueKind Kind);

public sealed class StartupEntry : ObservableObject
{
    private bool _selected;

    public required string ValueName { get; init; }
    public required string DisplayName { get; init; }
    public required string Command { get; init; }
    internal StartupRegistrySnapshot? RegistrySnapshot { get; init; }
    public string? ExecutablePath { get; init; }
    public string? Publisher { get; init; }
    public required StartupSource Source { get; init; }
    public required bool Enabled { get; init; }
    public required bool IsProtected { get; init; }
    public ImageSource? Icon { get; set; }
    /// <summary>
    /// Protection takes precedence, so a protected disabled entry still reads "Keep enabled".
    /// </summary>
    public string StatusText => IsProtected ? "Keep enabled" : Enabled ? "Enabled" : "Disabled";

    /// <summary>
    /// Any source value not listed falls through to "All users".
    /// </summary>
    public string SourceText => Source switch
    {
        StartupSource.UserRegistry => "This user",
        StartupSource.UserFolder => "Startup folder",
        StartupSource.CommonFolder => "Startup folder · all users",
        _ => "All users",
    };

    public bool IsSelected
    {
        get => _selected;
        set
        {
            // Asking to select an entry that cannot be selected stores false; ChangeIndex is
            // announced only when SetField reports a change.
            if (SetField(ref _selected, value && CanSelect))
                OnPropertyChanged(nameof(ChangeIndex));
        }
    }

    public bool CanSelect =>
        Enabled
        && !IsProtected
        && Source == StartupSource.UserRegistry;

    public int ChangeIndex
    {
        // A selected entry reads 1; writing 1 selects it and any other number deselects it.
        get => IsSelected ? 1 : 0;
        set => IsSelected = value == 1;
    }
}
