namespace RalsaVex.Desktop.Services;

/// <summary>
/// Result of one apply attempt at start: result, direction, the running and staged versions,
/// the reason when nothing was applied, and the elapsed time.
/// </summary>
public sealed record SelfUpdateApplyOutcome(
    SelfUpdateApplyResult Result,
    SelfUpdateApplyDirection Direction,
    string? FromVersion,
    string? ToVersion,
    string? Reason,
    TimeSpan Elapsed);
