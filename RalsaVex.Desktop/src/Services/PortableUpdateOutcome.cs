namespace RalsaVex.Desktop.Services;

/// <summary>
/// Tally of a portable-update pass — how many portable installs
/// were attempted, updated, failed, or had no update available.
/// </summary>
public readonly record struct PortableUpdateOutcome(
    int Attempted,
    int Updated,
    int Failed,
    int Unavailable)
{
    /// <summary>
    /// All-zero tally for a pass that touched no installs; every Any* flag is false.
    /// </summary>
    public static PortableUpdateOutcome Nothing => new(0, 0, 0, 0);

    public bool AnyFailed => this.Failed > 0;

    public bool AnyUpdated => this.Updated > 0;

    public bool AnyUnavailable => this.Unavailable > 0;
}
