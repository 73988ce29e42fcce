/*
 * Fetches update payloads through HttpClient under three limits: a URI policy, a byte cap and, for
 * files, an expected size. The URI is checked before the request and again on the response's
 * request URI. Only headers are awaited first, so the declared length can be rejected before the
 * body is read. DownloadBytesAsync buffers the body in memory. DownloadFileAsync streams it
 * through a SHA-256 CryptoStream into a SafeAtomicFile writer and commits with the byte count and
 * digest. Both share EnsureAllowed, EnsureContentLength and CopyBoundedAsync, which counts bytes
 * as they arrive and stops past the cap.
 */
using System.Buffers;
using System.Diagnostics;
using System.Security.Cryptography;

namespace RalsaVex.UpdateContract;

/// <summary>Downloads HTTPS update payloads with byte and target-origin checks.</summary>
public sealed class BoundedHttpDownloader
{
    private readonly HttpClient _httpClient;
    private readonly Func<Uri, bool> _isAllowed;

    public BoundedHttpDownloader(HttpClient httpClient, Func<Uri, bool>? allowedUriPredicate = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        // The default policy accepts a URI if UpdateEndpoints.IsAllowedUpdateUri accepts it for at
        // least one UpdateResourceKind value.
        _isAllowed = allowedUriPredicate ?? (uri =>
            Enum.GetValues<UpdateResourceKind>().Any(kind => UpdateEndpoints.IsAllowedUpdateUri(uri, kind)));
    }

    public async Task<byte[]> DownloadBytesAsync(
        Uri uri,
        long maxBytes,
        CancellationToken cancellationToken = default)
    {
        // The upper bound matches MemoryStream, whose capacity and ToArray result are limited to
        // int-sized arrays.
        if (maxBytes <= 0 || maxBytes > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(maxBytes));
        }
        EnsureAllowed(uri);
        using var response = await _httpClient
            .GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        // With HttpClient's automatic redirects the request message carries the final URI, so a
        // redirect to a URI outside the policy is rejected here. A null URI is rejected too.
        EnsureAllowed(response.RequestMessage?.RequestUri);
        response.EnsureSuccessStatusCode();
        EnsureContentLength(response, maxBytes);
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var output = new MemoryStream();
        await CopyBoundedAsync(input, output, maxBytes, null, cancellationToken).ConfigureAwait(false);
        return output.ToArray();
    }

    public async Task<DownloadResult> DownloadFileAsync(
        Uri uri,
        string destinationPath,
        long maxBytes,
        long? expectedBytes = null,
        IProgress<UpdateDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        // expectedBytes must be positive and no larger than maxBytes. Both failures are reported
        // under the maxBytes parameter name.
        if (maxBytes <= 0 || (expectedBytes.HasValue && (expectedBytes.Value <= 0 || expectedBytes.Value > maxBytes)))
        {
            throw new ArgumentOutOfRangeException(nameof(maxBytes));
        }
        EnsureAllowed(uri);
        using var response = await _httpClient
            .GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        EnsureAllowed(response.RequestMessage?.RequestUri);
        response.EnsureSuccessStatusCode();
        EnsureContentLength(response, maxBytes, expectedBytes);

        // The writer is disposed in the finally block whether or not CommitAsync ran.
        var writer = SafeAtomicFile.CreateWriter(destinationPath);
        try
        {
            byte[] digest;
            long bytes;
            using (var sha256Algorithm = SHA256.Create())
            {
                await using var input = await response.Content.ReadAsStreamAsync(cancellationToken)
                    .ConfigureAwait(false);
                // leaveOpen keeps writer.Stream usable after the hashing stream is disposed,
                // because CommitAsync still needs it.
                await using (var hashingOutput = new CryptoStream(
                    writer.Stream,
                    sha256Algorithm,
                    CryptoStreamMode.Write,
                    leaveOpen: true))
                {
                    bytes = await CopyBoundedAsync(input, hashingOutput, maxBytes, progress, cancellationToken)
                        .ConfigureAwait(false);
                    // Flushing the final block completes the hash transform; before that,
                    // sha256Algorithm.Hash is not available.
                    await hashingOutput.FlushFinalBlockAsync(cancellationToken).ConfigureAwait(false);
                }
                digest = sha256Algorithm.Hash ?? throw new UpdateSecurityException(
                    "The downloaded artifact hash was not finalized.");
            }
            // This exact size check runs on the counted bytes, because the header check skips
            // encoded responses and missing lengths.
            if (expectedBytes.HasValue && bytes != expectedBytes.Value)
            {
                throw new UpdateSecurityException("Downloaded artifact size does not match the signed manifest.");
            }

            // Commit only happens after the byte limit and expected-size checks have passed.
            await writer.CommitAsync(bytes, digest, cancellationToken).ConfigureAwait(false);
            // The digest is returned as 64 lowercase hex characters.
            return new DownloadResult(bytes, Convert.ToHexString(digest).ToLowerInvariant());
        }
        finally
        {
            await writer.DisposeAsync();
        }
    }

    private void EnsureAllowed(Uri? uri)
    {
        if (uri is null || !_isAllowed(uri))
        {
            throw new UpdateSecurityException("Downloaded URI is outside the allowed update policy.");
        }
    }

    /// <summary>
    /// A missing Content-Length passes, and the real cap is then enforced during the copy. With a
    /// Content-Encoding header the declared length counts encoded bytes, so only the cap applies.
    /// For example, expected 1000 with a plain header of 1000 passes, while a gzip header of 600 is
    /// left to the later counted check.
    /// </summary>
    private static void EnsureContentLength(
        HttpResponseMessage response,
        long maxBytes,
        long? expectedBytes = null)
    {
        var contentLength = response.Content.Headers.ContentLength;
        if (contentLength is not null && contentLength.Value > maxBytes)
        {
            throw new UpdateSecurityException("The declared download size exceeds the configured limit.");
        }
        var hasContentEncoding = response.Content.Headers.ContentEncoding.Count > 0;
        if (expectedBytes.HasValue && contentLength is not null && !hasContentEncoding &&
            contentLength.Value != expectedBytes.Value)
        {
            throw new UpdateSecurityException("The declared artifact size does not match the signed manifest.");
        }
    }

    private static async Task<long> CopyBoundedAsync(
        Stream input,
        Stream output,
        long maxBytes,
        IProgress<UpdateDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Rent can return a larger array than asked for, which is harmless because only the
        // returned read count is used.
        var buffer = ArrayPool<byte>.Shared.Rent(128 * 1024);
        try
        {
            var total = 0L;
            var started = Stopwatch.StartNew();
            while (true)
            {
                var read = await input.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }
                // The cap is checked before writing, so no chunk that crosses it reaches the
                // output. With maxBytes 100 and two 64-byte reads, the total of 128 throws before
                // the second chunk is written.
                total = checked(total + read);
                if (total > maxBytes)
                {
                    throw new UpdateSecurityException("The download exceeded the configured byte limit.");
                }
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                // Progress reports the cumulative byte count and the time since this copy began.
                progress?.Report(new UpdateDownloadProgress(total, started.Elapsed));
            }
            return total;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }
}

public readonly record struct DownloadResult(long Bytes, string Sha256);

public readonly record struct UpdateDownloadProgress(long DownloadedBytes, TimeSpan Elapsed);
