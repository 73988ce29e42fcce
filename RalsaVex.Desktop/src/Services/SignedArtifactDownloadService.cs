/*
 * Downloads signed release artifacts and small signed payloads, and hands them to callers only
 * after verification. Describe builds the library descriptor, validates it and checks the signing
 * key before any request, and it also picks the URI policy. CreateClient wraps the handler with
 * redirect checking and, for private admin URLs only, adds an auth-retry layer. File downloads
 * land in a randomly named temporary file and are verified there, then promoted to the
 * destination. The temporary file is deleted whatever the outcome.
 */
using System.IO;
using System.Net.Http;
using RalsaVex.Desktop.Models;
using RalsaVex.UpdateContract;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Downloads a signed artifact within its signed size, checks SHA-256 and the detached signature
/// against the trusted keys, and only then publishes it. Public artifacts must come from the
/// update server; private admin builds come from the API's private-admin-packages path with the
/// signed-in user's token.
/// </summary>
public sealed class SignedArtifactDownloadService
{
    private const string PrivateAdminPackagePrefix = "/api/v2/desktop/private-admin-packages/";
    /// <summary>
    /// Automatic redirects are off, so this handler returns redirect responses instead of following
    /// them.
    /// </summary>
    private static readonly HttpMessageHandler SharedHandler = new HttpClientHandler { AllowAutoRedirect = false };

    private readonly HttpMessageHandler _handler;
    private readonly TrustedKeyStore _trustedKeys;

    /// <summary>
    /// The process-wide handler and the embedded default trust store.
    /// </summary>
    public SignedArtifactDownloadService() : this(SharedHandler, TrustedKeyStore.LoadEmbeddedDefault()) { }

    internal SignedArtifactDownloadService(HttpMessageHandler handler, TrustedKeyStore trustedKeys)
    {
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));
        _trustedKeys = trustedKeys ?? throw new ArgumentNullException(nameof(trustedKeys));
    }

    public async Task DownloadVerifiedFileAsync(SignedArtifactInfo artifact, string version, string destinationPath,
        IProgress<DownloadProgress>? progress = null, CancellationToken ct = default)
        => await DownloadCoreAsync(artifact, version, destinationPath, null, progress, ct).ConfigureAwait(false);

    /// <summary>Same as <see cref="DownloadVerifiedFileAsync"/>; returns the verified detached signature.</summary>
    public Task<byte[]> DownloadVerifiedFileWithSignatureAsync(SignedArtifactInfo artifact, string version,
        string destinationPath, long? expectedBytes, CancellationToken ct = default)
        => DownloadCoreAsync(artifact, version, destinationPath, expectedBytes, null, ct);

    /// <summary>A small signed payload (an index) verified in memory.</summary>
    public async Task<byte[]> DownloadVerifiedBytesAsync(SignedArtifactInfo artifact, string version,
        UpdateResourceKind resourceKind, CancellationToken ct = default)
    {
        var (descriptor, policy) = Describe(artifact, version, resourceKind);
        using var http = CreateClient(policy);
        var downloader = new BoundedHttpDownloader(http, policy);
        // The payload is capped at its signed size and the signature at the verifier's maximum.
        // Nothing is returned unless VerifyBytes completes without throwing.
        var bytes = await downloader.DownloadBytesAsync(new Uri(descriptor.Url), descriptor.SizeBytes, ct).ConfigureAwait(false);
        var signature = await downloader.DownloadBytesAsync(new Uri(descriptor.Signature!.Url),
            ArtifactVerifier.MaxDetachedArtifactSignatureBytes, ct).ConfigureAwait(false);
        ArtifactVerifier.VerifyBytes(bytes, descriptor, signature, _trustedKeys, resourceKind, policy);
        return bytes;
    }

    private async Task<byte[]> DownloadCoreAsync(SignedArtifactInfo artifact, string version, string destinationPath,
        long? expectedBytes, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        var (descriptor, policy) = Describe(artifact, version, UpdateResourceKind.Artifact);
        // A caller-supplied size must equal the signed one. Expecting 1000 bytes for an artifact
        // signed at 1024 throws before any request is made.
        if (expectedBytes is { } expected && expected != descriptor.SizeBytes)
            throw new UpdateSecurityException("The expected size differs from the signed artifact size.");

        var destination = Path.GetFullPath(destinationPath);
        // The download goes to a unique sibling, such as app.zip.verify-(32 hex digits).tmp, so
        // unverified bytes never go to the destination path itself.
        var verifiedPath = destination + ".verify-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using var http = CreateClient(policy);
            var downloader = new BoundedHttpDownloader(http, policy);
            var total = descriptor.SizeBytes;
            // Download progress is mapped against the signed size, and only when the caller asked
            // for progress.
            var mapped = progress is null ? null : new Progress<UpdateDownloadProgress>(p =>
                progress.Report(DownloadProgress.Of(p.DownloadedBytes, total, p.Elapsed)));
            await downloader.DownloadFileAsync(new Uri(descriptor.Url), verifiedPath, total, total, mapped, ct)
                .ConfigureAwait(false);
            var signature = await downloader.DownloadBytesAsync(new Uri(descriptor.Signature!.Url),
                ArtifactVerifier.MaxDetachedArtifactSignatureBytes, ct).ConfigureAwait(false);
            await ArtifactVerifier.VerifyFileAsync(verifiedPath, descriptor, signature, _trustedKeys, ct,
                UpdateResourceKind.Artifact, policy).ConfigureAwait(false);
            // Promotion runs only after VerifyFileAsync returns without throwing. Any exception
            // still reaches the finally block.
            await VerifiedFilePromotion.PromoteAsync(verifiedPath, destination, descriptor.SizeBytes, descriptor.Sha256, ct)
                .ConfigureAwait(false);
            return signature;
        }
        finally
        {
            // Deletion failures are swallowed so they cannot replace the download or verification
            // error.
            try { File.Delete(verifiedPath); } catch { }
        }
    }

    /// <summary>
    /// The library descriptor for the artifact, checked before any request, and the URI policy:
    /// null (the update server's own rules) for public artifacts, the private admin path otherwise.
    /// </summary>
    private (ArtifactDescriptor Descriptor, Func<Uri, bool>? Policy) Describe(SignedArtifactInfo artifact,
        string version, UpdateResourceKind resourceKind)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        var descriptor = new ArtifactDescriptor
        {
            Version = version ?? "",
            Url = artifact.Url,
            SizeBytes = artifact.SizeBytes,
            Sha256 = artifact.Sha256,
            Signature = artifact.Signature is null ? null : new ArtifactSignatureDescriptor
            {
                Url = artifact.Signature.Url,
                KeyId = artifact.Signature.KeyId,
                Algorithm = artifact.Signature.Algorithm,
                Encoding = artifact.Signature.Encoding,
            },
        };
        // An absolute URL that passes IsPrivateAdminUri makes that same predicate the policy.
        // Anything else, including an unparsable URL, gets null and is left to ValidateArtifact's
        // default rules.
        Func<Uri, bool>? policy = Uri.TryCreate(artifact.Url, UriKind.Absolute, out var uri) && IsPrivateAdminUri(uri)
            ? IsPrivateAdminUri
            : null;
        SignedManifestVerifier.ValidateArtifact(descriptor, resourceKind, allowedUriPredicate: policy);
        // The signing key must be in the trust store before any bytes are fetched.
        _trustedKeys.EnsureTrustedKey(descriptor.Signature!.KeyId, descriptor.Signature.Algorithm);
        return (descriptor, policy);
    }

    private HttpClient CreateClient(Func<Uri, bool>? policy)
    {
        HttpMessageHandler handler = new StrictRedirectHandler(_handler, policy);
        // Private admin builds need the signed-in user's token; public artifacts carry none.
        if (policy is not null)
            handler = new AuthRetryHandler(handler);
        // disposeHandler is false because _handler is normally the static SharedHandler, which
        // later clients reuse.
        return new HttpClient(handler, disposeHandler: false);
    }

    private static bool IsPrivateAdminUri(Uri uri)
    {
        // Only HTTPS on the API host's default port is accepted, with no user info, query or
        // fragment, and only under the private-admin-packages prefix. Doubled slashes, backslashes
        // and percent-encoded slashes are refused, so the checked prefix is the path as sent.
        // Adding ":8443" or "?t=1" to an otherwise valid URL fails.
        var api = new Uri(UrlConfig.ApiBaseUrl);
        return uri.IsAbsoluteUri
            && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && string.Equals(uri.Host, api.Host, StringComparison.OrdinalIgnoreCase)
            && uri.IsDefaultPort
            && string.IsNullOrEmpty(uri.UserInfo)
            && string.IsNullOrEmpty(uri.Query)
            && string.IsNullOrEmpty(uri.Fragment)
            && uri.AbsolutePath.StartsWith(PrivateAdminPackagePrefix, StringComparison.Ordinal)
            && !uri.AbsolutePath.Contains("//", StringComparison.Ordinal)
            && !uri.AbsolutePath.Contains('\\')
            && !uri.AbsolutePath.Contains("%2f", StringComparison.OrdinalIgnoreCase)
            && !uri.AbsolutePath.Contains("%5c", StringComparison.OrdinalIgnoreCase);
    }
}
