using System.Text.Json.Serialization;

namespace RalsaVex.Desktop.Models;

/// <summary>
/// A product of the signed manifest. "version" is the bot version; the other members are the
/// public metadata fields the library allows, plus the private-cohort fields
/// (licenseProductId, demoKeys).
/// </summary>
public sealed class Product
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    [JsonPropertyName("category")]
    public string Category { get; set; } = "";

    /// <summary>Catalogue type ("robot", "indicator", "utility").</summary>
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("scope")]
    public string? Scope { get; set; }

    [JsonPropertyName("licenseProductId")]
    public int? LicenseProductId { get; set; }

    [JsonPropertyName("version")]
    public string? BotVersion { get; set; }

    [JsonPropertyName("licenseFileName")]
    public string? LicenseFileName { get; set; }

    [JsonPropertyName("expertPath")]
    public string? ExpertPath { get; set; }

    [JsonPropertyName("modes")]
    public List<ProductMode> Modes { get; set; } = new();

    [JsonPropertyName("demoKeys")]
    public DemoKeysInfo? DemoKeys { get; set; }

    [JsonPropertyName("imageUrl")]
    public string? ImageUrl { get; set; }

    [JsonPropertyName("imageArtifact")]
    public SignedArtifactInfo? ImageArtifact { get; set; }

    [JsonPropertyName("isFree")]
    public bool IsFree { get; set; }

    [JsonPropertyName("minPriceCents")]
    public int MinPriceCents { get; set; }

    [JsonPropertyName("productPageUrl")]
    public string? ProductPageUrl { get; set; }

    [JsonPropertyName("tradingPairs")]
    public List<string>? TradingPairs { get; set; }

    [JsonPropertyName("timeframes")]
    public List<string>? Timeframes { get; set; }

    [JsonPropertyName("defaultSymbols")]
    public List<string>? DefaultSymbols { get; set; }

    [JsonPropertyName("nonTrading")]
    public bool NonTrading { get; set; }

    [JsonPropertyName("portableNote")]
    public string? PortableNote { get; set; }

    [JsonPropertyName("portableParams")]
    public PortableParamsManifest? PortableParams { get; set; }

    [JsonPropertyName("autoInstallWithBots")]
    public bool AutoInstallWithBots { get; set; }

    [JsonPropertyName("ibDemo")]
    public bool IbDemo { get; set; }

    [JsonPropertyName("ibLive")]
    public bool IbLive { get; set; }
}

/// <summary>Demo credentials; signed manifests must leave them empty (the resolver rejects them).</summary>
public sealed class DemoKeysInfo
{
    [JsonPropertyName("accessId")]
    public string? AccessId { get; set; }

    [JsonPropertyName("accessKey")]
    public string? AccessKey { get; set; }
}

/// <summary>
/// An install mode of a product. The signed JSON carries only id, name and artifact; the package
/// fields are read from <see cref="Artifact"/>.
/// </summary>
public sealed class ProductMode
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("artifact")]
    public SignedArtifactInfo? Artifact { get; set; }

    [JsonIgnore] public string? Version => Artifact?.Version;
    [JsonIgnore] public string PackageUrl => Artifact?.Url ?? "";
    [JsonIgnore] public string SignatureUrl => Artifact?.SignatureUrl ?? "";
    [JsonIgnore] public string Sha256 => Artifact?.Sha256 ?? "";
    [JsonIgnore] public long SizeBytes => Artifact?.SizeBytes ?? 0;
    [JsonIgnore] public string SignatureKeyId => Artifact?.SignatureKeyId ?? "";
    [JsonIgnore] public string SignatureAlgorithm => Artifact?.SignatureAlgorithm ?? "";
    [JsonIgnore] public string SignatureEncoding => Artifact?.SignatureEncoding ?? "";
}
