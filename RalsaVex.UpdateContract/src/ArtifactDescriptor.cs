using System.Text.Json.Serialization;

namespace RalsaVex.UpdateContract;

/// <summary>A signed release artifact or index as the manifest describes it.</summary>
public sealed class ArtifactDescriptor
{
    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    [JsonPropertyName("url")]
    public string Url { get; init; } = string.Empty;

    [JsonPropertyName("sizeBytes")]
    public long SizeBytes { get; init; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = string.Empty;

    [JsonPropertyName("signature")]
    public ArtifactSignatureDescriptor? Signature { get; init; }
}

/// <summary>Where the artifact's detached <c>.sig</c> sidecar lives and which key signed it.</summary>
public sealed class ArtifactSignatureDescriptor
{
    [JsonPropertyName("url")]
    public string Url { get; init; } = string.Empty;

    [JsonPropertyName("keyId")]
    public string KeyId { get; init; } = string.Empty;

    [JsonPropertyName("algorithm")]
    public string Algorithm { get; init; } = string.Empty;

    [JsonPropertyName("encoding")]
    public string Encoding { get; init; } = string.Empty;
}
