/*
 * Saves and re-checks a JSON receipt that ties a staged installer file to the manifest that
 * authorized it. SaveInstallerAsync stores three values as base64 in one file: the exact manifest
 * bytes, the exact manifest signature envelope and the installer's detached signature.
 * LoadAndVerifyInstallerAsync reads the receipt back and decodes each field within a size cap. It
 * then re-runs SignedManifestVerifier on the stored bytes and ArtifactVerifier on the installer
 * file, so nothing from the receipt is used without a fresh signature check.
 * GetVerifiedReleaseSequenceAsync runs only the manifest half, without expiry, to report the
 * cached release sequence.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalsaVex.UpdateContract;

/// <summary>
/// Cache receipt for the verified full-installer path. The receipt binds one exact
/// manifest and one exact signature envelope to the installer file that was staged.
/// </summary>
public sealed class VerifiedCacheReceiptStore
{
    private readonly string _receiptPath;
    private readonly TrustedKeyStore _trustedKeys;
    private readonly TimeProvider _timeProvider;

    public VerifiedCacheReceiptStore(
        string receiptPath,
        TrustedKeyStore trustedKeys,
        TimeProvider? timeProvider = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(receiptPath);
        // Resolved against the current directory once here, so a later working-directory change
        // does not move the receipt.
        _receiptPath = Path.GetFullPath(receiptPath);
        _trustedKeys = trustedKeys ?? throw new ArgumentNullException(nameof(trustedKeys));
        // Passed to SignedManifestVerifier on every load. Tests can supply their own clock;
        // otherwise the system clock is used.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task SaveInstallerAsync(
        VerifiedUpdateManifest verifiedManifest,
        ReadOnlyMemory<byte> artifactSignatureBytes,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(verifiedManifest);
        // Both the installer entry and its signature metadata are required, and either missing
        // throws before any file is written.
        var installer = verifiedManifest.Manifest.Installer
            ?? throw new UpdateSecurityException("The verified manifest has no installer.");
        var signature = artifactSignatureBytes.Span;
        var encoding = installer.Signature?.Encoding
            ?? throw new UpdateSecurityException("The installer has no detached signature metadata.");
        // Called before anything is written, so if decoding throws, no receipt is saved. Its
        // return value is not used.
        ArtifactVerifier.DecodeSignature(signature, encoding);

        // SchemaVersion 1 and ArtifactId "installer" are exactly the values ReadReceiptAsync and
        // LoadAndVerifyInstallerAsync demand when reading.
        var receipt = new CacheReceiptDocument
        {
            SchemaVersion = 1,
            ArtifactId = "installer",
            ExactManifestBase64 = Convert.ToBase64String(
                verifiedManifest.ExactBytes.Span, Base64FormattingOptions.None),
            ExactManifestSignatureEnvelopeBase64 = Convert.ToBase64String(
                verifiedManifest.ExactSignatureEnvelopeBytes.Span, Base64FormattingOptions.None),
            ArtifactSignatureBase64 = Convert.ToBase64String(
                artifactSignatureBytes.Span, Base64FormattingOptions.None),
        };

        var bytes = JsonSerializer.SerializeToUtf8Bytes(receipt, JsonOptions.Strict);
        // Only the receipt is written here. The installer file itself is neither copied nor hashed
        // by this method.
        await SafeAtomicFile.WriteAllBytesAsync(_receiptPath, bytes, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The installer path comes from the caller and is not stored in the receipt. It passes only if
    /// ArtifactVerifier accepts that file against the installer entry of the freshly verified
    /// manifest. EnforceExpiry is left at the options' default here.
    /// </summary>
    public async Task<VerifiedCachedInstaller> LoadAndVerifyInstallerAsync(
        string installerPath,
        long minimumReleaseSequence = 0,
        CancellationToken cancellationToken = default)
    {
        var receipt = await ReadReceiptAsync(cancellationToken).ConfigureAwait(false);
        if (!string.Equals(receipt.ArtifactId, "installer", StringComparison.Ordinal))
        {
            throw new UpdateSecurityException("The cache receipt artifact type is invalid.");
        }

        // Each field is capped at the limit the matching verifier uses, so an oversized receipt
        // fails before any cryptographic work.
        var manifestBytes = DecodeBoundedBase64(
            receipt.ExactManifestBase64, SignedManifestVerifier.MaxManifestBytes, "manifest");
        var envelopeBytes = DecodeBoundedBase64(
            receipt.ExactManifestSignatureEnvelopeBase64, DetachedSignatureVerifier.MaxSignatureEnvelopeBytes, "manifest signature envelope");
        var artifactSignatureBytes = DecodeBoundedBase64(
            receipt.ArtifactSignatureBase64, ArtifactVerifier.MaxDetachedArtifactSignatureBytes, "artifact signature");

        var verifiedManifest = SignedManifestVerifier.Verify(
            manifestBytes,
            envelopeBytes,
            _trustedKeys,
            _timeProvider,
            new ManifestValidationOptions { MinimumReleaseSequence = minimumReleaseSequence });
        // The installer entry is taken from the re-verified manifest, not from anything else in
        // the receipt.
        var installer = verifiedManifest.Manifest.Installer!;
        await ArtifactVerifier.VerifyFileAsync(
            installerPath,
            installer,
            artifactSignatureBytes,
            _trustedKeys,
            cancellationToken).ConfigureAwait(false);

        // Carries the verified manifest, installer entry and signature bytes, so callers need not
        // read the receipt again.
        return new VerifiedCachedInstaller(verifiedManifest, installer, artifactSignatureBytes);
    }

    public async Task<long> GetVerifiedReleaseSequenceAsync(CancellationToken cancellationToken = default)
    {
        // When ExistsAsRegularFile returns false, the result is 0 rather than an exception. A
        // receipt that exists but fails verification still throws.
        if (!SafeAtomicFile.ExistsAsRegularFile(_receiptPath, "verified cache receipt"))
        {
            return 0;
        }

        var receipt = await ReadReceiptAsync(cancellationToken).ConfigureAwait(false);
        var manifestBytes = DecodeBoundedBase64(
            receipt.ExactManifestBase64, SignedManifestVerifier.MaxManifestBytes, "manifest");
        var envelopeBytes = DecodeBoundedBase64(
            receipt.ExactManifestSignatureEnvelopeBase64, DetachedSignatureVerifier.MaxSignatureEnvelopeBytes, "manifest signature envelope");
        // Expiry is not enforced, so an expired but correctly signed manifest still reports its
        // sequence. The artifact signature field is neither decoded nor checked on this path.
        var verifiedManifest = SignedManifestVerifier.Verify(
            manifestBytes,
            envelopeBytes,
            _trustedKeys,
            _timeProvider,
            new ManifestValidationOptions { EnforceExpiry = false });

        return verifiedManifest.ReleaseSequence;
    }

    private async Task<CacheReceiptDocument> ReadReceiptAsync(CancellationToken cancellationToken)
    {
        try
        {
            // 8388608 bytes is 8 MiB, the largest receipt file that will be read.
            var bytes = await SafeAtomicFile.ReadAllBytesBoundedAsync(
                _receiptPath,
                8388608,
                "verified cache receipt",
                cancellationToken).ConfigureAwait(false);
            // Unknown properties, comments and trailing commas raise JsonException, which is
            // rewrapped below. A JSON literal null deserializes to null and is caught by the next
            // check.
            var receipt = JsonSerializer.Deserialize<CacheReceiptDocument>(bytes, JsonOptions.Strict);
            if (receipt is null)
            {
                throw new UpdateSecurityException("The verified cache receipt is empty.");
            }
            // A missing schemaVersion reads as 0 and is rejected here.
            if (receipt.SchemaVersion != 1)
            {
                throw new UpdateSecurityException("The verified cache receipt schema is unsupported.");
            }
            return receipt;
        }
        catch (JsonException ex)
        {
            throw new UpdateSecurityException("The verified cache receipt is invalid JSON.", ex);
        }
    }

    private static byte[] DecodeBoundedBase64(string value, int maxDecodedBytes, string field)
    {
        // Base64 uses 4 characters per 3 bytes, so twice the byte cap is a loose upper bound that
        // stops huge strings before decoding. With a cap of 1000, up to 2000 characters pass this
        // check. Those can decode to at most 1500 bytes, and the check after decoding cuts that to
        // 1000. checked makes an overflowing doubled cap throw instead of wrapping.
        if (string.IsNullOrWhiteSpace(value) || value.Length > checked(maxDecodedBytes * 2))
        {
            throw new UpdateSecurityException($"The cached {field} has an invalid size.");
        }

        try
        {
            var bytes = Convert.FromBase64String(value);
            // An empty decoded result is also rejected, as is any result above the cap.
            if (bytes.Length is <= 0 || bytes.Length > maxDecodedBytes)
            {
                throw new UpdateSecurityException($"The cached {field} has an invalid size.");
            }
            return bytes;
        }
        catch (FormatException ex)
        {
            // FormatException from Convert is rewrapped, so a bad field surfaces as
            // UpdateSecurityException.
            throw new UpdateSecurityException($"The cached {field} is invalid base64.", ex);
        }
    }

    /// <summary>
    /// Missing string fields default to empty strings. An empty ArtifactId fails the "installer"
    /// check, and empty base64 fields fail DecodeBoundedBase64.
    /// </summary>
    private sealed class CacheReceiptDocument
    {
        [JsonPropertyName("schemaVersion")]
        public int SchemaVersion { get; init; }

        [JsonPropertyName("artifactId")]
        public string ArtifactId { get; init; } = string.Empty;

        [JsonPropertyName("exactManifestBase64")]
        public string ExactManifestBase64 { get; init; } = string.Empty;

        [JsonPropertyName("exactManifestSignatureEnvelopeBase64")]
        public string ExactManifestSignatureEnvelopeBase64 { get; init; } = string.Empty;

        [JsonPropertyName("artifactSignatureBase64")]
        public string ArtifactSignatureBase64 { get; init; } = string.Empty;
    }
}

/// <summary>
/// The constructor is internal, so code outside this assembly cannot create one.
/// LoadAndVerifyInstallerAsync creates it only after both signature checks succeed.
/// </summary>
public sealed class VerifiedCachedInstaller
{
    internal VerifiedCachedInstaller(VerifiedUpdateManifest verifiedManifest,
        ArtifactDescriptor installer,
        byte[] artifactSignatureBytes)
    {
        VerifiedManifest = verifiedManifest;
        Installer = installer;
        ArtifactSignatureBytes = artifactSignatureBytes;
    }

    public VerifiedUpdateManifest VerifiedManifest { get; }
    public ArtifactDescriptor Installer { get; }
    public ReadOnlyMemory<byte> ArtifactSignatureBytes { get; }
}
