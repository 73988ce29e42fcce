using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using RalsaVex.Desktop.Models;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Keeps the golden MT5 image (the template of every standard portable install) in the cache,
/// downloaded through the signed-artifact path: size, SHA-256 and signature are checked before
/// the file takes its cache name.
/// </summary>
public sealed class GoldenMt5CacheService
{
    private readonly SignedArtifactDownloadService _downloads = new();

    public string CachePath => AppPaths.GoldenMt5CachePath;

    public async Task EnsureCachedAsync(GoldenMt5Info info, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(info);
        // A cached copy is reused only when it is the signed image: same size and SHA-256 as the
        // verified manifest names.
        if (IsCached(info)) return;

        Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
        var verifiedPath = CachePath + ".download-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await _downloads.DownloadVerifiedFileAsync(new SignedArtifactInfo
            {
                Url = info.Url,
                SizeBytes = info.SizeBytes,
                Sha256 = info.Sha256,
                Signature = info.Signature
            }, info.Version, verifiedPath, progress, ct);
            await RalsaVex.UpdateContract.VerifiedFilePromotion.PromoteAsync(
                verifiedPath, CachePath, info.SizeBytes, info.Sha256, ct);
        }
        finally
        {
            try { File.Delete(verifiedPath); } catch { }
        }
    }

    private bool IsCached(GoldenMt5Info info)
    {
        try
        {
            var file = new FileInfo(CachePath);
            if (!file.Exists || file.Length != info.SizeBytes || string.IsNullOrWhiteSpace(info.Sha256)) return false;
            using var stream = file.OpenRead();
            return CryptographicOperations.FixedTimeEquals(
                SHA256.HashData(stream), Convert.FromHexString(info.Sha256));
        }
        catch
        {
            return false;
        }
    }
}
