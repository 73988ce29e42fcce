/*
 * EA input values for a portable install, serialised with fixed camelCase JSON keys. The property
 * initializers supply the values for keys absent from the JSON.
 */
using System.Text.Json.Serialization;

namespace RalsaVex.Desktop.Models;

/// <summary>EA inputs for portable mode.</summary>
public sealed class PortableEaParams
{
    /// <summary>
    /// Copies all thirteen properties into a new object. They are value types or strings, so the
    /// copy shares no mutable state with the source. A property added to the class must also be
    /// added here, or clones will carry its default.
    /// </summary>
    public PortableEaParams Clone() => new()
    {
        CloudSetType = CloudSetType,
        CloudDepth = CloudDepth,
        MmMode = MmMode,
        Lot = Lot,
        RiskPercent = RiskPercent,
        MmOverride = MmOverride,
        SymbolSuffix = SymbolSuffix,
        AccountCompanyOverride = AccountCompanyOverride,
        AccountServerOverride = AccountServerOverride,
        AccountTypeOverride = AccountTypeOverride,
        ScreenshotsOverride = ScreenshotsOverride,
        ScreenshotsEnable = ScreenshotsEnable,
        ScreenshotsMode = ScreenshotsMode,
    };

    [JsonPropertyName("cloudSetType")]
    public int CloudSetType { get; set; } = 6;

    [JsonPropertyName("cloudDepth")]
    public int CloudDepth { get; set; }

    [JsonPropertyName("mmMode")]
    public int MmMode { get; set; } = 1;

    /// <summary>
    /// Lot and RiskPercent start from the shared ProductMmDefaults constants, 0.01 and 1.0, not
    /// from the per-product DefaultRiskPercent.
    /// </summary>
    [JsonPropertyName("lot")]
    public double Lot { get; set; } = ProductMmDefaults.StandardLot;

    [JsonPropertyName("riskPercent")]
    public double RiskPercent { get; set; } = ProductMmDefaults.StandardRiskPercent;

    [JsonPropertyName("mmOverride")]
    public bool MmOverride { get; set; }

    [JsonPropertyName("symbolSuffix")]
    public string SymbolSuffix { get; set; } = "";

    [JsonPropertyName("accountCompanyOverride")]
    public string AccountCompanyOverride { get; set; } = "";

    [JsonPropertyName("accountServerOverride")]
    public string AccountServerOverride { get; set; } = "";

    [JsonPropertyName("accountTypeOverride")]
    public string AccountTypeOverride { get; set; } = "";

    [JsonPropertyName("screenshotsOverride")]
    public bool ScreenshotsOverride { get; set; }

    [JsonPropertyName("screenshotsEnable")]
    public bool ScreenshotsEnable { get; set; }

    [JsonPropertyName("screenshotsMode")]
    public int ScreenshotsMode { get; set; } = 1;
}
