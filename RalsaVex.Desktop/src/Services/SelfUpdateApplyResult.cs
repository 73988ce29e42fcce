namespace RalsaVex.Desktop.Services;

/// <summary>
/// Outcome of applying a pending self-update.
/// </summary>
public enum SelfUpdateApplyResult
{
    /// <summary>No pending update to apply.</summary>
    NothingToDo,

    /// <summary>The pending update was discarded.</summary>
    Discarded,

    /// <summary>The update was applied.</summary>
    Applied,

    /// <summary>The update was rolled back.</summary>
    RolledBack,

    /// <summary>Rolling back the update failed.</summary>
    RollbackFailed
}
