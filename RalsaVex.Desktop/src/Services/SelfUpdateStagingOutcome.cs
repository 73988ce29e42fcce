namespace RalsaVex.Desktop.Services;

/// <summary>
/// Result of one staging check: decision, offered release, download size,
/// elapsed time and failure reason.
/// </summary>
public sealed record SelfUpdateStagingOutcome(
    SelfUpdateDecision Decision,
    string? OfferedVersion,
    string? OfferedSha256,
    long SizeBytes,
    TimeSpan Elapsed,
    string? FailureReason);
