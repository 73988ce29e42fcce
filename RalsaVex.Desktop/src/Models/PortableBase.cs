using System.Text.Json.Serialization;

namespace RalsaVex.Desktop.Models;

/// <summary>An MT5 base ZIP built from an installed terminal, used instead of the golden image.</summary>
public sealed class PortableBase
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = "";

    [JsonPropertyName("zipPath")]
    public string ZipPath { get; set; } = "";

    [JsonPropertyName("sourceInstallDir")]
    public string? SourceInstallDir { get; set; }

    [JsonPropertyName("createdAt")]
    public string? CreatedAt { get; set; }

    [JsonPropertyName("servers")]
    public List<string> Servers { get; set; } = new();
}
