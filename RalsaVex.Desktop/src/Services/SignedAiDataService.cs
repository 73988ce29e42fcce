/*
 * Provides signed downloads for two kinds of data: monthly AI archives listed by a verified
 * catalogue, and a single AI model package installed under the terminal's common files folder.
 * SignedAiDataService loads the signed month index, turns each month into an `AiDataArchive`, and
 * installs only archives whose month object belongs to the index it last loaded.
 * SignedAiModelInstallService checks the target path and free space, downloads the package into a
 * staging folder, extracts it, and swaps it in with a backup. It then reports the earliest and
 * latest dates found in the installed file names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace RalsaVex.Desktop.Services
{
    public sealed class SignedAiDataService : IAiArchiveService
    {
        /// <summary>
        /// Index from the most recent GetAvailableArchivesAsync call; installs are refused until it
        /// is set.
        /// </summary>
        RalsaVex.Desktop.Models.AiMonthsIndex? _verifiedIndex;
        public string TargetDir => _installer.TargetDir;

        /// <summary>
        /// Replaces the held index on each call and lists months by `Id`, newest first, using
        /// ordinal descending order. A month without an artifact aborts the whole listing.
        /// </summary>
        public async Task<List<AiDataArchive>> GetAvailableArchivesAsync(CancellationToken ct = default)
        {
            _verifiedIndex = await _catalog.LoadAsync(ct);
            return _verifiedIndex.Months
                .OrderByDescending(m => m.Id, StringComparer.Ordinal)
                .Select(m =>
                {
                    var artifact = m.Artifact ?? throw new InvalidDataException($"Signed AI-model month '{m.Id}' has no artifact.");
                    return new AiDataArchive
                    {
                        Name = Path.GetFileName(new Uri(artifact.Url).AbsolutePath),
                        Date = m.Id + "-01",
                        SizeBytes = artifact.SizeBytes,
                        IsInstalled = _installer.IsMonthInstalled(m.Id),
                        SignedMonth = m
                    };
                })
                .ToList();
        }

        public async Task DownloadAndInstallArchiveAsync(AiDataArchive archive, IProgress<DownloadProgress> progress, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(archive);
            var month = archive.SignedMonth ?? throw new InvalidDataException("AI archive did not come from the verified signed index.");
            var verifiedIndex = _verifiedIndex ?? throw new InvalidOperationException("Signed AI index is not loaded.");
            // `Single` throws if the index has zero or several months with this `Id`. The match
            // must also be the very same object the archive carries, so an archive built from a
            // different index instance is rejected.
            if (!ReferenceEquals(verifiedIndex.Months.Single(candidate => string.Equals(candidate.Id, month.Id, StringComparison.Ordinal)), month))
                throw new InvalidDataException("Signed AI archive identity changed.");
            await _installer.InstallMonthAsync(verifiedIndex, month, status: null, progress, ct);
        }

        readonly AiMonthsCatalogClient _catalog;
        readonly AiMonthsInstallService _installer;

        public SignedAiDataService() : this(new AiMonthsCatalogClient(), new AiMonthsInstallService()) { }

        /// <summary>Lets the signed catalogue and the month installer be replaced.</summary>
        internal SignedAiDataService(AiMonthsCatalogClient catalog, AiMonthsInstallService installer)
        {
            _catalog = catalog;
            _installer = installer;
        }
    }

    public sealed class SignedAiModelInstallService
    {
        readonly SignedArtifactDownloadService _downloads = new();
        /// <summary>
        /// Limits for model extraction: 100 GiB of expanded data (also the per-entry cap) and
        /// 250,000 entries, with no extension filter.
        /// </summary>
        const long MaxExtractedBytes = 100L * 1024 * 1024 * 1024;
        const int MaxArchiveEntries = 250_000;

        /// <summary>
        /// Resolves a relative sub-path under the common files folder. Both slash styles are
        /// converted to the platform separator, and the result must still start with that folder.
        /// </summary>
        public string GetTargetDir(string targetSubPath)
        {
            if (string.IsNullOrWhiteSpace(targetSubPath) || Path.IsPathRooted(targetSubPath))
                throw new InvalidDataException("AI model target path must be relative.");
            var root = Path.GetFullPath(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MetaQuotes", "Terminal", "Common", "Files")).TrimEnd(Path.DirectorySeparatorChar);
            // The trailing separator on the prefix stops a sibling such as `FilesX` from passing
            // the check, and `..\x` resolves outside and is rejected.
            string rootPrefix = root + Path.DirectorySeparatorChar;
            string combined = targetSubPath
                .Replace('/', Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar);
            string full = Path.GetFullPath(Path.Combine(rootPrefix, combined));
            if (!full.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("AI model target path escapes Common/Files.");
            return full;
        }

        /// <summary>
        /// Returns the date range read from the installed file names, or null if no name parses as
        /// a date. On failure the previous target folder is moved back when it had been set aside.
        /// </summary>
        public async Task<(DateTime min, DateTime max)?> DownloadAndInstallAsync(
            RalsaVex.Desktop.Models.SignedArtifactInfo package,
            string version,
            string targetDir,
            IProgress<InstallStatus>? status,
            IProgress<DownloadProgress>? downloadProgress,
            IProgress<double>? extractProgress,
            CancellationToken ct)
        {
            string fullTarget = Path.GetFullPath(targetDir);
            string targetParent = Path.GetDirectoryName(fullTarget)
                ?? throw new InvalidDataException("AI model target has no parent directory.");
            Directory.CreateDirectory(targetParent);
            // Requires three times the package size or 15 GiB, whichever is larger. A 2 GiB
            // package therefore needs 15 GiB free, and a 10 GiB package needs 30 GiB.
            EnsureEnoughDiskSpace(targetParent, Math.Max(package.SizeBytes * 3L, 15L * 1024 * 1024 * 1024));

            // Staging is placed in the target's parent folder, so the final `Directory.Move` of
            // the extract folder stays on the same volume.
            string workDir = Path.Combine(targetParent, ".solvimex-ai-stage-" + Guid.NewGuid().ToString("N"));
            string extractDir = Path.Combine(workDir, "extract");
            string zipPath = Path.Combine(workDir, "ai-model.zip");
            string backupDir = fullTarget + ".backup-" + Guid.NewGuid().ToString("N");
            bool targetMoved = false;

            Directory.CreateDirectory(workDir);
            try
            {
                status?.Report(new InstallStatus("Downloading signed AI model package..."));
                await _downloads.DownloadVerifiedFileAsync(package, version, zipPath, downloadProgress, ct);

                status?.Report(new InstallStatus("Extracting verified AI model package..."));
                Directory.CreateDirectory(extractDir);
                await ExtractSafelyAsync(zipPath, extractDir, extractProgress, ct);

                // `targetMoved` records that the old target now lives only at `backupDir`; the
                // catch block restores it only while that flag is set.
                if (Directory.Exists(fullTarget))
                {
                    Directory.Move(fullTarget, backupDir);
                    targetMoved = true;
                }
                Directory.Move(extractDir, fullTarget);
                if (targetMoved)
                {
                    // The backup deletion is best-effort, and the flag is cleared, so a later
                    // failure in the date scan does not try to restore over the new install.
                    try { Directory.Delete(backupDir, recursive: true); } catch { }
                    targetMoved = false;
                }

                status?.Report(new InstallStatus("AI model installed."));
                return GetDateRangeFromNames(fullTarget);
            }
            catch
            {
                if (targetMoved && !Directory.Exists(fullTarget) && Directory.Exists(backupDir))
                    Directory.Move(backupDir, fullTarget);
                throw;
            }
            finally
            {
                // The staging folder, including the downloaded zip and any extraction leftovers,
                // is removed on every exit path.
                try { if (Directory.Exists(workDir)) Directory.Delete(workDir, recursive: true); } catch { }
            }
        }

        /// <summary>
        /// Runs the synchronous extractor on a thread-pool thread, so the caller stays responsive.
        /// It forwards `ct` and the progress reporter.
        /// </summary>
        static async Task ExtractSafelyAsync(string zipPath, string targetDir, IProgress<double>? progress, CancellationToken ct)
        {
            await Task.Run(() => SafeZipExtractor.Extract(zipPath, targetDir, overwrite: false,
                maxEntries: MaxArchiveEntries,
                maxExpandedBytes: MaxExtractedBytes,
                maxEntryBytes: MaxExtractedBytes,
                allowedExtensions: null,
                ct: ct,
                progress: progress), ct);
        }

        /// <summary>
        /// Scans every file and folder at any depth, and keeps only names without extension that
        /// exactly match `yyyy-MM-dd` in the invariant culture. It returns null when nothing
        /// matches.
        /// </summary>
        static (DateTime min, DateTime max)? GetDateRangeFromNames(string root)
        {
            DateTime? min = null;
            DateTime? max = null;
            foreach (var path in Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories))
            {
                if (!DateTime.TryParseExact(Path.GetFileNameWithoutExtension(path), "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var date))
                    continue;
                min = min is null || date < min ? date : min;
                max = max is null || date > max ? date : max;
            }
            return min is null || max is null ? null : (min.Value, max.Value);
        }

        /// <summary>
        /// Checks the drive that holds the path; if no root can be derived or the drive is not
        /// ready, it does not throw.
        /// </summary>
        static void EnsureEnoughDiskSpace(string path, long requiredBytes)
        {
            string? root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrWhiteSpace(root)) return;
            var drive = new DriveInfo(root);
            if (drive.IsReady && drive.AvailableFreeSpace < requiredBytes)
                throw new IOException("Not enough free disk space for the verified AI model package.");
        }
    }
}
