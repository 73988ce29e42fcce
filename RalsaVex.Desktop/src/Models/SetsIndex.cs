/*
 * JSON shape of a sets index: release metadata, an optional signed package descriptor and a list
 * of bots. Each bot carries its folder, its methods and its criteria strings. Version and
 * ReleaseSequence read as 0 when their keys are absent.
 */
using System.Text.Json.Serialization;

namespace RalsaVex.Desktop.Models;

public sealed class SetsIndex
{
    [JsonPropertyName("version")]
    public long Version { get; set; }

    [JsonPropertyName("updatedUtc")]
    public string? UpdatedUtc { get; set; }

    [JsonPropertyName("releaseSequence")]
    public long ReleaseSequence { get; set; }

    [JsonPropertyName("releaseId")]
    public string ReleaseId { get; set; } = "";

    [JsonPropertyName("package")]
    public SignedArtifactInfo? Package { get; set; }

    /// <summary>
    /// The key still deserialises into this property, but any code reading it gets an Obsolete
    /// build warning pointing to Package.
    /// </summary>
    [JsonPropertyName("packageUrl")]
    [Obsolete("Unsigned packageUrl is ignored by v2 clients. Use package.")]
    public string PackageUrl { get; set; } = "";

    [JsonPropertyName("bots")]
    public List<SetsBot> Bots { get; set; } = new();
}

public sealed class SetsBot
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = "";

    [JsonPropertyName("folderName")]
    public string FolderName { get; set; } = "";

    [JsonPropertyName("methods")]
    public List<SetsMethod> Methods { get; set; } = new();

    [JsonPropertyName("criteria")]
    public List<string> Criteria { get; set; } = new();
}

public sealed class SetsMethod
{
    [JsonPropertyName("code")]
    public string Code { get; set; } = "";

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = "";
}
