namespace RalsaVex.Desktop.Models;

/// <summary>
/// Why an Apply's admin refresh did or did not put a binary on disk.
/// </summary>
public enum AdminArtifactState
{
    /// <summary>
    /// The refresh code path was never reached. Renders as neutral.
    /// </summary>
    NotAttempted,

    /// <summary>
    /// The new binary is on disk this Apply.
    /// </summary>
    Available,

    /// <summary>
    /// No admin binary is offered for the product. Indicates server-side state, not a client
    /// error — distinct from a failure.
    /// </summary>
    Unavailable
}
