/*
 * Checks an update artifact against its manifest descriptor by size, SHA-256 and a detached
 * RSA-PSS signature, throwing UpdateSecurityException at the first mismatch and returning nothing
 * on success. VerifyFileAsync streams a file from disk, and VerifyBytes checks a payload already
 * in memory. Both first pass the descriptor through SignedManifestVerifier.ValidateArtifact. Both
 * then decode the stored signature with DecodeSignature and open the RSA key from TrustedKeyStore
 * using the descriptor's key id and algorithm. The cheap size check runs before hashing, and the
 * signature is verified only after the hash matches.
 */
using System.Buffers;
using System.Security.Cryptography;

namespace RalsaVex.UpdateContract;

/// <summary>Verifies a full artifact against hash + detached Base64 PSS signature before activation.</summary>
public static class ArtifactVerifier
{
    /// <summary>
    /// Limit on the stored signature bytes, checked before decoding: 16 * 1024 = 16384 bytes.
    /// </summary>
    public const int MaxDetachedArtifactSignatureBytes = 16 * 1024;

    public static async Task VerifyFileAsync(
        string artifactPath,
        ArtifactDescriptor descriptor,
        ReadOnlyMemory<byte> detachedSignatureBytes,
        TrustedKeyStore trustedKeys,
        CancellationToken cancellationToken = default,
        UpdateResourceKind resourceKind = UpdateResourceKind.Artifact,
        Func<Uri, bool>? allowedUriPredicate = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(artifactPath);
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentNullException.ThrowIfNull(trustedKeys);
        SignedManifestVerifier.ValidateArtifact(descriptor, resourceKind, allowedUriPredicate: allowedUriPredicate);

        var file = new FileInfo(artifactPath);
        // A missing file and a wrong-length file both fail here, before any byte is read.
        if (!file.Exists || file.Length != descriptor.SizeBytes)
        {
            throw new UpdateSecurityException("The artifact size does not match the signed manifest.");
        }
        // The signature is decoded before the file is opened, so a malformed signature fails
        // without the file being hashed.
        var signature = DecodeSignature(detachedSignatureBytes.Span, descriptor.Signature.Encoding);

        using var rsa = trustedKeys.OpenRsa(descriptor.Signature.KeyId, descriptor.Signature.Algorithm);
        // FileShare.Read lets other readers open the file but refuses openers that want write
        // access while this handle is open. The 131072-byte buffer matches the read buffer below.
        await using var input = new FileStream(
            file.FullName,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 131072,
            FileOptions.Asynchronous | FileOptions.SequentialScan);

        // The selected file is hashed and then verified after rewinding the
        // same stream. Never open the release path twice: path replacement
        // between those two opens would defeat the snapshot guarantee.
        using var incrementalHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[131072];
        var total = 0L;
        for (var read = await input.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
             read > 0;
             read = await input.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false))
        {
            // checked makes an overflow throw instead of wrapping. The running total stops the
            // loop as soon as more bytes appear than the descriptor allows, so a growing file is
            // not hashed to its end.
            total = checked(total + read);
            if (total > descriptor.SizeBytes)
            {
                throw new UpdateSecurityException("The artifact changed during verification.");
            }
            incrementalHash.AppendData(buffer, 0, read);
        }
        // A short total means the file shrank. The count actually read must equal the signed size,
        // and so must the reported length.
        if (total != descriptor.SizeBytes || file.Length != descriptor.SizeBytes)
        {
            throw new UpdateSecurityException("The artifact changed during verification.");
        }
        var actualHash = incrementalHash.GetHashAndReset();
        var expectedHash = Convert.FromHexString(descriptor.Sha256);
        // FixedTimeEquals also returns false when the two lengths differ, so a hex string of the
        // wrong length cannot match.
        if (!CryptographicOperations.FixedTimeEquals(actualHash, expectedHash))
        {
            throw new UpdateSecurityException("The artifact SHA-256 does not match the signed manifest.");
        }

        // Rewinding the same handle makes the signature check read exactly the bytes that were
        // just hashed. The whole file is read twice, but through one handle.
        input.Position = 0;
        if (!rsa.VerifyData(input, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
        {
            throw new UpdateSecurityException("The detached artifact signature is invalid.");
        }
    }

    /// <summary>
    /// Works like the file path, but the size comes from the span length and the hash and signature
    /// both cover that same span.
    /// </summary>
    public static void VerifyBytes(
        ReadOnlySpan<byte> payloadBytes,
        ArtifactDescriptor descriptor,
        ReadOnlySpan<byte> detachedSignatureBytes,
        TrustedKeyStore trustedKeys,
        UpdateResourceKind resourceKind = UpdateResourceKind.Artifact,
        Func<Uri, bool>? allowedUriPredicate = null)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentNullException.ThrowIfNull(trustedKeys);
        SignedManifestVerifier.ValidateArtifact(descriptor, resourceKind, allowedUriPredicate: allowedUriPredicate);
        if (payloadBytes.Length != descriptor.SizeBytes)
        {
            throw new UpdateSecurityException("The payload size does not match the signed descriptor.");
        }
        // Here hashing comes before signature decoding, so a wrong payload is reported as a hash
        // mismatch even when the signature is also malformed.
        var actualHash = SHA256.HashData(payloadBytes);
        var expectedHash = Convert.FromHexString(descriptor.Sha256);
        if (!CryptographicOperations.FixedTimeEquals(actualHash, expectedHash))
        {
            throw new UpdateSecurityException("The payload SHA-256 does not match the signed descriptor.");
        }
        var signature = DecodeSignature(detachedSignatureBytes, descriptor.Signature.Encoding);
        using var rsa = trustedKeys.OpenRsa(descriptor.Signature.KeyId, descriptor.Signature.Algorithm);
        if (!rsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
        {
            throw new UpdateSecurityException("The detached payload signature is invalid.");
        }
    }

    /// <summary>
    /// Encoding names are compared ordinally, so "Base64" or "BINARY" reach the
    /// unsupported-encoding throw. For example, a 344-character base64 line plus a trailing newline
    /// is 345 stored bytes. That is under the limit, and after trimming it decodes to 256 bytes.
    /// </summary>
    public static byte[] DecodeSignature(ReadOnlySpan<byte> storedBytes, string encoding)
    {
        if (storedBytes.IsEmpty || storedBytes.Length > MaxDetachedArtifactSignatureBytes)
        {
            throw new UpdateSecurityException("The detached artifact signature has an invalid size.");
        }
        if (string.Equals(encoding, "binary", StringComparison.Ordinal))
        {
            return storedBytes.ToArray();
        }
        if (string.Equals(encoding, "base64", StringComparison.Ordinal))
        {
            try
            {
                // The ASCII decoder turns non-ASCII bytes into '?', which base64 parsing then
                // rejects. Trim drops surrounding whitespace, such as a trailing line break.
                return Convert.FromBase64String(System.Text.Encoding.ASCII.GetString(storedBytes).Trim());
            }
            catch (FormatException ex)
            {
                throw new UpdateSecurityException("The detached artifact signature is invalid base64.", ex);
            }
        }
        throw new UpdateSecurityException("The detached artifact signature encoding is unsupported.");
    }
}
