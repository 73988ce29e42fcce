using System.IO;
using System.Globalization;
using RalsaVex.UpdateContract;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// The moment the staged image becomes the canonical executable:
///
///   verify receipt -> rename running aside -> rename staged into place ->
///     verify in place -> promote the bootstrapper receipt -> persist state
///
/// The old image is renamed, never overwritten, because it is file-locked
/// while running.
///
/// The bootstrapper receipt is backed up before it is replaced and is
/// restored together with the image if a later step fails.
/// </summary>
public sealed class SelfUpdateApplyService
{
    // Short retry schedule for moves that hit a transient file lock.
    private static readonly int[] RetryDelaysMs = [100, 250, 500, 1000, 1500];

    private readonly TrustedKeyStore _trustedKeys;
    private readonly TimeProvider _time;
    private readonly string _canonicalPath;
    private readonly string _stagedPath;
    private readonly string _receiptPath;
    private readonly string _statePath;
    private readonly string _lockPath;
    private readonly string _bootstrapperLockPath;
    private readonly string _manifestCacheReceiptPath;
    private readonly string _bootstrapperReceiptPath;
    private readonly Func<bool> _isCanonicalProcess;
    private readonly string? _runningVersion;

    public SelfUpdateApplyService()
        : this(TrustedKeyStore.LoadEmbeddedDefault(), TimeProvider.System,
            AppPaths.CanonicalInstallerExecutablePath,
            AppPaths.SelfUpdateStagedInstallerPath, AppPaths.SelfUpdateReceiptPath,
            AppPaths.SelfUpdateStatePath, AppPaths.SelfUpdateLockPath,
            AppPaths.BootstrapperInstanceLockPath,
            AppPaths.ManifestCacheReceiptPath, AppPaths.BootstrapperVerifiedInstallerReceiptPath)
    {
    }

    internal SelfUpdateApplyService(TrustedKeyStore trustedKeys, TimeProvider time,
        string canonicalPath, string stagedPath, string receiptPath, string statePath, string lockPath,
        string bootstrapperLockPath, string manifestCacheReceiptPath, string bootstrapperReceiptPath,
        Func<bool>? isCanonicalProcess = null, string? runningVersion = null)
    {
        _trustedKeys = trustedKeys;
        _time = time;
        _canonicalPath = canonicalPath;
        _stagedPath = stagedPath;
        _receiptPath = receiptPath;
        _statePath = statePath;
        _lockPath = lockPath;
        _bootstrapperLockPath = bootstrapperLockPath;
        _manifestCacheReceiptPath = manifestCacheReceiptPath;
        _bootstrapperReceiptPath = bootstrapperReceiptPath;
        _isCanonicalProcess = isCanonicalProcess ?? SelfUpdateStagingService.IsCanonicalProcess;
        _runningVersion = runningVersion;
    }

    /// <summary>
    /// Restore the canonical file from its newest displaced copy when it is
    /// missing.
    /// </summary>
    public void RecoverCanonicalIfMissing()
    {
        try
        {
            if (File.Exists(_canonicalPath)) return;
            var directory = Path.GetDirectoryName(_canonicalPath)!;
            var prefix = Path.GetFileName(_canonicalPath) + ".previous-";
            // Chooses by last write time rather than by the tick stamp in the name. A missing
            // directory throws here and is only logged.
            var newest = Directory.EnumerateFiles(directory, prefix + "*")
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
            if (newest is null) return;
            if (TryMoveWithRetry(newest, _canonicalPath))
                AppLogger.Instance.Warn("[self-update] canonical image was missing; restored "
                    + Path.GetFileName(newest) + ".");
        }
        catch (Exception ex)
        {
            AppLogger.Instance.Error(ex, "[self-update] canonical recovery failed");
        }
    }

    /// <summary>
    /// Delete images and receipt backups displaced by earlier applies. Never
    /// while the canonical file itself is absent.
    /// </summary>
    public void PurgeDisplacedImages()
    {
        try
        {
            // Without a canonical file the displaced copies may be the only way back, so nothing
            // is deleted. RecoverCanonicalIfMissing handles that case.
            if (!File.Exists(_canonicalPath)) return;
            var directory = Path.GetDirectoryName(_canonicalPath)!;
            foreach (var pattern in new[] { ".previous-*", ".rejected-*" })
            {
                foreach (var file in Directory.EnumerateFiles(directory,
                    Path.GetFileName(_canonicalPath) + pattern))
                    TryDelete(file);
            }

            var receiptDirectory = Path.GetDirectoryName(_bootstrapperReceiptPath)!;
            var receiptBackupPrefix = Path.GetFileName(_bootstrapperReceiptPath) + ".previous-";
            foreach (var file in Directory.EnumerateFiles(receiptDirectory, receiptBackupPrefix + "*"))
                TryDelete(file);
        }
        catch (Exception)
        {
            // Best effort: leftovers are reaped on the next run.
        }
    }

    /// <summary>
    /// Holds the migration transaction gate across the whole
    /// verify -> switch window.
    /// </summary>
    public async Task<SelfUpdateApplyOutcome> TryApplyAsync(CancellationToken ct)
    {
        var started = _time.GetUtcNow();
        var running = _runningVersion ?? VersionInfo.GetAppVersionString();
        try
        {
            if (!_isCanonicalProcess())
                return Nothing(started, "not_canonical");

            var state = SelfUpdateState.Load(_statePath);
            // Image and receipt must both be present. A half-staged pair clears the recorded hash
            // so staging can start over.
            if (!File.Exists(_stagedPath) || !File.Exists(_receiptPath))
            {
                if (state.StagedSha256 is not null)
                {
                    state.ClearStaged();
                    state.Save(_statePath);
                }
                return Nothing(started, "nothing_staged");
            }

            // A missing StagedAtUtc never expires, so only staged state with a timestamp ages out.
            if (state.StagedAtUtc is { } stagedAt
                && SelfUpdatePolicy.StagedIsStale(stagedAt, _time.GetUtcNow()))
            {
                DiscardStaged(state);
                return Discard(started, "expired_receipt");
            }

            FileStream gate;
            // A busy gate is reported as nothing to do, not as a failure, and the next tick tries
            // again.
            try { gate = BootstrapperMigrationTransactionGate.Acquire(_lockPath); }
            catch (UpdateSecurityException) { return Nothing(started, "gate_busy"); }
            using (gate)
            {
                // Probed while holding the gate.
                if (BootstrapperIsRunning())
                    return Nothing(started, "bootstrapper_busy");

                // Verify the receipt against the higher of the applied floor and
                // the live manifest-cache sequence; a staged release older than
                // the cache is superseded.
                var liveSequence = await ReadManifestCacheSequenceAsync(ct);
                // Example: applied floor 40 and live cache 42 give a floor of 42. The verification
                // may reject a receipt whose sequence is below that floor, and such rejections
                // land in the generic catch as "verify_failed".
                var cacheFloor = Math.Max(state.AppliedReleaseSequence, liveSequence);
                var receiptStore = new VerifiedCacheReceiptStore(_receiptPath, _trustedKeys);
                var cached = await receiptStore
                    .LoadAndVerifyInstallerAsync(_stagedPath, cacheFloor, ct);
                // Kept as its own check because the cache can be newer than the applied floor. A
                // verified receipt older than the live cache is discarded, not applied.
                if (cached.VerifiedManifest.ReleaseSequence < liveSequence)
                {
                    DiscardStaged(state);
                    return Discard(started, "superseded");
                }

                var stagedVersion = cached.Installer.Version;
                var direction = SelfUpdatePolicy.DecideApply(
                    stagedVersion, running,
                    cached.VerifiedManifest.ReleaseSequence, cacheFloor);

                // A rollback requires the persisted "loaded cleanly" flag.
                if (direction == SelfUpdateApplyDirection.Rollback && !state.LoadedCleanly)
                {
                    DiscardStaged(state);
                    return Discard(started, "rollback_without_floor");
                }
                if (direction == SelfUpdateApplyDirection.None)
                {
                    DiscardStaged(state);
                    return Discard(started, "already_current");
                }

                return await PromoteAsync(cached, state, running, stagedVersion,
                    direction, started);
            }
        }
        catch (OperationCanceledException)
        {
            return Nothing(started, "cancelled");
        }
        catch (Exception ex)
        {
            // Every failure here happens before any file is moved, so the canonical image is
            // unchanged.
            AppLogger.Instance.Warn("[self-update] apply aborted before any change: "
                + ex.GetType().Name);
            return Nothing(started, "verify_failed");
        }
    }

    private async Task<SelfUpdateApplyOutcome> PromoteAsync(VerifiedCachedInstaller cached,
        SelfUpdateState state, string running, string staged,
        SelfUpdateApplyDirection direction, DateTimeOffset started)
    {
        // One tick stamp names both the displaced image and the receipt backup, so a rollback
        // pairs them. Later applies get distinct names, and RecoverCanonicalIfMissing picks the
        // newest by last write time.
        var stamp = _time.GetUtcNow().Ticks.ToString(CultureInfo.InvariantCulture);
        var previous = _canonicalPath + ".previous-" + stamp;
        var receiptBackup = _bootstrapperReceiptPath + ".previous-" + stamp;
        var movedAside = false;
        // Both flags drive RollBack: movedAside says whether the canonical path was displaced, and
        // receiptBackedUp says whether a prior bootstrapper receipt exists to restore.
        var receiptBackedUp = false;

        try
        {
            // Rename, not copy or overwrite: the running image is file-locked, and a move leaves
            // the old bytes intact for RollBack.
            if (!TryMoveWithRetry(_canonicalPath, previous))
                throw new IOException("Could not move the running image aside.");
            movedAside = true;

            // If this move fails, the canonical path is empty. RollBack sees movedAside and moves
            // the previous image straight back.
            if (!TryMoveWithRetry(_stagedPath, _canonicalPath))
                throw new IOException("Could not move the staged image into place.");

            // Verify the image now in place; a failure here rolls back rather
            // than leaving an unverified canonical file.
            await ArtifactVerifier
                .VerifyFileAsync(_canonicalPath, cached.Installer,
                    cached.ArtifactSignatureBytes, _trustedKeys);

            // Back up the exact receipt being replaced, if any, and roll it
            // back with the image if a later step fails.
            receiptBackedUp = PromoteBootstrapperReceipt(receiptBackup);

            // State is persisted only after the image and receipt are both in place. A crash
            // before this leaves the old AppliedReleaseSequence, so the floor never moves ahead of
            // what is installed.
            state.AppliedReleaseSequence = cached.VerifiedManifest.ReleaseSequence;
            state.ClearStaged();
            state.Save(_statePath);
            TryDelete(_receiptPath);

            AppLogger.Instance.Info($"[self-update] applied {running} -> {staged} ({direction}).");
            return new SelfUpdateApplyOutcome(SelfUpdateApplyResult.Applied, direction,
                running, staged, null, _time.GetUtcNow() - started);
        }
        catch (Exception ex)
        {
            AppLogger.Instance.Error(ex, "[self-update] promotion failed; rolling back");
            var rolledBack = RollBack(previous, movedAside, receiptBackup, receiptBackedUp);
            // A null installer hash is recorded as an empty key. The failure still counts toward
            // the latch, and staging is cleared so the same files are not retried.
            state.RecordFailure(cached.Installer.Sha256 ?? "", _time.GetUtcNow());
            state.ClearStaged();
            state.Save(_statePath);
            TryDelete(_receiptPath);
            return new SelfUpdateApplyOutcome(
                rolledBack ? SelfUpdateApplyResult.RolledBack : SelfUpdateApplyResult.RollbackFailed,
                direction, running, staged,
                rolledBack ? "verify_failed" : "rollback_failed",
                _time.GetUtcNow() - started);
        }
    }

    /// <summary>
    /// Restore the previous image. The rejected staged file is kept under a
    /// distinct name and purged on the next run. The installer receipt is
    /// restored before the image move, so it names the image that is
    /// canonical again.
    /// </summary>
    private bool RollBack(string previous, bool movedAside, string receiptBackup, bool receiptBackedUp)
    {
        // With nothing moved aside, the canonical image is untouched and counts as rolled back.
        if (!movedAside) return true; // nothing was displaced
        try
        {
            // The receipt is restored first so that, once the old image is back, the bootstrapper
            // receipt matches it. The result of this move is not checked.
            if (receiptBackedUp && File.Exists(receiptBackup))
            {
                // Replace the new receipt with the initial one before
                // restoring the image.
                TryMoveWithRetry(receiptBackup, _bootstrapperReceiptPath, overwrite: true);
            }

            // The rejected file gets its own ".rejected-" name, so moving the previous image back
            // needs no overwrite. PurgeDisplacedImages deletes it later.
            if (File.Exists(_canonicalPath) &&
                !TryMoveWithRetry(_canonicalPath,
                    _canonicalPath + ".rejected-" + _time.GetUtcNow().Ticks.ToString(CultureInfo.InvariantCulture)))
            {
                return false;
            }

            return TryMoveWithRetry(previous, _canonicalPath);
        }
        catch (Exception ex)
        {
            AppLogger.Instance.Error(ex, "[self-update] ROLLBACK FAILED");
            return false;
        }
    }

    private bool PromoteBootstrapperReceipt(string backupPath)
    {
        try
        {
            var hadPrevious = File.Exists(_bootstrapperReceiptPath);
            if (hadPrevious)
                File.Copy(_bootstrapperReceiptPath, backupPath, overwrite: true);

            // `_canonicalPath` now contains the verified target image.
            File.Copy(_receiptPath, _bootstrapperReceiptPath, overwrite: true);
            // Returns true only when an earlier receipt was copied to the backup. With no prior
            // receipt there is nothing to restore, and the promoted receipt stays even after a
            // rollback.
            return hadPrevious;
        }
        catch (Exception ex)
        {
            // Wrapped as IOException so PromoteAsync's catch rolls back the image as well.
            throw new IOException("Could not promote the installer receipt.", ex);
        }
    }

    private static bool TryMoveWithRetry(string from, string to, bool overwrite = false)
    {
        // Up to six attempts: five retries with waits of 100, 250, 500, 1000 and 1500 ms (3.35 s
        // in total, blocking the thread), then the final error is logged and false returned.
        for (var i = 0; ; i++)
        {
            try
            {
                File.Move(from, to, overwrite);
                return true;
            }
            catch (Exception) when (i < RetryDelaysMs.Length)
            {
                Thread.Sleep(RetryDelaysMs[i]);
            }
            catch (Exception ex)
            {
                AppLogger.Instance.Error(ex, "[self-update] move failed: " + Path.GetFileName(from));
                return false;
            }
        }
    }

    private bool BootstrapperIsRunning()
    {
        try
        {
            if (!File.Exists(_bootstrapperLockPath)) return false;
            // FileShare.None fails while any other handle is open, and an open handle means the
            // bootstrapper holds its instance lock. A missing file or an unrelated error counts as
            // not running.
            using var s = new FileStream(_bootstrapperLockPath, FileMode.Open,
                FileAccess.Read, FileShare.None);
            return false;
        }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
        catch (Exception) { return false; }
    }

    private async Task<long> ReadManifestCacheSequenceAsync(CancellationToken ct)
    {
        try
        {
            // A cache that fails verification reports no floor.
            var cache = new VerifiedManifestCacheStore(_manifestCacheReceiptPath, _trustedKeys);
            return await cache.GetVerifiedReleaseSequenceAsync(ct);
        }
        catch (Exception)
        {
            // Any failure yields 0, which leaves the applied floor in charge in TryApplyAsync.
            return 0;
        }
    }

    private void DiscardStaged(SelfUpdateState state)
    {
        TryDelete(_stagedPath);
        TryDelete(_receiptPath);
        state.ClearStaged();
        state.Save(_statePath);
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    private SelfUpdateApplyOutcome Nothing(DateTimeOffset started, string reason) =>
        new(SelfUpdateApplyResult.NothingToDo, SelfUpdateApplyDirection.None,
            null, null, reason, _time.GetUtcNow() - started);

    private SelfUpdateApplyOutcome Discard(DateTimeOffset started, string reason) =>
        new(SelfUpdateApplyResult.Discarded, SelfUpdateApplyDirection.None,
            null, null, reason, _time.GetUtcNow() - started);
}
