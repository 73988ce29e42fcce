/*
 * Installs optional extras for a product: preset .set files into MT5 terminal data folders, and AI
 * model data. The preset path runs in order: load the SET catalogue, find the product's bot entry,
 * make sure the catalogue package is downloaded and extracted, list that bot's .set files, then
 * copy them to every terminal. AI model data comes either from one signed artifact described by
 * AiModelInfo, installed by SignedAiModelInstallService, or from the archives listed by
 * AiDataApiService for the Fx group. Both AI paths return the covered date range, or null when
 * none is known. Missing prerequisites are reported by throwing InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalsaVex.Desktop.Models;
using RalsaVex.UpdateContract;

namespace RalsaVex.Desktop.Services;

public sealed class ProductOptionalInstallsService
{
    private readonly SetsCatalogClient _setsCatalog;
    private readonly SetsPackageService2 _setsPackages;
    private readonly ManifestClient _manifestClient = new();
    private readonly SignedAiModelInstallService _aiModelInstall = new();

    public ProductOptionalInstallsService() : this(new SetsCatalogClient(), new SetsPackageService2()) { }

    /// <summary>Lets the signed SET catalogue and package service be replaced.</summary>
    internal ProductOptionalInstallsService(SetsCatalogClient setsCatalog, SetsPackageService2 setsPackages)
    {
        _setsCatalog = setsCatalog;
        _setsPackages = setsPackages;
    }

    /// <summary>
    /// A match on Id is searched across all bots before any FolderName match is tried; both
    /// comparisons ignore case.
    /// </summary>
    public static SetsBot? FindSetsBot(SetsIndex index, string productId)
    {
        if (index.Bots.Count == 0)
        {
            return null;
        }

        return index.Bots.FirstOrDefault(b => string.Equals(b.Id, productId, StringComparison.OrdinalIgnoreCase))
               ?? index.Bots.FirstOrDefault(b => string.Equals(b.FolderName, productId, StringComparison.OrdinalIgnoreCase));
    }

    public async Task InstallSetsForProductAsync(
        Product product,
        IReadOnlyList<Mt5TerminalInstance> terminals,
        IProgress<InstallStatus>? status,
        IProgress<DownloadProgress>? downloadProgress,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(product);

        // Checked before the catalogue is loaded, so no network work is done without a target
        // terminal.
        if (terminals is null || terminals.Count == 0)
        {
            throw new InvalidOperationException("No MT5 terminals were found. Install MetaTrader 5 or complete a product install first.");
        }

        var index = await this._setsCatalog.LoadAsync(ct);
        var bot = FindSetsBot(index, product.Id);
        if (bot is null)
        {
            throw new InvalidOperationException($"Preset files are not available for “{product.Name}”.");
        }

        // The package comes from the catalogue itself and its name is tied to the catalogue
        // version.
        await this._setsPackages.EnsureDownloadedAndExtractedAsync(
            index.Package,
            $"sets-{index.Version}",
            downloadProgress,
            status,
            ct);

        var sets = this._setsPackages.EnumerateSetsForBotFolder(bot.FolderName);
        if (sets.Count == 0)
        {
            throw new InvalidOperationException($"No .set files were found for “{product.Name}” inside the preset package.");
        }

        // The destination folder name uses the bot's Id, falling back to the product Id when that
        // is blank.
        var botDir = string.IsNullOrWhiteSpace(bot.Id) ? product.Id : bot.Id;
        status?.Report(new InstallStatus($"Copying presets to {terminals.Count} terminal(s)..."));

        // Copies run one terminal at a time with no catch, so an exception stops the loop and the
        // remaining terminals receive nothing.
        foreach (var terminal in terminals)
        {
            this._setsPackages.InstallSetsToTerminal(terminal.DataDirectory, botDir, sets);
        }

        status?.Report(new InstallStatus("Preset files installed."));
    }

    public async Task<(DateTime DateStart, DateTime DateEnd)?> InstallAiModelAsync(
        AiModelInfo? aiModel,
        IProgress<InstallStatus>? status,
        IProgress<DownloadProgress>? downloadProgress,
        IProgress<double>? extractProgress,
        CancellationToken ct)
    {
        // All signed-artifact fields must be present and the size positive before any download
        // starts.
        if (aiModel is null || string.IsNullOrWhiteSpace(aiModel.PackageUrl)
            || aiModel.Signature is null || aiModel.SizeBytes <= 0
            || string.IsNullOrWhiteSpace(aiModel.Sha256))
        {
            throw new InvalidOperationException("AI model download is not configured in the manifest.");
        }

        if (string.IsNullOrWhiteSpace(aiModel.TargetSubPath))
        {
            throw new InvalidOperationException("AI model target path is missing from the manifest.");
        }

        var targetDir = this._aiModelInstall.GetTargetDir(aiModel.TargetSubPath);
        var artifact = new SignedArtifactInfo
        {
            Url = aiModel.PackageUrl,
            SizeBytes = aiModel.SizeBytes,
            Sha256 = aiModel.Sha256,
            Signature = aiModel.Signature
        };

        return await this._aiModelInstall.DownloadAndInstallAsync(
            artifact, aiModel.Name, targetDir, status, downloadProgress, extractProgress, ct);
    }

    public async Task<(DateTime DateStart, DateTime DateEnd)?> InstallAiModelFromManifestAsync(
        IProgress<InstallStatus>? status,
        IProgress<DownloadProgress>? downloadProgress,
        IProgress<double>? extractProgress,
        CancellationToken ct)
    {
        var service = new AiDataApiService(AiDataGroup.Fx);
        var archives = await service.GetAvailableArchivesAsync(ct);
        if (archives.Count == 0)
        {
            throw new InvalidOperationException("No AI-model archives are available.");
        }

        // Archives already marked installed are skipped, but the date range below still covers
        // every archive.
        var pending = archives.Where(a => !a.IsInstalled).ToList();
        int completed = 0;
        foreach (var archive in pending)
        {
            ct.ThrowIfCancellationRequested();
            // The counter is raised before the download, so with 3 pending archives the messages
            // read 1/3, 2/3, 3/3 and progress reports about 0.33, 0.67 and 1 after each one. With
            // nothing pending, no progress is reported at all.
            completed++;
            status?.Report(new InstallStatus($"Installing AI model {completed}/{pending.Count}: {archive.Date}..."));
            await service.DownloadAndInstallArchiveAsync(archive, downloadProgress, ct);
            extractProgress?.Report(pending.Count == 0 ? 1 : (double)completed / pending.Count);
        }

        // Only dates in exact yyyy-MM-dd form count; others are dropped, and if none parse the
        // method returns null.
        var dates = archives
            .Select(archive => DateTime.TryParseExact(archive.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed) ? (DateTime?)parsed : null)
            .Where(value => value.HasValue)
            .Select(value => value!.Value)
            .ToArray();

        return dates.Length == 0 ? (ValueTuple<DateTime, DateTime>?)null : (dates.Min(), dates.Max());
    }
}
