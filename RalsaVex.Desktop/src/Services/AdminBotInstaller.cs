/*
 * Downloads a signed admin artifact into a uniquely named temporary file beside the destination,
 * then hands it to VerifiedFilePromotion.PromoteAsync with the expected size and hash to replace
 * the destination. The temporary file is deleted however the attempt ends. ComputeSha256
 * separately hashes a file and returns the digest as uppercase hex.
 */
using System.IO;
using System.Net.Http;
using RalsaVex.Desktop.Models;
using System.Security.Cryptography;

namespace RalsaVex.Desktop.Services;

public static class AdminBotInstaller
{
    public static async Task DownloadAndReplaceAsync(string destPath, AdminBotInfo info, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(info);
        // Metadata is checked before any path work or network call, so an artifact lacking size,
        // hash or signature never reaches the downloader.
        if (info.Signature == null || info.SizeBytes <= 0 || string.IsNullOrWhiteSpace(info.Sha256))
            throw new InvalidDataException("Admin artifact is missing mandatory size, hash, or signature metadata.");

        var fullDestination = Path.GetFullPath(destPath);
        string? destinationDirectory = Path.GetDirectoryName(fullDestination);
        if (destinationDirectory is null)
            throw new InvalidDataException("Admin artifact destination has no parent directory.");
        string relativeFinalName = Path.GetFileName(fullDestination);
        if (string.IsNullOrWhiteSpace(relativeFinalName))
            throw new InvalidDataException("Admin artifact destination has no file name.");
        string userRoot = SafeDestinationPath.PrepareDirectoryRoot(destinationDirectory);
        fullDestination = SafeDestinationPath.PrepareFile(userRoot, relativeFinalName);
        // The destination is resolved twice, directly and through SafeDestinationPath. If the two
        // full paths differ, compared case-insensitively, the install stops rather than write
        // somewhere other than the path the caller named.
        if (!string.Equals(fullDestination, Path.GetFullPath(destPath), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Admin artifact destination changed during normalization.");

        // A fresh GUID in the staging name keeps concurrent or leftover attempts from colliding in
        // the same directory.
        var verifiedPath = SafeDestinationPath.PrepareFile(
            userRoot, relativeFinalName + ".admin-verified-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            var downloads = new SignedArtifactDownloadService();
            await downloads.DownloadVerifiedFileAsync(new SignedArtifactInfo
            {
                Url = info.Url,
                SizeBytes = info.SizeBytes,
                Sha256 = info.Sha256,
                Signature = info.Signature
            }, info.Version, verifiedPath, ct: ct);
            await RalsaVex.UpdateContract.VerifiedFilePromotion.PromoteAsync(
                verifiedPath, fullDestination, info.SizeBytes, info.Sha256, ct);
        }
        finally
        {
            // Runs after success too. Errors are swallowed so that a failed cleanup cannot replace
            // the outcome of the download or the promotion.
            try { File.Delete(verifiedPath); } catch { }
        }
    }
    public static string ComputeSha256(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        var bytes = SHA256.HashData(stream);
        return Convert.ToHexString(bytes);
    }
}
