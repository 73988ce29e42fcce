using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using RalsaVex.UpdateContract;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Downloads a file over HTTPS to a path, bounded in size. Redirects are followed only to URIs the
/// caller's policy allows (HTTPS only when no policy is given), and the final URI is checked
/// again. The destination appears only after the whole body arrived within its bounds.
/// </summary>
public sealed class DownloadService
{
    private static readonly HttpMessageHandler SharedHandler = new HttpClientHandler { AllowAutoRedirect = false };

    private readonly HttpMessageHandler _handler;

    public DownloadService() : this(SharedHandler) { }

    internal DownloadService(HttpMessageHandler handler)
    {
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));
    }

    public Task DownloadFileAsync(string url, string destinationPath, IProgress<DownloadProgress>? progress,
        CancellationToken ct, string? bearerToken = null, long maxBytes = long.MaxValue)
        => DownloadCoreAsync(url, destinationPath, progress, ct, bearerToken, null, null, maxBytes);

    public Task DownloadFileAsync(string url, string destinationPath, IProgress<DownloadProgress>? progress,
        CancellationToken ct, string? bearerToken, Func<Uri, bool>? allowedUri,
        long? expectedTotalBytes = null, long? maximumBytes = null)
        => DownloadCoreAsync(url, destinationPath, progress, ct, bearerToken, allowedUri, expectedTotalBytes,
            maximumBytes ?? long.MaxValue);

    private async Task DownloadCoreAsync(string url, string destinationPath, IProgress<DownloadProgress>? progress,
        CancellationToken ct, string? bearerToken, Func<Uri, bool>? allowedUri, long? expectedTotalBytes, long maxBytes)
    {
        var policy = allowedUri ?? (uri => string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !policy(uri))
            throw new UpdateSecurityException("The download URL is outside the allowed policy.");
        if (maxBytes <= 0 || expectedTotalBytes is <= 0 || expectedTotalBytes > maxBytes)
            throw new ArgumentOutOfRangeException(nameof(maxBytes));

        using var http = new HttpClient(new StrictRedirectHandler(_handler, policy), disposeHandler: false);
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        if (!string.IsNullOrWhiteSpace(bearerToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);

        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (response.RequestMessage?.RequestUri is not { } finalUri || !policy(finalUri))
            throw new UpdateSecurityException("The download ended outside the allowed policy.");
        response.EnsureSuccessStatusCode();

        var total = expectedTotalBytes ?? response.Content.Headers.ContentLength;
        if (response.Content.Headers.ContentLength > maxBytes)
            throw new InvalidDataException("The declared download size exceeds the limit.");

        var destination = Path.GetFullPath(destinationPath);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var partial = destination + ".part-" + Guid.NewGuid().ToString("N");
        try
        {
            long received = 0;
            var started = Stopwatch.StartNew();
            await using (var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    received += read;
                    if (received > maxBytes)
                        throw new InvalidDataException("The download exceeded its size limit.");
                    await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    progress?.Report(DownloadProgress.Of(received, total, started.Elapsed));
                }
            }
            if (expectedTotalBytes is { } expected && received != expected)
                throw new InvalidDataException($"Download size mismatch: expected {expected}, got {received}.");
            File.Move(partial, destination, overwrite: true);
        }
        finally
        {
            try { File.Delete(partial); } catch { }
        }
    }
}
