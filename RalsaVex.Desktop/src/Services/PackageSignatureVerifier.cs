/*
 * Checks a downloaded desktop package against its detached signature before it is used.
 * VerifyAsync first runs ValidateMetadata and then checks and reads the signature file. It then
 * packs the expected URL, size, SHA-256 and signature details into an ArtifactDescriptor. Finally
 * it hands the package path, that descriptor, the signature bytes and the trusted key store to
 * ArtifactVerifier.VerifyFileAsync. Each metadata and size check here fails with
 * InvalidDataException, so the later steps never run once one of them fails.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RalsaVex.UpdateContract;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Validates signed package metadata and verifies a downloaded package
/// against its detached signature using the trusted signing keys.
/// </summary>
internal sealed class PackageSignatureVerifier
{
    /// <summary>
    /// The only accepted algorithm. It is compared ordinally, so a case variant such as
    /// rsa-pss-sha256 is rejected.
    /// </summary>
    internal const string RsaPssSha256 = "RSA-PSS-SHA256";
    /// <summary>
    /// One key store is used both by the metadata check and by ArtifactVerifier. The constructor
    /// guarantees it is never null.
    /// </summary>
    private readonly TrustedKeyStore _trustedKeys;

    /// <summary>
    /// Default construction uses the keys returned by TrustedKeyStore.LoadEmbeddedDefault.
    /// </summary>
    public PackageSignatureVerifier()
        : this(TrustedKeyStore.LoadEmbeddedDefault()) { }

    internal PackageSignatureVerifier(TrustedKeyStore trustedKeys)
    {
        _trustedKeys = trustedKeys ?? throw new ArgumentNullException(nameof(trustedKeys));
    }

    /// <summary>
    /// Checks run in a fixed order: an empty key store, then key ID, then algorithm, then encoding,
    /// and the key store is consulted last. An empty key store therefore fails even for well-formed
    /// metadata. A key ID needs at least one non-whitespace character and at most 128 characters,
    /// so 128 passes and 129 fails.
    /// </summary>
    internal void ValidateMetadata(string signatureKeyId, string signatureAlgorithm, string signatureEncoding)
    {
        if (_trustedKeys.Count == 0)
        {
            throw new InvalidDataException(
                "This Desktop build has no configured update signing public keys.");
        }

        if (string.IsNullOrWhiteSpace(signatureKeyId) || signatureKeyId.Length > 128)
        {
            throw new InvalidDataException("Package signature key ID is invalid.");
        }
        if (!string.Equals(signatureAlgorithm, RsaPssSha256, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "Package signature algorithm must be RSA-PSS-SHA256.");
        }

        // Encoding must be exactly lowercase base64, so Base64 fails.
        if (!string.Equals(signatureEncoding, "base64", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Package signature encoding must be base64.");
        }

        // Reached only after the format checks, so the key store sees a bounded key ID and the one
        // supported algorithm.
        _trustedKeys.EnsureTrustedKey(signatureKeyId, signatureAlgorithm);
    }

    public async Task VerifyAsync(
        string packagePath,
        string detachedSignaturePath,
        string packageUrl,
        string signatureUrl,
        string expectedSha256,
        long expectedSizeBytes,
        string signatureKeyId,
        string signatureAlgorithm,
        string signatureEncoding,
        CancellationToken ct)
    {
        // Metadata is checked before any file is opened, so bad metadata fails without disk
        // access.
        ValidateMetadata(signatureKeyId, signatureAlgorithm, signatureEncoding);

        var signatureInfo = new FileInfo(detachedSignaturePath);
        // A missing file, an empty file and one larger than
        // ArtifactVerifier.MaxDetachedArtifactSignatureBytes all get the same error. The upper
        // bound also caps how much the next step reads into memory.
        if (
            !signatureInfo.Exists
            || signatureInfo.Length <= 0
            || signatureInfo.Length > ArtifactVerifier.MaxDetachedArtifactSignatureBytes)
        {
            throw new InvalidDataException(
                "Detached package signature has an invalid size.");
        }

        var signature = await File.ReadAllBytesAsync(detachedSignaturePath, ct)
            .ConfigureAwait(false);
        // Version is a fixed label; the remaining fields carry the caller's expected values and
        // signature details into ArtifactVerifier.
        var material = new ArtifactDescriptor
        {
            Version = "desktop-package",
            Url = packageUrl,
            SizeBytes = expectedSizeBytes,
            Sha256 = expectedSha256,
            Signature = new ArtifactSignatureDescriptor
            {
                Url = signatureUrl,
                KeyId = signatureKeyId,
                Algorithm = signatureAlgorithm,
                Encoding = signatureEncoding,
            },
        };

        // A URI check of its own is built only when the package URL is absolute and on the
        // private API host. Any other URL passes null and leaves the check to the verifier's own
        // update-server rules.
        Func<Uri, bool>? redirectValidator =
            Uri.TryCreate(packageUrl, UriKind.Absolute, out var initialUri) &&
            string.Equals(
                initialUri.Host,
                new Uri(UrlConfig.ApiBaseUrl).Host,
                StringComparison.OrdinalIgnoreCase)
                ? candidate =>
                    candidate.IsAbsoluteUri
                    && string.Equals(
                        candidate.Scheme,
                        Uri.UriSchemeHttps,
                        StringComparison.OrdinalIgnoreCase)
                    && string.Equals(
                        candidate.Host,
                        new Uri(UrlConfig.ApiBaseUrl).Host,
                        StringComparison.OrdinalIgnoreCase)
                    && candidate.IsDefaultPort
                    && candidate.AbsolutePath.StartsWith(
                        "/api/v2/desktop/private-packages/",
                        StringComparison.Ordinal)
                    && string.IsNullOrEmpty(candidate.UserInfo)
                    && string.IsNullOrEmpty(candidate.Query)
                    && string.IsNullOrEmpty(candidate.Fragment)
                    && !candidate.AbsolutePath.Contains(
                        "//",
                        StringComparison.Ordinal)
                    && !candidate.AbsolutePath.Contains(
                        "%2f",
                        StringComparison.OrdinalIgnoreCase)
                    && !candidate.AbsolutePath.Contains(
                        "%5c",
                        StringComparison.OrdinalIgnoreCase)
                : null;

        // When the URI check is present, it admits only HTTPS URIs on the API host's default port
        // beneath /api/v2/desktop/private-packages/. It also requires no user info, query or
        // fragment, and no "//", "%2f" or "%5c" in the path, the last two matched in any case. For
        // example, a URI ending in a.zip?x=1 fails because of its query.
        await ArtifactVerifier.VerifyFileAsync(
            packagePath,
            material,
            signature,
            _trustedKeys,
            ct,
            UpdateResourceKind.Artifact,
            redirectValidator).ConfigureAwait(false);
    }
}
