/*
 * Installs, checks and removes monthly AI-model packages in a shared target folder.
 * InstallMonthAsync re-validates the index, downloads the month's signed zip to the cache and
 * extracts it. Only after that does it write a per-month JSON record of the extracted relative
 * paths. IsMonthInstalled and DeleteMonth read that record back through ReadMeta, which enforces
 * size, strict JSON, a matching month ID, and unique paths that stay under the target root.
 * DeleteMonth keeps any file that another month's record also lists, so months sharing files don't
 * break each other.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalsaVex.Desktop.Models;

namespace RalsaVex.Desktop.Services;

public sealed class AiMonthsInstallService
{
    /// <summary>
    /// This cap limits both the entries extracted per archive and the paths one record may list.
    /// MaxMetaBytes limits the size of a record file that will be read, at 16 MiB.
    /// </summary>
    private const int MaxMetaFiles = 100_000;
    private const long MaxMetaBytes = 16L * 1024 * 1024;

    // Manifest-signed, SHA-256/size-bound monthly packages.
    public string TargetDir { get; }
    private readonly SignedArtifactDownloadService _download;

    public AiMonthsInstallService()
        : this(new SignedArtifactDownloadService(),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                @"MetaQuotes\Terminal\Common\Files\services\easytradingai"))
    {
    }

    /// <summary>Lets the downloader and the target folder be replaced.</summary>
    internal AiMonthsInstallService(SignedArtifactDownloadService download, string targetDir)
    {
        _download = download;
        TargetDir = targetDir;
    }

    // Strict parsing: unknown members, comments and trailing commas fail closed.
    private static readonly JsonSerializerOptions MetaJsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        AllowTrailingCommas = false,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
    };

    /// <summary>
    /// One record is written per installed month. ReadMeta rejects it unless MonthId equals the ID
    /// taken from the record's file name and InstalledUtc is non-default.
    /// </summary>
    private sealed class MonthMeta
    {
        public string MonthId { get; set; } = "";
        public List<string> Files { get; set; } = new();
        public DateTime InstalledUtc { get; set; }
    }

    /// <summary>
    /// Any exception from ID validation, reading the record or resolving a listed file is reported
    /// as not installed rather than thrown.
    /// </summary>
    public bool IsMonthInstalled(string monthId)
    {
        try
        {
            monthId = AiMonthsIndexPolicy.ValidateMonthId(monthId);
            var metaPath = GetMetaPath(monthId);
            if (!File.Exists(metaPath)) return false;

            var targetRoot = SafeDestinationPath.PrepareDirectoryRoot(TargetDir);
            var meta = ReadMeta(monthId, metaPath, targetRoot);
            // Each listed file must still resolve under the target root. ReadMeta has already
            // checked the list's shape and duplicates.
            foreach (var rel in meta.Files)
                SafeDestinationPath.ResolveExistingFile(targetRoot, rel);
            return true;
        }
        catch { return false; }
    }

    public string GetMetaPath(string monthId)
    {
        // Validation runs first, so the record file name is a YYYY-MM ID plus .json inside the
        // installed-meta directory.
        monthId = AiMonthsIndexPolicy.ValidateMonthId(monthId);
        var installedRoot = SafeDestinationPath.PrepareDirectoryRoot(AppPaths.AiMonthsInstalledMetaDir);
        return SafeDestinationPath.PrepareFile(installedRoot, monthId + ".json");
    }

    public void DeleteMonth(string monthId)
    {
        var metaPath = GetMetaPath(monthId);
        // Without a record there is no list of owned files, so nothing in the target folder is
        // touched.
        if (!File.Exists(metaPath)) return;

        var targetRoot = SafeDestinationPath.PrepareDirectoryRoot(TargetDir);
        var meta = ReadMeta(monthId, metaPath, targetRoot);
        // Built from every other month's record, so a file listed by more than one month survives
        // until its last owner is deleted. An invalid other record throws here, before any file is
        // removed.
        var protectedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var installedRoot = SafeDestinationPath.PrepareDirectoryRoot(AppPaths.AiMonthsInstalledMetaDir);
        foreach (var otherMetaPath in Directory.EnumerateFiles(installedRoot, "*.json"))
        {
            if (string.Equals(otherMetaPath, metaPath, StringComparison.OrdinalIgnoreCase)) continue;
            SafeDestinationPath.AssertExistingChainIsNonReparse(otherMetaPath);
            // Other record names must themselves be valid month IDs. A stray JSON file with any
            // other name throws and aborts the deletion.
            var otherId = AiMonthsIndexPolicy.ValidateMonthId(Path.GetFileNameWithoutExtension(otherMetaPath));
            var otherMeta = ReadMeta(otherId, otherMetaPath, targetRoot);
            foreach (var rel in otherMeta.Files)
                protectedFiles.Add(NormalizeRelativeTarget(targetRoot, rel));
        }
        foreach (var rel in meta.Files)
        {
            // Both sides are compared in normalized, case-insensitive form, so different spellings
            // of one path still match a protected entry.
            var normalized = NormalizeRelativeTarget(targetRoot, rel);
            if (protectedFiles.Contains(normalized)) continue;
            var full = SafeDestinationPath.ResolveUnderRoot(targetRoot, normalized);
            if (!File.Exists(full)) continue;
            SafeDestinationPath.AssertExistingChainIsNonReparse(full);
            // Clearing attributes first lets a read-only file be deleted. A failure to clear is
            // ignored, and File.Delete decides the outcome.
            try { File.SetAttributes(full, FileAttributes.Normal); } catch { }
            File.Delete(full);
        }
        SafeDestinationPath.AssertExistingChainIsNonReparse(metaPath);
        // The record is removed last, so if deletion stops partway the record remains and a later
        // DeleteMonth can retry the rest.
        File.Delete(metaPath);
    }

    public async Task InstallMonthAsync(AiMonthsIndex index,
                                        AiMonthPackage month,
                                        IProgress<InstallStatus>? status,
                                        IProgress<DownloadProgress>? downloadProgress,
                                        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(index);
        ArgumentNullException.ThrowIfNull(month);
        AiMonthsIndexPolicy.Validate(index);
        // The caller's month is replaced by the index row with the same ID, so only validated
        // index data drives the download. Single throws if that ID is absent.
        month = index.Months.Single(candidate =>
            string.Equals(candidate.Id, month.Id, StringComparison.Ordinal));
        var monthId = AiMonthsIndexPolicy.ValidateMonthId(month.Id);

        // Target, cache and installed-meta directories are prepared before the download, so path
        // problems surface before any network transfer.
        var targetRoot = SafeDestinationPath.PrepareDirectoryRoot(TargetDir);
        var cacheDir = SafeDestinationPath.PrepareDirectoryRoot(AppPaths.AiMonthsCacheDir);
        SafeDestinationPath.PrepareDirectoryRoot(AppPaths.AiMonthsInstalledMetaDir);
        var descriptor = month.Artifact
            ?? throw new InvalidDataException($"AI month '{month.Id}' has no signed artifact descriptor.");
        // The file name comes from the descriptor URL and must also equal the index row's File
        // exactly, ordinally.
        var file = Path.GetFileName(new Uri(descriptor.Url).AbsolutePath);
        if (string.IsNullOrWhiteSpace(file) || !file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"AI month '{month.Id}' artifact file name is invalid.");
        if (!string.Equals(file, month.File, StringComparison.Ordinal))
            throw new InvalidDataException($"AI month '{month.Id}' file name differs from its signed index row.");
        // The zip is cached under its signed file name inside the prepared cache root.
        var zipPath = SafeDestinationPath.PrepareFile(cacheDir, file);

        status?.Report(new InstallStatus($"Downloading {month.Id}..."));
        await _download.DownloadVerifiedFileAsync(descriptor,
            monthId, zipPath, downloadProgress, ct);

        status?.Report(new InstallStatus($"Extracting {month.Id}..."));
        // Safe extraction; record exactly what was actually written
        // (slip-rejected candidates are skipped) so uninstall deletes only
        // real targets and never anything outside the tester folder.
        // Enforce the 100k pathological-archive cap at THIS call site.
        var extractedRelative = ExtractZipToTargetRecording(zipPath, targetRoot);

        // Record metadata only after complete verified extraction.
        var meta = new MonthMeta
        {
            MonthId = monthId,
            InstalledUtc = DateTime.UtcNow,
            Files = extractedRelative
        };
        // The record is written only after extraction returns, so a failed download or extraction
        // leaves no record and IsMonthInstalled stays false.
        WriteMetaAtomically(GetMetaPath(monthId), meta);
        status?.Report(new InstallStatus($"Installed {month.Id}."));
    }

    // Zip-slip-safe extraction. Delegates to the shared SafeZipExtractor
    // and returns only the paths actually extracted.
    private static List<string> ExtractZipToTargetRecording(string zipPath, string targetDir)
    {
        // 100_000 entry cap — see AiDataApiService.ExtractZipRecording.
        // It is the pathological-archive backstop (DoS), not a real-data limit.
        return SafeZipExtractor.Extract(zipPath, targetDir, overwrite: true,
            maxFiles: MaxMetaFiles).ToList();
    }

    /// <summary>
    /// Rejects a record that is empty, larger than 16 MiB, not strictly valid JSON, or for another
    /// month. It also rejects an undated record and one listing zero or more than 100,000 paths.
    /// </summary>
    private static MonthMeta ReadMeta(string expectedMonthId, string metaPath, string targetRoot)
    {
        SafeDestinationPath.AssertExistingChainIsNonReparse(metaPath);
        var info = new FileInfo(metaPath);
        if (!info.Exists || info.Length <= 0 || info.Length > MaxMetaBytes)
            throw new InvalidDataException("AI month metadata size is invalid.");
        MonthMeta? meta;
        try
        {
            meta = JsonSerializer.Deserialize<MonthMeta>(File.ReadAllBytes(metaPath), MetaJsonOptions)
                ?? throw new InvalidDataException("AI month metadata is empty.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("AI month metadata is invalid.", ex);
        }
        if (!string.Equals(meta.MonthId, expectedMonthId, StringComparison.Ordinal)
            || meta.InstalledUtc == default || meta.Files is null
            || meta.Files.Count is < 1 or > MaxMetaFiles)
            throw new InvalidDataException("AI month metadata contract is invalid.");

        // Normalize before deduplicating: distinct raw strings can resolve
        // to the same file.
        var normalized = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var relative in meta.Files)
        {
            var canonical = NormalizeRelativeTarget(targetRoot, relative);
            // The set ignores case, so "Data.csv" and "data.csv" also count as the same path and
            // make the record invalid.
            if (!normalized.Add(canonical))
                throw new InvalidDataException("AI month metadata has duplicate file paths.");
        }
        return meta;
    }

    /// <summary>
    /// Converts a recorded path into its canonical form relative to the target root. A result that
    /// is rooted, equals "..", or starts with ".." plus a separator lies outside the root and
    /// throws.
    /// </summary>
    private static string NormalizeRelativeTarget(string targetRoot, string relative)
    {
        var absolute = SafeDestinationPath.ResolveUnderRoot(targetRoot, relative);
        var canonical = Path.GetRelativePath(targetRoot, absolute);
        if (Path.IsPathRooted(canonical) || canonical == ".." ||
            canonical.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new InvalidDataException("AI month metadata escapes its target root.");
        }
        return canonical;
    }

    /// <summary>
    /// Writes the JSON to a uniquely named staging file, then moves it over the record path. A
    /// failure while serializing or writing therefore leaves any existing record untouched, and the
    /// staging file is removed in every case.
    /// </summary>
    private static void WriteMetaAtomically(string metaPath, MonthMeta meta)
    {
        var directory = Path.GetDirectoryName(metaPath)
            ?? throw new InvalidDataException("AI month metadata path has no parent.");
        var temp = SafeDestinationPath.PrepareFile(directory,
            Path.GetFileName(metaPath) + ".stage-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(meta,
                new JsonSerializerOptions(MetaJsonOptions) { WriteIndented = true });
            // CreateNew fails if the staging name already exists, so a file left at that name is
            // never reused.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                // Flush(true) asks the OS to write the bytes through to disk before the move makes
                // them the live record.
                stream.Flush(true);
            }
            SafeDestinationPath.AssertExistingChainIsNonReparse(temp);
            SafeDestinationPath.PrepareFile(directory, Path.GetFileName(metaPath));
            File.Move(temp, metaPath, overwrite: true);
        }
        finally { try { File.Delete(temp); } catch { } }
    }
}
