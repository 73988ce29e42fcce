/*
 * Stored record of one portable install: product, broker account, install folder, base and EA
 * settings, with fixed JSON keys. EffectiveBots lets callers handle records with and without a
 * Bots list the same way. When the list is empty, it builds one BotConfig from the instance's
 * top-level product, mode, symbol and parameter fields.
 */
using System.Text.Json.Serialization;

namespace RalsaVex.Desktop.Models;

/// <summary>A tracked portable install.</summary>
public sealed class PortableInstance
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("productId")]
    public string ProductId { get; set; } = "";

    [JsonPropertyName("productName")]
    public string ProductName { get; set; } = "";

    [JsonPropertyName("brokerLogin")]
    public string BrokerLogin { get; set; } = "";

    [JsonPropertyName("brokerServer")]
    public string BrokerServer { get; set; } = "";

    [JsonPropertyName("installDir")]
    public string InstallDir { get; set; } = "";

    [JsonPropertyName("baseId")]
    public string? BaseId { get; set; }

    /// <summary>
    /// The property name differs from its JSON key "baseName", so a rename must keep the key to
    /// stay readable by existing files.
    /// </summary>
    [JsonPropertyName("baseName")]
    public string? BaseDisplayName { get; set; }

    [JsonPropertyName("baseKnown")]
    public bool BaseKnown { get; set; }

    [JsonPropertyName("botVersion")]
    public string? BotVersion { get; set; }

    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "";

    [JsonPropertyName("eaParams")]
    public PortableEaParams EaParams { get; set; } = new();

    [JsonPropertyName("symbols")]
    public List<string> Symbols { get; set; } = new();

    [JsonPropertyName("bots")]
    public List<BotConfig> Bots { get; set; } = new();

    [JsonPropertyName("createdAt")]
    public string? CreatedAt { get; set; }

    [JsonPropertyName("lastLaunched")]
    public string? LastLaunched { get; set; }

    /// <summary>Configured bots, or one built from this instance's fields — never empty.</summary>
    [JsonIgnore]
    public IReadOnlyList<BotConfig> EffectiveBots =>
        Bots is { Count: > 0 }
            ? Bots
            :
            [
                new BotConfig
                {
                    // A null Bots list, which JSON can produce, also takes this fallback. A blank
                    // or whitespace Mode maps to "real", and the template is always cloud_ea.tpl.
                    ProductId = ProductId,
                    ProductName = ProductName,
                    BotVersion = BotVersion,
                    ModeId = string.IsNullOrWhiteSpace(Mode) ? "real" : Mode,
                    TemplateName = "cloud_ea.tpl",
                    Symbols = Symbols,
                    EaParams = EaParams,
                },
            ];
}
