/*
 * Describes one bot of a portable install as it is stored in JSON. It records which product,
 * version and mode it is, which template and symbols it runs with, its EA parameters, where its
 * expert and licence files are, and the access credentials it uses.
 */
using System.Text.Json.Serialization;

namespace RalsaVex.Desktop.Models;

/// <summary>One bot inside a portable install; several share one terminal, each with its own template.</summary>
public sealed class BotConfig
{
    [JsonPropertyName("productId")]
    public string ProductId { get; set; } = "";

    [JsonPropertyName("productName")]
    public string ProductName { get; set; } = "";

    [JsonPropertyName("botVersion")]
    public string? BotVersion { get; set; }

    [JsonPropertyName("modeId")]
    public string ModeId { get; set; } = "";

    [JsonPropertyName("templateName")]
    public string TemplateName { get; set; } = "";

    /// <summary>
    /// The initializer leaves an empty list when the JSON has no symbols member, so readers get an
    /// empty list instead of null.
    /// </summary>
    [JsonPropertyName("symbols")]
    public List<string> Symbols { get; set; } = new();

    /// <summary>
    /// Like Symbols, this defaults to a new object when the member is absent from the JSON.
    /// </summary>
    [JsonPropertyName("eaParams")]
    public PortableEaParams EaParams { get; set; } = new();

    [JsonPropertyName("expertPath")]
    public string? ExpertPath { get; set; }

    [JsonPropertyName("licenseFileName")]
    public string? LicenseFileName { get; set; }

    /// <summary>
    /// This and AccessKey are nullable, so a bot saved without credentials reads back with null
    /// values rather than empty strings.
    /// </summary>
    [JsonPropertyName("accessId")]
    public string? AccessId { get; set; }

    [JsonPropertyName("accessKey")]
    public string? AccessKey { get; set; }

    [JsonPropertyName("isIndicator")]
    public bool IsIndicator { get; set; }

    [JsonPropertyName("nonTrading")]
    public bool NonTrading { get; set; }
}
