/*
 * Fetches an update manifest and its detached signature envelope over HTTP and returns the
 * manifest only once both have passed signature and content checks. The constructor wraps the
 * given HttpClient, with the optional URI predicate, in a BoundedHttpDownloader inside a
 * SignedPayloadClient. FetchAsync checks both configured URIs against UpdateEndpoints policy,
 * downloads and verifies the byte pair with the configured retry count, then hands the exact
 * verified bytes to SignedManifestVerifier.Verify.
 */
using System.Net.Http;

namespace RalsaVex.UpdateContract;

public sealed class SignedManifestClient
{
    private readonly SignedPayloadClient _payloadClient;
    private readonly TrustedKeyStore _trustedKeys;
    private readonly TimeProvider _timeProvider;
    private readonly SignedManifestClientOptions _options;

    public SignedManifestClient(
        HttpClient httpClient,
        TrustedKeyStore trustedKeys,
        TimeProvider? timeProvider = null,
        SignedManifestClientOptions? options = null,
        Func<Uri, bool>? allowedUriPredicate = null)
    {
        _trustedKeys = trustedKeys ?? throw new ArgumentNullException(nameof(trustedKeys));
        _timeProvider = timeProvider ?? TimeProvider.System;
        _options = options ?? new SignedManifestClientOptions();
        _payloadClient = new SignedPayloadClient(new BoundedHttpDownloader(httpClient, allowedUriPredicate));
    }

    public async Task<VerifiedUpdateManifest> FetchAsync(
        long minimumReleaseSequence = 0,
        CancellationToken cancellationToken = default)
    {
        UpdateEndpoints.EnsureAllowedUpdateUri(_options.ManifestUri, UpdateResourceKind.Manifest);
        UpdateEndpoints.EnsureAllowedUpdateUri(
            _options.SignatureEnvelopeUri,
            UpdateResourceKind.ManifestSignature);

        var verifiedPair = await _payloadClient.FetchAndVerifyAsync(
            _options.ManifestUri,
            _options.SignatureEnvelopeUri,
            _trustedKeys,
            SignedManifestVerifier.MaxManifestBytes,
            _options.PairRetryCount,
            cancellationToken).ConfigureAwait(false);

        // Verify checks the signature over these exact bytes again before parsing any JSON. The
        // caller's minimumReleaseSequence becomes the rollback floor, and the other validation
        // options keep their defaults.
        return SignedManifestVerifier.Verify(
            verifiedPair.ExactBytes.Span,
            verifiedPair.ExactSignatureEnvelopeBytes.Span,
            _trustedKeys,
            _timeProvider,
            new ManifestValidationOptions { MinimumReleaseSequence = minimumReleaseSequence });
    }
}
