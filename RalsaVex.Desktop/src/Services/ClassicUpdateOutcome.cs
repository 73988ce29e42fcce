namespace RalsaVex.Desktop.Services;

/// <summary>
/// Tally of a classic-tier update pass — how many products
/// were attempted, verified, or failed.
/// </summary>
public readonly record struct ClassicUpdateOutcome(
    int Attempted,
    int Verified,
    int Failed)
{
    /// <summary>
    /// All-zero tally, for a pass that touched no products.
    /// </summary>
    public static ClassicUpdateOutcome Nothing => new(0, 0, 0);

    public bool AnyFailed => this.Failed > 0;

    public bool AnyVerified => this.Verified > 0;
}
