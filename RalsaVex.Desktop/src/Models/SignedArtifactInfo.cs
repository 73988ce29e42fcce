using System.Text.Json.Serialization;

namespace RalsaVex.Desktop.Models;

/// <summary>A signed release artifact (the library's ArtifactDescriptor, same JSON names).</summary>
public class SignedArtifactInfo
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("sizeBytes")]
    public long SizeBytes { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";

    [JsonPropertyName("signature")]
    public ArtifactSignatureInfo? Signature { get; set; }

    [JsonIgnore] public string SignatureUrl => Signature?.Url ?? "";
    [JsonIgnore] public string SignatureKeyId => Signature?.KeyId ?? "";
    [JsonIgnore] public string SignatureAlgorithm => Signature?.Algorithm ?? "";
    [JsonIgnore] public string SignatureEncoding => Signature?.Encoding ?? "";
}

/// <summary>Where an artifact's detached .sig sidecar lives and which key signed it.</summary>
public sealed class ArtifactSignatureInfo
{
    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("keyId")]
    public string KeyId { get; set; } = "";

    [JsonPropertyName("algorithm")]
    public string Algorithm { get; set; } = "";

    [JsonPropertyName("encoding")]
    public string Encoding { get; set; } = "";
}

/// <summary>The signed portable MT5 base ("goldenMt5").</summary>
public sealed class GoldenMt5Info : SignedArtifactInfo
{
}

/// <summary>A reviewed admin build from the private admin manifest.</summary>
public sealed class AdminBotInfo : SignedArtifactInfo
{
}

/// <summary>The signed desktop installer; "version" is the latest version offered.</summary>
public sealed class InstallerInfo
{
    [JsonPropertyName("version")]
    public string LatestVersion { get; set; } = "";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("sizeBytes")]
    public long SizeBytes { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";

    [JsonPropertyName("signature")]
    public ArtifactSignatureInfo? Signature { get; set; }
}

/// <summary>An optional signed AI-model package ("aiModel").</summary>
public sealed class AiModelInfo
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("packageUrl")]
    public string PackageUrl { get; set; } = "";

    [JsonPropertyName("sizeBytes")]
    public long SizeBytes { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";

    [JsonPropertyName("signature")]
    public ArtifactSignatureInfo? Signature { get; set; }

    [JsonPropertyName("targetSubPath")]
    public string? TargetSubPath { get; set; }
}
