/*
 * Stores a verified manifest's exact bytes and signature envelope as base64 in a small JSON file
 * and re-checks them on the way back. LoadAndVerifyAsync decodes both fields within size caps and
 * re-runs SignedManifestVerifier with the trusted keys, the minimum release sequence and the
 * expiry flag. GetVerifiedReleaseSequenceAsync reuses that load with no minimum and no expiry
 * check, and reports 0 when no cache file exists. Reading, schema checking and bounded decoding
 * follow the same steps as VerifiedCacheReceiptStore, without the artifact fields.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalsaVex.UpdateContract;

/// <summary>
/// Persists the exact manifest/signature bytes after the embedded trust roots verified
/// them. Cached bytes are re-verified on use so filesystem corruption or tampering
/// cannot silently downgrade the security state.
/// </summary>
public sealed class VerifiedManifestCacheStore
{
    private readonly string _cachePath;
    private readonly TrustedKeyStore _trustedKeys;
    private readonly TimeProvider _timeProvider;

    public VerifiedManifestCacheStore(
        string cachePath,
        TrustedKeyStore trustedKeys,
        TimeProvider? timeProvider = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cachePath);
        // Resolved to a full path against the current directory at construction.
        _cachePath = Path.GetFullPath(cachePath);
        _trustedKeys = trustedKeys ?? throw new ArgumentNullException(nameof(trustedKeys));
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task SaveAsync(VerifiedUpdateManifest manifest, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // The stored bytes are the ones the verifier accepted, not a re-serialized manifest, so
        // the saved envelope can be checked against them again on load.
        var document = new ManifestCacheDocument
        {
            SchemaVersion = 1,
            ExactManifestBase64 = Convert.ToBase64String(manifest.ExactBytes.Span, Base64FormattingOptions.None),
            ExactSignatureEnvelopeBase64 = Convert.ToBase64String(
                manifest.ExactSignatureEnvelopeBytes.Span,
                Base64FormattingOptions.None),
        };

        var bytes = JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions.Strict);
        await SafeAtomicFile.WriteAllBytesAsync(_cachePath, bytes, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Any read, size, base64 or signature failure throws. A manifest is returned only after
    /// SignedManifestVerifier accepts the cached bytes. By default expiry is enforced and no
    /// minimum release sequence applies.
    /// </summary>
    public async Task<VerifiedUpdateManifest> LoadAndVerifyAsync(
        long minimumReleaseSequence = 0,
        bool enforceExpiry = true,
        CancellationToken cancellationToken = default)
    {
        var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
        var manifestBytes = Decode(
            document.ExactManifestBase64, SignedManifestVerifier.MaxManifestBytes, "manifest");
        var envelopeBytes = Decode(
            document.ExactSignatureEnvelopeBase64, DetachedSignatureVerifier.MaxSignatureEnvelopeBytes, "signature envelope");

        return SignedManifestVerifier.Verify(
            manifestBytes,
            envelopeBytes,
            _trustedKeys,
            _timeProvider,
            new ManifestValidationOptions
            {
                MinimumReleaseSequence = minimumReleaseSequence,
                EnforceExpiry = enforceExpiry,
            });
    }

    public async Task<long> GetVerifiedReleaseSequenceAsync(CancellationToken cancellationToken = default)
    {
        if (!SafeAtomicFile.ExistsAsRegularFile(_cachePath, "signed manifest cache"))
        {
            return 0;
        }

        // Passing 0 and false lets an expired but validly signed cache still report its sequence.
        // A file that exists but is corrupt throws rather than returning 0.
        var verified = await LoadAndVerifyAsync(0, false, cancellationToken).ConfigureAwait(false);
        return verified.ReleaseSequence;
    }

    private async Task<ManifestCacheDocument> ReadAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The cache file is read only if it is at most 8 MiB (8388608 bytes).
            var bytes = await SafeAtomicFile.ReadAllBytesBoundedAsync(
                _cachePath,
                8388608,
                "signed manifest cache",
                cancellationToken).ConfigureAwait(false);
            // JsonOptions.Strict makes unknown properties, comments and trailing commas throw. A
            // literal null is caught by the next check.
            var document = JsonSerializer.Deserialize<ManifestCacheDocument>(bytes, JsonOptions.Strict);
            if (document is null)
            {
                throw new UpdateSecurityException("The signed manifest cache is empty.");
            }
            if (document.SchemaVersion != 1)
            {
                throw new UpdateSecurityException("The signed manifest cache schema is unsupported.");
            }
            return document;
        }
        catch (JsonException ex)
        {
            throw new UpdateSecurityException("The signed manifest cache is invalid JSON.", ex);
        }
    }

    private static byte[] Decode(string value, int maxBytes, string field)
    {
        // Two-stage size check. With maxBytes 4096, a string of up to 8192 characters passes here,
        // and the decoded length must then be between 1 and 4096.
        if (string.IsNullOrWhiteSpace(value) || value.Length > checked(maxBytes * 2))
        {
            throw new UpdateSecurityException($"The cached {field} has an invalid size.");
        }

        try
        {
            var bytes = Convert.FromBase64String(value);
            if (bytes.Length is <= 0 || bytes.Length > maxBytes)
            {
                throw new UpdateSecurityException($"The cached {field} has an invalid size.");
            }
            return bytes;
        }
        catch (FormatException ex)
        {
            throw new UpdateSecurityException($"The cached {field} is invalid base64.", ex);
        }
    }

    /// <summary>
    /// A missing base64 field stays an empty string and fails in Decode. A missing schemaVersion
    /// reads as 0 and fails in ReadAsync.
    /// </summary>
    private sealed class ManifestCacheDocument
    {
        [JsonPropertyName("schemaVersion")]
        public int SchemaVersion { get; init; }

        [JsonPropertyName("exactManifestBase64")]
        public string ExactManifestBase64 { get; init; } = string.Empty;

        [JsonPropertyName("exactSignatureEnvelopeBase64")]
        public string ExactSignatureEnvelopeBase64 { get; init; } = string.Empty;
    }
}
