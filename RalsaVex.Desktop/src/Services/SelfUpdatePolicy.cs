using System.Security.Cryptography;
using System.Text;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Pure decisions for the hands-free staging loop: cohort gating, dwell, the
/// failure latch, staleness, and the apply-time version comparison. No I/O,
/// no clock (callers pass a timestamp).
/// </summary>
public static class SelfUpdatePolicy
{
    /// <summary>Dwell before a newly seen release becomes stageable.</summary>
    public const int DwellHours = 24;

    /// <summary>Consecutive verify/apply failures that trip the latch.</summary>
    public const int MaxConsecutiveFailures = 3;

    /// <summary>How long a latched artifact stays blocked.</summary>
    public const int LatchHours = 24;

    /// <summary>Required free disk as a multiple of the download size.</summary>
    public const long DiskHeadroomFactor = 3;

    /// <summary>Age after which a staged image is discarded unapplied.</summary>
    public const int StagedMaxAgeDays = 10;

    /// <summary>
    /// Fraction of the fleet allowed to hold a release, widening with time:
    /// 0 during the dwell, 10% on the second day, 50% on the third, everyone
    /// after that. A held machine is simply not offered this round.
    /// </summary>
    public static int CohortCeilingPercent(double hoursSinceFirstSeen) => hoursSinceFirstSeen switch
    {
        < DwellHours => 0,
        < DwellHours * 2 => 10,
        < DwellHours * 3 => 50,
        _ => 100,
    };

    /// <summary>
    /// Stable per-client value in [0,100), derived from the client's cohort
    /// seed and the release hash rather than any user id.
    /// </summary>
    public static int CohortPercentile(string cohortSeed, string sha256)
    {
        var input = Encoding.UTF8.GetBytes(cohortSeed + "\n" + sha256);
        var hash = SHA256.HashData(input);
        // Takes the first two hash bytes as 0..65535, then reduces modulo 100. Example: bytes
        // 0x12, 0x34 give 4660, which is percentile 60. The modulo slightly favours low
        // percentiles.
        var value = (hash[0] << 8) | hash[1];
        return value % 100;
    }

    /// <summary>
    /// Strict less-than: percentile 10 is outside a 10% ceiling, so at 10% exactly percentiles 0 to
    /// 9 pass.
    /// </summary>
    public static bool CohortAllows(string cohortSeed, string sha256, double hoursSinceFirstSeen) =>
        CohortPercentile(cohortSeed, sha256) < CohortCeilingPercent(hoursSinceFirstSeen);

    /// <summary>
    /// Decide whether to download now. Order is meaningful: cheap precondition
    /// first, then "already have it", then the safety latch, then dwell, then
    /// cohort, then conditions that only defer.
    /// </summary>
    public static SelfUpdateDecision DecideStaging(
        SelfUpdateState state,
        bool processIsCanonical,
        string? offeredSha256,
        string offeredVersion,
        string runningVersion,
        bool meteredConnection,
        long availableDiskBytes,
        long artifactSizeBytes,
        DateTimeOffset now)
    {
        if (!processIsCanonical)
            return SelfUpdateDecision.NotCanonical;
        if (string.IsNullOrWhiteSpace(offeredSha256))
            return SelfUpdateDecision.Unusable;
        if (!VersionHelper.TryParse(offeredVersion, out _))
            return SelfUpdateDecision.Unusable;

        // A parse failure on the running version is not checked here, so the comparison decides on
        // its own. Equal or older offers never stage.
        if (VersionHelper.CompareNormalized(offeredVersion, runningVersion) <= 0)
            return SelfUpdateDecision.UpToDate;

        // Checked before the latch and dwell so an already staged release is not downloaded again.
        if (string.Equals(state.StagedSha256, offeredSha256, StringComparison.OrdinalIgnoreCase))
            return SelfUpdateDecision.StagedAlready;

        if (state.IsLatchedFor(offeredSha256, now))
            return SelfUpdateDecision.Latched;

        // Records the first sighting and returns the earliest time seen. Dwell and cohort both
        // measure from it, so later checks do not restart the clock.
        var firstSeen = state.NoteFirstSeen(offeredSha256, now);
        var hours = (now - firstSeen).TotalHours;

        if (hours < DwellHours)
            return SelfUpdateDecision.DwellWait;

        // Only reached at 24 hours or more, so the ceiling here is 10, 50 or 100 and never the
        // dwell value of 0.
        if (!CohortAllows(state.CohortSeed, offeredSha256, hours))
            return SelfUpdateDecision.CohortWait;

        if (meteredConnection)
            return SelfUpdateDecision.MeteredSkip;

        // A size of 0 or less skips the disk check. Example: a 200 MB artifact needs at least 600
        // MB free.
        if (artifactSizeBytes > 0 && availableDiskBytes < artifactSizeBytes * DiskHeadroomFactor)
            return SelfUpdateDecision.DiskSkip;

        return SelfUpdateDecision.WillDownload;
    }

    /// <summary>
    /// Apply-time version decision. <paramref name="stagedVersion"/> is the
    /// receipt installer's version — already authenticated, so safe to weigh.
    /// An upgrade is always a forward move; a rollback additionally requires a
    /// release sequence newer than the per-client floor, which a replayed
    /// downgrade cannot supply.
    /// </summary>
    public static SelfUpdateApplyDirection DecideApply(
        string stagedVersion,
        string runningVersion,
        long stagedReleaseSequence,
        long appliedReleaseSequence)
    {
        if (!VersionHelper.TryParse(stagedVersion, out _)) return SelfUpdateApplyDirection.None;
        if (!VersionHelper.TryParse(runningVersion, out _)) return SelfUpdateApplyDirection.None;

        var cmp = VersionHelper.CompareNormalized(stagedVersion, runningVersion);
        if (cmp > 0) return SelfUpdateApplyDirection.Upgrade;
        if (cmp == 0) return SelfUpdateApplyDirection.None;

        // Strictly older: a rollback only if the staged release sequence is
        // newer than anything this client has verified.
        return stagedReleaseSequence <= appliedReleaseSequence
            ? SelfUpdateApplyDirection.None
            : SelfUpdateApplyDirection.Rollback;
    }

    public static bool StagedIsStale(DateTimeOffset stagedAt, DateTimeOffset now) =>
        (now - stagedAt).TotalDays >= StagedMaxAgeDays;
}
