/*
 * Downloads a signed presets zip, extracts it into the presets folder with an all-or-nothing swap,
 * lists the parsed `.set` files for one bot folder, and copies or removes them in a terminal's
 * `MQL5\Presets` subfolder. EnsureDownloadedAndExtractedAsync must run first, because
 * EnumerateSetsForBotFolder and InstallSetsToTerminal read only from `AppPaths.SetsExtractDir`.
 * The `SetFileInfo2` records that the enumeration returns are the input to the install step, which
 * checks each one again against the extract folder. Nearly every path goes through
 * `SafeDestinationPath` helpers, and the `AssertExistingChainIsNonReparse` check is repeated right
 * before each move or delete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace RalsaVex.Desktop.Services
{
    public sealed class SetsPackageService2
    {
        /// <summary>
        /// Returns true only when the extract folder exists and holds at least one `.set` file at
        /// any depth; any exception while looking reports false instead of throwing.
        /// </summary>
        public bool IsExtractedReady()
        {
            try { return Directory.Exists(AppPaths.SetsExtractDir) && Directory.EnumerateFiles(AppPaths.SetsExtractDir, "*.set", SearchOption.AllDirectories).Any(); }
            catch { return false; }
        }

        /// <summary>
        /// Extraction limits: 50,000 entries, and 4 GiB (4,294,967,296 bytes), which serves as both
        /// the total and the per-entry expanded size cap.
        /// </summary>
        const int MaxSetEntries = 50_000;
        const long MaxExpandedSetBytes = 4L * 1024 * 1024 * 1024;

        /// <summary>
        /// Verified downloader; the public constructor creates its own, and the internal one takes
        /// a supplied instance.
        /// </summary>
        readonly SignedArtifactDownloadService _download;

        public SetsPackageService2() : this(new SignedArtifactDownloadService()) { }

        /// <summary>Lets the verified downloader be replaced.</summary>
        internal SetsPackageService2(SignedArtifactDownloadService download)
        {
            _download = download;
        }

        /// <summary>
        /// Reports status in a fixed order (downloading, extracting, ready), and "Presets ready."
        /// is reached only if the download and the transactional extraction both succeed.
        /// </summary>
        public async System.Threading.Tasks.Task EnsureDownloadedAndExtractedAsync(
            RalsaVex.Desktop.Models.SignedArtifactInfo package,
            string packageVersion,
            IProgress<DownloadProgress>? downloadProgress,
            IProgress<InstallStatus>? status,
            CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(package);
            // The zip path is rebuilt from the prepared cache root and must equal the configured
            // `SetsZipPath` (case-insensitive), so the download never lands anywhere except that
            // one file.
            string cacheRoot = SafeDestinationPath.PrepareDirectoryRoot(AppPaths.SetsCacheRoot);
            string safeZipPath = SafeDestinationPath.PrepareFile(cacheRoot, "sets.zip");
            if (!string.Equals(safeZipPath, Path.GetFullPath(AppPaths.SetsZipPath), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("SET cache path is inconsistent.");
            status?.Report(new InstallStatus("Downloading presets package..."));
            await _download.DownloadVerifiedFileAsync(package, packageVersion, safeZipPath, downloadProgress, ct);

            status?.Report(new InstallStatus("Extracting presets package..."));
            // Extraction runs synchronously on the caller's thread after the awaited download, and
            // it ignores `ct`.
            ExtractSetPackageTransactionally(safeZipPath, AppPaths.SetsExtractDir);
            status?.Report(new InstallStatus("Presets ready."));
        }

        /// <summary>
        /// Extracts into a fresh staging folder next to the destination, moves any existing
        /// destination aside as a backup, and then renames staging into place. If that rename
        /// fails, the backup is moved back, so the old presets stay intact.
        /// </summary>
        static void ExtractSetPackageTransactionally(string zipPath, string destination)
        {
            string destinationRoot = Path.GetFullPath(destination);
            // The destination is split into parent and name, and then rebuilt under the prepared
            // parent; any difference from the original full path aborts before anything is
            // written.
            string? parent = Path.GetDirectoryName(destinationRoot)
                ?? throw new InvalidDataException("SET extraction destination has no parent.");
            string destinationName = Path.GetFileName(destinationRoot);
            string parentRoot = SafeDestinationPath.PrepareDirectoryRoot(parent);
            string normalizedDestination = SafeDestinationPath.ResolveUnderRoot(parentRoot, destinationName);
            if (!string.Equals(normalizedDestination, destinationRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("SET extraction destination changed during normalization.");
            SafeDestinationPath.AssertExistingChainIsNonReparse(parentRoot);
            if (Directory.Exists(normalizedDestination) || File.Exists(normalizedDestination))
                SafeDestinationPath.AssertExistingChainIsNonReparse(normalizedDestination);
            // Staging and backup names get separate random GUID suffixes (format `N`, 32 hex
            // digits), so repeated or concurrent runs never collide with each other or with the
            // destination name.
            string stagingName = destinationName + ".stage-" + Guid.NewGuid().ToString("N");
            string backupName = destinationName + ".backup-" + Guid.NewGuid().ToString("N");
            string stagingDir = SafeDestinationPath.PrepareDirectoryRoot(SafeDestinationPath.ResolveUnderRoot(parentRoot, stagingName));
            string backupDir = SafeDestinationPath.ResolveUnderRoot(parentRoot, backupName);
            try
            {
                // Writes with `overwrite: false` into the brand-new staging folder, and passes
                // only `.set` as an allowed extension.
                var extracted = SafeZipExtractor.Extract(
                    zipPath,
                    stagingDir,
                    overwrite: false,
                    maxEntries: MaxSetEntries,
                    maxExpandedBytes: MaxExpandedSetBytes,
                    maxEntryBytes: MaxExpandedSetBytes,
                    allowedExtensions: AllowedSetExtensions);
                // A package that yields zero extracted files is rejected before the existing
                // destination is touched.
                if (extracted.Count == 0) throw new InvalidDataException("SET package contains no preset files.");

                if (Directory.Exists(normalizedDestination))
                {
                    SafeDestinationPath.AssertExistingChainIsNonReparse(normalizedDestination);
                    // From here the old contents exist only at `backupDir` until the staging
                    // rename below succeeds.
                    Directory.Move(normalizedDestination, backupDir);
                }
                try
                {
                    SafeDestinationPath.AssertExistingChainIsNonReparse(stagingDir);
                    SafeDestinationPath.AssertExistingChainIsNonReparse(parentRoot);
                    Directory.Move(stagingDir, normalizedDestination);
                }
                catch
                {
                    // Restores the backup only when the destination is absent, so a rename that
                    // did complete is never overwritten; the original exception is then rethrown.
                    if (!Directory.Exists(normalizedDestination) && Directory.Exists(backupDir)) Directory.Move(backupDir, normalizedDestination);
                    throw;
                }

                // The backup is deleted only after the new folder is in place; a failure here
                // propagates even though the swap already succeeded.
                if (Directory.Exists(backupDir))
                {
                    SafeDestinationPath.AssertExistingChainIsNonReparse(backupDir);
                    Directory.Delete(backupDir, true);
                }
            }
            finally
            {
                // Best-effort cleanup whose errors are swallowed: after a successful swap the
                // staging folder no longer exists, and after a failure it is deleted here.
                try
                {
                    if (Directory.Exists(stagingDir))
                    {
                        SafeDestinationPath.AssertExistingChainIsNonReparse(stagingDir);
                        Directory.Delete(stagingDir, true);
                    }
                }
                catch { }
                try
                {
                    // The backup is removed only when the destination exists; if both the swap and
                    // the restore failed, the backup stays as the only copy of the old presets.
                    if (Directory.Exists(normalizedDestination) && Directory.Exists(backupDir))
                    {
                        SafeDestinationPath.AssertExistingChainIsNonReparse(backupDir);
                        Directory.Delete(backupDir, true);
                    }
                }
                catch { }
            }
        }
        static readonly IReadOnlySet<string> AllowedSetExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".set" };

        /// <summary>
        /// Returns an empty list when the extract root or the bot's subfolder is missing. Only
        /// top-level `.set` files of that subfolder are read, and files whose names do not parse
        /// are silently left out.
        /// </summary>
        public IReadOnlyList<SetFileInfo2> EnumerateSetsForBotFolder(string botFolderName)
        {
            botFolderName = SetsIndexPolicy.ValidateFolderName(botFolderName);
            string setsExtractRoot = Path.GetFullPath(AppPaths.SetsExtractDir);
            if (!Directory.Exists(setsExtractRoot))
                return Array.Empty<SetFileInfo2>();
            SafeDestinationPath.AssertExistingChainIsNonReparse(setsExtractRoot);
            // The folder name is validated by `SetsIndexPolicy` first and is then resolved under
            // the extract root, so it cannot point outside it.
            string botSetsPath = SafeDestinationPath.ResolveUnderRoot(setsExtractRoot, botFolderName);
            if (!Directory.Exists(botSetsPath))
                return Array.Empty<SetFileInfo2>();
            SafeDestinationPath.AssertExistingChainIsNonReparse(botSetsPath);

            var list = new List<SetFileInfo2>();
            foreach (var file in Directory.EnumerateFiles(botSetsPath, "*.set", SearchOption.TopDirectoryOnly))
            {
                SafeDestinationPath.AssertExistingChainIsNonReparse(file);
                if (TryParse(Path.GetFileNameWithoutExtension(file), out var method, out var symbol, out var criteria))
                {
                    list.Add(new SetFileInfo2
                    {
                        FullPath = file,
                        FileName = Path.GetFileName(file),
                        MethodCode = method,
                        Symbol = symbol,
                        Criteria = criteria
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Splits on underscores and drops empty pieces. The first piece is the method, the last is
        /// the criteria, and everything between is rejoined as the symbol. For example,
        /// `ABC_EUR_USD_H1` gives `ABC`, `EUR_USD` and `H1`, while `A__B_C` gives `A`, `B` and `C`.
        /// Fewer than three pieces returns false, and all three outputs stay empty strings.
        /// </summary>
        static bool TryParse(string nameNoExt, out string method, out string symbol, out string criteria)
        {
            method = "";
            symbol = "";
            criteria = "";

            var parts = nameNoExt.Split('_', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3) return false;

            method = parts[0];
            criteria = parts[^1];
            symbol = string.Join("_", parts.Skip(1).Take(parts.Length - 2));
            return true;
        }

        /// <summary>
        /// Copies each file into `MQL5\Presets\RalsaVex\&lt;botKey&gt;` under the terminal data
        /// folder, creating that folder as needed. Files are processed in order, so an exception
        /// partway through leaves the earlier files installed.
        /// </summary>
        public void InstallSetsToTerminal(string terminalDataDir, string botKey, IEnumerable<SetFileInfo2> files)
        {
            ArgumentNullException.ThrowIfNull(files);
            botKey = SetsIndexPolicy.ValidateBotKey(botKey);
            string terminalRoot = SafeDestinationPath.PrepareDirectoryRoot(terminalDataDir);
            string targetRoot = SafeDestinationPath.PrepareDirectoryRoot(SafeDestinationPath.ResolveUnderRoot(terminalRoot, Path.Combine("MQL5", "Presets", "RalsaVex", botKey)));
            string sourceRoot = Path.GetFullPath(AppPaths.SetsExtractDir);
            SafeDestinationPath.AssertExistingChainIsNonReparse(sourceRoot);
            foreach (var f in files)
            {
                ArgumentNullException.ThrowIfNull(f);
                // The name must already be a bare file name ending in `.set`. `sub\a.set`, for
                // example, fails because `GetFileName` returns `a.set`, which differs from the
                // input.
                string fileName = Path.GetFileName(f.FileName);
                if (!string.Equals(fileName, f.FileName, StringComparison.Ordinal)
                    || !string.Equals(Path.GetExtension(fileName), ".set", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("SET file name is invalid.");
                // The source must resolve, through `ResolveExistingFile`, to the same full path
                // when taken relative to the extract root; this rejects records whose `FullPath`
                // points elsewhere.
                string sourcePath = Path.GetFullPath(f.FullPath);
                string relativeSource = Path.GetRelativePath(sourceRoot, sourcePath);
                string safeSource = SafeDestinationPath.ResolveExistingFile(sourceRoot, relativeSource);
                if (!string.Equals(safeSource, sourcePath, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("SET source path is outside the verified cache.");
                string destPath = SafeDestinationPath.PrepareFile(targetRoot, fileName);
                // Force write even if the destination is read-only.
                try { if (File.Exists(destPath)) File.SetAttributes(destPath, FileAttributes.Normal); } catch { }
                // Copies to a uniquely named temp file in the target folder first, then moves it
                // over the final name, so the destination is replaced in one step rather than
                // partly written.
                string tempName = fileName + ".stage-" + Guid.NewGuid().ToString("N") + ".tmp";
                string tempPath = SafeDestinationPath.PrepareFile(targetRoot, tempName);
                try
                {
                    File.Copy(safeSource, tempPath, overwrite: false);
                    SafeDestinationPath.AssertExistingChainIsNonReparse(tempPath);
                    SafeDestinationPath.PrepareFile(targetRoot, fileName);
                    File.Move(tempPath, destPath, overwrite: true);
                }
                finally
                {
                    // Runs after both success and failure; after a successful move the temp name
                    // no longer exists, and `File.Delete` on a missing file does not throw.
                    try { File.Delete(tempPath); } catch { }
                }
            }
        }

        /// <summary>
        /// Removes the whole bot preset folder with everything in it. It returns without error when
        /// the terminal folder or the bot folder does not exist.
        /// </summary>
        public void DeleteInstalledFromTerminal(string terminalDataDir, string botKey)
        {
            botKey = SetsIndexPolicy.ValidateBotKey(botKey);
            string terminalRoot = Path.GetFullPath(terminalDataDir);
            if (!Directory.Exists(terminalRoot)) return;
            SafeDestinationPath.AssertExistingChainIsNonReparse(terminalRoot);
            string dest = SafeDestinationPath.ResolveUnderRoot(terminalRoot, Path.Combine(
                "MQL5", "Presets", "RalsaVex", botKey));
            if (!Directory.Exists(dest)) return;
            SafeDestinationPath.AssertExistingChainIsNonReparse(dest);
            Directory.Delete(dest, true);
        }
    }

    /// <summary>
    /// One parsed preset file. `FullPath` must lie under the extract folder and `FileName` must be
    /// a bare `.set` name for InstallSetsToTerminal to accept it.
    /// </summary>
    public sealed class SetFileInfo2
    {
        public string FullPath { get; set; } = "";
        public string FileName { get; set; } = "";
        public string MethodCode { get; set; } = "";
        public string Symbol { get; set; } = "";
        public string Criteria { get; set; } = "";
    }
}
