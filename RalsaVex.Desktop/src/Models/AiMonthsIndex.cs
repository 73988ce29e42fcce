using System.Text.Json.Serialization;

namespace RalsaVex.Desktop.Models;

/// <summary>
/// Signed inventory of monthly AI-model packages, bound to one manifest release like
/// <see cref="SetsIndex"/>.
/// </summary>
public sealed class AiMonthsIndex
{
    [JsonPropertyName("version")]
    public long Version { get; set; }

    [JsonPropertyName("releaseSequence")]
    public long ReleaseSequence { get; set; }

    [JsonPropertyName("releaseId")]
    public string ReleaseId { get; set; } = "";

    [JsonPropertyName("months")]
    public List<AiMonthPackage> Months { get; set; } = new();
}
