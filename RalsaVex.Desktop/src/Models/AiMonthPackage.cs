using System.Text.Json.Serialization;

namespace RalsaVex.Desktop.Models;

/// <summary>
/// One month (Id "YYYY-MM") of the signed AI-model index; File is the last segment of the
/// artifact URL.
/// </summary>
public sealed class AiMonthPackage
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("file")]
    public string File { get; set; } = "";

    [JsonPropertyName("artifact")]
    public SignedArtifactInfo? Artifact { get; set; }
}
