/*
 * Verifies a payload against a detached JSON signature envelope and returns a VerifiedPayload
 * holding copies of both inputs, the payload hash and the key id. The envelope is size-bounded and
 * parsed with JsonOptions.Strict. It must declare schema 1, RSA-PSS-SHA256, base64 encoding and a
 * non-blank key id. Its lowercase hex SHA-256 must match the payload before the base64 signature
 * is decoded, length-checked and verified with the RSA key from TrustedKeyStore. Every failure
 * raises UpdateSecurityException, and malformed JSON or base64 is wrapped in it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RalsaVex.UpdateContract;

public static class DetachedSignatureVerifier
{
    /// <summary>
    /// Limit on the raw envelope, 16384 bytes, checked before any JSON parsing.
    /// </summary>
    public const int MaxSignatureEnvelopeBytes = 16 * 1024;

    public static VerifiedPayload VerifyExactBytes(
        ReadOnlySpan<byte> payloadBytes,
        ReadOnlySpan<byte> signatureEnvelopeBytes,
        TrustedKeyStore trustedKeys)
    {
        ArgumentNullException.ThrowIfNull(trustedKeys);
        if (payloadBytes.IsEmpty)
        {
            throw new UpdateSecurityException("The signed payload is empty.");
        }
        if (signatureEnvelopeBytes.IsEmpty || signatureEnvelopeBytes.Length > MaxSignatureEnvelopeBytes)
        {
            throw new UpdateSecurityException("The detached signature envelope has an invalid size.");
        }

        ManifestSignatureEnvelope envelope;
        try
        {
            // A JSON literal null deserializes to null and is reported as an empty envelope.
            envelope = JsonSerializer.Deserialize<ManifestSignatureEnvelope>(signatureEnvelopeBytes, JsonOptions.Strict)
                ?? throw new UpdateSecurityException("The detached signature envelope is empty.");
        }
        catch (JsonException ex)
        {
            throw new UpdateSecurityException("The detached signature envelope is invalid JSON.", ex);
        }
        if (envelope.SchemaVersion != 1 ||
            !string.Equals(envelope.Algorithm, "RSA-PSS-SHA256", StringComparison.Ordinal) ||
            !string.Equals(envelope.Encoding, "base64", StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(envelope.KeyId))
        {
            throw new UpdateSecurityException("The detached signature metadata is unsupported or incomplete.");
        }
        var expectedPayloadHash = envelope.PayloadSha256;
        // Only 64 lowercase hex characters pass, so an uppercase digest is rejected even when it
        // names the same hash.
        if (!IsSha256(expectedPayloadHash))
        {
            throw new UpdateSecurityException("The detached signature envelope has an invalid payload hash.");
        }
        // The lowercase hex form is kept, because it is returned in VerifiedPayload; the
        // comparison itself is done on the raw bytes.
        var actualPayloadHash = Convert.ToHexString(SHA256.HashData(payloadBytes)).ToLowerInvariant();
        if (!CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(actualPayloadHash),
                Convert.FromHexString(expectedPayloadHash)))
        {
            throw new UpdateSecurityException("The signed payload hash does not match its signature envelope.");
        }
        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(envelope.Value);
        }
        catch (FormatException ex)
        {
            throw new UpdateSecurityException("The detached signature is not valid base64.", ex);
        }
        // An RSA-PSS signature is as long as the key modulus, so 256 to 1024 bytes admits 2048-bit
        // to 8192-bit keys.
        if (signature.Length is < 256 or > 1024)
        {
            throw new UpdateSecurityException("The detached signature has an invalid size.");
        }

        using var rsa = trustedKeys.OpenRsa(envelope.KeyId, envelope.Algorithm);
        if (!rsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
        {
            throw new UpdateSecurityException("The detached payload signature is invalid.");
        }
        // ToArray copies both spans, so later changes to the caller's buffers do not alter the
        // verified result.
        return new VerifiedPayload(
            payloadBytes.ToArray(),
            signatureEnvelopeBytes.ToArray(),
            actualPayloadHash,
            envelope.KeyId);
    }

    private static bool IsSha256(string value) =>
        value.Length == 64 &&
        value.All(Uri.IsHexDigit) &&
        string.Equals(value, value.ToLowerInvariant(), StringComparison.Ordinal);
}

/// <summary>
/// The constructor is internal, so code outside this assembly cannot build an instance and only
/// gets one from VerifyExactBytes.
/// </summary>
public sealed class VerifiedPayload
{
    internal VerifiedPayload(byte[] exactBytes, byte[] exactSignatureEnvelopeBytes, string sha256, string keyId)
    {
        ExactBytes = exactBytes;
        ExactSignatureEnvelopeBytes = exactSignatureEnvelopeBytes;
        Sha256 = sha256;
        KeyId = keyId;
    }

    public ReadOnlyMemory<byte> ExactBytes { get; }

    public ReadOnlyMemory<byte> ExactSignatureEnvelopeBytes { get; }

    public string Sha256 { get; }

    public string KeyId { get; }
}
