/*
 * Downloads a signed payload and its detached signature envelope and verifies them as a pair, and
 * constrains HTTP redirects for update traffic. SignedPayloadClient downloads both files through
 * BoundedHttpDownloader, each under a size cap, checks them with DetachedSignatureVerifier, and
 * re-downloads the whole pair when verification fails. StrictRedirectHandler follows redirects
 * itself, checking the first URI and every redirect target against a predicate. It caps the
 * redirect count, rewrites the method where the status calls for it, and disposes the request
 * clones it creates.
 */
using System.Net;
using System.Net.Http;

namespace RalsaVex.UpdateContract;

public sealed class SignedPayloadClient
{
    private readonly BoundedHttpDownloader _downloader;

    public SignedPayloadClient(BoundedHttpDownloader downloader)
    {
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
    }

    public async Task<VerifiedPayload> FetchAndVerifyAsync(
        Uri payloadUri,
        Uri signatureEnvelopeUri,
        TrustedKeyStore trustedKeys,
        long maxPayloadBytes,
        int pairRetryCount = 1,
        CancellationToken cancellationToken = default)
    {
        // The retry count is 0 to 3, giving that many plus one attempts. The default of 1 fetches
        // each file at most twice.
        if (pairRetryCount is < 0 or > 3)
            throw new ArgumentOutOfRangeException(nameof(pairRetryCount));

        UpdateSecurityException? lastPairError = null;
        // Each attempt downloads a fresh payload and a fresh envelope, so verification always
        // compares two bodies from the same attempt.
        for (var attempt = 0; attempt <= pairRetryCount; attempt++)
        {
            var payload = await _downloader.DownloadBytesAsync(
                payloadUri,
                maxPayloadBytes,
                cancellationToken).ConfigureAwait(false);
            var envelope = await _downloader.DownloadBytesAsync(
                signatureEnvelopeUri,
                DetachedSignatureVerifier.MaxSignatureEnvelopeBytes,
                cancellationToken).ConfigureAwait(false);

            try
            {
                // Download errors are not caught and end the loop at once. Verification failures
                // are retried only while attempts remain, and on the final attempt the filter is
                // false, so that exception escapes directly.
                return DetachedSignatureVerifier.VerifyExactBytes(payload, envelope, trustedKeys);
            }
            catch (UpdateSecurityException ex) when (attempt < pairRetryCount)
            {
                lastPairError = ex;
            }
        }

        throw lastPairError ?? new UpdateSecurityException("Signed payload verification failed.");
    }
}

public sealed class StrictRedirectHandler : DelegatingHandler
{
    private readonly Func<Uri, bool> _isAllowed;
    private readonly int _maxRedirects;

    public StrictRedirectHandler(
        HttpMessageHandler innerHandler,
        Func<Uri, bool>? allowedUriPredicate = null,
        int maxRedirects = 5)
        : base(innerHandler)
    {
        // By default, a URI passes if UpdateEndpoints allows it for any UpdateResourceKind.
        _isAllowed = allowedUriPredicate ?? IsAnyAllowedPublicUpdateUri;
        // A cap of 0 makes any redirect response throw.
        if (maxRedirects is < 0 or > 10)
            throw new ArgumentOutOfRangeException(nameof(maxRedirects));
        _maxRedirects = maxRedirects;
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // The caller's own request is checked before anything is sent.
        if (request.RequestUri is null || !_isAllowed(request.RequestUri))
            throw new UpdateSecurityException("HTTP request URI is outside the allowed update policy.");

        var current = request;
        // The caller's request is never disposed here. Each clone created for a redirect is owned
        // and is disposed when it is replaced or in the finally block.
        var ownsCurrent = false;
        try
        {
            var redirectCount = 0;
            while (true)
            {
                var response = await base.SendAsync(current, cancellationToken).ConfigureAwait(false);
                if (!IsRedirect(response.StatusCode))
                    return response;

                if (redirectCount >= _maxRedirects)
                {
                    response.Dispose();
                    throw new HttpRequestException("The update redirect limit was exceeded.");
                }

                var location = response.Headers.Location;
                if (location is null)
                {
                    response.Dispose();
                    throw new HttpRequestException("The update redirect has no Location header.");
                }

                // A relative Location is resolved against the URI of the request that produced it.
                var target = location.IsAbsoluteUri ? location : new Uri(current.RequestUri!, location);
                if (!_isAllowed(target))
                {
                    response.Dispose();
                    throw new UpdateSecurityException("The update server attempted an off-policy redirect.");
                }

                // A 303 always becomes GET, and a 301 or 302 answering a POST becomes GET. A 307
                // or 308 keeps the method.
                var method = response.StatusCode == HttpStatusCode.RedirectMethod ||
                             (response.StatusCode is HttpStatusCode.MovedPermanently or HttpStatusCode.Found &&
                              current.Method == HttpMethod.Post)
                    ? HttpMethod.Get
                    : current.Method;
                response.Dispose();

                // The clone is built before the old request is disposed, because its headers are
                // copied from it.
                var redirected = CloneForRedirect(current, target, method);
                if (ownsCurrent)
                    current.Dispose();
                current = redirected;
                ownsCurrent = true;
                redirectCount++;
            }
        }
        finally
        {
            if (ownsCurrent)
                current.Dispose();
        }
    }

    /// <summary>
    /// Copies the version, version policy and headers, but never the body. A request with a body
    /// may only be redirected as GET or HEAD, so a 307 carrying a POST body throws.
    /// </summary>
    private static HttpRequestMessage CloneForRedirect(
        HttpRequestMessage source,
        Uri destination,
        HttpMethod method)
    {
        var redirected = new HttpRequestMessage(method, destination)
        {
            Version = source.Version,
            VersionPolicy = source.VersionPolicy
        };
        foreach (var header in source.Headers)
            redirected.Headers.TryAddWithoutValidation(header.Key, header.Value);

        if (source.Content is not null)
        {
            if (method != HttpMethod.Get && method != HttpMethod.Head)
                throw new UpdateSecurityException("Redirecting an update request body is not permitted.");
        }

        return redirected;
    }

    private static bool IsAnyAllowedPublicUpdateUri(Uri uri) =>
        Enum.GetValues<UpdateResourceKind>().Any(kind => UpdateEndpoints.IsAllowedUpdateUri(uri, kind));

    /// <summary>
    /// Only 301, 302, 303, 307 and 308 are followed. Other 3xx codes, such as 300 and 304, are
    /// returned as final responses.
    /// </summary>
    private static bool IsRedirect(HttpStatusCode statusCode) =>
        statusCode is HttpStatusCode.MovedPermanently or
            HttpStatusCode.Found or
            HttpStatusCode.RedirectMethod or
            HttpStatusCode.TemporaryRedirect or
            HttpStatusCode.PermanentRedirect;
}
