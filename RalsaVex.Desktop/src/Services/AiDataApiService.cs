using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalsaVex.Desktop.Services;

public sealed class AiDataArchive
{
    public string Name { get; set; } = "";
    public string Date { get; set; } = "";
    public long SizeBytes { get; set; }
    public bool IsInstalled { get; set; }

    /// <summary>Manifest-signed month descriptor, when the signed path is
    /// active; null otherwise. Internal so JSON serializers of callers are
    /// unaffected.</summary>
    internal Models.AiMonthPackage? SignedMonth { get; set; }

    public string SizeDisplay =>
        SizeBytes < 1024L * 1024
            ? SizeBytes < 1024 ? $"{SizeBytes} B" : $"{SizeBytes / 1024.0:F0} KB"
            : $"{SizeBytes / (1024.0 * 1024):F1} MB";
}

/// <summary>
/// Wire shape of the group index; a missing or null "files" array is treated as no archives.
/// </summary>
internal sealed class AiDataIndexResponse
{
    [JsonPropertyName("files")]
    public List<AiDataFileEntry>? Files { get; set; }
}

internal sealed class AiDataFileEntry
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("date")]
    public string Date { get; set; } = "";

    [JsonPropertyName("size_bytes")]
    public long SizeBytes { get; set; }
}

/// <summary>
/// Per-install record; Files are paths relative to TargetDir, used both for the installed check and
/// for pruning.
/// </summary>
internal sealed class ArchiveMeta
{
    public string ArchiveId { get; set; } = "";
    public List<string> Files { get; set; } = new();
    public DateTime InstalledUtc { get; set; }
    /// <summary>
    /// Nullable so records written without a size still count as installed without a size
    /// comparison.
    /// </summary>
    public long? SizeBytes { get; set; }
}

/// <summary>
/// Configuration for one AI data group. <b>Fx</b> = FX historical data
/// (Strategy Tester offline bank); <b>Crypto</b> = cryptocurrency daily
/// bars (EasyTradingAI Crypto). Each has its own server index
/// (<see cref="EndpointSuffix"/>) and its own on-disk layout, so the two
/// installs never clobber each other.
/// </summary>
public sealed class AiDataGroup
{
    /// <summary>FX Data Bank — the older, unversioned endpoint.</summary>
    public static readonly AiDataGroup Fx = new()
    {
        EndpointSuffix = "ai-data",
        TargetDirName = "easytradingai",
        MetaDirName = "installed",
        CacheDirName = "ai-months",
        MetaKeyByName = false,
        TreatNotFoundAsEmpty = false,
        PruneStaleDays = false,
    };

    /// <summary>Crypto Data Bank — cryptocurrency daily OHLCV.</summary>
    public static readonly AiDataGroup Crypto = new()
    {
        EndpointSuffix = "ai-data-crypto",
        TargetDirName = "easytradingai-crypto",
        MetaDirName = "installed-crypto",
        CacheDirName = "ai-months-crypto",
        MetaKeyByName = true,          // keys are day+coin , not a shared YYYY-MM
        TreatNotFoundAsEmpty = true,   // 404 = "no archives" before a first publish
        PruneStaleDays = true,         // delete dates removed from the index
    };

    private AiDataGroup() { }

    public string EndpointSuffix { get; private init; } = "";
    public string TargetDirName { get; private init; } = "";
    public string MetaDirName { get; private init; } = "";
    public string CacheDirName { get; private init; } = "";

    /// <summary>Key meta files by the archive name (sanitized) instead of
    /// by <see cref="AiDataArchive.Date"/> — required for Crypto, where
    /// each day holds many coins and date-keying would replace, not stack.</summary>
    public bool MetaKeyByName { get; private init; }

    /// <summary>A 404 from the group endpoint means "empty" (e.g. no
    /// crypto published yet) rather than a real failure.</summary>
    public bool TreatNotFoundAsEmpty { get; private init; }

    /// <summary>When the server index confirms and enumerates every
    /// archive, delete any on-disk meta + extracted files whose date is
    /// no longer present — keeps Crypto bounded instead of retaining
    /// every day ever downloaded.</summary>
    public bool PruneStaleDays { get; private init; }
}

public sealed class AiDataApiService : IAiArchiveService
{
    private readonly AiDataGroup _group;
    private readonly DownloadService _download;

    public AiDataApiService() : this(AiDataGroup.Fx) { }

    public AiDataApiService(AiDataGroup group)
        : this(group, new DownloadService(),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                @"MetaQuotes\Terminal\Common\Files\services", group.TargetDirName))
    {
    }

    /// <summary>Lets the downloader and the target folder be replaced.</summary>
    internal AiDataApiService(AiDataGroup group, DownloadService download, string targetDir)
    {
        _group = group;
        _download = download;
        TargetDir = targetDir;
    }

    /// <summary>
    /// Extracted files go under the terminal's shared Common\Files\services folder, one subfolder
    /// per group.
    /// </summary>
    public string TargetDir { get; }

    private string InstalledMetaDir => Path.Combine(AppPaths.AiMonthsRoot, _group.MetaDirName);
    private string CacheDir => Path.Combine(AppPaths.CacheRoot, _group.CacheDirName);

    public async Task<List<AiDataArchive>> GetAvailableArchivesAsync(CancellationToken ct = default)
    {
        // Signed-out users get an empty list instead of an error.
        if (!AuthState.Instance.IsAuthenticated)
            return new List<AiDataArchive>();

        // Distinct timeout (30s) from a file-download client — keeps a large
        // download from inheriting these limits (see AppHttpClient).
        using var http = AppHttpClient.CreateAuthenticated(TimeSpan.FromSeconds(30));

        var url = $"{UrlConfig.ApiBaseUrl}/v2/strategy-tester/{_group.EndpointSuffix}";
        var resp = await http.GetAsync(url, ct);
        // Only groups that opt in treat 404 as empty; for FX a 404 falls through and throws below.
        if (_group.TreatNotFoundAsEmpty && resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            return new List<AiDataArchive>();
        if (!resp.IsSuccessStatusCode)
        {
            // At most 200 characters of the error body go into the exception message, to keep it
            // short.
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException(
                $"API returned {(int)resp.StatusCode} {resp.StatusCode}" +
                (string.IsNullOrWhiteSpace(body) ? "" : $": {body[..Math.Min(body.Length, 200)]}"));
        }

        var json = await resp.Content.ReadAsStringAsync(ct);
        var result = JsonSerializer.Deserialize<AiDataIndexResponse>(json);
        // A null body or missing list gives an empty result, which also makes pruning a no-op.
        if (result?.Files == null) return new List<AiDataArchive>();

        var archives = new List<AiDataArchive>();
        foreach (var f in result.Files)
        {
            archives.Add(new AiDataArchive
            {
                Name = f.Name,
                Date = f.Date,
                SizeBytes = f.SizeBytes,
                IsInstalled = IsArchiveInstalled(MetaKey(f.Name, f.Date), f.SizeBytes)
            });
        }
        return archives;
    }

    public async Task DownloadAndInstallArchiveAsync(AiDataArchive archive,
        IProgress<DownloadProgress> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(TargetDir);
        Directory.CreateDirectory(CacheDir);
        Directory.CreateDirectory(InstalledMetaDir);

        // No per-file hash because the API doesn't expose one; the download
        // is size-capped and extraction below is zip-slip-safe.
        var url = $"{UrlConfig.ApiBaseUrl}/v2/strategy-tester/{_group.EndpointSuffix}/{archive.Name}";
        // The server-supplied name is resolved under the cache folder and rejected if it leaves
        // it.
        var zipPath = ResolveUnderDirectory(CacheDir, archive.Name);
        // Download is capped at 4 GiB (4 × 1024³ = 4,294,967,296 bytes).
        await _download.DownloadFileAsync(url, zipPath, progress, ct,
            AuthState.Instance.AccessToken,
            maxBytes: 4L * 1024 * 1024 * 1024);

        // Only the files actually written are recorded, so later pruning deletes exactly those.
        var extractedFiles = ExtractZipRecording(zipPath, TargetDir);

        // Write metadata keyed for this group (see MetaKey) along with
        // the list of files that were extracted.
        var metaKey = MetaKey(archive.Name, archive.Date);
        var meta = new ArchiveMeta
        {
            ArchiveId = metaKey,
            InstalledUtc = DateTime.UtcNow,
            SizeBytes = archive.SizeBytes,
            Files = extractedFiles
        };
        var json = JsonSerializer.Serialize(meta, new JsonSerializerOptions { WriteIndented = true });
        // The meta file is written last, so a failed download or extraction never leaves an
        // installed record behind.
        File.WriteAllText(GetMetaPath(metaKey), json);
    }

    /// <summary>The installed-meta key for an archive. FX keys by its
    /// top-level date; Crypto keys by its sanitized name (day_coin) so
    /// several coins on one day coexist instead of overwriting.</summary>
    private string MetaKey(string name, string date) =>
        _group.MetaKeyByName ? SanitizeKey(name) : date;

    private static string SanitizeKey(string name)
    {
        // Archive names are server-supplied; never let one start a path.
        var s = Path.GetFileName(name ?? "");
        foreach (var c in Path.GetInvalidFileNameChars())
            s = s.Replace(c, '_');
        return s;
    }

    /// <summary>
    /// Any unreadable or corrupt meta file counts as not installed, never as an exception.
    /// </summary>
    public bool IsArchiveInstalled(string archiveId, long? expectedSizeBytes = null)
    {
        var metaPath = GetMetaPath(archiveId);
        if (!File.Exists(metaPath))
        {
            return false;
        }

        try
        {
            var json = File.ReadAllText(metaPath);
            var meta = JsonSerializer.Deserialize<ArchiveMeta>(json);

            if (meta == null || meta.Files == null || meta.Files.Count == 0)
            {
                return false;
            }

            // Verify the state matches expectation
            if (meta.SizeBytes.HasValue && expectedSizeBytes.HasValue)
            {
                if (meta.SizeBytes.Value != expectedSizeBytes.Value)
                {
                    return false;
                }
            }

            // Verify all extracted target files physically exist
            foreach (var relativeFile in meta.Files)
            {
                var fullPath = Path.Combine(TargetDir, relativeFile);
                if (!File.Exists(fullPath))
                {
                    // Missing file means corruption/user deletion
                    return false;
                }
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Remove installed days that the (confirmed, enumerated)
    /// server index no longer lists. Returns the number removed. Only
    /// groups with <see cref="AiDataGroup.PruneStaleDays"/> prune, and
    /// only when the index lists at least one archive.</summary>
    public int PruneArchivesMissingFromIndex(IReadOnlyCollection<AiDataArchive>? serverArchives)
    {
        if (!_group.PruneStaleDays) return 0;
        // An empty index never prunes, so a failed or empty listing cannot wipe every installed
        // day.
        if (serverArchives == null || serverArchives.Count == 0) return 0;
        if (!Directory.Exists(InstalledMetaDir)) return 0;

        var keep = new HashSet<string>(System.Linq.Enumerable.Select(serverArchives, a => MetaKey(a.Name, a.Date)),
            StringComparer.OrdinalIgnoreCase);
        // A trailing separator stops a sibling folder with the same name prefix from passing the
        // StartsWith check.
        var targetDirFull = Path.GetFullPath(TargetDir) + Path.DirectorySeparatorChar;
        int removed = 0;

        // The listing is snapshotted with ToList because meta files are deleted during the loop.
        foreach (var metaFile in Directory.EnumerateFiles(InstalledMetaDir, "*.json").ToList())
        {
            var day = Path.GetFileNameWithoutExtension(metaFile);
            // Matching against the set is case-insensitive, the same as Windows file names.
            if (keep.Contains(day)) continue;

            try
            {
                var meta = JsonSerializer.Deserialize<ArchiveMeta>(File.ReadAllText(metaFile));
                int deleted = 0;
                if (meta?.Files != null)
                {
                    foreach (var rel in meta.Files)
                    {
                        var full = Path.GetFullPath(Path.Combine(TargetDir, rel));
                        // Recorded paths that resolve outside the target folder are skipped, never
                        // deleted.
                        if (!full.StartsWith(targetDirFull, StringComparison.OrdinalIgnoreCase)) continue;
                        if (!File.Exists(full)) continue;
                        // Clears read-only so Delete does not fail on such files.
                        try { File.SetAttributes(full, FileAttributes.Normal); } catch { }
                        File.Delete(full);
                        deleted++;
                    }
                }
                File.Delete(metaFile);
                removed++;
                AppLogger.Instance.Info($"AiData[{_group.EndpointSuffix}]: pruned day '{day}' " +
                    $"({deleted} file(s)) — no longer in the server index.");
            }
            catch (Exception ex)
            {
                // A failure on one day is logged and the loop moves on to the next.
                AppLogger.Instance.Error($"AiData[{_group.EndpointSuffix}]: prune failed for '{day}': {ex.Message}");
            }
        }
        return removed;
    }

    private string GetMetaPath(string archiveId)
    {
        Directory.CreateDirectory(InstalledMetaDir);
        return ResolveUnderDirectory(InstalledMetaDir, archiveId + ".json");
    }

    private static string ResolveUnderDirectory(string directory, string name)
    {
        var root = Path.GetFullPath(directory);
        if (!root.EndsWith(Path.DirectorySeparatorChar))
            root += Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root, name ?? ""));
        // Rejects paths outside the root and names that resolve to the root itself, such as "" or
        // ".".
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || full.Length == root.Length)
            throw new InvalidDataException($"Archive path '{name}' does not resolve inside '{directory}'.");
        return full;
    }

    private static List<string> ExtractZipRecording(string zipPath, string targetDir)
    {
        // Safe extraction (see SafeZipExtractor): validated paths,
        // file count / uncompressed & ratio caps. Returns the
        // targetDir-relative paths actually extracted (slip candidates are
        // skipped), so the caller records exactly those for cleanup.
        // Enforce the 100k file cap explicitly at this call site.
        return SafeZipExtractor.Extract(zipPath, targetDir, overwrite: true,
            maxFiles: 100_000).ToList();
    }
}
