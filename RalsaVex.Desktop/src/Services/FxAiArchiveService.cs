using RalsaVex.Desktop.Models;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// The FX AI-data archives: the signed monthly packages (<see cref="SignedAiDataService"/>) when
/// the current signed release publishes an AI-model index, otherwise the API archives
/// (<see cref="AiDataApiService"/> with <see cref="AiDataGroup.Fx"/>). Both install into the same
/// folder. Crypto archives always come from the API.
/// </summary>
public sealed class FxAiArchiveService : IAiArchiveService
{
    private readonly ManifestClient _manifestClient;
    private readonly AiDataApiService _api;
    private readonly SignedAiDataService _signed;

    public FxAiArchiveService() : this(new ManifestClient(), new AiDataApiService(AiDataGroup.Fx), new SignedAiDataService()) { }

    /// <summary>Lets the manifest client and both archive services be replaced.</summary>
    internal FxAiArchiveService(ManifestClient manifestClient, AiDataApiService api, SignedAiDataService signed)
    {
        _manifestClient = manifestClient;
        _api = api;
        _signed = signed;
    }

    public string TargetDir => _api.TargetDir;

    public async Task<List<AiDataArchive>> GetAvailableArchivesAsync(CancellationToken ct = default)
    {
        Manifest manifest = await _manifestClient.LoadAsync(ct);
        return manifest.Indexes?.AiModels is null
            ? await _api.GetAvailableArchivesAsync(ct)
            : await _signed.GetAvailableArchivesAsync(ct);
    }

    /// <summary>An archive listed by the signed path carries its signed month; any other goes to the API.</summary>
    public Task DownloadAndInstallArchiveAsync(AiDataArchive archive, IProgress<DownloadProgress> progress, CancellationToken ct)
        => archive.SignedMonth is null
            ? _api.DownloadAndInstallArchiveAsync(archive, progress, ct)
            : _signed.DownloadAndInstallArchiveAsync(archive, progress, ct);
}
