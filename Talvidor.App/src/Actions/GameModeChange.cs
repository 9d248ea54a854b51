namespace Talvidor.App.Actions;

/// <summary>Reversible per-user Windows Game Mode transition with both retained endpoints.</summary>
public sealed record GameModeChange(
    Guid Id,
    DateTimeOffset CreatedAt,
    GameModeValue Before,
    ChangeState State,
    DateTimeOffset UpdatedAt,
    string Message)
{
    /// <summary>Local time.</summary>
    public string TimeText => CreatedAt.ToLocalTime().ToString("g");

    /// <summary>Before state.</summary>
    public string BeforeText => Before.Display;

    /// <summary>After state.</summary>
    public string AfterText => "On";

    /// <summary>Restored marker.</summary>
    public bool CanRestore => State != ChangeState.Restored;

    /// <summary>Clear state label.</summary>
    public string StatusText => State switch
    {
        ChangeState.Verified => "Applied and verified",
        ChangeState.Restored => "Restored and verified",
        ChangeState.Applying => "Apply interrupted · review and restore",
        ChangeState.Restoring => "Restore interrupted · review and retry",
        ChangeState.ApplyFailed => "Apply needs attention",
        _ => "Restore needs attention",
    };
}
