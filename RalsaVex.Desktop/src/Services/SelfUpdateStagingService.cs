/*
 * Decides whether to fetch a newer desktop installer and, when the policy allows it, downloads and
 * verifies it into a staging path for the next launch. TryStageAsync reads the JSON ledger and
 * returns early unless this process runs from the installed executable. It then takes a file lock,
 * loads the verified manifest and asks SelfUpdatePolicy for a decision. Only a WillDownload
 * decision reaches the signed-artifact downloader and receipt store, and every exit returns an
 * outcome built by Done with the elapsed time. The ledger is saved after the seed is minted, after
 * the policy decides, and after a success or failure, so later runs see the counts and latches.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalsaVex.Desktop.Models;
using RalsaVex.UpdateContract;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Carries out the self-update decision (pure:
/// <see cref="SelfUpdatePolicy"/>) off the UI thread: load the verified
/// manifest inside the lock, download + verify the installer into the
/// staging path, and record the outcome. Failure is never surfaced to the
/// user — it is logged and recorded in the ledger.
/// </summary>
public sealed class SelfUpdateStagingService
{
    /// <summary>
    /// Returns the signature-verified manifest; it is injected so the flow can run without the
    /// network.
    /// </summary>
    private readonly Func<CancellationToken, Task<ManifestClient.VerifiedManifestLoad>> _loadManifest;
    private readonly SignedArtifactDownloadService _downloader;
    private readonly TrustedKeyStore _trustedKeys;
    private readonly Func<bool> _isMetered;
    private readonly TimeProvider _time;
    private readonly string _stagedPath;
    private readonly string _receiptPath;
    private readonly string _statePath;
    private readonly string _lockPath;
    /// <summary>
    /// Set to IsCanonicalProcess when the internal constructor receives null.
    /// </summary>
    private readonly Func<bool> _isCanonicalProcess;

    /// <summary>
    /// Production wiring — every collaborator is injectable so the whole
    /// flow can be driven in-process.
    /// </summary>
    public SelfUpdateStagingService()
        : this(
            ct => new ManifestClient().LoadVerifiedAsync(ct),
            new SignedArtifactDownloadService(),
            TrustedKeyStore.LoadEmbeddedDefault(),
            NetworkCostProbe.IsMetered,
            TimeProvider.System,
            AppPaths.SelfUpdateStagedInstallerPath,
            AppPaths.SelfUpdateReceiptPath,
            AppPaths.SelfUpdateStatePath,
            AppPaths.SelfUpdateLockPath)
    {
    }

    /// <summary>
    /// Takes every collaborator and path directly; the public constructor forwards the production
    /// values and leaves isCanonicalProcess null.
    /// </summary>
    internal SelfUpdateStagingService(
        Func<CancellationToken, Task<ManifestClient.VerifiedManifestLoad>> loadManifest,
        SignedArtifactDownloadService downloader,
        TrustedKeyStore trustedKeys,
        Func<bool> isMetered,
        TimeProvider time,
        string stagedPath,
        string receiptPath,
        string statePath,
        string lockPath,
        Func<bool>? isCanonicalProcess = null)
    {
        _loadManifest = loadManifest;
        _downloader = downloader;
        _trustedKeys = trustedKeys;
        _isMetered = isMetered;
        _time = time;
        _stagedPath = stagedPath;
        _receiptPath = receiptPath;
        _statePath = statePath;
        _lockPath = lockPath;
        _isCanonicalProcess = isCanonicalProcess ?? IsCanonicalProcess;
    }

    public async Task<SelfUpdateStagingOutcome> TryStageAsync(CancellationToken ct)
    {
        // Start time for the duration carried by every outcome; Done subtracts it from the clock
        // at return.
        var started = _time.GetUtcNow();
        var state = SelfUpdateState.Load(_statePath);
        // Mint the cohort seed the first time this ledger is used.
        if (string.IsNullOrWhiteSpace(state.CohortSeed))
        {
            // The "N" format gives 32 hex digits with no hyphens. Saving at once keeps the seed
            // even when the run ends at the canonical check below.
            state.CohortSeed = Guid.NewGuid().ToString("N");
            state.Save(_statePath);
        }

        // Staging runs ONLY in the canonical installer process.
        if (!_isCanonicalProcess())
        {
            // A non-canonical copy still saves the seed above, but it never takes the lock or
            // touches the network.
            return Done(SelfUpdateDecision.NotCanonical, null, null, 0, started);
        }

        Directory.CreateDirectory(AppPaths.SelfUpdateRoot);
        FileStream @lock;
        try
        {
            // An UpdateSecurityException from the gate is reported as GateBusy. The using block
            // below disposes the returned stream on every path out of the locked section.
            @lock = BootstrapperMigrationTransactionGate.Acquire(_lockPath);
        }
        catch (UpdateSecurityException)
        {
            return Done(SelfUpdateDecision.GateBusy, null, null, 0, started);
        }

        using (@lock)
        {
            ManifestClient.VerifiedManifestLoad load;
            // Any exception from the manifest load, cancellation included, is logged by type name
            // only and becomes Unusable.
            try { load = await _loadManifest(ct); }
            catch (Exception ex)
            {
                AppLogger.Instance.Warn($"[self-update] manifest load failed: {ex.GetType().Name}");
                return Done(SelfUpdateDecision.Unusable, null, null, 0, started);
            }
            var installer = load.Desktop.Installer;
            // With no installer entry or a blank hash, the policy has nothing to compare, so the
            // run stops here as Unusable.
            if (installer is null || string.IsNullOrWhiteSpace(installer.Sha256))
            {
                return Done(SelfUpdateDecision.Unusable, null, null, 0, started);
            }
            // Trimmed lower-case hex is the single spelling handed to the policy, the ledger and
            // the outcome.
            var sha = installer.Sha256.Trim().ToLowerInvariant();
            var offered = installer.LatestVersion;
            var size = installer.SizeBytes;

            // processIsCanonical is passed as true because the non-canonical case has already
            // returned. The metered and free-space probes fall back to permissive values when they
            // throw.
            var decision = SelfUpdatePolicy.DecideStaging(
                state, processIsCanonical: true,
                offeredSha256: sha, offeredVersion: offered,
                runningVersion: VersionInfo.GetAppVersionString(),
                meteredConnection: SafeIsMetered(),
                availableDiskBytes: AvailableBytesForStaging(), artifactSizeBytes: size,
                now: _time.GetUtcNow());
            // The ledger is saved before the decision is checked, so any changes made to it while
            // deciding are kept even when staging stops here.
            state.Save(_statePath);
            if (decision != SelfUpdateDecision.WillDownload)
            {
                return Done(decision, offered, sha, size, started);
            }

            try
            {
                // Route through the signed-artifact download path: identity
                // validation, download, and signature/hash verification.
                var signedInstaller = ToSignedArtifact(installer);
                // Checks the artifact against the manifest's release id before any bytes are
                // fetched.
                ManifestPackageResolver.ValidatePublicReleaseArtifact(
                    signedInstaller, offered, "installer", load.Desktop.ReleaseId, "installer");
                var signatureBytes = await _downloader.DownloadVerifiedFileWithSignatureAsync(
                    signedInstaller, offered, _stagedPath, expectedBytes: null, ct);
                // The receipt records the verified manifest and the signature bytes for the staged
                // file. It is written only after the download returns.
                await new VerifiedCacheReceiptStore(_receiptPath, _trustedKeys, timeProvider: null)
                    .SaveInstallerAsync(load.Verified, signatureBytes, ct);
                // Success clears the failure count and latch, and records the staged hash and
                // time.
                state.RecordSuccess(sha, _time.GetUtcNow());
                state.Save(_statePath);
                AppLogger.Instance.Info($"[self-update] staged installer {offered} for the next launch.");
                return Done(SelfUpdateDecision.WillDownload, offered, sha, size, started);
            }
            catch (Exception ex)
            {
                // Removes partial or unverified files and the receipt, so the next run does not
                // find a staged installer that was never recorded.
                TryDeleteStaged();
                state.ClearStaged();
                // The failure counts toward the per-hash latch kept in the ledger.
                state.RecordFailure(sha, _time.GetUtcNow());
                state.Save(_statePath);
                var failure = ClassifyFailure(ex);
                AppLogger.Instance.Warn(
                    $"[self-update] staging {offered} failed ({failure}); " +
                    $"consecutive failures: {state.ConsecutiveFailures}.");
                // The decision stays WillDownload; callers tell a failed attempt apart by the
                // non-null failure label.
                return Done(SelfUpdateDecision.WillDownload, offered, sha, size, started, failure);
            }
        }
    }

    /// <summary>
    /// Copies the five installer fields into the shape that the release validator and the
    /// downloader take.
    /// </summary>
    internal static SignedArtifactInfo ToSignedArtifact(InstallerInfo installer) => new()
    {
        Version = installer.LatestVersion,
        Url = installer.Url,
        Sha256 = installer.Sha256,
        SizeBytes = installer.SizeBytes,
        Signature = installer.Signature,
    };

    /// <summary>
    /// True when this process IS the managed installation's executable (the
    /// canonical instance). A test-runner/devhost/portable/AV-scanner
    /// copy is a different path and never passes.
    /// </summary>
    internal static bool IsCanonicalProcess()
    {
        try
        {
            // ProcessPath can be null when the host cannot report it, and that counts as not
            // canonical.
            var path = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(path)) return false;
            // Full paths are compared case-insensitively, so relative segments or different casing
            // for the same file still match.
            return string.Equals(
                Path.GetFullPath(path),
                Path.GetFullPath(AppPaths.CanonicalInstallerExecutablePath),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false; // OS detail unavailable → cannot prove canonical.
        }
    }

    private bool SafeIsMetered()
    {
        // A probe that throws is treated as unmetered, so the policy may still download.
        try { return _isMetered(); }
        catch (Exception) { return false; } // unprovable → permit
    }

    private static long AvailableBytesForStaging()
    {
        try
        {
            // Measures the drive that holds the self-update root; the staged path itself is not
            // consulted.
            return new DriveInfo(Path.GetPathRoot(AppPaths.SelfUpdateRoot)!).AvailableFreeSpace;
        }
        catch (Exception)
        {
            // long.MaxValue makes any artifact size fit, so a failed measurement never blocks
            // staging.
            return long.MaxValue; // unmeasurable → pass through
        }
    }

    /// <summary>
    /// Each delete is attempted on its own, so a failure removing the installer does not stop the
    /// receipt from being deleted.
    /// </summary>
    private void TryDeleteStaged()
    {
        try { if (File.Exists(_stagedPath)) File.Delete(_stagedPath); } catch { /* next attempt restages */ }
        try { if (File.Exists(_receiptPath)) File.Delete(_receiptPath); } catch { /* mismatched receipt is ignored */ }
    }

    // Only the agent's own non-secret failure vocabulary is logged —
    // exception text can carry query-bound manifest URLs or local paths.
    private static string ClassifyFailure(Exception ex) => ex switch
    {
        OperationCanceledException => "cancelled",
        UpdateSecurityException => "signature",
        HttpRequestException => "network",
        IOException => "disk",
        _ => "other",
    };

    /// <summary>
    /// The duration is measured at return: started at 10:00:00.000 and returning at 10:00:02.500
    /// gives 2.5 seconds.
    /// </summary>
    private SelfUpdateStagingOutcome Done(
        SelfUpdateDecision decision, string? version, string? sha256, long bytes,
        DateTimeOffset started, string? failure = null)
        => new(decision, version, sha256, bytes, _time.GetUtcNow() - started, failure);
}
