/*
 * Updates one product to its current package in every place it was installed: classic MT5
 * terminals that are both recorded in the install ledger and still found by discovery, and
 * recorded portable instances. The classic path groups recorded installs by normalized mode and
 * downloads each mode's package once. It deploys that package to the group's terminals, killing
 * MT5 and retrying once on a file lock, optionally overlays admin files, and then verifies each
 * terminal's on-disk version before writing it to the ledger. The portable path works one instance
 * at a time, skipping instances already current and stopping and relaunching a running terminal
 * around the deploy. ProductInstallStatus decides whether one install is behind, preferring the
 * on-disk version over the ledger.
 */
using System.IO;
using System.Linq;
using RalsaVex.Desktop.Models;
using RalsaVex.Desktop.Services.Telemetry;
using static RalsaVex.Desktop.Services.Telemetry.TelemetryEvents.Update;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Updates an already-installed product to its current version: every matching MT5
/// terminal (classic) or portable instance. The operation always uses the latest
/// package metadata for the mode each terminal was installed with.
/// </summary>
public sealed class ProductQuickUpdateService
{
    /// <summary>
    /// Both constructors keep this ledger: the internal one replaces only discovery and the
    /// installer, so _registry is always a fresh ProductInstallRegistry.
    /// </summary>
    private readonly Mt5DiscoveryService _mt5 = new();
    private readonly PackageInstallService _installer = new();
    private readonly ProductInstallRegistry _registry = new();

    public ProductQuickUpdateService() { }

    /// <summary>Replaces terminal discovery and the package installer.</summary>
    internal ProductQuickUpdateService(Mt5DiscoveryService mt5, PackageInstallService installer)
    {
        _mt5 = mt5;
        _installer = installer;
    }

    /// <summary>
    /// Returns counts over the verification pass only: total is every target across all mode
    /// groups, updated counts stamped terminals, failed counts unverified ones. Exceptions from
    /// mode resolution, download, deploy or the admin overlay propagate with no outcome, and so do
    /// the three "not installed/not found" cases.
    /// </summary>
    public async Task<ClassicUpdateOutcome> QuickUpdateAsync(
        Product product,
        IReadOnlyDictionary<string, AdminBotInfo>? adminBots,
        IProgress<InstallStatus>? status = null,
        IProgress<DownloadProgress>? downloadProgress = null,
        CancellationToken ct = default)
    {
        if (product == null) throw new ArgumentNullException(nameof(product));

        var installs = _registry.GetInstallsForProduct(product.Id);
        if (installs.Count == 0)
            throw new InvalidOperationException("This product is not installed in any MT5 terminals.");

        // Targets = hashes we installed to, intersected with what MT5 discovery still
        // finds on disk.
        var hashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Blank hashes are ignored, and hashes compare case-insensitively here and in every later
        // lookup.
        foreach (var i in installs)
            if (!string.IsNullOrWhiteSpace(i.TerminalHash)) hashes.Add(i.TerminalHash);
        if (hashes.Count == 0)
            throw new InvalidOperationException("No installed MT5 terminals were recorded for this product.");

        // Example: the ledger lists hashes A and B, discovery finds B and C, so only B is
        // targeted; A is silently dropped.
        var terminals = _mt5.FindTerminals();
        var targets = terminals.Where(t => hashes.Contains(t.Hash)).ToList();
        if (targets.Count == 0)
            throw new InvalidOperationException("No matching MT5 terminals were found for this product.");

        // Discovery may yield several terminals with the same hash; the first one wins, so each
        // hash maps to exactly one terminal.
        var terminalByHash = targets
            .GroupBy(t => t.Hash, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Example: installs (A, mode X), (B, mode X), (B, mode Y) give two groups, X with [A, B]
        // and Y with [B], so a terminal recorded under two modes is deployed twice. The inner
        // GroupBy removes a terminal that was recorded twice under the same mode. ToList runs
        // ResolveCurrentMode right here, so an unresolvable mode fails before anything downloads.
        var updateGroups = installs
            .Where(i => !string.IsNullOrWhiteSpace(i.TerminalHash) && terminalByHash.ContainsKey(i.TerminalHash))
            .GroupBy(i => NormalizeModeId(i.ModeId), StringComparer.OrdinalIgnoreCase)
            .Select(g => new
            {
                Mode = ResolveCurrentMode(product, g.Key),
                Targets = g.Select(i => terminalByHash[i.TerminalHash]).GroupBy(t => t.Hash, StringComparer.OrdinalIgnoreCase).Select(t => t.First()).ToList()
            })
            .ToList();
        if (updateGroups.Count == 0)
            throw new InvalidOperationException("No matching MT5 terminals were found for this product.");

        status?.Report(new InstallStatus("Updating product in installed MT5 terminals..."));
        // Groups run one after another, each with its own download; a thrown exception stops the
        // remaining groups and skips verification and all ledger writes.
        foreach (var group in updateGroups)
        {
            await InstallModeWithLockRetryAsync(group.Mode, group.Targets, status, downloadProgress, ct);
        }

        // The overlay covers every target regardless of group and runs before verification, so
        // verification reads the files as they are after the overlay.
        if (AuthState.Instance.IsAdmin && adminBots != null)
            await ApplyAdminSwapAsync(product, targets, adminBots, status, ct);

        // The ledger is only stamped for a terminal whose on-disk file actually reads
        // back at the product's version. A file that could not be verified is treated
        // like a failed install and left marked as behind.
        var total = 0;
        // These counters feed ClassicUpdateOutcome, so total == updated + failed unless
        // cancellation throws first.
        var updated = 0;
        var failed = 0;

        foreach (var group in updateGroups)
        {
            var stamped = new List<Mt5TerminalInstance>(group.Targets.Count);
            foreach (var terminal in group.Targets)
            {
                // Cancelling here keeps ledger rows already written for earlier groups; the
                // current group's stamped terminals are not recorded.
                ct.ThrowIfCancellationRequested();
                total++;
                try
                {
                    // Throws when the file cannot be verified at the expected version, which
                    // routes the terminal to the failure branch instead of the ledger.
                    PackageInstallService.VerifyAndStampBotVersion(terminal.DataDirectory, product.ExpertPath, product.Name, group.Mode.Version, group.Mode.Id);
                    stamped.Add(terminal);
                    updated++;
                }
                catch (Exception ex)
                {
                    failed++;
                    AppLogger.Instance.Error(ex, $"[QuickUpdate] {product.Id}: deploy could not be verified in {terminal.DataDirectory}; leaving that terminal marked as behind");
                }
            }

            // A group where every terminal failed verification leaves its ledger rows untouched,
            // so those terminals still show their old version.
            if (stamped.Count > 0)
                _registry.RecordInstall(product.Id, group.Mode.Version, group.Mode.Id, stamped);
        }

        // Example: three targets with one verification failure return (3, 2, 1).
        return new ClassicUpdateOutcome(total, updated, failed);
    }

    /// <summary>
    /// Returns (attempted, updated, failed, unavailable). An instance that is already current
    /// counts in none of them. Example: four instances, one missing on disk, one current, one
    /// updated and one failing give (2, 1, 1, 1). Only cancellation aborts the loop; any other
    /// per-instance exception is logged and counted.
    /// </summary>
    public async Task<PortableUpdateOutcome> QuickUpdatePortableAsync(
        Product product,
        IReadOnlyDictionary<string, AdminBotInfo>? adminBots,
        IProgress<InstallStatus>? status = null,
        IProgress<DownloadProgress>? downloadProgress = null,
        CancellationToken ct = default)
    {
        // The same registry instance both reads the records and later saves the updated ones.
        var portableRegistry = new PortableInstanceRegistry();
        var instances = portableRegistry.GetByProduct(product.Id);
        int attempted = 0, updated = 0, failed = 0, unavailable = 0;
        var isAdmin = AuthState.Instance.IsAdmin;

        foreach (var instance in instances)
        {
            ct.ThrowIfCancellationRequested();

            // A record whose files are gone is not deployed into; the record is kept.
            if (!PortableInstallHealth.IsPresent(instance))
            {
                unavailable++;
                AppLogger.Instance.Warn(
                    $"[QuickUpdate] Portable {instance.Id}: files not on disk — refusing to deploy into a folder that is not an MT5 installation (record kept)");
                continue;
            }

            // restartPreviousInstance tells the catch blocks to relaunch a terminal this loop
            // stopped. It is set before stopping and cleared only after the normal relaunch.
            var restartPreviousInstance = false;
            // counted stops attempted being incremented twice when the failure happens after the
            // instance was already counted. Failures earlier, such as resolving the mode or
            // reading the version, are still counted as attempted by the catch.
            var counted = false;
            try
            {
                // Resolve this product's bot identity for this instance. Prefer the
                // per-product BotConfig; legacy records fall back to the
                // instance-level Mode.
                var botCfg = instance.EffectiveBots.FirstOrDefault(b => string.Equals(b.ProductId, product.Id, StringComparison.OrdinalIgnoreCase));
                // A non-blank ModeId on the product's bot entry wins; otherwise the instance-level
                // Mode is used, even if it is null.
                var instanceMode = !string.IsNullOrWhiteSpace(botCfg?.ModeId) ? botCfg!.ModeId : instance.Mode;

                var mode = ResolveCurrentMode(product, instanceMode);

                var installedVersion = PackageInstallService.ReadInstalledBotVersion(
                    instance.InstallDir, product.ExpertPath, product.Name, mode.Id);
                // A null installed version (nothing readable) always forces an update. Otherwise
                // the update is skipped when Compare says the current mode version is not greater,
                // for example mode 1.4 against installed 1.4 or 1.5.
                if (installedVersion != null && VersionHelper.Compare(mode.Version, installedVersion) <= 0)
                {
                    // Already up to date: only repair legacy expert paths,
                    // without re-downloading anything.
                    var healed = PackageInstallService.MigrateLegacyExpertLayout(instance.InstallDir, product.Name);
                    if (healed > 0)
                        AppLogger.Instance.Info(
                            $"[QuickUpdate] Portable {instance.Id}: healed {healed} legacy expert path(s)");
                    // Continuing from inside the try leaves every counter unchanged.
                    continue;
                }

                attempted++;
                counted = true;
                status?.Report(new InstallStatus($"Updating portable instance {instance.BrokerLogin}..."));

                // The package is downloaded before the terminal is stopped, so a download failure
                // leaves a running terminal alone. It is disposed when this iteration's try block
                // exits.
                using var prepared = await PrepareModeAsync(mode, status, downloadProgress, ct);

                var wasRunning = PortableInstanceRegistry.IsRunning(instance);
                if (wasRunning)
                {
                    restartPreviousInstance = true;
                    // A false result is only logged; the deploy still proceeds and may then fail
                    // on the writable check.
                    if (!PortableInstallService.StopPortable(instance))
                    {
                        AppLogger.Instance.Warn(
                            $"[QuickUpdate] Portable {instance.Id}: no terminal process matched the install directory; it may be running elevated or in another session");
                    }

                    // A fixed pause after stopping, before the bounded writable polling starts.
                    await Task.Delay(1500, ct);
                }

                // A just-stopped terminal can keep its .ex5 open for a moment after
                // the process exits; wait for the file to become writable.
                await EnsureExpertWritableAsync(instance, product, mode.Id, ct);

                var deployTarget = PortableInstallHealth.RequireDeployTarget(instance);

                _installer.DeployPrepared(
                    prepared,
                    new[] { deployTarget },
                    status,
                    ct);

                // Runs on every deploy, not only on the already-current path, so both paths end
                // with the same expert layout.
                PackageInstallService.MigrateLegacyExpertLayout(instance.InstallDir, product.Name);

                if (isAdmin && adminBots != null)
                    await ApplyAdminSwapToPortableAsync(product, instance, adminBots, status, ct);

                // Verify the .ex5 landed at the expected version, then stamp it
                // in this terminal. Fatal when unverified.
                PackageInstallService.VerifyAndStampBotVersion(instance.InstallDir, product.ExpertPath, product.Name, mode.Version, mode.Id);
                // Both the per-product bot entry and the legacy instance-level version are
                // updated, and only then is the record saved.
                var portableBot = instance.Bots?.FirstOrDefault(b => string.Equals(b.ProductId, product.Id, StringComparison.OrdinalIgnoreCase));
                if (portableBot != null) portableBot.BotVersion = mode.Version;
                if (string.Equals(instance.ProductId, product.Id, StringComparison.OrdinalIgnoreCase))
                    instance.BotVersion = mode.Version;
                portableRegistry.Save(instance);

                // Clearing the flag after a successful relaunch keeps the catch blocks from
                // launching a second copy.
                if (wasRunning)
                {
                    PortableInstallService.LaunchPortable(instance);
                    restartPreviousInstance = false;
                }

                updated++;
            }
            catch (Exception ex) when (ex is OperationCanceledException && ct.IsCancellationRequested)
            {
                AppLogger.Instance.Info($"[QuickUpdate] Portable {instance.Id} cancelled");
                if (restartPreviousInstance && !PortableInstanceRegistry.IsRunning(instance))
                {
                    try
                    {
                        PortableInstallService.LaunchPortable(instance);
                    }
                    catch (Exception restartEx)
                    {
                        AppLogger.Instance.Error(restartEx, $"[QuickUpdate] Portable {instance.Id} rollback relaunch failed");
                    }
                }

                throw;
            }
            catch (Exception ex)
            {
                // A failure that happens before the instance was counted still counts as one
                // attempt, so failed never exceeds attempted.
                if (!counted) attempted++;
                failed++;
                AppLogger.Instance.Error(ex, $"[QuickUpdate] Portable {instance.Id} failed");
                if (restartPreviousInstance && !PortableInstanceRegistry.IsRunning(instance))
                {
                    try
                    {
                        PortableInstallService.LaunchPortable(instance);
                    }
                    catch (Exception restartEx)
                    {
                        AppLogger.Instance.Error(restartEx, $"[QuickUpdate] Portable {instance.Id} rollback relaunch failed");
                    }
                }
            }
        }

        return new PortableUpdateOutcome(attempted, updated, failed, unavailable);
    }

    /// <summary>
    /// How long <see cref="EnsureExpertWritableAsync"/> will wait for a just-closed MT5
    /// terminal to release its .ex5 before giving up.
    /// </summary>
    private static readonly TimeSpan ExpertWritableTimeout = TimeSpan.FromSeconds(8);
    /// <summary>
    /// With an 8-second timeout this gives roughly 32 retries after the first attempt.
    /// </summary>
    private static readonly TimeSpan ExpertWritablePollInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Waits, bounded, until the deployed <c>.ex5</c> at its expected location in this
    /// instance accepts a write-open. Throws <see cref="PortableTerminalBusyException"/>
    /// when the file stays locked past the timeout.
    /// </summary>
    private static async Task EnsureExpertWritableAsync(PortableInstance instance, Product product, string? modeId, CancellationToken ct)
    {
        string relative;
        try
        {
            relative = PackageInstallService.ExpertRelPath(product.ExpertPath, product.Name, modeId);
        }
        catch (InvalidDataException)
        {
            return; // nothing to check; the deploy's own id validation will reject it
        }
        var target = Path.Combine(instance.InstallDir, "MQL5", relative);
        if (!File.Exists(target)) return;

        var deadline = DateTime.UtcNow + ExpertWritableTimeout;
        Exception? lastFailure = null;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // FileMode.Open with write access does not truncate or change the file.
                // FileShare.None succeeds only when no other process holds a handle to it.
                using var _ = new FileStream(target, FileMode.Open, FileAccess.Write, FileShare.None);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                lastFailure = ex;
            }

            // The deadline is checked only after a failed attempt, so at least one open is always
            // tried, and the last try may land just past the deadline.
            if (DateTime.UtcNow >= deadline) break;
            await Task.Delay(ExpertWritablePollInterval, ct);
        }

        // The last IOException or UnauthorizedAccessException is kept as the inner exception, so
        // the log shows whether it was a lock or a permission problem.
        throw new PortableTerminalBusyException(
            $"Could not open {relative} for writing in the portable instance for {instance.BrokerLogin}. MetaTrader 5 is most likely still running: close " +
            "that terminal (or clear a read-only/permission block on the file) and run the update again.",
            lastFailure);
    }

    /// <summary>
    /// Both grouping and resolution go through this normalization, so legacy and current ids for
    /// the same mode land in one group.
    /// </summary>
    internal static string NormalizeModeId(string? modeId)
        => ManifestPackageResolver.NormalizeLegacyModeId(modeId);

    internal static ProductMode ResolveCurrentMode(Product product, string? modeId)
        => ManifestPackageResolver.ResolveRequired(product, NormalizeModeId(modeId));

    /// <summary>
    /// One prepared package serves both deploy attempts, so the retry does not download again. Only
    /// a file-lock exception is retried, once, after killing every terminal in the group; a second
    /// failure propagates.
    /// </summary>
    private async Task InstallModeWithLockRetryAsync(
        ProductMode mode,
        IReadOnlyList<Mt5TerminalInstance> targets,
        IProgress<InstallStatus>? status,
        IProgress<DownloadProgress>? downloadProgress,
        CancellationToken ct)
    {
        using var prepared = await PrepareModeAsync(mode, status, downloadProgress, ct);

        try
        {
            _installer.DeployPrepared(prepared, targets, status, ct);
        }
        catch (Exception ex) when (PackageInstallService.IsFileLockedException(ex))
        {
            status?.Report(new InstallStatus("Closing MT5 to release file locks..."));
            TelemetryServiceV2.Instance.Track(new Mt5ForceClosed(targets.Count));
            await PackageInstallService.KillMt5TerminalsAsync(targets);
            await Task.Delay(1000, ct);
            _installer.DeployPrepared(prepared, targets, status, ct);
        }
    }

    /// <summary>
    /// Every mode is prepared with its own URL, SHA-256, size and signature fields, and the two
    /// boolean flags are fixed at true for all quick updates.
    /// </summary>
    private Task<PackageInstallService.PreparedPackage> PrepareModeAsync(
        ProductMode mode,
        IProgress<InstallStatus>? status,
        IProgress<DownloadProgress>? downloadProgress,
        CancellationToken ct)
        => _installer.PreparePackageAsync(
            mode.PackageUrl,
            status,
            downloadProgress,
            ct,
            mode.Sha256,
            mode.SizeBytes,
            true,
            mode.SignatureUrl,
            mode.SignatureKeyId,
            mode.SignatureAlgorithm,
            mode.SignatureEncoding,
            true);

    /// <summary>
    /// Overlays admin-supplied files on every target: the expert file keyed by product id and a
    /// shared library keyed by "dll". Each is skipped when its entry is missing or has a blank URL.
    /// A failure at any terminal stops that loop, but terminals already processed keep the replaced
    /// file; telemetry records the failure and the exception propagates.
    /// </summary>
    private static async Task ApplyAdminSwapAsync(
        Product product,
        IReadOnlyList<Mt5TerminalInstance> targets,
        IReadOnlyDictionary<string, AdminBotInfo> adminBots,
        IProgress<InstallStatus>? status,
        CancellationToken ct)
    {
        if (adminBots.TryGetValue(product.Id, out var botInfo) && !string.IsNullOrWhiteSpace(botInfo.Url))
        {
            status?.Report(new InstallStatus("Applying admin bot variant..."));
            // When the product has no ExpertPath, a fixed path under the experts folder is built
            // from the product name; the telemetry name is that file's name without ".ex5".
            var expertPath = product.ExpertPath ?? $@"Experts\EASY Bots\{product.Name}.ex5";
            var botName = Path.GetFileNameWithoutExtension(expertPath);
            TelemetryServiceV2.Instance.Track(new AdminBotSwapStarted(botName));
            try
            {
                foreach (var terminal in targets)
                {
                    var expertFile = Path.Combine(terminal.DataDirectory, "MQL5", expertPath);
                    await AdminBotInstaller.DownloadAndReplaceAsync(expertFile, botInfo, ct);
                }
                TelemetryServiceV2.Instance.Track(new AdminBotSwapSucceeded(botName));
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("SHA-256"))
            {
                TelemetryServiceV2.Instance.Track(new AdminBotSwapFailed(botName, HashMismatch: true));
                throw;
            }
            catch
            {
                TelemetryServiceV2.Instance.Track(new AdminBotSwapFailed(botName, HashMismatch: false));
                throw;
            }
        }

        if (adminBots.TryGetValue("dll", out var dllInfo) && !string.IsNullOrWhiteSpace(dllInfo.Url))
        {
            status?.Report(new InstallStatus("Updating shared library (admin variant)..."));
            // The file name comes from the URL's path, so any query string is not part of the
            // name.
            var dllName = Path.GetFileName(new Uri(dllInfo.Url).AbsolutePath);
            TelemetryServiceV2.Instance.Track(new AdminBotSwapStarted(dllName));
            try
            {
                foreach (var terminal in targets)
                {
                    var dllFile = Path.Combine(terminal.DataDirectory, "MQL5", "Libraries", dllName);
                    await AdminBotInstaller.DownloadAndReplaceAsync(dllFile, dllInfo, ct);
                }
                TelemetryServiceV2.Instance.Track(new AdminBotSwapSucceeded(dllName));
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("SHA-256"))
            {
                TelemetryServiceV2.Instance.Track(new AdminBotSwapFailed(dllName, HashMismatch: true));
                throw;
            }
            catch
            {
                TelemetryServiceV2.Instance.Track(new AdminBotSwapFailed(dllName, HashMismatch: false));
                throw;
            }
        }
    }

    /// <summary>
    /// Portable counterpart of the admin overlay, using the same keys and fallback path but without
    /// telemetry. Its exceptions propagate to the per-instance catch, which counts that instance as
    /// failed.
    /// </summary>
    private static async Task ApplyAdminSwapToPortableAsync(
        Product product,
        PortableInstance instance,
        IReadOnlyDictionary<string, AdminBotInfo> adminBots,
        IProgress<InstallStatus>? status,
        CancellationToken ct)
    {
        if (adminBots.TryGetValue(product.Id, out var botInfo) && !string.IsNullOrWhiteSpace(botInfo.Url))
        {
            status?.Report(new InstallStatus("Applying admin bot variant (portable)..."));
            var expertPath = product.ExpertPath ?? $@"Experts\EASY Bots\{product.Name}.ex5";
            var expertFile = Path.Combine(instance.InstallDir, "MQL5", expertPath);
            await AdminBotInstaller.DownloadAndReplaceAsync(expertFile, botInfo, ct);
        }

        if (adminBots.TryGetValue("dll", out var dllInfo) && !string.IsNullOrWhiteSpace(dllInfo.Url))
        {
            status?.Report(new InstallStatus("Updating shared library (admin variant, portable)..."));
            var dllName = Path.GetFileName(new Uri(dllInfo.Url).AbsolutePath);
            var dllFile = Path.Combine(instance.InstallDir, "MQL5", "Libraries", dllName);
            await AdminBotInstaller.DownloadAndReplaceAsync(dllFile, dllInfo, ct);
        }
    }
}

/// <summary>
/// Install status of one product in one terminal (classic or portable).
/// <see cref="OnDiskVersion"/> is that terminal's own on-disk version marker, when known;
/// <see cref="RecordedVersion"/> is the version from the install ledger.
/// </summary>
public sealed record ProductInstallStatus(
    ProductInstallKind Kind,
    string Key,
    string? ModeId,
    ProductMode? Mode,
    bool Present,
    string? OnDiskVersion,
    string? RecordedVersion)
{
    /// <summary>
    /// The on-disk marker wins over the ledger whenever it is present.
    /// </summary>
    public string? EffectiveVersion => OnDiskVersion ?? RecordedVersion;
    public bool IsActionable => Present && Mode != null;
    /// <summary>
    /// Example with mode 1.3: on-disk 1.2 is behind; a classic install with no on-disk marker and a
    /// recorded 1.3 is not behind; a portable install with no on-disk marker is always behind; a
    /// missing terminal or unresolved mode is never behind.
    /// </summary>
    public bool IsBehind => IsActionable && (
        OnDiskVersion != null
            ? VersionHelper.Compare(Mode!.Version, OnDiskVersion) > 0
            // A portable install with no on-disk marker is never assumed up-to-date.
            : Kind == ProductInstallKind.Portable ||
              string.IsNullOrWhiteSpace(RecordedVersion) ||
              VersionHelper.Compare(Mode!.Version, RecordedVersion) > 0);
}
