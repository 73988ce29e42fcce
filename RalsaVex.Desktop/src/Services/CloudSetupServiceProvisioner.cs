/*
 * Writes the service binary embedded in the assembly to MQL5\Services\CloudSetup.ex5 under an
 * installation root and checks it against a pinned size and SHA-256. ProvisionAsync loads and
 * checks the resource, writes it to a uniquely named temp file in the same folder, and hands it to
 * VerifiedFilePromotion to move into place. It then deletes the temp file and confirms the result
 * with AssertProvisioned. AssertProvisioned checks only the size, while IsProvisioned also
 * rehashes the file and returns false on any failure instead of throwing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RalsaVex.UpdateContract;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Materializes the embedded Cloud Set configurator service and verifies the post-write state
/// against the pinned size and SHA-256.
/// </summary>
public static class CloudSetupServiceProvisioner
{
    public const string RelativePath = "MQL5\\Services\\CloudSetup.ex5";
    private const string ResourceName = "RalsaVex.Desktop.Assets.CloudSetup.ex5";
    public const long PayloadSizeBytes = 42484L;
    public const string PayloadSha256 = "ba5851dc27de74506707cc3a8e407f885b6aa479ab90761f40bc0d19ae9f2e38";

    /// <summary>
    /// The embedded payload exactly as built — NO content rewrite — checked against its pinned
    /// size and SHA-256.
    /// </summary>
    public static byte[] LoadEmbeddedPayload()
    {
        using Stream? resource = typeof(CloudSetupServiceProvisioner).Assembly
            .GetManifestResourceStream(ResourceName);
        if (resource is null)
        {
            throw new InvalidDataException("The chart setup service resource '" + ResourceName + "' is missing from this build.");
        }

        using var memory = new MemoryStream();
        resource.CopyTo(memory);
        byte[] content = memory.ToArray();
        // The size is compared before hashing, so a resource of the wrong length fails early with
        // its own message.
        if (content.Length != PayloadSizeBytes)
        {
            throw new InvalidDataException("The embedded chart setup service does not match its pinned size.");
        }

        byte[] expected = Convert.FromHexString(PayloadSha256);
        // The 64-character hex constant decodes to 32 bytes, the length of a SHA-256 digest, and
        // FixedTimeEquals returns false if the lengths differ.
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(content), expected))
        {
            throw new InvalidDataException("The embedded chart setup service does not match its pinned SHA-256.");
        }

        return content;
    }

    public static async Task ProvisionAsync(string installDir, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installDir);
        byte[] content = LoadEmbeddedPayload();
        string safeRoot = SafeDestinationPath.PrepareDirectoryRoot(installDir);
        string destination = SafeDestinationPath.PrepareFile(safeRoot, RelativePath);
        // The Guid suffix gives each run its own staging name, and FileMode.CreateNew below throws
        // rather than reuse an existing file.
        string stagingRelative = Path.Combine(
            @"MQL5\Services",
            "CloudSetup.ex5.embedded-" + Guid.NewGuid().ToString("N") + ".tmp");
        string stagingPath = SafeDestinationPath.PrepareFile(safeRoot, stagingRelative);

        try
        {
            await using (var file = new FileStream(stagingPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await file.WriteAsync(content, ct).ConfigureAwait(false);
            }

            // The staged file sits in the same folder as the destination and is promoted with the
            // pinned size and hash passed along.
            await VerifiedFilePromotion.PromoteAsync(
                stagingPath, destination, PayloadSizeBytes, PayloadSha256, ct).ConfigureAwait(false);
        }
        finally
        {
            // This runs on both success and failure. File.Delete does not throw for a file that
            // was already moved or never created, and other errors are swallowed so they cannot
            // hide the original exception.
            try { File.Delete(stagingPath); } catch { }
        }

        // The final check resolves the destination again and compares only its length.
        AssertProvisioned(safeRoot);
    }

    /// <summary>Throws unless a service of the pinned size resolves inside the installation root.</summary>
    public static void AssertProvisioned(string installDir)
    {
        string path = SafeDestinationPath.ResolveExistingFile(installDir, RelativePath);
        var info = new FileInfo(path);
        if (info.Length != PayloadSizeBytes)
        {
            throw new InvalidDataException("The chart setup service at " + path +
                " is not the expected size; the installation would open no charts.");
        }
    }

    /// <summary>True when the on-disk service is the pinned embedded payload byte-for-byte.</summary>
    public static bool IsProvisioned(string installDir)
    {
        try
        {
            string path = SafeDestinationPath.ResolveExistingFile(installDir, RelativePath);
            var info = new FileInfo(path);
            // A wrong length returns false without reading or hashing the file.
            if (info.Length != PayloadSizeBytes) return false;
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            byte[] expected = Convert.FromHexString(PayloadSha256);
            return CryptographicOperations.FixedTimeEquals(SHA256.HashData(stream), expected);
        }
        catch
        {
            // Any failure, including a missing file or a path that fails to resolve, counts as not
            // provisioned.
            return false;
        }
    }
}
