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
    private readonly SignedArtifactDownloadService _downloads;

    public GoldenMt5CacheService() : this(new SignedArtifactDownloadService()) { }

    /// <summary>Replaces the signed download (tests).</summary>
    internal GoldenMt5CacheService(SignedArtifactDownloadService downloads) => _downloads = downloads;

    public string CachePath => AppPaths.GoldenMt5CachePath;

    public async Task EnsureCachedAsync(GoldenMt5Info info, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(info);
        // A cached copy is reused only when it is the signed image: the size and SHA-256 that the
        // verified manifest names.
        if (IsCached(info)) return;

        Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
        await _downloads.DownloadVerifiedFileAsync(info, info.Version, CachePath, progress, ct);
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
