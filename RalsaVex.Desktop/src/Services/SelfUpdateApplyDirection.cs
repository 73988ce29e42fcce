namespace RalsaVex.Desktop.Services;

/// <summary>
/// Which direction a pending self-update apply resolves to. The caller dispatches on this to
/// skip self-spawn for the no-op case, or to spawn with the right swap flag for upgrade/rollback.
/// </summary>
public enum SelfUpdateApplyDirection
{
    /// <summary>Nothing to swap.</summary>
    None,

    /// <summary>Upgrade candidate is on disk; spawn <c>--swap-update</c>.</summary>
    Upgrade,

    /// <summary>Backup is on disk; spawn <c>--swap-rollback</c>.</summary>
    Rollback
}
