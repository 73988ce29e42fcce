using System.Text.Json.Serialization;
using RalsaVex.UpdateContract;

namespace RalsaVex.Desktop.Models;

/// <summary>
/// The desktop's view of the signed release manifest. It is read from the same signed bytes as the
/// library's strict <see cref="UpdateManifest"/>, so the JSON names match it; the members the
/// library does not know (AI model, admin bots, UI, support e-mail) come only from private
/// manifests or stay empty.
/// </summary>
public sealed class Manifest
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; }

    [JsonPropertyName("channel")]
    public string Channel { get; set; } = "";

    [JsonPropertyName("releaseSequence")]
    public long ReleaseSequence { get; set; }

    [JsonPropertyName("releaseId")]
    public string ReleaseId { get; set; } = "";

    [JsonPropertyName("generatedUtc")]
    public string? GeneratedUtc { get; set; }

    [JsonPropertyName("expiresUtc")]
    public string? ExpiresUtc { get; set; }

    [JsonPropertyName("minDesktopVersion")]
    public string? MinDesktopVersion { get; set; }

    [JsonPropertyName("minBootstrapperVersion")]
    public string? MinBootstrapperVersion { get; set; }

    [JsonPropertyName("signature")]
    public ManifestSignatureMetadata? Signature { get; set; }

    [JsonPropertyName("endpoints")]
    public RuntimeEndpoints? Endpoints { get; set; }

    [JsonPropertyName("products")]
    public List<Product> Products { get; set; } = new();

    [JsonPropertyName("indexes")]
    public ManifestIndexes? Indexes { get; set; }

    [JsonPropertyName("goldenMt5")]
    public GoldenMt5Info? GoldenMt5 { get; set; }

    [JsonPropertyName("bootstrapper")]
    public SignedArtifactInfo? Bootstrapper { get; set; }

    [JsonPropertyName("installer")]
    public InstallerInfo? Installer { get; set; }

    [JsonPropertyName("aiModel")]
    public AiModelInfo? AiModel { get; set; }

    [JsonPropertyName("adminBots")]
    public Dictionary<string, AdminBotInfo>? AdminBots { get; set; }

    /// <summary>Set by the manifest client after the admin merge; never read from JSON.</summary>
    [JsonIgnore]
    public AdminArtifactState AdminArtifactState { get; set; }

    [JsonPropertyName("supportEmail")]
    public string? SupportEmail { get; set; }

    [JsonPropertyName("ui")]
    public ManifestUi? Ui { get; set; }
}

public sealed class ManifestUi
{
    [JsonPropertyName("categories")]
    public List<ManifestUiCategory>? Categories { get; set; }
}

public sealed class ManifestUiCategory
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }
}

/// <summary>The manifest's "indexes" object: "sets" is required, "aiModels" optional.</summary>
public sealed class ManifestIndexes
{
    [JsonPropertyName("sets")]
    public SignedArtifactInfo? Sets { get; set; }

    [JsonPropertyName("aiModels")]
    public SignedArtifactInfo? AiModels { get; set; }
}

/// <summary>A private admin manifest: the reviewed admin builds of one public release.</summary>
public sealed class PrivateAdminManifest
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; }

    [JsonPropertyName("channel")]
    public string Channel { get; set; } = "";

    [JsonPropertyName("scope")]
    public string Scope { get; set; } = "";

    [JsonPropertyName("releaseId")]
    public string ReleaseId { get; set; } = "";

    [JsonPropertyName("releaseSequence")]
    public long ReleaseSequence { get; set; }

    [JsonPropertyName("generatedUtc")]
    public string? GeneratedUtc { get; set; }

    [JsonPropertyName("expiresUtc")]
    public string? ExpiresUtc { get; set; }

    [JsonPropertyName("signature")]
    public ManifestSignatureMetadata? Signature { get; set; }

    [JsonPropertyName("adminBots")]
    public Dictionary<string, AdminBotInfo> AdminBots { get; set; } = new(StringComparer.Ordinal);
}
