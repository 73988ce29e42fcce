/*
 * Writes files so that a destination is either left alone or replaced, in one move, by fully
 * checked content. CreateWriter validates the destination and opens a uniquely named temporary
 * sibling. Callers write to Stream, then CommitAsync checks the temporary file's length and
 * SHA-256, forces it to disk and moves it over the destination. WriteAllBytesAsync and
 * PromoteVerifiedFileAsync build on that writer. ExistsAsRegularFile and ReadAllBytesBoundedAsync
 * guard reads against directories, links and oversized files.
 */
using System.Security.Cryptography;

namespace RalsaVex.UpdateContract;

/// <summary>
/// File writes that appear whole or not at all: bytes go to a temporary file beside the
/// destination, which replaces the destination in one move. Links and directories are refused.
/// </summary>
internal static class SafeAtomicFile
{
    public static SafeAtomicFileWriter CreateWriter(string destinationPath)
    {
        var destination = PrepareDestination(destinationPath);
        return new SafeAtomicFileWriter(destination, TempPathFor(destination));
    }

    /// <summary>False when nothing is there; a directory or link at the path is an error.</summary>
    public static bool ExistsAsRegularFile(string path, string description)
    {
        // FileInfo.Exists is false for a directory, so the directory and link tests sit in that
        // branch. False is returned only when nothing at all is at the path.
        var info = new FileInfo(Path.GetFullPath(path));
        if (!info.Exists)
        {
            if (Directory.Exists(info.FullName) || info.LinkTarget is not null)
                throw new UpdateSecurityException($"The {description} is not a regular file.");
            return false;
        }

        if (info.LinkTarget is not null || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new UpdateSecurityException($"The {description} is not a regular file.");
        return true;
    }

    public static async Task<byte[]> ReadAllBytesBoundedAsync(
        string path,
        long maxBytes,
        string description,
        CancellationToken cancellationToken)
    {
        if (!ExistsAsRegularFile(path, description))
            throw new FileNotFoundException($"The {description} does not exist.", path);

        await using var input = new FileStream(
            Path.GetFullPath(path), FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        // The length test rejects an oversized file before reading, and the loop test still
        // catches a file that grows while being read. With maxBytes 100, a 150-byte file fails
        // here.
        if (input.Length > maxBytes)
            throw new UpdateSecurityException($"The {description} exceeds its size limit.");

        using var output = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            if (output.Length + read > maxBytes)
                throw new UpdateSecurityException($"The {description} exceeds its size limit.");
            output.Write(buffer, 0, read);
        }

        return output.ToArray();
    }

    public static async Task WriteAllBytesAsync(string path, byte[] bytes, CancellationToken cancellationToken)
    {
        await using var writer = CreateWriter(path);
        await writer.Stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
        // The hash of the caller's array is the commit target, so the bytes re-read from disk must
        // match what was passed in.
        await writer.CommitAsync(bytes.LongLength, SHA256.HashData(bytes), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies an already verified file to its destination, hashing the copy: the destination is
    /// replaced only when the copy has the expected size and SHA-256.
    /// </summary>
    public static async Task PromoteVerifiedFileAsync(
        string verifiedSourcePath,
        string destinationPath,
        long expectedBytes,
        string expectedSha256,
        CancellationToken cancellationToken)
    {
        if (!ExistsAsRegularFile(verifiedSourcePath, "verified source file"))
            throw new FileNotFoundException("The verified source file does not exist.", verifiedSourcePath);

        // The writer opens before the source is read. Its dispose deletes the temporary file if
        // any check below throws.
        await using var writer = CreateWriter(destinationPath);
        long bytes;
        byte[] digest;
        await using (var input = new FileStream(
            Path.GetFullPath(verifiedSourcePath), FileMode.Open, FileAccess.Read, FileShare.Read, 131072, useAsync: true))
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[131072];
            bytes = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                bytes += read;
                // The copy stops as soon as it passes the expected size, instead of hashing the
                // rest of a larger file.
                if (bytes > expectedBytes)
                    throw new UpdateSecurityException("The verified file changed before promotion.");
                hash.AppendData(buffer, 0, read);
                await writer.Stream.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }

            digest = hash.GetHashAndReset();
        }

        // Size and hash are checked over the bytes as they were copied. expectedSha256 must be
        // hex, or Convert.FromHexString throws FormatException.
        if (bytes != expectedBytes || !CryptographicOperations.FixedTimeEquals(digest, Convert.FromHexString(expectedSha256)))
            throw new UpdateSecurityException("The verified file changed before promotion.");

        await writer.CommitAsync(bytes, digest, cancellationToken).ConfigureAwait(false);
    }

    private static string PrepareDestination(string destinationPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        var destination = Path.GetFullPath(destinationPath);
        var directory = Path.GetDirectoryName(destination)
            ?? throw new UpdateSecurityException("The destination has no parent directory.");
        // Parent folders are created here. A directory or a link at the destination is refused,
        // while an existing regular file is allowed and later replaced.
        Directory.CreateDirectory(directory);
        if (Directory.Exists(destination))
            throw new UpdateSecurityException("The destination is a directory.");
        var existing = new FileInfo(destination);
        if (existing.LinkTarget is not null)
            throw new UpdateSecurityException("The destination is a link.");
        return destination;
    }

    /// <summary>
    /// For example, app.dll becomes app.dll.(32 hex digits).tmp in the same folder, so the final
    /// move never leaves that directory.
    /// </summary>
    private static string TempPathFor(string destination) =>
        destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
}

/// <summary>Writes to a temporary file that becomes the destination only on <see cref="CommitAsync"/>.</summary>
internal sealed class SafeAtomicFileWriter : IAsyncDisposable
{
    private readonly string _destination;
    private readonly string _tempPath;
    private readonly FileStream _stream;
    private bool _committed;

    internal SafeAtomicFileWriter(string destination, string tempPath)
    {
        _destination = destination;
        _tempPath = tempPath;
        // CreateNew fails if the temporary name already exists instead of writing into that file.
        // FileShare.None keeps other openers out until commit.
        _stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 131072, useAsync: true);
    }

    public Stream Stream => _stream;

    /// <summary>
    /// Re-reads the temporary file: it must hold exactly <paramref name="bytes"/> bytes with the
    /// given SHA-256 before it replaces the destination.
    /// </summary>
    public async Task CommitAsync(long bytes, byte[] sha256Digest, CancellationToken cancellationToken)
    {
        await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        // Flushing first makes Length count everything written, so a short or long write fails
        // before any hashing.
        if (_stream.Length != bytes)
            throw new UpdateSecurityException("The written file size does not match.");
        // Hashing reads from the current position, which is at the end after writing, so the
        // stream is rewound.
        _stream.Position = 0;
        var actual = await SHA256.HashDataAsync(_stream, cancellationToken).ConfigureAwait(false);
        if (!CryptographicOperations.FixedTimeEquals(actual, sha256Digest))
            throw new UpdateSecurityException("The written file hash does not match.");
        // Data is forced to disk and the handle closed before the move, because the open
        // FileShare.None handle would block moving the file on Windows.
        _stream.Flush(flushToDisk: true);
        await _stream.DisposeAsync().ConfigureAwait(false);
        File.Move(_tempPath, _destination, overwrite: true);
        // This is set only after the move succeeds; if Move throws, DisposeAsync still deletes the
        // temporary file.
        _committed = true;
    }

    public async ValueTask DisposeAsync()
    {
        await _stream.DisposeAsync().ConfigureAwait(false);
        if (!_committed)
        {
            // Only IO and access errors from cleanup are swallowed. Disposing the stream again
            // after a commit is harmless.
            try { File.Delete(_tempPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
