/*
 * Extracts a zip archive into a folder under limits on entry count, per-entry size and total size,
 * and returns the written files' paths relative to that folder. Every public overload forwards to
 * ExtractCore, which checks the sizes the archive declares before writing anything. Each entry
 * name then goes through SafeDestinationPath: ResolveUnderRoot decides whether it stays under the
 * root, and PrepareFile creates parent folders and refuses links. The copy loop enforces each
 * declared size while streaming.
 */
using System.IO;
using System.IO.Compression;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Extracts a zip archive under a target folder with bounds on the number of entries and on the
/// expanded bytes. Entries whose path would leave the target folder are skipped. Returns the
/// target-relative paths of the files extracted. The three overloads are the call forms in use;
/// they share one implementation.
/// </summary>
public static class SafeZipExtractor
{
    /// <summary>
    /// Entry and total sizes are unbounded here (long.MaxValue); only the entry count is limited.
    /// </summary>
    public static IReadOnlyList<string> Extract(string zipPath, string targetDir, bool overwrite, int maxFiles)
        => ExtractCore(zipPath, targetDir, overwrite, maxFiles, long.MaxValue, long.MaxValue, null, default, null);

    /// <summary>
    /// This signature lists the total limit before the single-entry limit, so the two are swapped
    /// when forwarded to ExtractCore.
    /// </summary>
    public static IReadOnlyList<string> Extract(string zipPath, string targetDir, bool overwrite,
        int maximumEntries, long maximumTotalUncompressedBytes, long maximumSingleEntryBytes)
        => ExtractCore(zipPath, targetDir, overwrite, maximumEntries, maximumSingleEntryBytes,
            maximumTotalUncompressedBytes, null, default, null);

    public static IReadOnlyList<string> Extract(string zipPath, string targetDir, bool overwrite,
        int maxEntries, long maxEntryBytes, long maxExpandedBytes,
        IReadOnlySet<string>? allowedExtensions = null, CancellationToken ct = default, IProgress<double>? progress = null)
        => ExtractCore(zipPath, targetDir, overwrite, maxEntries, maxEntryBytes, maxExpandedBytes,
            allowedExtensions, ct, progress);

    private static IReadOnlyList<string> ExtractCore(string zipPath, string targetDir, bool overwrite,
        int maxEntries, long maxEntryBytes, long maxExpandedBytes,
        IReadOnlySet<string>? allowedExtensions, CancellationToken ct, IProgress<double>? progress)
    {
        var root = SafeDestinationPath.PrepareDirectoryRoot(targetDir);
        using var archive = ZipFile.OpenRead(zipPath);
        var entries = archive.Entries;
        // The count includes folder entries, so an archive with many folders can fail this check
        // with few files.
        if (entries.Count > maxEntries)
            throw new InvalidDataException($"The archive has {entries.Count} entries; at most {maxEntries} are allowed.");

        // Declared sizes are checked before anything is written; the copy below enforces them.
        long declared = 0;
        foreach (var entry in entries)
        {
            if (entry.Length > maxEntryBytes)
                throw new InvalidDataException("An archive entry exceeds the size limit.");
            declared += entry.Length;
            if (declared > maxExpandedBytes)
                throw new InvalidDataException("The archive expands beyond the size limit.");
        }

        var extracted = new List<string>();
        var buffer = new byte[81920];
        for (var index = 0; index < entries.Count; index++)
        {
            ct.ThrowIfCancellationRequested();
            var entry = entries[index];
            var name = entry.FullName;
            // A trailing separator marks a folder entry; it is only created, never copied, and
            // reports no progress.
            var isDirectory = name.EndsWith('/') || name.EndsWith('\\');
            string destination;
            try
            {
                // Names with "..", drive or stream syntax, or that resolve outside the root are
                // logged and skipped. The extension check below differs: it aborts the whole
                // extraction and leaves earlier files in place.
                destination = SafeDestinationPath.ResolveUnderRoot(root, name);
            }
            catch (InvalidDataException)
            {
                AppLogger.Instance.Warn($"Zip entry skipped (unsafe path): {name}");
                continue;
            }

            if (isDirectory)
            {
                Directory.CreateDirectory(destination);
                continue;
            }
            if (allowedExtensions is not null && !allowedExtensions.Contains(Path.GetExtension(destination)))
                throw new InvalidDataException($"The archive holds a file type that is not allowed: {entry.Name}");

            var relative = Path.GetRelativePath(root, destination);
            // The resolved path is turned back into a relative one so PrepareFile can create its
            // parents and reject links or an existing directory at the final location.
            destination = SafeDestinationPath.PrepareFile(root, relative);
            if (!overwrite && File.Exists(destination))
                throw new IOException($"'{relative}' already exists.");

            using (var input = entry.Open())
            using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                long written = 0;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    written += read;
                    // Declared lengths can be wrong. An entry declaring 100 bytes that inflates to
                    // 200 stops here once the running count passes 100, and the buffer that
                    // crossed the limit is not written.
                    if (written > entry.Length)
                        throw new InvalidDataException("An archive entry expands beyond its declared size.");
                    output.Write(buffer, 0, read);
                }
            }
            extracted.Add(relative);
            // Progress is counted by entry index, so skipped and folder entries leave gaps that
            // the final 1.0 closes.
            progress?.Report((double)(index + 1) / entries.Count);
        }
        progress?.Report(1.0);
        return extracted;
    }
}
