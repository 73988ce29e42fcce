/*
 * Loads the signed desktop release manifest, first online and then, if anything on that path
 * throws, from a cached copy that is verified again. The release sequence already held by the
 * cache is the lowest sequence either path will accept. Online, the exact verified bytes are
 * parsed, checked against the verified header, cut down to public products and given local image
 * files. Only then is the manifest cached, after which signed private cohort products and admin
 * artifacts are merged in for signed-in users. A failed private merge is only logged and leaves
 * the public result in place, while a failed cache load propagates to the caller.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RalsaVex.Desktop.Models;
using RalsaVex.UpdateContract;

namespace RalsaVex.Desktop.Services
{
    /// <summary>
    /// Loads the canonical signed release manifest.
    ///
    /// Manifest bytes are accepted only after the signature verifies, and cached
    /// manifests are re-verified before use when the online load fails.
    /// </summary>
    public sealed class ManifestClient
    {
        /// <summary>
        /// Pairs the parsed desktop model with the verified update manifest whose exact bytes it
        /// came from, so callers can use either view of the same release.
        /// </summary>
        public sealed record VerifiedManifestLoad(Manifest Desktop, VerifiedUpdateManifest Verified);

        /// <summary>
        /// Verifies manifest signatures and also checks, through EnsureTrustedKey, that each key
        /// named by a package or artifact is known.
        /// </summary>
        private readonly TrustedKeyStore _trustedKeys;
        /// <summary>
        /// Supplies the current time for every expiry and clock-skew check, so the constructor can
        /// be given a different clock.
        /// </summary>
        private readonly TimeProvider _timeProvider;
        /// <summary>
        /// Called once per online load; each HttpClient it returns is disposed when that load
        /// finishes.
        /// </summary>
        private readonly Func<HttpClient> _publicHttpFactory;
        /// <summary>
        /// Called separately by the cohort merge and the admin merge, so each private fetch gets
        /// its own client.
        /// </summary>
        private readonly Func<HttpClient> _privateHttpFactory;
        /// <summary>
        /// Passed to VerifiedManifestCacheStore, which reads the sequence floor and the cached
        /// manifest and saves new ones.
        /// </summary>
        private readonly string _cacheReceiptPath;

        /// <summary>
        /// Uses the embedded trusted keys, the system clock, the two strict HTTP client builders
        /// below and the app's cache receipt path.
        /// </summary>
        public ManifestClient()
            : this(
                TrustedKeyStore.LoadEmbeddedDefault(),
                TimeProvider.System,
                CreateStrictPublicHttpClient,
                CreateStrictPrivateHttpClient,
                AppPaths.ManifestCacheReceiptPath)
        {
        }

        /// <summary>
        /// A null argument throws ArgumentNullException at once, not at first use.
        /// </summary>
        internal ManifestClient(
            TrustedKeyStore trustedKeys,
            TimeProvider timeProvider,
            Func<HttpClient> publicHttpFactory,
            Func<HttpClient> privateHttpFactory,
            string cacheReceiptPath)
        {
            _trustedKeys = trustedKeys ?? throw new ArgumentNullException(nameof(trustedKeys));
            _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
            _publicHttpFactory = publicHttpFactory ?? throw new ArgumentNullException(nameof(publicHttpFactory));
            _privateHttpFactory = privateHttpFactory ?? throw new ArgumentNullException(nameof(privateHttpFactory));
            _cacheReceiptPath = cacheReceiptPath ?? throw new ArgumentNullException(nameof(cacheReceiptPath));
        }

        /// <summary>
        /// Returns only the desktop model from LoadVerifiedAsync, with the same fallback behaviour
        /// and the same exceptions.
        /// </summary>
        public async Task<Manifest> LoadAsync(CancellationToken ct = default)
        {
            return (await LoadVerifiedAsync(ct).ConfigureAwait(false)).Desktop;
        }

        public async Task<VerifiedManifestLoad> LoadVerifiedAsync(CancellationToken ct)
        {
            // The cache root must exist before the cache store and the image cache read or write
            // under it.
            Directory.CreateDirectory(AppPaths.CacheRoot);
            var cache = new VerifiedManifestCacheStore(_cacheReceiptPath, _trustedKeys, _timeProvider);
            // The floor is read once and used by both the online fetch and the cache fallback, so
            // neither path can return a release older than the one already cached.
            var minimumSequence = await cache.GetVerifiedReleaseSequenceAsync(ct).ConfigureAwait(false);
            VerifiedUpdateManifest verified;

            try
            {
                AppLogger.Instance.Info("Loading signed update manifest (online)...");
                using var http = _publicHttpFactory();
                var client = new SignedManifestClient(
                    http,
                    _trustedKeys,
                    _timeProvider,
                    new SignedManifestClientOptions
                    {
                        ManifestUri = UpdateEndpoints.CanonicalManifestUri,
                        SignatureEnvelopeUri = UpdateEndpoints.CanonicalManifestSignatureUri,
                        PairRetryCount = 1
                    });
                verified = await client.FetchAsync(minimumSequence, ct).ConfigureAwait(false);
                // The model is built from the same bytes the signature covered, not from a second
                // download.
                var manifest = DeserializeDesktopManifest(verified.ExactBytes.Span);
                // Throws when the parsed header disagrees with the verified one; on this path that
                // sends control to the cache fallback below.
                ValidatePublicManifest(manifest, verified);
                // Images are fetched before caching, so a cached manifest is saved only after its
                // products have their images resolved.
                await HydrateVerifiedProductImagesAsync(manifest, allowDownload: true, ct).ConfigureAwait(false);
                await cache.SaveAsync(verified, ct).ConfigureAwait(false);
                // Capture the public product versions before the private cohort
                // merge can replace any of those products.
                var publicProductVersions = manifest.Products
                    .ToDictionary(
                        static product => product.Id,
                        static product => product.BotVersion ?? string.Empty,
                        StringComparer.OrdinalIgnoreCase);
                // The verified sequence is passed so the private manifest must belong to exactly
                // this public release.
                await MergePrivateCohortProductsAsync(manifest, verified.ReleaseSequence, ct).ConfigureAwait(false);
                await MergePrivateAdminArtifactsAsync(
                    manifest,
                    verified.ReleaseSequence,
                    publicProductVersions,
                    ct).ConfigureAwait(false);
                AppLogger.Instance.Info($"Signed manifest loaded. Release sequence: {manifest.ReleaseSequence}; " +
                    $"products: {manifest.Products.Count}");
                return new VerifiedManifestLoad(manifest, verified);
            }
            catch (Exception ex)
            {
                AppLogger.Instance.Warn("Online signed manifest load failed. Trying verified cache...");
                AppLogger.Instance.Error(ex, "Signed manifest online load error");
                // Any exception on the online path ends up here, including one thrown after the
                // cache was saved. enforceExpiry: false lets an expired cached manifest through,
                // but it still has to verify and meet the sequence floor.
                verified = await cache.LoadAndVerifyAsync(minimumSequence, enforceExpiry: false, ct).ConfigureAwait(false);
                // The offline path repeats the online parse and checks, so a cached manifest must
                // pass the same header and desktop validation as a fresh one. If the cache load or
                // these checks throw, that exception leaves LoadVerifiedAsync and the online error
                // is only logged.
                var manifest = DeserializeDesktopManifest(verified.ExactBytes.Span);
                ValidatePublicManifest(manifest, verified);
                // With downloads off, a product gets a local image only if a file of the right
                // size and SHA-256 is already on disk; all others get an empty ImageUrl.
                await HydrateVerifiedProductImagesAsync(manifest, allowDownload: false, ct).ConfigureAwait(false);
                // Private products and admin artifacts are never loaded on this
                // offline path, so admin artifacts are marked unavailable.
                if (AuthState.Instance.IsAdmin)
                {
                    manifest.AdminArtifactState = AdminArtifactState.Unavailable;
                    AppLogger.Instance.Warn("Verified signed manifest cache loaded (offline). Private cohort and admin artifacts are NOT available on this path: admin installs would receive the public build.");
                }
                else
                {
                    AppLogger.Instance.Info("Verified signed manifest cache loaded successfully.");
                }
                return new VerifiedManifestLoad(manifest, verified);
            }
        }

        /// <summary>
        /// Compares release sequence, release ID, channel and signature key ID, algorithm and
        /// encoding ordinally against the verified header, and a null signature counts as a
        /// mismatch. It then runs desktop validation at the current time and keeps only products
        /// whose scope is blank or "public" in any case. For example, a product with scope
        /// "Private" is dropped here even though it passed signature checks.
        /// </summary>
        private void ValidatePublicManifest(Manifest manifest, VerifiedUpdateManifest verified)
        {
            if (manifest.ReleaseSequence != verified.ReleaseSequence
                || !string.Equals(manifest.ReleaseId, verified.Manifest.ReleaseId, StringComparison.Ordinal)
                || !string.Equals(manifest.Channel, verified.Manifest.Channel, StringComparison.Ordinal)
                || manifest.Signature == null
                || !string.Equals(manifest.Signature.KeyId, verified.Manifest.Signature.KeyId, StringComparison.Ordinal)
                || !string.Equals(manifest.Signature.Algorithm, verified.Manifest.Signature.Algorithm, StringComparison.Ordinal)
                || !string.Equals(manifest.Signature.Encoding, verified.Manifest.Signature.Encoding, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Desktop manifest header does not match the verified update header.");
            }

            ManifestPackageResolver.ValidateForDesktop(manifest, _timeProvider.GetUtcNow());
            // Assigns a new list, so later merges add to and remove from this filtered copy.
            manifest.Products = manifest.Products
                .Where(static p => string.IsNullOrWhiteSpace(p.Scope)
                    || string.Equals(p.Scope, "public", StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// Case-sensitive property names with no trailing commas or comments, so signed bytes are
        /// parsed only in their strict form; both deserializers share these options.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = false, AllowTrailingCommas = false,
            ReadCommentHandling = JsonCommentHandling.Disallow
        };

        /// <summary>
        /// A JSON null becomes InvalidDataException, and JsonException is wrapped in the same type,
        /// so callers see one exception type for bad content.
        /// </summary>
        private static Manifest DeserializeDesktopManifest(ReadOnlySpan<byte> exactBytes)
        {
            try
            {
                return JsonSerializer.Deserialize<Manifest>(exactBytes, JsonOptions)
                    ?? throw new InvalidDataException("Verified Desktop manifest JSON is empty.");
            }
            catch (JsonException exception)
            {
                throw new InvalidDataException("Verified Desktop manifest JSON is invalid.", exception);
            }
        }

        /// <summary>
        /// All four private endpoints come from the same API base URL; IsAllowedPrivateManifestUri
        /// matches host, port and path against these values.
        /// </summary>
        private static readonly Uri PrivateManifestUri = new(UrlConfig.ApiBaseUrl + "/v2/desktop/private-manifest");
        private static readonly Uri PrivateManifestSignatureUri = new(UrlConfig.ApiBaseUrl + "/v2/desktop/private-manifest.sig");
        private static readonly Uri PrivateAdminManifestUri = new(UrlConfig.ApiBaseUrl + "/v2/desktop/private-admin-manifest");
        private static readonly Uri PrivateAdminManifestSignatureUri = new(UrlConfig.ApiBaseUrl + "/v2/desktop/private-admin-manifest.sig");

        /// <summary>
        /// Runs only for a signed-in user with a non-blank access token. The manifest and signature
        /// pair is fetched through a downloader limited to the allowed private URIs and capped at
        /// the public manifest size limit. Any failure is logged here and not rethrown, so the
        /// caller goes on with the public products.
        /// </summary>
        private async Task MergePrivateCohortProductsAsync(Manifest manifest, long publicReleaseSequence, CancellationToken ct)
        {
            if (!AuthState.Instance.IsAuthenticated || string.IsNullOrWhiteSpace(AuthState.Instance.AccessToken))
            {
                // Not signed in = no private manifest to fetch.
                return;
            }

            try
            {
                using var http = _privateHttpFactory();
                var manifestTransport = new BoundedHttpDownloader(http, IsAllowedPrivateManifestUri);
                var payload = await new SignedPayloadClient(manifestTransport)
                    .FetchAndVerifyAsync(
                        PrivateManifestUri,
                        PrivateManifestSignatureUri,
                        _trustedKeys,
                        maxPayloadBytes: SignedManifestVerifier.MaxManifestBytes,
                        pairRetryCount: 1,
                        cancellationToken: ct).ConfigureAwait(false);

                var privateManifest = DeserializeDesktopManifest(payload.ExactBytes.Span);
                var now = _timeProvider.GetUtcNow();
                // The header must be schema 2 on the "stable" channel with the same sequence and
                // release ID as the public manifest. Both timestamps must parse, and generation
                // may be at most five minutes ahead of now. For example, at 12:00 a manifest
                // generated at 12:04 passes and one generated at 12:06 fails. Expiry must come
                // after both generation and now.
                if (privateManifest.SchemaVersion != 2
                    || !string.Equals(privateManifest.Channel, "stable", StringComparison.Ordinal)
                    || privateManifest.ReleaseSequence != publicReleaseSequence
                    || !string.Equals(privateManifest.ReleaseId, manifest.ReleaseId, StringComparison.Ordinal)
                    || !DateTimeOffset.TryParse(privateManifest.GeneratedUtc, out var generatedUtc)
                    || !DateTimeOffset.TryParse(privateManifest.ExpiresUtc, out var expiresUtc)
                    || generatedUtc > now.AddMinutes(5)
                    || expiresUtc <= generatedUtc
                    || expiresUtc <= now)
                {
                    throw new InvalidDataException("Private cohort manifest header is invalid or stale.");
                }
                // The key named inside the manifest must be the key that verified its envelope,
                // with a fixed algorithm and base64 encoding.
                if (privateManifest.Signature == null
                    || !string.Equals(privateManifest.Signature.KeyId, payload.KeyId, StringComparison.Ordinal)
                    || !string.Equals(privateManifest.Signature.Algorithm, "RSA-PSS-SHA256", StringComparison.Ordinal)
                    || !string.Equals(privateManifest.Signature.Encoding, "base64", StringComparison.Ordinal))
                {
                    throw new InvalidDataException("Private manifest signing metadata does not match its envelope.");
                }
                // IDs are compared case-insensitively, so "Bot" and "bot" in one private manifest
                // count as a duplicate and end the merge.
                var seenPrivateProductIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // A null product list is treated as empty, which leaves the public products
                // unchanged.
                foreach (var product in privateManifest.Products ?? new List<Product>())
                {
                    if (!seenPrivateProductIds.Add(product.Id))
                    {
                        throw new InvalidDataException("Private manifest product IDs must be unique.");
                    }

                    ManifestPackageResolver.ValidatePrivateProduct(product, privateManifest.ReleaseId);
                    // Every mode must name the manifest's own signing key, and that key must also
                    // be in the trusted store.
                    foreach (var mode in product.Modes)
                    {
                        if (!string.Equals(mode.SignatureKeyId, privateManifest.Signature.KeyId, StringComparison.Ordinal))
                        {
                            throw new InvalidDataException("Private package signing key does not match its manifest envelope.");
                        }
                        _trustedKeys.EnsureTrustedKey(mode.SignatureKeyId, mode.SignatureAlgorithm);
                    }
                    // A public product with the same ID, in any case, is replaced. The private one
                    // is appended, so replaced products move to the end of the list.
                    manifest.Products.RemoveAll(p => string.Equals(p.Id, product.Id, StringComparison.OrdinalIgnoreCase));
                    manifest.Products.Add(product);
                }
                // Merged private products get the same verified local image handling as public ones;
                // the public ones were handled before the merge.
                await HydrateVerifiedProductImagesAsync(privateManifest, allowDownload: true, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppLogger.Instance.Warn("Verified private cohort manifest unavailable; private products hidden.");
                AppLogger.Instance.Error(ex, "Private cohort manifest verification error");
            }
        }

        /// <summary>
        /// Each product's ImageUrl ends up as a file URI for a verified local copy or as an empty
        /// string; the remote URL is never kept. The file name is the product ID, the first 16 hex
        /// characters of the artifact hash and the lowercased URL extension. For example, ID
        /// "alpha", hash "abcdef0123456789…" and a path ending ".PNG" give
        /// "alpha-abcdef0123456789.png". A failed download is logged for that product only, and the
        /// loop goes on to the next.
        /// </summary>
        private static async Task HydrateVerifiedProductImagesAsync(Manifest manifest, bool allowDownload, CancellationToken ct)
        {
            // Public and private products share this folder; the hash prefix in each name keeps
            // different images of one product apart.
            var imageCache = Path.Combine(AppPaths.CacheRoot, "VerifiedProductImages");
            Directory.CreateDirectory(imageCache);
            var downloads = new SignedArtifactDownloadService();
            foreach (var product in manifest.Products)
            {
                var artifact = product.ImageArtifact;
                if (artifact == null)
                {
                    continue;
                }

                var extension = Path.GetExtension(new Uri(artifact.Url).AbsolutePath).ToLowerInvariant();
                var filePath = Path.Combine(imageCache,
                    product.Id + "-" + artifact.Sha256[..16] + extension);
                var verifiedCache = await IsExactCachedArtifactAsync(filePath, artifact, ct).ConfigureAwait(false);
                if (!verifiedCache && allowDownload)
                {
                    try
                    {
                        await downloads.DownloadVerifiedFileAsync(
                            artifact, artifact.Version, filePath, progress: null, ct: ct).ConfigureAwait(false);
                        verifiedCache = true;
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Instance.Warn($"Verified product image unavailable for '{product.Id}'.");
                        AppLogger.Instance.Error(ex, "Signed product image verification error");
                    }
                }
                product.ImageUrl = verifiedCache ? new Uri(filePath).AbsoluteUri : string.Empty;
            }
        }

        /// <summary>
        /// A missing file or one whose length differs from SizeBytes returns false without hashing.
        /// Otherwise the whole file is hashed and compared in fixed time with the hex-decoded
        /// expected digest. FromHexString accepts either letter case, and a digest of a different
        /// length also compares as unequal.
        /// </summary>
        private static async Task<bool> IsExactCachedArtifactAsync(
            string filePath,
            SignedArtifactInfo artifact,
            CancellationToken ct)
        {
            var file = new FileInfo(filePath);
            if (!file.Exists || file.Length != artifact.SizeBytes)
            {
                return false;
            }

            await using var input = new FileStream(
                file.FullName,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 128 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            var digest = await SHA256.HashDataAsync(input, ct).ConfigureAwait(false);
            return CryptographicOperations.FixedTimeEquals(digest, Convert.FromHexString(artifact.Sha256));
        }

        /// <summary>
        /// AdminBots and the state are reset first, so values left from an earlier load never
        /// survive. The state stays NotAttempted when the user is not an authenticated admin with a
        /// token, becomes Available only after every check passes, and becomes Unavailable on any
        /// exception.
        /// </summary>
        private async Task MergePrivateAdminArtifactsAsync(
            Manifest manifest,
            long publicReleaseSequence,
            IReadOnlyDictionary<string, string> publicProductVersions,
            CancellationToken ct)
        {
            manifest.AdminBots = null;
            manifest.AdminArtifactState = AdminArtifactState.NotAttempted;
            if (!AuthState.Instance.IsAuthenticated || !AuthState.Instance.IsAdmin
                || string.IsNullOrWhiteSpace(AuthState.Instance.AccessToken))
            {
                return;
            }

            try
            {
                using var http = _privateHttpFactory();
                // This transport accepts only the two exact admin URIs, a narrower set than the
                // four the private HTTP client allows.
                var adminTransport = new BoundedHttpDownloader(
                    http,
                    uri => uri == PrivateAdminManifestUri
                        || uri == PrivateAdminManifestSignatureUri);
                var payload = await new SignedPayloadClient(adminTransport)
                    .FetchAndVerifyAsync(
                        PrivateAdminManifestUri,
                        PrivateAdminManifestSignatureUri,
                        _trustedKeys,
                        maxPayloadBytes: SignedManifestVerifier.MaxManifestBytes,
                        pairRetryCount: 1,
                        cancellationToken: ct).ConfigureAwait(false);

                var privateAdmin = DeserializePrivateAdminManifest(payload.ExactBytes.Span);
                // Gets the product versions captured before the cohort merge, so admin artifacts
                // are checked against the public release rather than any private replacement.
                ManifestPackageResolver.ValidatePrivateAdminManifest(
                    privateAdmin,
                    manifest.ReleaseId,
                    publicReleaseSequence,
                    _timeProvider.GetUtcNow(),
                    publicProductVersions);

                if (privateAdmin.Signature == null
                    || !string.Equals(privateAdmin.Signature.KeyId, payload.KeyId, StringComparison.Ordinal)
                    || !string.Equals(privateAdmin.Signature.Algorithm, "RSA-PSS-SHA256", StringComparison.Ordinal)
                    || !string.Equals(privateAdmin.Signature.Encoding, "base64", StringComparison.Ordinal))
                {
                    throw new InvalidDataException("Private admin manifest signing metadata does not match its envelope.");
                }
                // The manifest key is checked against the trusted store before any artifact is
                // looked at.
                _trustedKeys.EnsureTrustedKey(privateAdmin.Signature.KeyId, privateAdmin.Signature.Algorithm);

                // Each artifact must be signed by the same key as the admin manifest, and its key
                // must be trusted; one mismatch discards every admin artifact.
                foreach (var artifact in privateAdmin.AdminBots.Values)
                {
                    if (!string.Equals(artifact.Signature.KeyId, privateAdmin.Signature.KeyId, StringComparison.Ordinal))
                    {
                        throw new InvalidDataException("Private admin artifact signing key does not match its manifest envelope.");
                    }
                    _trustedKeys.EnsureTrustedKey(artifact.Signature.KeyId, artifact.Signature.Algorithm);
                }

                // The copy uses an ordinal comparer, so admin bot keys are matched
                // case-sensitively, whatever comparer the parsed dictionary had.
                manifest.AdminBots = new Dictionary<string, AdminBotInfo>(
                    privateAdmin.AdminBots,
                    StringComparer.Ordinal);
                manifest.AdminArtifactState = AdminArtifactState.Available;
            }
            catch (Exception ex)
            {
                manifest.AdminBots = null;
                manifest.AdminArtifactState = AdminArtifactState.Unavailable;
                AppLogger.Instance.Warn("Verified private admin manifest unavailable; admin artifacts hidden.");
                AppLogger.Instance.Error(ex, "Private admin manifest verification error");
            }
        }

        /// <summary>
        /// Follows the same rules as DeserializeDesktopManifest: null JSON and JsonException both
        /// become InvalidDataException.
        /// </summary>
        private static PrivateAdminManifest DeserializePrivateAdminManifest(ReadOnlySpan<byte> exactBytes)
        {
            try
            {
                return JsonSerializer.Deserialize<PrivateAdminManifest>(exactBytes, JsonOptions)
                    ?? throw new InvalidDataException("Verified private admin manifest JSON is empty.");
            }
            catch (JsonException exception)
            {
                throw new InvalidDataException("Verified private admin manifest JSON is invalid.", exception);
            }
        }

        /// <summary>
        /// Automatic redirects are turned off in the inner handler so that StrictRedirectHandler
        /// alone decides whether to follow one; requests time out after 30 seconds.
        /// </summary>
        private static HttpClient CreateStrictPublicHttpClient()
        {
            var handler = new StrictRedirectHandler(
                new HttpClientHandler { AllowAutoRedirect = false });
            return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        }

        /// <summary>
        /// AuthRetryHandler wraps a redirect handler that follows only URIs passing
        /// IsAllowedPrivateManifestUri; the timeout is 20 seconds and a fixed User-Agent is sent.
        /// </summary>
        private static HttpClient CreateStrictPrivateHttpClient()
        {
            var handler = new AuthRetryHandler(
                new StrictRedirectHandler(
                    new HttpClientHandler { AllowAutoRedirect = false },
                    IsAllowedPrivateManifestUri));
            var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("EvsaRa/2");
            return http;
        }

        /// <summary>
        /// Accepts only absolute HTTPS URIs on the private manifest host and port, with no user
        /// info, query or fragment, and a path equal to one of the four private endpoints. For
        /// example, the private manifest URL with "?x=1" added, or with scheme http, is rejected.
        /// One host comparison covers all four endpoints because they share the same base URL.
        /// </summary>
        private static bool IsAllowedPrivateManifestUri(Uri uri)
        {
            return uri.IsAbsoluteUri
                && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && string.Equals(uri.Host, PrivateManifestUri.Host, StringComparison.OrdinalIgnoreCase)
                && uri.Port == PrivateManifestUri.Port
                && string.IsNullOrEmpty(uri.UserInfo)
                && string.IsNullOrEmpty(uri.Query)
                && string.IsNullOrEmpty(uri.Fragment)
                && (string.Equals(uri.AbsolutePath, PrivateManifestUri.AbsolutePath, StringComparison.Ordinal)
                    || string.Equals(uri.AbsolutePath, PrivateManifestSignatureUri.AbsolutePath, StringComparison.Ordinal)
                    || string.Equals(uri.AbsolutePath, PrivateAdminManifestUri.AbsolutePath, StringComparison.Ordinal)
                    || string.Equals(uri.AbsolutePath, PrivateAdminManifestSignatureUri.AbsolutePath, StringComparison.Ordinal));
        }
    }
}
