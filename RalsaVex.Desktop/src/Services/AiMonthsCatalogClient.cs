/*
 * Loads the signed AI-model month index for the current release. It fetches the manifest, takes
 * the manifest's AI-model index descriptor, downloads the index through the verified downloader
 * and deserializes it with strict JSON options. The result is accepted only when its release ID
 * and sequence match the manifest and every month passes AiMonthsIndexPolicy and the per-artifact
 * release check. Any mismatch throws InvalidDataException.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using RalsaVex.Desktop.Models;

namespace RalsaVex.Desktop.Services;

public sealed class AiMonthsCatalogClient
{
    public async Task<AiMonthsIndex> LoadAsync(CancellationToken ct)
    {
        var manifest = await _manifestClient.LoadAsync(ct);
        var descriptor = manifest.Indexes?.AiModels
            ?? throw new InvalidDataException("This release publishes no signed AI-model index.");
        // The descriptor's version must be the release sequence written as an invariant-culture
        // integer. For example, sequence 42 requires version "42", so an index from another
        // release is rejected before anything is downloaded.
        if (!string.Equals(
                descriptor.Version,
                manifest.ReleaseSequence.ToString(System.Globalization.CultureInfo.InvariantCulture),
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "AI-model index descriptor version is not bound to the current release sequence.");
        }

        var bytes = await _downloads.DownloadVerifiedBytesAsync(
            descriptor,
            descriptor.Version,
            RalsaVex.UpdateContract.UpdateResourceKind.Index,
            ct);

        AiMonthsIndex? model;
        try
        {
            model = JsonSerializer.Deserialize<AiMonthsIndex>(bytes, JsonOptions);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Verified AI-model index JSON is invalid.", ex);
        }
        if (model is null)
            throw new InvalidDataException("Verified AI-model index JSON is empty.");
        // ReleaseSequence and Version inside the index must both equal the manifest sequence, in
        // addition to an exact ordinal ReleaseId match.
        if (!string.Equals(model.ReleaseId, manifest.ReleaseId, StringComparison.Ordinal)
            || model.ReleaseSequence != manifest.ReleaseSequence
            || model.Version != manifest.ReleaseSequence)
            throw new InvalidDataException("AI-model index is not bound to the current release identity and sequence.");
        // Structural checks run before the per-artifact loop, so months are already non-null and
        // unique when their artifacts are checked.
        AiMonthsIndexPolicy.Validate(model);
        // Each month's artifact is checked against the manifest release, using an expected name of
        // "ai-model-" followed by that month's ID.
        foreach (var month in model.Months)
            ManifestPackageResolver.ValidatePublicReleaseArtifact(
                month.Artifact, month.Id, $"AI-model month '{month.Id}'",
                manifest.ReleaseId, "ai-model-" + month.Id);
        return model;
    }
    private readonly ManifestClient _manifestClient;
    private readonly SignedArtifactDownloadService _downloads;

    public AiMonthsCatalogClient() : this(new ManifestClient(), new SignedArtifactDownloadService()) { }

    /// <summary>Lets the manifest client and the verified downloader be replaced.</summary>
    internal AiMonthsCatalogClient(ManifestClient manifestClient, SignedArtifactDownloadService downloads)
    {
        _manifestClient = manifestClient;
        _downloads = downloads;
    }

    // Strict parsing: unknown members, comments and trailing commas fail closed.
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        AllowTrailingCommas = false,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
    };
}
