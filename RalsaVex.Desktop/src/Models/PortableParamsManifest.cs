using System.Text.Json.Serialization;

namespace RalsaVex.Desktop.Models;

/// <summary>A product's portable EA choices from the manifest (<c>portableParams</c>).</summary>
public sealed class PortableParamsManifest
{
    [JsonPropertyName("cloudSetOptions")]
    public List<string> CloudSetOptions { get; set; } = new();

    /// <summary>Values for the options; where missing, an option's index is its value.</summary>
    [JsonPropertyName("cloudSetValues")]
    public List<int>? CloudSetValues { get; set; }

    [JsonPropertyName("defaultCloudSet")]
    public int DefaultCloudSet { get; set; }

    [JsonPropertyName("depthOptions")]
    public List<string> DepthOptions { get; set; } = new();

    [JsonPropertyName("depthValues")]
    public List<int>? DepthValues { get; set; }

    [JsonPropertyName("defaultDepth")]
    public int DefaultDepth { get; set; }
}
