/*
 * JSON contract types for the signed update manifest and the data around it: signature metadata
 * and the detached envelope, runtime endpoints, products with their modes and artifacts, the
 * wrapper that marks a manifest as verified, and the client's endpoint options. JsonPropertyName
 * fixes the wire names. Non-nullable strings default to empty rather than null when the JSON omits
 * them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalsaVex.UpdateContract;

/// <summary>
/// Holds key id, algorithm and encoding for a signature, without the signature value that the
/// envelope below carries.
/// </summary>
public sealed class ManifestSignatureMetadata
{
    [JsonPropertyName("keyId")]
    public string KeyId { get; init; } = string.Empty;

    [JsonPropertyName("algorithm")]
    public string Algorithm { get; init; } = string.Empty;

    [JsonPropertyName("encoding")]
    public string Encoding { get; init; } = string.Empty;
}

/// <summary>The detached JSON signature envelope published beside a signed payload.</summary>
public sealed class ManifestSignatureEnvelope
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; }

    [JsonPropertyName("keyId")]
    public string KeyId { get; init; } = string.Empty;

    [JsonPropertyName("algorithm")]
    public string Algorithm { get; init; } = string.Empty;

    [JsonPropertyName("encoding")]
    public string Encoding { get; init; } = string.Empty;

    [JsonPropertyName("payloadSha256")]
    public string PayloadSha256 { get; init; } = string.Empty;

    [JsonPropertyName("value")]
    public string Value { get; init; } = string.Empty;
}

public sealed class RuntimeEndpoints
{
    [JsonPropertyName("control")]
    public RuntimeEndpoint Control { get; init; } = new();

    [JsonPropertyName("ai")]
    public RuntimeEndpoint Ai { get; init; } = new();
}

public sealed class RuntimeEndpoint
{
    [JsonPropertyName("host")]
    public string Host { get; init; } = string.Empty;

    /// <summary>
    /// Port is 0 when the JSON omits it.
    /// </summary>
    [JsonPropertyName("port")]
    public int Port { get; init; }
}

/// <summary>
/// A public product. Members other than the typed ones land in <see cref="ExtensionData"/>, where
/// the verifier allows only its list of public metadata fields.
/// </summary>
public sealed class ProductDescriptor
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("version")]
    public string? Version { get; init; }

    [JsonPropertyName("imageUrl")]
    public string? ImageUrl { get; init; }

    [JsonPropertyName("imageArtifact")]
    public ArtifactDescriptor? ImageArtifact { get; init; }

    [JsonPropertyName("modes")]
    public List<ProductModeDescriptor> Modes { get; init; } = new();

    /// <summary>
    /// Members without a typed property are kept here instead of being dropped, and they are
    /// written back when the object is serialized.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

public sealed class ProductModeDescriptor
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("artifact")]
    public ArtifactDescriptor? Artifact { get; init; }
}

/// <summary>A manifest whose exact bytes authenticated against the trust store and passed validation.</summary>
public sealed class VerifiedUpdateManifest
{
    /// <summary>
    /// The constructor is internal, so only code in this library can mark a manifest as verified.
    /// </summary>
    internal VerifiedUpdateManifest(
        UpdateManifest manifest,
        byte[] exactBytes,
        byte[] exactSignatureEnvelopeBytes,
        string sha256)
    {
        Manifest = manifest;
        ExactBytes = exactBytes;
        ExactSignatureEnvelopeBytes = exactSignatureEnvelopeBytes;
        Sha256 = sha256;
    }

    public UpdateManifest Manifest { get; }

    /// <summary>
    /// The exact signed bytes are kept next to the parsed manifest and exposed read-only.
    /// </summary>
    public ReadOnlyMemory<byte> ExactBytes { get; }

    public ReadOnlyMemory<byte> ExactSignatureEnvelopeBytes { get; }

    public string Sha256 { get; }

    /// <summary>
    /// Forwards to the parsed manifest so callers can compare releases without reaching into
    /// Manifest.
    /// </summary>
    public long ReleaseSequence => Manifest.ReleaseSequence;
}

public sealed class SignedManifestClientOptions
{
    /// <summary>
    /// Both URIs default to the canonical endpoints, and PairRetryCount defaults to 1.
    /// </summary>
    public Uri ManifestUri { get; init; } = UpdateEndpoints.CanonicalManifestUri;

    public Uri SignatureEnvelopeUri { get; init; } = UpdateEndpoints.CanonicalManifestSignatureUri;

    public int PairRetryCount { get; init; } = 1;
}
