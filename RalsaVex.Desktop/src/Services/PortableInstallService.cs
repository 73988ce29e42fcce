/*
 * Builds and maintains portable MT5 terminal folders, one per broker login and server pair.
 * InstallMultiAsync extracts a base image into a staging folder. The base is either a
 * user-prepared ZIP or the cached golden package. It then installs each bot's verified package and
 * writes the licence, template, ini and JSON files, swaps the staged folder over the live one,
 * records the instance in PortableInstanceRegistry and launches terminal64.exe. On failure it
 * rolls back both the folder swap and the registry entry. The static helpers that generate these
 * files are reused by maintenance paths (news retrofit, chart-setup repair, API host migration,
 * parameter updates), which stop a running terminal, rewrite files and relaunch it.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using RalsaVex.Desktop.Models;
using System.Diagnostics;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Only the install path needs instance state; every other entry point is static so maintenance
/// code can run without constructing the service.
/// </summary>
public sealed class PortableInstallService
{
    /// <summary>
    /// ExtractGoldenMt5Async reads this cache's CachePath, so EnsureCachedAsync must complete
    /// before extraction.
    /// </summary>
    private readonly GoldenMt5CacheService _goldenCache = new();
    private readonly LicenseService _licenseService     = new();
    /// <summary>
    /// The internal constructor can replace this field and the licence service; the golden cache
    /// always keeps its default instance.
    /// </summary>
    private readonly PackageInstallService _packages    = new();

    /// <summary>
    /// Relies on the field initializers for all three collaborators.
    /// </summary>
    public PortableInstallService() { }

    /// <summary>Replaces the package installer and the licence destination (tests).</summary>
    internal PortableInstallService(PackageInstallService packages, LicenseService licenseService)
    {
        // These assignments overwrite the instances the field initializers already created.
        _packages = packages;
        _licenseService = licenseService;
    }

    /// Single transaction, one MT5 launch: all bots go into one shared portable folder, each with its own
    /// Profiles/Templates/*.tpl. The folder is built in a staging directory and swapped in at the end;
    /// on failure the previous installation is restored (and relaunched if it was running).
    public async Task<PortableInstance> InstallMultiAsync(
        string modeId,
        string brokerLogin,
        string brokerPassword,
        string brokerServer,
        IReadOnlyList<BotConfig> bots,
        Manifest verifiedManifest,
        GoldenMt5Info goldenInfo,
        PortableBase? customBase,
        Dictionary<string, AdminBotInfo> adminBots,
        IProgress<InstallStatus>? status,
        IProgress<DownloadProgress>? downloadProgress,
        CancellationToken ct)
    {
        // An empty selection is rejected before any folder or registry entry is touched.
        if (bots is null || bots.Count == 0)
            throw new InvalidOperationException("No bots selected for installation.");
        // Thrown outside the try, so no rollback is needed for these precondition failures.
        ArgumentNullException.ThrowIfNull(verifiedManifest);
        // Per-account cap — counts EA bots only (indicators don't count).
        if (bots.Count(b => !b.IsIndicator) > 3)
            throw new InvalidOperationException("A single account can run at most 3 bots at the same time.");

        // The id is deterministic, so reinstalling the same login and server targets the same
        // folder and registry record. For example, "12345" on server "Broker:Live" becomes
        // "12345_Broker_Live" on Windows, where ':' is an invalid file name character.
        string instanceId = MakeInstanceId(brokerLogin, brokerServer);
        string finalInstallDir = Path.Combine(AppPaths.PortableRoot, instanceId);
        // Staging and backup folders are siblings of the final folder with random suffixes, so
        // they stay under the portable root that CommitPortableDirectorySwap checks, and repeated
        // runs never collide.
        string installDir = finalInstallDir + ".stage-" + Guid.NewGuid().ToString("N");
        string backupDir = finalInstallDir + ".backup-" + Guid.NewGuid().ToString("N");

        // Always build into a staging dir. A running final dir remains the live
        // installation until the fully staged package can be swapped in.
        var registry = new PortableInstanceRegistry();
        // Captured before anything changes, so the catch block can put this exact record back if
        // the install fails.
        var previous = registry.Get(instanceId);
        // A known instance is checked through its registry record; an unknown one falls back to
        // looking for a terminal process tied to the final folder.
        bool previousWasRunning = previous is not null
            ? PortableInstanceRegistry.IsRunning(previous)
            : ProcessPathHelper.IsPortableTerminalRunning(finalInstallDir);
        // Chooses the rollback: before the swap only the staging folder is discarded, after it the
        // backup is moved back.
        bool swapped = false;
        // Set once this run stops the live terminal; only then may the rollback relaunch it.
        bool stoppedPrevious = false;

        // Every failure from here on, including the custom-base check below, reaches the catch,
        // which resets the registry entry.
        try
        {
            // A custom base without a ZIP path is refused before the staging folder is created.
            if (customBase is not null && string.IsNullOrWhiteSpace(customBase.ZipPath))
                throw new InvalidOperationException(
                    $"The custom MT5 base \"{customBase.DisplayName}\" has no ZIP file recorded. " +
                    $"Recreate it on the MT5 Bases tab and try again.");

            if (customBase is not null)
            {
                // Fork the MT5 template from a user-chosen prepared base.
                status?.Report(new InstallStatus("Extracting custom MT5 base..."));
                Directory.CreateDirectory(installDir);
                // Extraction runs on a worker thread, and the token is passed to both Task.Run and
                // the extractor.
                await Task.Run(() => SafeZipExtractor.Extract(customBase.ZipPath, installDir, true, 250000,
                    17179869184L, 107374182400L, null, ct, null), ct);
            }
            else
            {
                // Without a custom base, the golden package description is required.
                if (goldenInfo is null || string.IsNullOrWhiteSpace(goldenInfo.Url))
                    throw new InvalidOperationException("Golden MT5 package is not configured. Please contact support.");

                status?.Report(new InstallStatus("Downloading golden MT5 image..."));
                // Downloads into the local cache only when needed, forwarding byte progress to the
                // caller.
                await _goldenCache.EnsureCachedAsync(goldenInfo, downloadProgress, ct);

                status?.Report(new InstallStatus("Extracting MT5 portable instance..."));
                await ExtractGoldenMt5Async(installDir, ct);
            }

            // A base ZIP leaves MQL5 out, and the package deploy only writes into an existing MQL5
            // root, so the staged terminal gets an empty one.
            Directory.CreateDirectory(Path.Combine(installDir, "MQL5"));

            // The loop index picks each template name, including positions held by indicators. For
            // example, bots [EA, indicator, EA] get cloud_ea_0.tpl, no template, and
            // cloud_ea_2.tpl.
            for (int i = 0; i < bots.Count; i++)
            {
                var bot = bots[i];
                // Throwing here, after earlier bots are already staged, goes through the normal
                // rollback.
                if (string.Equals(bot.ProductId, "cryptology-ai", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Cryptology AI cloud installation is disabled for V1.");
                // This mutates the caller's BotConfig objects; the same objects are later stored
                // in the registry record, so the template names persist.
                bot.TemplateName = bot.IsIndicator ? "" : $"cloud_ea_{i}.tpl"; // per-bot template inside the shared folder
                status?.Report(new InstallStatus($"Installing {bot.ProductName} ({i + 1}/{bots.Count})..."));
                // Bots without their own mode take the user-selected mode.
                if (string.IsNullOrWhiteSpace(bot.ModeId))
                    bot.ModeId = modeId;
                // Resolves the bot's package for its effective mode from the verified manifest.
                // The version read from it is stamped into the expert file at the end of this
                // iteration.
                var package = ManifestPackageResolver.ResolveRequired(verifiedManifest, bot);
                bot.BotVersion = package.Mode.Version;
                var metadata = package.Mode;
                // Targets the staging folder, so package files never land in the live
                // installation.
                var target = new Mt5TerminalInstance(instanceId, installDir, "portable");

                // The download must match the manifest's hash and size and carry a valid signature
                // before its files are deployed into the staged MQL5 root.
                await _packages.InstallProductFilesAsync(
                    metadata.PackageUrl,
                    [target],
                    status,
                    downloadProgress,
                    ct,
                    metadata.Sha256,
                    metadata.SizeBytes,
                    requireSignature: true,
                    metadata.SignatureUrl,
                    metadata.SignatureKeyId,
                    metadata.SignatureAlgorithm,
                    metadata.SignatureEncoding,
                    allowIndicators: true);

                // Admin override: replace this bot's installed expert with an internal test build.
                if (adminBots is not null && adminBots.TryGetValue(bot.ProductId, out var adminBot)
                    && !string.IsNullOrWhiteSpace(adminBot.Url))
                {
                    // Falls back to "Experts\EASY Bots\<ProductName>.ex5" under MQL5, the same
                    // default GenerateEaTemplateForBot uses. For example, product "Alpha" resolves
                    // to MQL5\Experts\EASY Bots\Alpha.ex5.
                    var relExpert = string.IsNullOrWhiteSpace(bot.ExpertPath)
                        ? "Experts\\EASY Bots\\" + bot.ProductName + ".ex5" : bot.ExpertPath;
                    // Runs after the package install so the override file replaces the one the
                    // package just wrote.
                    await AdminBotInstaller.DownloadAndReplaceAsync(
                        Path.Combine(installDir, "MQL5", relExpert), adminBot, ct);
                }

                // No install folder is passed, so LicenseService decides where the licence file
                // goes.
                if (!string.IsNullOrWhiteSpace(bot.LicenseFileName))
                {
                    // file_name left null: keep the bot's own preassigned license file name.
                    _licenseService.WriteLicenseFile(
                        targetFileName:    bot.LicenseFileName,
                        accountId:         bot.AccessId,
                        licenseKey:        bot.AccessKey,
                        resolvedFileName:  null);
                }
                // Template generation skips indicators on its own, so it is called for every bot.
                GenerateEaTemplateForBot(installDir, bot);
                // Verification runs against the staged folder; a failure here aborts the whole
                // install through the catch.
                PackageInstallService.VerifyAndStampBotVersion(installDir, bot.ExpertPath, bot.ProductName, bot.BotVersion ?? "");
            }

            // Admin DLL override (installed once, shared): the DLL lives in the shared MQL5\Libraries folder.
            if (adminBots is not null && adminBots.TryGetValue("dll", out var dllOverride) && !string.IsNullOrWhiteSpace(dllOverride.Url))
            {
                // The query string is not part of AbsolutePath, so only the last path segment
                // becomes the DLL file name.
                var dllName = Path.GetFileName(new Uri(dllOverride.Url).AbsolutePath);
                await AdminBotInstaller.DownloadAndReplaceAsync(
                    Path.Combine(installDir, "MQL5", "Libraries", dllName), dllOverride, ct);
            }

            status?.Report(new InstallStatus("Generating configuration files..."));

            // Chart-setup helper, plus removal of any stale result so setup runs on the first launch.
            status?.Report(new InstallStatus("Installing chart setup service..."));
            // Provisioning writes into the staging folder, so the chart-setup helper ships with
            // the swapped-in terminal.
            await CloudSetupServiceProvisioner.ProvisionAsync(installDir, ct);
            try
            {
                var staleResult = Path.Combine(installDir, "MQL5", "Files", "cloud_result.json");
                if (File.Exists(staleResult)) File.Delete(staleResult);
            }
            catch { }

            // LaunchPortable points the terminal's /config argument at this file, so login details
            // written here are used at every start.
            GenerateCloudIni(installDir, brokerLogin, brokerPassword, brokerServer);
            // Written after the loop so it sees the template names assigned above.
            GenerateCloudSetupJsonV2(installDir, bots);
            // One shared terminal: the account display override is terminal-wide, so take it from the first bot that
            // carries one.
            var sharedEaParams = bots.Select(b => b.EaParams)
                                     .FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.AccountServerOverride)
                                                       || !string.IsNullOrWhiteSpace(p.AccountCompanyOverride)
                                                       || !string.IsNullOrWhiteSpace(p.AccountTypeOverride))
                              ?? bots[0].EaParams;
            // If no bot has an override, bots[0]'s parameters are passed, and
            // GenerateAccountDisplayJson then deletes any account_display.json. For example, if
            // only the second bot sets a server override, the second bot's three override values
            // are used for the whole terminal.
            GenerateAccountDisplayJson(installDir, sharedEaParams);
            // Registers the chart-setup service so the terminal starts it.
            EnsureServicesIni(installDir);

            // Stopping happens only now, after staging succeeded, so the live terminal keeps
            // running through every earlier failure.
            if (Directory.Exists(finalInstallDir))
            {
                status?.Report(new InstallStatus("Switching portable instance..."));
                // Set before the stop call, so a failure during stopping still allows the rollback
                // to relaunch a terminal that was running.
                stoppedPrevious = previousWasRunning;
                StopPortableByDir(finalInstallDir);
                // The pause gives the stopped process time to release its files before the folder
                // is moved.
                await Task.Delay(1000, ct);
            }

            // From this call on, the old folder exists only as the backup.
            CommitPortableDirectorySwap(installDir, finalInstallDir, backupDir);
            swapped = true;

            // The registry record takes its headline fields from the first bot. For example, three
            // bots led by "Alpha" are shown as "Alpha +2".
            var first = bots[0];
            var instance = new PortableInstance
            {
                Id          = instanceId,
                ProductId   = first.ProductId,
                ProductName = bots.Count == 1 ? first.ProductName : $"{first.ProductName} +{bots.Count - 1}",
                BrokerLogin  = brokerLogin,
                BrokerServer = brokerServer,
                InstallDir   = finalInstallDir,
                Mode         = modeId,
                EaParams     = first.EaParams,
                Symbols      = first.Symbols,
                Bots         = new List<BotConfig>(bots),
                BotVersion   = first.BotVersion,
                BaseId       = customBase?.Id,
                BaseDisplayName = customBase?.DisplayName,
                BaseKnown    = true,
                CreatedAt    = DateTime.UtcNow.ToString("o"),
            };
            // Saved before launching; LaunchPortable saves the record again with LastLaunched set.
            registry.Save(instance);

            status?.Report(new InstallStatus("Launching MT5..."));
            LaunchPortable(instance);
            // The backup is discarded only after the launch call returned; a launch failure
            // reaches the catch with swapped already true, so the backup is restored.
            TryDeletePortableTree(backupDir);

            return instance;
        }
        catch
        {
            // After a swap, the new folder is set aside and the backup moved back; before a swap,
            // only the staging folder is removed.
            if (swapped)
                RestorePortableDirectorySwap(finalInstallDir, backupDir);
            else
                TryDeletePortableTree(installDir);

            // Restores the previous record or removes the one saved by this run, so the registry
            // matches whatever folder is left.
            if (previous is not null)
                registry.Save(previous);
            else
                registry.Remove(instanceId);

            // The old terminal is relaunched only when this run stopped it, it was known from the
            // registry and its folder survived the restore; a relaunch error must not hide the
            // original exception.
            if (stoppedPrevious && previous is not null && Directory.Exists(previous.InstallDir))
            {
                try { LaunchPortable(previous); }
                catch { }
            }

            // A bare throw keeps the original exception and stack trace for the caller.
            throw;
        }
    }

    /// <summary>
    /// Performs the swap as two directory moves: live to backup, then staged to live. All three
    /// paths must resolve under the portable root.
    /// </summary>
    private static void CommitPortableDirectorySwap(string stagedDir, string finalDir, string backupDir)
    {
        // The trailing separator keeps the prefix check from matching siblings. For example, root
        // C:\X\Portable becomes C:\X\Portable\, so C:\X\Portable2\a is rejected.
        var portableRoot = Path.GetFullPath(AppPaths.PortableRoot)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        var stagedFull = Path.GetFullPath(stagedDir);
        var finalFull = Path.GetFullPath(finalDir);
        var backupFull = Path.GetFullPath(backupDir);

        if (!stagedFull.StartsWith(portableRoot, StringComparison.OrdinalIgnoreCase) ||
            !finalFull.StartsWith(portableRoot, StringComparison.OrdinalIgnoreCase) ||
            !backupFull.StartsWith(portableRoot, StringComparison.OrdinalIgnoreCase) ||
            !Directory.Exists(stagedFull))
        {
            throw new InvalidOperationException("Portable swap paths are invalid.");
        }

        // Records whether the live folder has already become the backup, which decides whether the
        // catch must move it back.
        bool movedCurrent = false;
        try
        {
            if (Directory.Exists(finalFull))
            {
                // Moving rather than deleting keeps the old installation intact for
                // RestorePortableDirectorySwap.
                Directory.Move(finalFull, backupFull);
                movedCurrent = true;
            }

            Directory.Move(stagedFull, finalFull);
        }
        catch
        {
            // Moves the old folder back only when the staged move left no final folder.
            if (movedCurrent && !Directory.Exists(finalFull) && Directory.Exists(backupFull))
                Directory.Move(backupFull, finalFull);
            throw;
        }
    }

    /// <summary>
    /// Reverses a committed swap: stops whatever terminal owns the final folder, moves that folder
    /// aside, moves the backup into place, then deletes the set-aside folder.
    /// </summary>
    private static void RestorePortableDirectorySwap(string finalDir, string backupDir)
    {
        try { StopPortableByDir(finalDir); }
        catch { }

        // A randomly named side folder lets the failed install be moved out in one step before it
        // is deleted.
        var failedDir = finalDir + ".failed-" + Guid.NewGuid().ToString("N");
        try
        {
            if (Directory.Exists(finalDir))
                Directory.Move(finalDir, failedDir);
            // With no backup, meaning there was no earlier install, the final folder stays absent.
            if (Directory.Exists(backupDir))
                Directory.Move(backupDir, finalDir);
        }
        finally
        {
            // Runs even if a move threw, and TryDeletePortableTree refuses any path outside the
            // portable root.
            TryDeletePortableTree(failedDir);
        }
    }

    /// <summary>
    /// Deletes an install-owned folder, but only when it lies under the portable root.
    /// </summary>
    public static bool TryDeletePortableTree(string path)
    {
        try
        {
            // Uses the same root normalization as CommitPortableDirectorySwap, so only folders
            // under the portable root can be deleted.
            var root = Path.GetFullPath(AppPaths.PortableRoot)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(path);
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                return false;

            if (Directory.Exists(full))
                Directory.Delete(full, recursive: true);

            // Returns true when the folder is gone afterwards, including when it never existed.
            return !Directory.Exists(full);
        }
        catch
        {
            // Any failure (a bad path, a locked file or denied access) is reported only as false.
            return false;
        }
    }

    /// <summary>
    /// Replaces each character invalid in a file name with '_' so login and server can form one
    /// folder name.
    /// </summary>
    private static string MakeInstanceId(string login, string server)
    {
        string raw  = login + "_" + server;
        foreach (char c in Path.GetInvalidFileNameChars())
            raw = raw.Replace(c, '_');
        return raw;
    }

    /// <summary>
    /// The token only gates the start of Task.Run; the extractor itself receives default, so once
    /// extraction starts it is not cancelled through ct.
    /// </summary>
    private async Task ExtractGoldenMt5Async(string destDir, CancellationToken ct)
    {
        Directory.CreateDirectory(destDir);
        await Task.Run(
            () => SafeZipExtractor.Extract(_goldenCache.CachePath, destDir, true, 100000,
                4294967296L, 17179869184L, null, default, null),
            ct);
    }

    /// <summary>
    /// Overwrites Config\cloud.ini with fixed CRLF-separated lines. Login, password and server are
    /// written verbatim as they were passed.
    /// </summary>
    public static void GenerateCloudIni(string installDir, string login, string password, string server)
    {
        // The trailing empty entry makes the joined text end with a CRLF.
        var lines = new[]
        {
            "[Common]",
            "Login=" + login,
            "Password=" + password,
            "Server=" + server,
            "ProxyEnable=0",
            "CertInstall=0",
            "NewsEnable=1",      // enable the built-in news feed so the economic calendar has data
            "LiveUpdate=0",
            "[Charts]",
            "MaxBars=5000",
            "SaveDeleted=0",
            "[Experts]",
            "AllowDllImport=1",
            "Enabled=1",
            "Account=0",
            "Profile=0",
            ""
        };
        var configDir = Path.Combine(installDir, "Config");
        Directory.CreateDirectory(configDir);
        // Encoding.GetBytes adds no BOM, unlike the File.WriteAllText calls with Encoding.UTF8
        // used for the JSON files, which write one.
        File.WriteAllBytes(Path.Combine(configDir, "cloud.ini"), System.Text.Encoding.UTF8.GetBytes(string.Join("\r\n", lines)));
    }

    /// Write MQL5/Files/cloud_setup.json — drives the helper that sets up the charts and adds
    /// symbols to Market Watch. Use GenerateCloudSetupJsonV2 for the multi-bot shape.
    public static void GenerateCloudSetupJson(string installDir, List<string> symbols, string suffix = "",
                                              string template = "cloud_ea.tpl")
    {
        // Single-bot shape: one object with a symbols list, a template name and a suffix, where a
        // null suffix is written as an empty string.
        var payload = new { symbols, template, suffix = suffix ?? "" };
        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });

        var dir = Path.Combine(installDir, "MQL5", "Files");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "cloud_setup.json"), json, System.Text.Encoding.UTF8);
    }

    /// JSON v2 (multi-bot): array of { template, symbols[], suffix }, one entry per EA bot.
    public static void GenerateCloudSetupJsonV2(string installDir, IReadOnlyList<BotConfig> bots)
    {
        // Only EA bots get setup entries. For example, [EA "cloud_ea_0.tpl", indicator, EA with
        // blank template] yields two entries, the second falling back to "cloud_ea.tpl". Missing
        // symbols become an empty list and a missing suffix an empty string.
        var setups = bots
            .Where(b => !b.IsIndicator)
            .Select(b => new {
                template = string.IsNullOrWhiteSpace(b.TemplateName) ? "cloud_ea.tpl" : b.TemplateName,
                symbols  = b.Symbols ?? new List<string>(),
                suffix   = b.EaParams?.SymbolSuffix ?? "" })
            .ToList();
        // The version field lets the reader distinguish this array shape from the single-bot
        // object.
        var payload = new { version = 2, setups };
        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
        var dir = Path.Combine(installDir, "MQL5", "Files");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "cloud_setup.json"), json, System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// Writes the override file only when at least one of company, server or type is set; otherwise
    /// it removes any existing file.
    /// </summary>
    public static void GenerateAccountDisplayJson(string installDir, PortableEaParams p)
    {
        bool has = !string.IsNullOrWhiteSpace(p.AccountCompanyOverride)
                || !string.IsNullOrWhiteSpace(p.AccountServerOverride)
                || !string.IsNullOrWhiteSpace(p.AccountTypeOverride);

        // The folder is created only on the write path, so a missing Files folder is fine when
        // there is nothing to write.
        var filesDir   = Path.Combine(installDir, "MQL5", "Files");
        var outputPath = Path.Combine(filesDir, "account_display.json");

        if (!has)
        {
            // No account override → remove any stale file so the EA falls back to its real account.
            if (File.Exists(outputPath))
                try { File.Delete(outputPath); } catch { }
            return;
        }

        // All three keys are always written; an unset key is "".
        var json = JsonSerializer.Serialize(new
        {
            company = p.AccountCompanyOverride ?? "",
            server  = p.AccountServerOverride  ?? "",
            type    = p.AccountTypeOverride    ?? ""
        }, new JsonSerializerOptions { WriteIndented = true });
        // Overwrites any previous file; written with a UTF-8 BOM because of Encoding.UTF8.
        Directory.CreateDirectory(filesDir);
        File.WriteAllText(outputPath, json, System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// Here only a null ExpertPath falls back to the default path; an empty one is kept as it is,
    /// unlike in GenerateEaTemplateForBot.
    /// </summary>
    public static void GenerateEaTemplate(string installDir, Product product, PortableEaParams eaParams)
    {
        var expertPath = product.ExpertPath ?? "Experts\\EASY Bots\\" + product.Name + ".ex5";
        if (expertPath.StartsWith("Indicators\\", StringComparison.OrdinalIgnoreCase)) return; // indicators: chart, not EA
        WriteEaTemplate(installDir, "cloud_ea.tpl", expertPath, product.LicenseFileName, eaParams);
    }

    /// <summary>
    /// Per-bot variant: uses the bot's own template name, defaulting to "cloud_ea.tpl", and the
    /// bot's parameters.
    /// </summary>
    public static void GenerateEaTemplateForBot(string installDir, BotConfig bot)
    {
        var expertPath = string.IsNullOrWhiteSpace(bot.ExpertPath)
            ? "Experts\\EASY Bots\\" + bot.ProductName + ".ex5" : bot.ExpertPath;
        // Indicators are detected either by the flag or by an expert path under Indicators\, so
        // both skip template generation.
        if (bot.IsIndicator || expertPath.StartsWith("Indicators\\", StringComparison.OrdinalIgnoreCase)) return; // indicators don't get a per-bot EA template
        WriteEaTemplate(installDir, string.IsNullOrWhiteSpace(bot.TemplateName) ? "cloud_ea.tpl" : bot.TemplateName,
                        expertPath, bot.LicenseFileName, bot.EaParams);
    }

    /// <summary>
    /// Assembles a chart template in three parts: the fixed chart header, an expert block with the
    /// EA's inputs, and the fixed window footer.
    /// </summary>
    private static void WriteEaTemplate(string installDir, string templateName, string expertPath,
                                        string? licenseFileName, PortableEaParams eaParams)
    {
        // Both separator kinds are handled. For example, "Experts\EASY Bots\Alpha.ex5" gives the
        // name "Alpha", while the path line keeps the original string.
        var parts   = expertPath.Replace("\\", "/").Split('/');
        var eaName  = Path.GetFileNameWithoutExtension(parts[^1]);

        var sb = new System.Text.StringBuilder();
        // The header ends without a line break, so two CRLFs separate it from the expert block.
        sb.Append(TplChartHeader);
        sb.Append("\r\n\r\n");
        sb.Append("<expert>\r\n");
        sb.Append($"name={eaName}\r\n");
        sb.Append($"path={expertPath}\r\n");
        sb.Append("expertmode=5\r\n");
        sb.Append("<inputs>\r\n");
        // A null licence file name produces an empty InpConfigFile value.
        sb.Append($"InpConfigFile={licenseFileName}\r\n");
        // Always 0; MigrateApiHostModeIfNeeded uses the absence of InpApiHostMode=1 to treat a
        // template as already migrated.
        sb.Append("InpApiHostMode=0\r\n");
        sb.Append($"InpCloudSetType={eaParams.CloudSetType}\r\n");
        sb.Append($"InpCloudDepth={eaParams.CloudDepth}\r\n");
        // Money-management inputs are emitted only with an override. Invariant formatting keeps a
        // dot decimal separator in any locale, so Lot 0.1 becomes "0.10" and RiskPercent 2 becomes
        // "2.0".
        if (eaParams.MmOverride)
        {
            sb.Append("InpMoney_Source=1\r\n");
            sb.Append($"InpMoney_Mode={eaParams.MmMode}\r\n");
            sb.Append($"InpMoney_Lot={eaParams.Lot.ToString("F2", CultureInfo.InvariantCulture)}\r\n");
            sb.Append($"InpMoney_Percent={eaParams.RiskPercent.ToString("F1", CultureInfo.InvariantCulture)}\r\n");
        }
        // Each account override line is written only when that value is non-empty, so unset values
        // leave the EA's own input default.
        if (!string.IsNullOrEmpty(eaParams.AccountCompanyOverride))
            sb.Append($"InpAccountCompanyOverride={eaParams.AccountCompanyOverride}\r\n");
        if (!string.IsNullOrEmpty(eaParams.AccountServerOverride))
            sb.Append($"InpAccountServerOverride={eaParams.AccountServerOverride}\r\n");
        if (!string.IsNullOrEmpty(eaParams.AccountTypeOverride))
            sb.Append($"InpAccountTypeOverride={eaParams.AccountTypeOverride}\r\n");
        if (eaParams.ScreenshotsOverride)
        {
            // Only an explicit false writes 0; any other value writes 1.
            sb.Append($"InpScreenshots_Enable={(eaParams.ScreenshotsEnable == false ? 0 : 1)}\r\n");
            sb.Append($"InpScreenshots_Mode={eaParams.ScreenshotsMode}\r\n");
        }
        sb.Append("</inputs>\r\n");
        sb.Append("</expert>\r\n");
        sb.Append("\r\n");
        sb.Append(TplWindowFooter);
        sb.Append("\r\n");

        var templatesDir = Path.Combine(installDir, "MQL5", "Profiles", "Templates");
        Directory.CreateDirectory(templatesDir);
        // ASCII encoding turns any non-ASCII character, for example in a product name or override,
        // into '?'.
        File.WriteAllBytes(Path.Combine(templatesDir, templateName), System.Text.Encoding.ASCII.GetBytes(sb.ToString()));
    }

    /// One-shot News Service retrofit for already-installed portable terminals. Walks every target's
    /// <c>Config/cloud.ini</c> and sets <c>NewsEnable</c> in <c>[Common]</c> to 1. Missing key → inserted into
    /// the existing <c>[Common]</c> section; missing section → skipped. Running terminals are not restarted,
    /// only counted as pending restart. Returns fixed, failed, and pending-restart counts.
    public static NewsServiceRetrofit EnableNewsService(IEnumerable<PortableInstance> instances)
    {
        // Each instance is handled independently. Instances without a folder or without a
        // cloud.ini are skipped without being counted as fixed or failed.
        ArgumentNullException.ThrowIfNull(instances);

        int fixedCount = 0;
        int failedCount = 0;
        int pendingRestartCount = 0;
        foreach (var inst in instances)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(inst.InstallDir) || !Directory.Exists(inst.InstallDir)) continue;
                var iniPath = Path.Combine(inst.InstallDir, "Config", "cloud.ini");
                // Counts as fixed only when the file was actually rewritten; an ini already
                // carrying NewsEnable=1 is left alone.
                if (!EnsureNewsEnabledIni(iniPath)) continue;

                fixedCount++;
                AppLogger.Instance.Info("EnableNewsService: NewsEnable=1 written for " + inst.Id);
                // The file is patched while the terminal runs; the change takes effect at its next
                // start.
                if (ProcessPathHelper.IsPortableTerminalRunning(inst.InstallDir))
                    pendingRestartCount++;   // a running terminal picks up the change on restart
            }
            catch (Exception ex)
            {
                // One broken row must not abort the retrofit for the rest.
                failedCount++;
                AppLogger.Instance.Warn("EnableNewsService: " + inst.InstallDir + ": " + ex.Message);
            }
        }

        return new NewsServiceRetrofit(fixedCount, failedCount, pendingRestartCount);
    }

    /// <summary>
    /// Counts returned by EnableNewsService: instances rewritten, instances that threw, and
    /// rewritten instances whose terminal was running.
    /// </summary>
    public readonly record struct NewsServiceRetrofit(int Fixed, int Failed, int PendingRestart);
    /// Idempotent text patch of a cloud.ini body: returns the body with <c>NewsEnable=1</c> in
    /// <c>[Common]</c>, or the text unchanged when already correct. <c>changed</c> reports
    /// whether anything was modified.
    /// Rewrites a present-but-wrong value (<c>NewsEnable=0</c>) rather than adding a duplicate key.
    public static string PatchNewsEnableIniText(string text, out bool changed)
    {
        // A null or empty body is returned unchanged with changed false.
        changed = false;
        if (string.IsNullOrEmpty(text)) return text;

        // Preserve the file's native line ending.
        var nl = text.Contains("\r\n") ? "\r\n" : "\n";
        // Splitting on both endings keeps line positions the same whichever ending the file uses.
        var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();

        // Finds the first NewsEnable= line anywhere in the file, not only inside [Common],
        // ignoring case and leading whitespace.
        int idx = lines.FindIndex(l => l.TrimStart().StartsWith("NewsEnable=", StringComparison.OrdinalIgnoreCase));
        if (idx >= 0)
        {
            // The value is everything after the first '=', trimmed, so "NewsEnable= 1 " already
            // counts as correct. A wrong value is replaced by an unindented "NewsEnable=1" line.
            var value = lines[idx].Split('=', 2)[1].Trim();
            if (value == "1") return text;              // already correct → no-op
            lines[idx] = "NewsEnable=1";
            changed = true;
            return string.Join(nl, lines);
        }

        // Without an existing key, the line is inserted directly after the first [Common] header,
        // matched case-insensitively and ignoring surrounding whitespace.
        int commonIdx = lines.FindIndex(l => string.Equals(l.Trim(), "[Common]", StringComparison.OrdinalIgnoreCase));
        if (commonIdx < 0) return text;                 // no [Common] section → skip
        lines.Insert(commonIdx + 1, "NewsEnable=1");
        changed = true;
        return string.Join(nl, lines);
    }

    /// Ensures <c>[Common] NewsEnable=1</c> in this portable instance's cloud.ini (patched in place,
    /// written as UTF-8 without BOM). Returns true when the file was changed.
    private static bool EnsureNewsEnabledIni(string iniPath)
    {
        // A missing file is reported as unchanged rather than created.
        if (!File.Exists(iniPath)) return false;
        var text = File.ReadAllText(iniPath, System.Text.Encoding.UTF8);
        var updated = PatchNewsEnableIniText(text, out bool changed);
        if (!changed) return false;
        // Writing to a side file and then moving it over the original replaces cloud.ini in one
        // step instead of truncating it in place. A leftover .tmp file is simply overwritten.
        var tmp = iniPath + ".tmp";
        File.WriteAllBytes(tmp, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(updated));
        File.Move(tmp, iniPath, overwrite: true);
        return true;
    }

    /// <summary>
    /// Re-provisions the chart setup service on terminals where it is missing, and drops a stale
    /// <c>cloud_result.json</c> so the next launch runs the chart setup again.
    /// </summary>
    public static int RepairChartSetupService(IEnumerable<PortableInstance> instances)
    {
        // Returns how many instances were re-provisioned. Missing folders and terminals that
        // already have the service are skipped, and per-instance errors are only logged.
        ArgumentNullException.ThrowIfNull(instances);
        int fixedCount = 0;
        foreach (var inst in instances)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(inst.InstallDir) || !Directory.Exists(inst.InstallDir)) continue;
                // Provisioning is checked first, so repeated calls leave already-provisioned
                // terminals and their running processes untouched.
                if (CloudSetupServiceProvisioner.IsProvisioned(inst.InstallDir)) continue;

                // Only a terminal that was running is stopped here, and only that one is
                // relaunched afterwards.
                bool wasRunning = ProcessPathHelper.IsPortableTerminalRunning(inst.InstallDir);
                if (wasRunning)
                {
                    StopPortableByDir(inst.InstallDir);
                    Thread.Sleep(1500);
                }

                // Blocks the calling thread until the asynchronous provisioning finishes.
                CloudSetupServiceProvisioner.ProvisionAsync(inst.InstallDir, CancellationToken.None).GetAwaiter().GetResult();
                EnsureServicesIni(inst.InstallDir);
                try
                {
                    var staleResult = Path.Combine(inst.InstallDir, "MQL5", "Files", "cloud_result.json");
                    if (File.Exists(staleResult)) File.Delete(staleResult);
                }
                catch { }

                // Incremented before the relaunch, so an instance whose relaunch throws is still
                // counted as fixed, and the error is logged by the catch.
                fixedCount++;
                if (wasRunning) LaunchPortable(inst);
            }
            catch (Exception ex)
            {
                AppLogger.Instance.Warn("RepairChartSetupService: " + inst.InstallDir + ": " + ex.Message);
            }
        }
        return fixedCount;
    }

    /// Safety net: write Config\services.ini registering and enabling the CloudSetup service.
    public static void EnsureServicesIni(string installDir)
    {
        // Registers Services\CloudSetup.ex5 as an enabled service with no inputs; the file is
        // rewritten whole on every call.
        var ini = "<service>\r\nname=CloudSetup\r\npath=Services\\CloudSetup.ex5\r\n" +
                  "expertmode=5\r\nenabled=1\r\n<inputs>\r\n</inputs>\r\n</service>\r\n";
        var configDir = Path.Combine(installDir, "Config");
        Directory.CreateDirectory(configDir);
        // Unicode = UTF-16 LE with BOM.
        File.WriteAllText(Path.Combine(configDir, "services.ini"), ini, System.Text.Encoding.Unicode);
    }

    /// Register a companion indicator on an existing instance: verify+stamp its .ex5 and add a non-EA
    /// bot record (or mark the existing one as an indicator). No template is generated for indicators.
    public static void RegisterCompanionIndicator(PortableInstance instance, Product product)
    {
        // The version always comes from the product's "real" mode, and the indicator's .ex5 is
        // verified and stamped before any record changes.
        var pkg = ManifestPackageResolver.ResolveRequired(product, "real");
        PackageInstallService.VerifyAndStampBotVersion(instance.InstallDir, product.ExpertPath, product.Name, pkg.Version);

        // With no bot list the instance is not modified and not saved, though verification has
        // already run.
        if (instance.Bots is null || instance.Bots.Count == 0)
            return;

        var bot = instance.Bots.FirstOrDefault(b =>
            string.Equals(b.ProductId, product.Id, StringComparison.OrdinalIgnoreCase));
        // A matching product id is turned into an indicator record, so later template generation
        // and setup JSON skip it.
        if (bot is not null)
        {
            bot.BotVersion  = pkg.Version;
            bot.IsIndicator = true;
        }
        else
        {
            // The new record is non-trading and has no template, licence or symbols.
            instance.Bots.Add(new BotConfig
            {
                ProductId      = product.Id,
                ProductName    = product.Name,
                BotVersion     = pkg.Version,
                ExpertPath     = product.ExpertPath ?? "",
                LicenseFileName = "",
                ModeId         = "real",
                NonTrading     = true,
                IsIndicator    = true,
                TemplateName   = "",
                Symbols        = new List<string>(),
                EaParams       = new PortableEaParams()
            });
        }

        // Persists the updated bot list; nothing is relaunched.
        new PortableInstanceRegistry().Save(instance);
    }

    public static int LaunchPortable(PortableInstance instance)
    {
        // The executable must exist; otherwise nothing is started and the record is not saved.
        var exePath = Path.Combine(instance.InstallDir, "terminal64.exe");
        if (!File.Exists(exePath))
            throw new FileNotFoundException("terminal64.exe not found in portable directory.", exePath);

        // Every launch re-asserts NewsEnable=1 in cloud.ini before the terminal opens it.
        var launchIni = Path.Combine(instance.InstallDir, "Config", "cloud.ini");
        try
        {
            if (EnsureNewsEnabledIni(launchIni))
                AppLogger.Instance.Info("LaunchPortable: NewsEnable=1 restored for " + instance.Id);
        }
        catch (Exception ex) { AppLogger.Instance.Warn("LaunchPortable: NewsEnable check failed for " + instance.Id + ": " + ex.Message); }   // never block a launch on this check

        // For example, install folder D:\P\x yields /portable /config:"D:\P\x\Config\cloud.ini".
        var args = $"/portable /config:\"{launchIni}\"";

        var psi = new ProcessStartInfo(exePath, args)
        {
            WorkingDirectory = instance.InstallDir,
            UseShellExecute  = false
        };
        // StartProcess may return null, in which case -1 is returned as the process id.
        var proc = StartProcess(psi);
        // LastLaunched is recorded and saved whenever the start call returns, whether or not a
        // process object came back.
        instance.LastLaunched = DateTime.UtcNow.ToString("o");
        new PortableInstanceRegistry().Save(instance);
        return proc?.Id ?? -1;
    }

    /// <summary>Tests replace this to see the start info instead of starting a terminal.</summary>
    internal static Func<ProcessStartInfo, Process?> StartProcess = Process.Start;

    /// <summary>
    /// Delegates to the folder-based stop, so only the install folder of the record matters.
    /// </summary>
    public static bool StopPortable(PortableInstance instance)
        => StopPortableByDir(instance.InstallDir);

    /// Stop the MT5 terminal that owns installDir.
    private static bool StopPortableByDir(string installDir)
        => ProcessPathHelper.StopPortableTerminal(installDir);

    /// One-shot, idempotent migration for installed terminals whose EA templates still have InpApiHostMode=1.
    /// Regenerates the EA templates (which now write InpApiHostMode=0) and relaunches a terminal that was running.
    /// Rewritten templates no longer match, so the next call is a no-op.
    public static int MigrateApiHostModeIfNeeded(IEnumerable<(PortableInstance Instance, Product Product)> all)
    {
        // Counts instances whose templates were rewritten; errors for one instance are logged and
        // the rest continue.
        int migrated = 0;
        foreach (var (inst, prod) in all)
        {
            try
            {
                var tplDir = Path.Combine(inst.InstallDir, "MQL5", "Profiles", "Templates");
                // Multi-bot records name one template per EA bot; records without bots use the
                // single "cloud_ea.tpl".
                var tplNames = inst.Bots is { Count: > 0 }
                    ? inst.Bots.Where(b => !b.IsIndicator)
                               .Select(b => string.IsNullOrWhiteSpace(b.TemplateName) ? "cloud_ea.tpl" : b.TemplateName)
                    : new[] { "cloud_ea.tpl" };

                // An instance is migrated when any of its templates still contains
                // InpApiHostMode=1; missing template files count as not needing migration.
                if (!tplNames.Any(n =>
                    {
                        var tplPath = Path.Combine(tplDir, n);
                        return File.Exists(tplPath)
                            && File.ReadAllText(tplPath, System.Text.Encoding.ASCII).Contains("InpApiHostMode=1");
                    })) continue;

                AppLogger.Instance.Info("[ApiHostMigration] Rewriting " + inst.Id + " (was InpApiHostMode=1).");

                // Running state comes from the registry check here, unlike
                // RepairChartSetupService, which checks the folder's process.
                bool wasRunning = PortableInstanceRegistry.IsRunning(inst);
                if (wasRunning)
                {
                    StopPortable(inst);
                    Thread.Sleep(1500);
                }

                // Each bot is passed in; indicators are skipped inside GenerateEaTemplateForBot.
                if (inst.Bots is { Count: > 0 })
                {
                    foreach (var bot in inst.Bots)
                        GenerateEaTemplateForBot(inst.InstallDir, bot);
                }
                else
                    GenerateEaTemplate(inst.InstallDir, prod, inst.EaParams);

                // Counted before the relaunch, whose failure is logged separately and does not
                // undo the count.
                migrated++;

                if (wasRunning)
                {
                    try { LaunchPortable(inst); }
                    catch (Exception launchEx)
                    {
                        AppLogger.Instance.Error(launchEx, "[ApiHostMigration] Relaunch failed for " + inst.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Instance.Error(ex, "[ApiHostMigration] Failed for " + inst.Id);
            }
        }
        return migrated;
    }

    /// <summary>
    /// Stops the terminal unconditionally, rewrites templates and setup files from the new
    /// parameters, saves the record and relaunches. Exceptions propagate to the caller.
    /// </summary>
    public static void UpdateEaParams(PortableInstance instance, Product product, PortableEaParams newParams,
                                       List<string>? newSymbols = null)
    {
        StopPortable(instance);
        Thread.Sleep(1500);

        // Removing the previous result makes the chart-setup helper run again with the new symbols
        // on the next launch.
        var resultPath = Path.Combine(instance.InstallDir, "MQL5", "Files", "cloud_result.json");
        if (File.Exists(resultPath))
        {
            try { File.Delete(resultPath); } catch { }
        }

        // An empty new suffix inherits the stored one. For example, a blank suffix with a stored
        // ".pro" keeps ".pro".
        if (string.IsNullOrEmpty(newParams.SymbolSuffix) &&
            !string.IsNullOrEmpty(instance.EaParams?.SymbolSuffix))
        {
            newParams.SymbolSuffix = instance.EaParams.SymbolSuffix;
        }
        instance.EaParams = newParams;
        // Null leaves the stored symbols unchanged.
        if (newSymbols is not null) instance.Symbols = newSymbols;

        // Multi-bot (one shared terminal): every EA bot gets a copy of the new params and its template is
        // regenerated. The first EA bot also takes the new symbols; later EA bots keep their own symbol
        // suffix and have the money-management override turned off.
        if (instance.Bots is { Count: > 0 })
        {
            bool seenFirstEa = false;
            var bots = instance.Bots;
            for (int i = 0; i < bots.Count; i++)
            {
                if (bots[i].IsIndicator) continue;
                // Each bot gets its own clone, so later per-bot edits do not change newParams or
                // the other bots.
                var botParams = newParams.Clone();
                // Only the first EA bot in list order receives the new symbols; indicators before
                // it do not count.
                if (!seenFirstEa) { seenFirstEa = true; if (newSymbols is not null) bots[i].Symbols = newSymbols; }
                else
                {
                    // Later EA bots lose the money-management override and keep their own stored
                    // suffix, or an empty one.
                    botParams.MmOverride     = false;
                    botParams.SymbolSuffix   = bots[i].EaParams?.SymbolSuffix ?? "";
                }
                bots[i].EaParams = botParams;
                GenerateEaTemplateForBot(instance.InstallDir, bots[i]);
            }
            // Rewritten after the loop so it reflects every bot's updated symbols and suffixes.
            GenerateCloudSetupJsonV2(instance.InstallDir, instance.Bots);
        }
        else
        {
            // Single-product record: one default template and the single-bot JSON shape built from
            // the instance's symbols.
            GenerateEaTemplate(instance.InstallDir, product, newParams);
            GenerateCloudSetupJson(instance.InstallDir, instance.Symbols, newParams.SymbolSuffix);
        }
        // The account display file always follows newParams, even for multi-bot records, whose
        // bots may each hold their own clone.
        GenerateAccountDisplayJson(instance.InstallDir, newParams);

        new PortableInstanceRegistry().Save(instance);

        // The relaunch happens only after the registry save, and LaunchPortable saves the record
        // once more.
        LaunchPortable(instance);
    }

    /// <summary>
    /// Opens the &lt;chart&gt; element and ends without a line break; WriteEaTemplate inserts the
    /// expert block before TplWindowFooter closes the chart.
    /// </summary>
    private const string TplChartHeader =
        "<chart>\r\nid=0\r\nsymbol=\r\ndescription=\r\nperiod_type=1\r\nperiod_size=1\r\ndigits=5\r\n" +
        "tick_size=0.000000\r\nposition_time=0\r\nscale_fix=0\r\nscale_fixed_min=0.000000\r\n" +
        "scale_fixed_max=0.000000\r\nscale_fix11=0\r\nscale_bar=0\r\nscale_bar_val=1.000000\r\n" +
        "scale=16\r\nmode=1\r\nfore=0\r\ngrid=1\r\nvolume=2\r\nscroll=1\r\nshift=1\r\nshift_size=9.604520\r\n" +
        "fixed_pos=0.000000\r\nticker=0\r\nohlc=0\r\none_click=0\r\none_click_btn=0\r\nbidline=1\r\naskline=1\r\n" +
        "lastline=0\r\ndays=0\r\ndescriptions=0\r\ntradelines=0\r\ntradehistory=1\r\nwindow_left=0\r\n" +
        "window_top=0\r\nwindow_right=0\r\nwindow_bottom=0\r\nwindow_type=1\r\nfloating=0\r\n" +
        "floating_left=0\r\nfloating_top=0\r\nfloating_right=0\r\nfloating_bottom=0\r\nfloating_type=1\r\n" +
        "floating_toolbar=1\r\nfloating_tbstate=\r\nbackground_color=3416606\r\nforeground_color=16777215\r\n" +
        "barup_color=65280\r\nbardown_color=5457915\r\nbullcandle_color=10156544\r\nbearcandle_color=5457915\r\n" +
        "chartline_color=5457915\r\nvolumes_color=3329330\r\ngrid_color=10061943\r\n" +
        "bidline_color=16777215\r\naskline_color=255\r\nlastline_color=49152\r\nstops_color=255\r\nwindows_total=1";

    /// <summary>
    /// Closes the chart with a single main window and no indicators; it ends with &lt;/chart&gt;,
    /// so nothing may be appended after it except a line break.
    /// </summary>
    private const string TplWindowFooter =
        "<window>\r\nheight=100.000000\r\nobjects=0\r\n\r\n<indicator>\r\nname=Main\r\npath=\r\n" +
        "apply=1\r\nshow_data=1\r\nscale_inherit=0\r\nscale_line=0\r\nscale_line_percent=50\r\n" +
        "scale_line_value=0.000000\r\nscale_fix_min=0\r\nscale_fix_min_val=0.000000\r\nscale_fix_max=0\r\n" +
        "scale_fix_max_val=0.000000\r\nexpertmode=0\r\nfixed_height=-1\r\n</indicator>\r\n\r\n</window>\r\n</chart>";
}
