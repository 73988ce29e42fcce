/*
 * Packs an MT5 install directory into a ZIP under AppPaths.PortableBasesRoot and describes it as a
 * PortableBase listing the server names found on disk. CreateZip copies install files except
 * excluded top-level folders and .log files. It swaps in the largest Config servers.dat from the
 * data directories, then adds each server folder from the data directories' Bases. ScanServersAll,
 * which PreviewServers also uses, collects server names from Bases subfolders and Config .srv
 * files in both the install and data directories.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RalsaVex.Desktop.Models;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Builds a portable-install base ZIP from a live MT5 installation.
/// Includes the largest servers.dat found in the data directories and
/// each server's Bases folder, so a deployed install carries the
/// same server list as the source.
/// </summary>
public sealed class PortableBaseBuilder
{
    /// <summary>
    /// Top-level install folders left out of the ZIP, matched case-insensitively. Because Bases is
    /// among them, server data in the ZIP comes only from the data directories.
    /// </summary>
    private static readonly HashSet<string> ExcludedTopDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "MQL5", "Logs", "History", "Tester", "Bases", "Profiles", "Sounds", "Help", "Screenshots"
    };

    /// <summary>
    /// Bases subfolders that are not server names; they are skipped both when zipping and when
    /// listing servers.
    /// </summary>
    private static readonly HashSet<string> NonServerBaseDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "Default", "Custom", "signals"
    };

    /// <summary>
    /// The ZIP is written on a thread-pool thread, and servers are scanned afterwards from disk
    /// rather than from the ZIP. The stored list can therefore name servers whose Bases folder
    /// exists only in the install directory.
    /// </summary>
    public async Task<PortableBase> BuildAsync(
        string installDir,
        string displayName,
        IReadOnlyList<string> dataDirs,
        IProgress<string>? status = null,
        CancellationToken ct = default)
    {
        // A GUID in N format has 32 hex digits; the first 12 form the id, which names both the ZIP
        // and the record.
        var id = Guid.NewGuid().ToString("N")[..12];
        var zipPath = Path.Combine(AppPaths.PortableBasesRoot, $"{id}.zip");
        Directory.CreateDirectory(AppPaths.PortableBasesRoot);

        status?.Report("Building MT5 base ZIP...");
        // Cancellation is checked inside CreateZip's loops, so a cancelled build can leave a
        // partly written ZIP at zipPath.
        await Task.Run(() => CreateZip(installDir, dataDirs, zipPath, ct), ct);

        status?.Report("Scanning servers...");
        var servers = ScanServersAll(installDir, dataDirs);

        // CreatedAt is the current UTC time in the round-trip "o" format.
        return new PortableBase
        {
            Id = id,
            DisplayName = displayName,
            SourceInstallDir = installDir,
            ZipPath = zipPath,
            Servers = servers,
            CreatedAt = DateTime.UtcNow.ToString("o"),
        };
    }

    /// <summary>
    /// Looks for the per-user folder %APPDATA%\MetaQuotes\Terminal\&lt;hash&gt;, with the hash
    /// taken from Mt5DiscoveryService.ComputeDataDirHash for this install path. Returns null when
    /// that folder does not exist.
    /// </summary>
    public static string? FindDataDirectory(string installDir)
    {
        var hash = Mt5DiscoveryService.ComputeDataDirHash(installDir);
        var dataRoot = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var dataDir = Path.Combine(dataRoot, "MetaQuotes", "Terminal", hash);
        return Directory.Exists(dataDir) ? dataDir : null;
    }

    /// <summary>
    /// Gives the same sorted server list that BuildAsync stores, without writing a ZIP.
    /// </summary>
    public static List<string> PreviewServers(
        string installDir, IReadOnlyList<string> dataDirs)
    {
        return ScanServersAll(installDir, dataDirs);
    }

    private static void CreateZip(
        string installDir, IReadOnlyList<string> dataDirs,
        string zipPath, CancellationToken ct)
    {
        // ZipArchiveMode.Create opens the file as new and fails if it already exists, so an
        // earlier ZIP at this path is removed first.
        if (File.Exists(zipPath)) File.Delete(zipPath);

        var bestServersDat = FindBestServersDat(dataDirs);

        // When a data directory supplies servers.dat, the install's own Config\servers.dat is held
        // back so the archive has a single entry under that name.
        var skipSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (bestServersDat != null)
            skipSet.Add(Path.Combine("Config", "servers.dat"));

        // Tracks entry names across the install pass and the Bases pass. For Bases files, the
        // first data directory holding a given path wins and later copies are skipped.
        var addedEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);

        foreach (var file in Directory.EnumerateFiles(installDir, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            var rel = Path.GetRelativePath(installDir, file);
            // Exclusion is tested on the path relative to installDir, for example Logs\a.txt or
            // Config\x.log.
            if (ShouldExclude(rel)) continue;
            if (skipSet.Contains(rel)) continue;
            zip.CreateEntryFromFile(file, rel, CompressionLevel.Fastest);
            addedEntries.Add(rel);
        }

        // Added after the install pass, taking the place of the install copy that was skipped.
        if (bestServersDat != null)
        {
            var rel = Path.Combine("Config", "servers.dat");
            zip.CreateEntryFromFile(bestServersDat, rel, CompressionLevel.Fastest);
            addedEntries.Add(rel);
        }

        foreach (var dataDir in dataDirs)
        {
            ct.ThrowIfCancellationRequested();

            var basesRoot = Path.Combine(dataDir, "Bases");
            if (!Directory.Exists(basesRoot)) continue;

            foreach (var serverDir in Directory.EnumerateDirectories(basesRoot))
            {
                var name = Path.GetFileName(serverDir);
                if (NonServerBaseDirs.Contains(name)) continue;

                foreach (var file in Directory.EnumerateFiles(serverDir, "*", SearchOption.AllDirectories))
                {
                    ct.ThrowIfCancellationRequested();
                    // Entries keep the server folder name under Bases. Bases\ServerA\x from two
                    // data directories therefore maps to one entry name.
                    var entryPath = Path.Combine("Bases", name, Path.GetRelativePath(serverDir, file));
                    if (addedEntries.Contains(entryPath)) continue;
                    zip.CreateEntryFromFile(file, entryPath, CompressionLevel.Fastest);
                    addedEntries.Add(entryPath);
                }
            }
        }
    }

    /// <summary>
    /// Picks the biggest servers.dat by byte size. A file must be above 0 bytes and strictly larger
    /// than the best so far, so empty files are never chosen and ties go to the earlier directory.
    /// For example, sizes 0, 500, 500 select the second directory. Returns null when no file
    /// qualifies.
    /// </summary>
    private static string? FindBestServersDat(IReadOnlyList<string> dataDirs)
    {
        string? best = null;
        long bestSize = 0;
        foreach (var dataDir in dataDirs)
        {
            var candidate = Path.Combine(dataDir, "Config", "servers.dat");
            if (!File.Exists(candidate)) continue;
            var size = new FileInfo(candidate).Length;
            if (size > bestSize)
            {
                bestSize = size;
                best = candidate;
            }
        }
        return best;
    }

    private static bool ShouldExclude(string relativePath)
    {
        // Only the first path segment is tested, so Logs\x is excluded but Config\Logs\x is not.
        // For a file at the install root, that segment is the file name itself.
        var topDir = relativePath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
        if (ExcludedTopDirs.Contains(topDir)) return true;
        // .log files are dropped at any depth.
        if (relativePath.EndsWith(".log", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Merges Bases subfolder names (minus NonServerBaseDirs) with Config .srv file names across
    /// the install directory and every existing data directory. The set ignores case, so Srv-A and
    /// srv-a count once, keeping the spelling met first. The result is sorted case-insensitively.
    /// </summary>
    private static List<string> ScanServersAll(string installDir, IReadOnlyList<string> dataDirs)
    {
        var servers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var dirsToScan = new List<string>();
        if (!string.IsNullOrEmpty(installDir) && Directory.Exists(installDir))
            dirsToScan.Add(installDir);
        foreach (var dataDir in dataDirs)
        {
            if (!string.IsNullOrEmpty(dataDir) && Directory.Exists(dataDir))
                dirsToScan.Add(dataDir);
        }

        foreach (var dir in dirsToScan)
        {
            var basesRoot = Path.Combine(dir, "Bases");
            if (Directory.Exists(basesRoot))
            {
                foreach (var d in Directory.EnumerateDirectories(basesRoot))
                {
                    var name = Path.GetFileName(d);
                    if (!string.IsNullOrWhiteSpace(name) && !NonServerBaseDirs.Contains(name))
                        servers.Add(name);
                }
            }

            var configDir = Path.Combine(dir, "Config");
            if (Directory.Exists(configDir))
            {
                // Only .srv files directly in Config are read, not subfolders.
                foreach (var f in Directory.EnumerateFiles(configDir, "*.srv"))
                {
                    var name = Path.GetFileNameWithoutExtension(f);
                    if (!string.IsNullOrWhiteSpace(name)) servers.Add(name);
                }
            }
        }

        return servers.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
