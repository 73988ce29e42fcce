/*
 * Describes the JSON form of a signed update manifest: camelCase property names mapped to
 * init-only properties. JsonUnmappedMemberHandling.Disallow makes deserialization fail on any
 * property not declared here. Artifact descriptors cover the bootstrapper, the installer,
 * goldenMt5 and named indexes, and there are also signature metadata, runtime endpoints and a
 * product list.
 */
using System.Text.Json.Serialization;

namespace RalsaVex.UpdateContract;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class UpdateManifest
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; }

    [JsonPropertyName("releaseSequence")]
    public long ReleaseSequence { get; init; }

    [JsonPropertyName("generatedUtc")]
    public DateTimeOffset GeneratedUtc { get; init; }

    [JsonPropertyName("expiresUtc")]
    public DateTimeOffset ExpiresUtc { get; init; }

    [JsonPropertyName("channel")]
    public string Channel { get; init; } = string.Empty;

    [JsonPropertyName("releaseId")]
    public string ReleaseId { get; init; } = string.Empty;

    [JsonPropertyName("minBootstrapperVersion")]
    public string MinBootstrapperVersion { get; init; } = string.Empty;

    [JsonPropertyName("minDesktopVersion")]
    public string MinDesktopVersion { get; init; } = string.Empty;

    /// <summary>
    /// default! only silences nullability warnings, so these descriptors stay null when the JSON
    /// omits them.
    /// </summary>
    [JsonPropertyName("bootstrapper")]
    public ArtifactDescriptor Bootstrapper { get; init; } = default!;

    [JsonPropertyName("installer")]
    public ArtifactDescriptor Installer { get; init; } = default!;

    [JsonPropertyName("goldenMt5")]
    public ArtifactDescriptor GoldenMt5 { get; init; } = default!;

    [JsonPropertyName("signature")]
    public ManifestSignatureMetadata Signature { get; init; } = new();

    [JsonPropertyName("endpoints")]
    public RuntimeEndpoints Endpoints { get; init; } = new();

    [JsonPropertyName("products")]
    public List<ProductDescriptor> Products { get; init; } = new();

    /// <summary>
    /// The initializer builds the dictionary with an ordinal comparer, so index names differing
    /// only in case are distinct keys.
    /// </summary>
    [JsonPropertyName("indexes")]
    public Dictionary<string, ArtifactDescriptor> Indexes { get; init; } = new(StringComparer.Ordinal);
}
