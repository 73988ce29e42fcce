namespace RalsaVex.Desktop.Services;

/// <summary>
/// Outcome of a self-update decision pass. The caller branches on this to surface UI.
/// </summary>
public enum SelfUpdateDecision
{
    /// <summary>A newer build is due and will be downloaded.</summary>
    WillDownload,

    /// <summary>No newer build is advertised on the manifest — nothing to do.</summary>
    UpToDate,

    /// <summary>The advertised update is already staged on disk.</summary>
    StagedAlready,

    /// <summary>Newer than LastKnownGood but still in the dwell window — caller retries on a later open.</summary>
    DwellWait,

    /// <summary>Newer + dwell elapsed but this host is outside its cohort slice.</summary>
    CohortWait,

    /// <summary>Metered / don't-auto-update — caller skips app self-update (manual only).</summary>
    MeteredSkip,

    /// <summary>Insufficient free space for download + verify — caller skips app self-update (manual only).</summary>
    DiskSkip,

    /// <summary>This build is latched — no self-update.</summary>
    Latched,

    /// <summary>Mutex held by another process — caller retries later.</summary>
    GateBusy,

    /// <summary>The running host is not the canonical install — no self-update.</summary>
    NotCanonical,

    /// <summary>Host or publisher failure (manifest unavailable, download truncated, SHA mismatch, etc.).</summary>
    Unusable
}
