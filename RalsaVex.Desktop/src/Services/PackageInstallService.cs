/*
 * Installs a product release package into one or more MetaTrader 5 terminal data folders.
 * PreparePackageAsync checks the release metadata and URLs, downloads the zip and its detached
 * signature into a fresh temp workspace, and verifies size, SHA-256 and signature before it
 * extracts anything. DeployPrepared then copies the extracted MQL5 tree into each selected
 * terminal through a per-terminal transaction that keeps snapshots of replaced files. It also
 * writes the licence file if asked, copies shared Common/Files content on a best-effort basis, and
 * installs the desktop helper. Transactions are committed only after every step succeeds;
 * otherwise they are rolled back in reverse order. The prepared workspace is deleted when the
 * caller disposes it.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using RalsaVex.Desktop;
using RalsaVex.UpdateContract;

namespace RalsaVex.Desktop.Services;

public sealed class PackageInstallService
{
    // Zip-bomb bounds for package extraction.
    private const int MaxPackageEntries = 100000;
    /// <summary>
    /// 32 GiB, which is 34,359,738,368 bytes. This is the absolute ceiling on the uncompressed size
    /// of the extracted package, however large the compressed file is.
    /// </summary>
    private const long MaxExpandedPackageBytes = 32L * 1024 * 1024 * 1024;
    internal const string TesterSubfolder = "Strategy Tester";
    /// <summary>
    /// Default collaborators built by the field initializers. The internal constructor replaces
    /// three of them; _desktopUtil always keeps its default instance.
    /// </summary>
    private readonly DownloadService _download = new();
    private readonly LicenseService _license = new();
    private readonly DesktopUtilityService _desktopUtil = new();
    private readonly PackageSignatureVerifier _signatureVerifier = new();

    public PackageInstallService() { }

    /// <summary>Replaces the HTTP transport, the licence destination and the trusted keys.</summary>
    internal PackageInstallService(DownloadService download, LicenseService license, PackageSignatureVerifier signatureVerifier)
    {
        _download = download;
        _license = license;
        _signatureVerifier = signatureVerifier;
    }

    /// <summary>
    /// Downloads (with SHA/integrity verification), extracts, and deploys the
    /// product package: MQL5 content (all terminals, atomic per-terminal),
    /// shared Common/Files (best effort), the desktop helper, and optionally
    /// the license file. If deployment fails, the terminals' MQL5 content is
    /// rolled back to its state before the deploy began.
    /// Every release must carry a detached signature and its exact byte
    /// length. Zero-length artifacts are rejected.
    /// </summary>
    public async Task InstallProductAsync(
        string packageUrl,
        string licenseFileName,
        string aiAccessId,
        string aiAccessKey,
        IReadOnlyList<Mt5TerminalInstance> selectedTerminals,
        IProgress<InstallStatus>? status,
        IProgress<DownloadProgress>? downloadProgress,
        CancellationToken ct,
        string? expectedSha256 = null,
        long expectedSizeBytes = 0,
        bool requireIntegrity = true,
        string? signatureUrl = null,
        string? signatureKeyId = null,
        string? signatureAlgorithm = null,
        string? signatureEncoding = null,
        bool requireSignature = true)
    {
        // Runs the shared pipeline with writeLicense set to true, so the licence file is written
        // only after every selected terminal's MQL5 content has been applied.
        await InstallCoreAsync(packageUrl, selectedTerminals, status, downloadProgress, ct,
            writeLicense: true, licenseFileName, aiAccessId, aiAccessKey, expectedSha256,
            expectedSizeBytes, requireIntegrity,
            signatureUrl, signatureKeyId, signatureAlgorithm, signatureEncoding, requireSignature);
    }

    /// <summary>Same download/extract/verify/deploy pipeline as
    /// InstallProductAsync, deploying package FILES ONLY: no license file is
    /// touched and no AI-access keys are written.</summary>
    public async Task InstallProductFilesAsync(
        string packageUrl,
        IReadOnlyList<Mt5TerminalInstance> selectedTerminals,
        IProgress<InstallStatus>? status,
        IProgress<DownloadProgress>? downloadProgress,
        CancellationToken ct,
        string? expectedSha256 = null,
        long expectedSizeBytes = 0,
        bool requireSignature = true,
        string? signatureUrl = null,
        string? signatureKeyId = null,
        string? signatureAlgorithm = null,
        string? signatureEncoding = null,
        bool allowIndicators = true)
    {
        // Integrity and signature are always enforced by PreparePackageAsync; an indicator package
        // deploys like any other MQL5 content, so allowIndicators needs no separate path.
        await InstallCoreAsync(packageUrl, selectedTerminals, status, downloadProgress, ct,
            writeLicense: false, licenseFileName: null, aiAccessId: null, aiAccessKey: null,
            expectedSha256, expectedSizeBytes, requireIntegrity: true,
            signatureUrl, signatureKeyId, signatureAlgorithm, signatureEncoding, requireSignature);
    }

    /// <summary>
    /// Runs the two stages in order. The using declaration disposes the prepared workspace after
    /// DeployPrepared returns or throws, and that also removes the rollback snapshots kept under
    /// its temp directory.
    /// </summary>
    private async Task InstallCoreAsync(
        string packageUrl,
        IReadOnlyList<Mt5TerminalInstance> selectedTerminals,
        IProgress<InstallStatus>? status,
        IProgress<DownloadProgress>? downloadProgress,
        CancellationToken ct,
        bool writeLicense,
        string? licenseFileName,
        string? aiAccessId,
        string? aiAccessKey,
        string? expectedSha256,
        long expectedSizeBytes,
        bool requireIntegrity,
        string? signatureUrl,
        string? signatureKeyId,
        string? signatureAlgorithm,
        string? signatureEncoding,
        bool requireSignature)
    {
        // Rejecting an empty or null terminal list here means no download or verification work is
        // done for an install that has nowhere to go.
        if (selectedTerminals is null || selectedTerminals.Count == 0)
            throw new InvalidOperationException("No terminals selected.");

        using var prepared = await PreparePackageAsync(packageUrl, status, downloadProgress, ct,
            expectedSha256, expectedSizeBytes, requireIntegrity,
            signatureUrl, signatureKeyId, signatureAlgorithm, signatureEncoding, requireSignature);
        DeployPrepared(prepared, selectedTerminals, status, ct, writeLicense, licenseFileName,
            aiAccessId, aiAccessKey);
    }

    /// <summary>Step 1 of prepare/deploy: download + verify + extract into a
    /// temp workspace. The caller disposes the result (deleting the temp
    /// workspace). On any failure here the workspace is deleted before the
    /// exception propagates.</summary>
    internal async Task<PreparedPackage> PreparePackageAsync(
        string packageUrl,
        IProgress<InstallStatus>? status,
        IProgress<DownloadProgress>? downloadProgress,
        CancellationToken ct,
        string? expectedSha256,
        long expectedSizeBytes,
        bool requireIntegrity,
        string? signatureUrl,
        string? signatureKeyId,
        string? signatureAlgorithm,
        string? signatureEncoding,
        bool requireSignature)
    {
        // All four signature fields are required on every call. A release missing any of them
        // fails before any URL is parsed or any file is created.
        if (string.IsNullOrWhiteSpace(signatureUrl)
            || string.IsNullOrWhiteSpace(signatureKeyId)
            || string.IsNullOrWhiteSpace(signatureAlgorithm)
            || string.IsNullOrWhiteSpace(signatureEncoding))
        {
            throw new InvalidDataException(
                "Every release requires a detached signature URL, key ID, algorithm, and encoding.");
        }

        EnsureHttpsUrl(packageUrl, "package");
        EnsureHttpsUrl(signatureUrl, "package signature");
        // A missing hash, or a size of zero or less, is rejected. This is how zero-length
        // artifacts are refused before anything is downloaded.
        if (string.IsNullOrWhiteSpace(expectedSha256) || expectedSizeBytes <= 0)
        {
            throw new InvalidDataException("Every release requires manifest SHA-256 and size metadata.");
        }

        // Surrounding whitespace is trimmed, but case is not folded. An otherwise valid hash
        // written in uppercase fails the ordinal comparison against its lowercase form and is
        // rejected, as is any length other than 64.
        string normalizedSha = expectedSha256.Trim();
        if (normalizedSha.Length != 64
            || !normalizedSha.All(Uri.IsHexDigit)
            || !string.Equals(normalizedSha, normalizedSha.ToLowerInvariant(), StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "Manifest package SHA-256 must be 64 lowercase hexadecimal characters.");
        }

        // The key ID, algorithm and encoding go through the verifier's metadata check before
        // anything is fetched, so unsupported metadata stops the install without network traffic.
        _signatureVerifier.ValidateMetadata(signatureKeyId, signatureAlgorithm, signatureEncoding);

        // A release counts as private only when its absolute path starts with the private-packages
        // API prefix. EnsureHttpsUrl has already parsed the same string as an absolute URI, so
        // packageUri is non-null where it is dereferenced below.
        bool privateDownload = Uri.TryCreate(packageUrl, UriKind.Absolute, out Uri? packageUri)
            && packageUri.AbsolutePath.StartsWith(
                "/api/v2/desktop/private-packages/", StringComparison.Ordinal);
        if (!Uri.TryCreate(signatureUrl, UriKind.Absolute, out Uri? signatureUri))
        {
            throw new InvalidDataException("The package signature URL is invalid.");
        }
        if (!string.Equals(
                signatureUri.AbsoluteUri,
                packageUri!.AbsoluteUri + ".sig",
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The package signature URL must be the exact .sig sidecar.");
        }
        // Both URLs are held to the same origin rule as the package. A private package cannot take
        // its signature from the public host, and a public package cannot take it from the private
        // API.
        if (privateDownload)
        {
            EnsurePrivateApiOrigin(packageUri, "private package");
            EnsurePrivateApiOrigin(signatureUri, "private package signature");
        }
        else
        {
            EnsurePublicUpdateOrigin(packageUri, "public package");
            EnsurePublicUpdateOrigin(signatureUri, "public package signature");
        }
        // Ties the URL to the manifest hash: one specific path segment must equal the first 16
        // characters of the expected SHA-256.
        EnsureContentAddressedDownloadPath(packageUri, normalizedSha, privateDownload);
        // Only private downloads carry the signed-in user's access token. Public downloads are
        // requested with no bearer.
        string? downloadBearer = privateDownload ? AuthState.Instance.AccessToken : null;
        if (privateDownload && string.IsNullOrWhiteSpace(downloadBearer))
            throw new InvalidOperationException("Sign in is required for this private release package.");

        // The same origin rules are built as a predicate and handed to the download service,
        // alongside the explicit origin checks above.
        Func<Uri, bool> packageDownloadPolicy = privateDownload
            ? candidate => IsPrivateApiArtifactUri(candidate)
            : candidate => IsPublicUpdateArtifactUri(candidate);

        // Each call gets its own workspace under the system temp path, made unique by a
        // 32-character GUID. It holds the zip, the signature, the extracted tree and later the
        // per-terminal rollback snapshots.
        string tempDir = Path.Combine(Path.GetTempPath(), "RalsaVex_Installer_" + Guid.NewGuid().ToString("N"));
        string zipPath = Path.Combine(tempDir, "package.zip");
        string signaturePath = Path.Combine(tempDir, "package.zip.sig");
        string extractDir = Path.Combine(tempDir, "extract");
        Directory.CreateDirectory(tempDir);

        try
        {
            status?.Report(new InstallStatus("Downloading package..."));
            // The predicate accepts a URI only when it passes the origin policy and also equals
            // the original package URI exactly. The manifest size is passed as both the expected
            // total and the byte limit.
            await _download.DownloadFileAsync(
                packageUrl,
                zipPath,
                downloadProgress,
                ct,
                downloadBearer,
                candidate =>
                    packageDownloadPolicy(candidate) && candidate == packageUri,
                expectedTotalBytes: expectedSizeBytes,
                maximumBytes: expectedSizeBytes);

            status?.Report(new InstallStatus("Verifying package integrity..."));
            // Size and hash are checked before the signature is fetched, so a package that does
            // not match its manifest never causes a second request.
            await VerifyPackageAsync(zipPath, expectedSha256, expectedSizeBytes, ct).ConfigureAwait(false);

            status?.Report(new InstallStatus("Downloading package signature..."));
            // The signature file is capped at the detached-signature limit defined by
            // ArtifactVerifier. No progress reporter is passed for this small download.
            await _download.DownloadFileAsync(
                signatureUrl,
                signaturePath,
                null,
                ct,
                downloadBearer,
                candidate => packageDownloadPolicy(candidate)
                    && candidate == signatureUri,
                maximumBytes: ArtifactVerifier.MaxDetachedArtifactSignatureBytes).ConfigureAwait(false);

            status?.Report(new InstallStatus("Verifying package signature..."));
            // The verifier gets both files, both URLs and the manifest hash and size. The
            // signature is therefore checked against the same metadata that the integrity step
            // already enforced.
            await _signatureVerifier.VerifyAsync(
                zipPath,
                signaturePath,
                packageUrl,
                signatureUrl,
                expectedSha256,
                expectedSizeBytes,
                signatureKeyId,
                signatureAlgorithm,
                signatureEncoding,
                ct).ConfigureAwait(false);

            status?.Report(new InstallStatus("Extracting package..."));
            Directory.CreateDirectory(extractDir);
            // Extraction happens only after both the hash and the signature checks pass. The
            // expansion limits are derived from the verified compressed size.
            ExtractPackageSafely(zipPath, extractDir, expectedSizeBytes);

            // A package without any MQL5 directory is rejected here. The catch below then deletes
            // the workspace, so nothing is returned to dispose.
            string? mql5Source = FindMql5Folder(extractDir);
            if (mql5Source is null)
                throw new InvalidDataException("MQL5 folder was not found in the package.");

            // From here the workspace belongs to the returned PreparedPackage;
            // the caller's using-disposal handles cleanup from now on.
            return new PreparedPackage(tempDir, extractDir, mql5Source);
        }
        catch
        {
            // Cleanup errors are swallowed so that the bare throw rethrows the original failure
            // with its stack trace intact.
            try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, recursive: true); } catch { }
            throw;
        }
    }

    /// <summary>Step 2 of prepare/deploy: copy the prepared MQL5 content into
    /// the selected terminals — all-or-nothing per terminal (snapshot
    /// rollback on any failure), optional license file, Common/Files
    /// update (best effort), and the desktop helper.</summary>
    internal void DeployPrepared(
        PreparedPackage prepared,
        IReadOnlyList<Mt5TerminalInstance> selectedTerminals,
        IProgress<InstallStatus>? status,
        CancellationToken ct,
        bool writeLicense = false,
        string? licenseFileName = null,
        string? aiAccessId = null,
        string? aiAccessKey = null)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        if (selectedTerminals is null || selectedTerminals.Count == 0)
            throw new InvalidOperationException("No terminals selected.");
        string mql5Source = prepared.Mql5Source;
        // Holds every transaction that has been started, including one whose Apply threw part way
        // through, so the catch block can undo all of them.
        var transactions = new List<DirectoryDeploymentTransaction>();
        try
        {
            status?.Report(new InstallStatus("Deploying files to selected MT5 terminals..."));
            // Cancellation is checked only between terminals. A terminal's Apply, once started,
            // runs until it finishes or fails, and either way the catch handles rollback.
            foreach (var t in selectedTerminals)
            {
                ct.ThrowIfCancellationRequested();
                string destMql5 = Path.Combine(t.DataDirectory, "MQL5");
                // Each terminal keeps its snapshots in its own folder, named by the terminal's
                // Hash under the workspace's rollback directory. The snapshots are deleted along
                // with the workspace.
                var transaction = new DirectoryDeploymentTransaction(
                    mql5Source,
                    destMql5,
                    Path.Combine(prepared.TempDir, "rollback", t.Hash));
                // The transaction is added before Apply runs, so files that a failed Apply already
                // created or replaced are still rolled back.
                transactions.Add(transaction);
                transaction.Apply();
            }

            // The licence is written only when requested and a file name is given. Missing AI
            // access values are written as empty strings rather than null.
            if (writeLicense && !string.IsNullOrWhiteSpace(licenseFileName))
            {
                status?.Report(new InstallStatus("Writing license file..."));
                _license.WriteLicenseFile(
                    licenseFileName,
                    aiAccessId ?? string.Empty,
                    aiAccessKey ?? string.Empty);
            }

            // Shared regime files go to Common/Files, after the per-terminal
            // MQL5 deploy. Best-effort: any failure other than cancellation
            // downgrades to a status note without aborting the install.
            try
            {
                // Runs only when the package contains a Common-Files or CommonFiles folder.
                // Packages without one skip this step silently.
                string? commonSrc = FindCommonFilesFolder(prepared.ExtractDir);
                if (commonSrc is not null)
                {
                    ct.ThrowIfCancellationRequested();
                    status?.Report(new InstallStatus("Deploying shared files to Common/Files..."));
                    Directory.CreateDirectory(_license.CommonFilesDir);
                    // Existing shared files are overwritten one by one through staged copies.
                    // These writes are not part of any transaction, so a later failure does not
                    // revert them.
                    CopyDirectory(commonSrc, _license.CommonFilesDir, overwrite: true);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception)
            {
                status?.Report(new InstallStatus("Note: shared regime files were in use and were skipped — the bot uses its built-in classifier until the next install."));
            }

            status?.Report(new InstallStatus("Installing tester helper to Desktop..."));
            // This step runs before the commit, so a failure here rolls back every terminal's MQL5
            // content.
            _desktopUtil.EnsureDesktopHelper();

            // Commits happen only after every preceding step has succeeded. Each commit marks its
            // transaction so a later Rollback does nothing, and deletes that terminal's snapshots.
            foreach (var transaction in transactions)
                transaction.Commit();
            status?.Report(new InstallStatus("Done."));
        }
        catch
        {
            // Transactions are undone in reverse order of application. A failing rollback is
            // swallowed so the others still run, and then the original exception is rethrown.
            for (int index = transactions.Count - 1; index >= 0; index--)
            {
                try { transactions[index].Rollback(); } catch { }
            }
            throw;
        }
    }

    /// <summary>One prepared (downloaded + verified + extracted) package
    /// workspace. Disposing it deletes the temp workspace.</summary>
    internal sealed class PreparedPackage : IDisposable
    {
        internal PreparedPackage(string tempDir, string extractDir, string mql5Source)
        {
            TempDir = tempDir;
            ExtractDir = extractDir;
            Mql5Source = mql5Source;
        }

        internal string TempDir { get; }
        internal string ExtractDir { get; }
        internal string Mql5Source { get; }

        /// <summary>
        /// Deletion is best effort and errors are ignored, so disposing never throws. A workspace
        /// that is still locked is left on disk.
        /// </summary>
        public void Dispose()
        {
            try { if (Directory.Exists(TempDir)) Directory.Delete(TempDir, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Rejects strings that are not absolute URIs as well as any scheme other than HTTPS; the
    /// scheme comparison ignores case.
    /// </summary>
    private static void EnsureHttpsUrl(string url, string fieldName)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
            || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"The required {fieldName} URL must use HTTPS.");
        }
    }

    /// <summary>
    /// The configured API base must itself be an HTTPS URL. The candidate must match it on scheme,
    /// host and port, start with the private-packages path, and carry no user info, query or
    /// fragment.
    /// </summary>
    private static void EnsurePrivateApiOrigin(Uri candidate, string fieldName)
    {
        if (!Uri.TryCreate(UrlConfig.ApiBaseUrl, UriKind.Absolute, out Uri? allowed)
            || !string.Equals(allowed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The configured private release API origin is invalid.");
        }
        if (!string.Equals(candidate.Scheme, allowed.Scheme, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(candidate.Host, allowed.Host, StringComparison.OrdinalIgnoreCase)
            || candidate.Port != allowed.Port)
        {
            throw new InvalidDataException($"The {fieldName} URL is outside the authenticated API origin.");
        }
        if (!candidate.AbsolutePath.StartsWith(
                "/api/v2/desktop/private-packages/", StringComparison.Ordinal)
            || !string.IsNullOrEmpty(candidate.UserInfo)
            || !string.IsNullOrEmpty(candidate.Query)
            || !string.IsNullOrEmpty(candidate.Fragment)
            || !HasSafeArtifactPath(candidate.AbsolutePath))
        {
            throw new InvalidDataException($"The {fieldName} URL is outside the private package path.");
        }
    }

    /// <summary>
    /// Public artifacts must use HTTPS on the canonical update host at the default port, which is
    /// 443 for HTTPS, and must live under /releases/ with no user info, query or fragment.
    /// </summary>
    private static void EnsurePublicUpdateOrigin(Uri candidate, string fieldName)
    {
        if (!string.Equals(candidate.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(candidate.Host, UpdateEndpoints.CanonicalHost, StringComparison.OrdinalIgnoreCase)
            || !candidate.IsDefaultPort
            || !candidate.AbsolutePath.StartsWith("/releases/", StringComparison.Ordinal)
            || !string.IsNullOrEmpty(candidate.UserInfo)
            || !string.IsNullOrEmpty(candidate.Query)
            || !string.IsNullOrEmpty(candidate.Fragment)
            || !HasSafeArtifactPath(candidate.AbsolutePath))
        {
            throw new InvalidDataException($"The {fieldName} URL is outside the trusted update artifact path.");
        }
    }

    /// <summary>
    /// Boolean form of the public origin rule, used as the download predicate. It applies the same
    /// conditions as EnsurePublicUpdateOrigin without throwing.
    /// </summary>
    private static bool IsPublicUpdateArtifactUri(Uri candidate)
        => string.Equals(candidate.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && string.Equals(candidate.Host, UpdateEndpoints.CanonicalHost, StringComparison.OrdinalIgnoreCase)
            && candidate.IsDefaultPort
            && candidate.AbsolutePath.StartsWith("/releases/", StringComparison.Ordinal)
            && string.IsNullOrEmpty(candidate.UserInfo)
            && string.IsNullOrEmpty(candidate.Query)
            && string.IsNullOrEmpty(candidate.Fragment)
            && HasSafeArtifactPath(candidate.AbsolutePath);

    /// <summary>
    /// Boolean form of the private origin rule. Unlike EnsurePrivateApiOrigin, it requires the
    /// default port and compares only the host of the configured API base.
    /// </summary>
    private static bool IsPrivateApiArtifactUri(Uri candidate)
        => string.Equals(candidate.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && string.Equals(candidate.Host, new Uri(UrlConfig.ApiBaseUrl).Host, StringComparison.OrdinalIgnoreCase)
            && candidate.IsDefaultPort
            && candidate.AbsolutePath.StartsWith(
                "/api/v2/desktop/private-packages/", StringComparison.Ordinal)
            && string.IsNullOrEmpty(candidate.UserInfo)
            && string.IsNullOrEmpty(candidate.Query)
            && string.IsNullOrEmpty(candidate.Fragment)
            && HasSafeArtifactPath(candidate.AbsolutePath);

    /// <summary>
    /// Rejects backslashes, empty segments written as "//", "." and ".." segments, and segments
    /// with an encoded slash or backslash in any case. For example, "/releases/a/../b" and
    /// "/releases/a%2Fb" both fail.
    /// </summary>
    private static bool HasSafeArtifactPath(string path)
        => !path.Contains('\\')
            && !path.Contains("//", StringComparison.Ordinal)
            && !path.Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Any(segment => segment == "." || segment == ".."
                    || segment.Contains("%2f", StringComparison.OrdinalIgnoreCase)
                    || segment.Contains("%5c", StringComparison.OrdinalIgnoreCase));

    private static void EnsureContentAddressedDownloadPath(
        Uri packageUri,
        string expectedSha256,
        bool privateDownload)
    {
        // Empty entries are dropped, so the leading slash adds no segment. A public path splits
        // into "releases" plus five more segments; a private path splits into the four prefix
        // segments plus five more.
        string[] segments = packageUri.AbsolutePath.Split(
            '/', StringSplitOptions.RemoveEmptyEntries);
        // Public example: /releases/s1/s2/s3/<16 hex>/file.zip has six segments, with the hash
        // prefix at index 4. Private paths carry three more leading segments, so the prefix is at
        // index 7 of nine.
        int prefixIndex = privateDownload ? 7 : 4;
        int requiredSegments = privateDownload ? 9 : 6;
        // The segment must be exactly 16 characters of lowercase hex and must begin the manifest
        // hash. A URL whose path points at other content fails even when both URLs are well
        // formed.
        if (segments.Length != requiredSegments
            || segments[prefixIndex].Length != 16
            || !segments[prefixIndex].All(character =>
                char.IsAsciiHexDigit(character) && !char.IsAsciiLetterUpper(character))
            || !expectedSha256.StartsWith(segments[prefixIndex], StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "Package URL does not match its signed content-addressed path.");
        }
    }

    // ── Integrity verification ───────────────────────────────────
    private static async Task VerifyPackageAsync(
        string zipPath,
        string? expectedSha256,
        long expectedSizeBytes,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(expectedSha256) || expectedSizeBytes <= 0)
            throw new InvalidDataException("Every release requires manifest SHA-256 and size metadata.");

        // The file on disk must be exactly the manifest size before any hashing is done. A
        // truncated download fails here without being read.
        long actualSize = new FileInfo(zipPath).Length;
        if (expectedSizeBytes > 0 && actualSize != expectedSizeBytes)
        {
            throw new InvalidDataException(
                $"Package size mismatch: expected {expectedSizeBytes}, got {actualSize}.");
        }

        // The expected hash is lowercased here, and the computed hash is lowercased too, so both
        // hex strings decode to bytes in the same way.
        string expected = expectedSha256.Trim().ToLowerInvariant();
        if (expected.Length != 64 || expected.Any(c => !Uri.IsHexDigit(c)))
            throw new InvalidDataException("Manifest package SHA-256 is invalid.");

        await using var stream = File.OpenRead(zipPath);
        using var sha = SHA256.Create();
        byte[] hashBytes = await sha.ComputeHashAsync(stream, ct);
        string actual = Convert.ToHexString(hashBytes).ToLowerInvariant();

        // The two 32-byte digests are compared as decoded bytes, using a comparison whose running
        // time does not depend on where they first differ.
        if (!CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(expected),
                Convert.FromHexString(actual)))
        {
            throw new InvalidDataException("Package SHA-256 mismatch.");
        }
    }

    // ── Zip handling ─────────────────────────────────────────────
    private static void ExtractPackageSafely(string zipPath, string extractDir, long compressedSizeBytes)
    {
        // Above 343,597,383 bytes, a 100-fold expansion would exceed the 32 GiB cap, so the cap is
        // used directly. Below it, the limit is 100 times the compressed size but never less than
        // 1 GiB. For example, 5 MB compressed gives 1 GiB, and 50 MB compressed gives about 4.9
        // GiB.
        long expansionBudget = compressedSizeBytes > 343_597_383L
            ? MaxExpandedPackageBytes
            : Math.Max(1024L * 1024 * 1024, compressedSizeBytes * 100);
        long maximumBytes = Math.Min(MaxExpandedPackageBytes, expansionBudget);
        // Existing files are not overwritten, and no single entry may exceed the whole-package
        // byte limit. Extraction stops after 100,000 entries.
        SafeZipExtractor.Extract(
            zipPath,
            extractDir,
            overwrite: false,
            maximumEntries: MaxPackageEntries,
            maximumTotalUncompressedBytes: maximumBytes,
            maximumSingleEntryBytes: maximumBytes);
    }

    private static string? FindMql5Folder(string root)
    {
        // A top-level MQL5 folder takes priority. Otherwise the first directory named MQL5, in any
        // case, that the recursive enumeration yields is used.
        string direct = Path.Combine(root, "MQL5");
        if (Directory.Exists(direct)) return direct;

        foreach (var dir in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories))
        {
            if (string.Equals(Path.GetFileName(dir), "MQL5", StringComparison.OrdinalIgnoreCase))
                return dir;
        }
        return null;
    }

    /// <summary>Finds the package's shared Common/Files source folder, named
    /// either "Common-Files" or "CommonFiles".</summary>
    private static string? FindCommonFilesFolder(string root)
    {
        // At each level "Common-Files" is checked before "CommonFiles". In the recursive pass,
        // each directory is matched against both names, ignoring case.
        var candidates = new[] { "Common-Files", "CommonFiles" };
        foreach (var candidate in candidates)
        {
            string direct = Path.Combine(root, candidate);
            if (Directory.Exists(direct)) return direct;
        }

        foreach (var dir in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories))
        {
            foreach (var candidate in candidates)
            {
                if (string.Equals(Path.GetFileName(dir), candidate, StringComparison.OrdinalIgnoreCase))
                    return dir;
            }
        }
        return null;
    }

    /// <summary>True when the exception is caused by file access being denied/
    /// blocked rather than e.g. a missing source directory — lets the caller
    /// report a clearer message.</summary>
    internal static bool IsFileLockedException(Exception ex)
    {
        // A classified deployment block counts as a lock only when its reason is Locked. Other
        // block reasons return false.
        if (ex is DeploymentBlockedException blocked)
            return blocked.Reason == DeploymentBlockReason.Locked;

        return ex is IOException ioEx
               && (ioEx.HResult == unchecked((int)0x80070020)  // ERROR_SHARING_VIOLATION
                   || ioEx.HResult == unchecked((int)0x80070021)); // ERROR_LOCK_VIOLATION
    }

    /// <summary>Best-effort: closes the given MT5 terminals' own processes only
    /// (matched by full executable path) so file locks get out of the way
    /// before copying.</summary>
    internal static async Task KillMt5TerminalsAsync(IReadOnlyList<Mt5TerminalInstance> terminals)
    {
        foreach (var terminal in terminals)
        {
            // Terminals whose executable cannot be resolved are skipped.
            string? exe = Mt5DiscoveryService.ResolveTerminalExe(terminal);
            if (exe is null) continue;

            string target = Path.GetFileNameWithoutExtension(exe);
            // Processes are first found by executable name, then filtered by their full path. This
            // way another terminal installation that uses the same file name is left running.
            foreach (var proc in System.Diagnostics.Process.GetProcessesByName(target))
            {
                try
                {
                    // Reading MainModule can throw for processes the caller cannot inspect. The
                    // empty catch skips such processes, and finally still disposes the handle.
                    if (!string.Equals(proc.MainModule?.FileName, exe, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Asks the terminal to close through its main window first, and kills it only
                    // if it has not exited within three seconds.
                    proc.CloseMainWindow();
                    if (!proc.WaitForExit(3000)) proc.Kill();
                }
                catch { }
                finally { proc.Dispose(); }
            }
        }
        // Pauses one second after every terminal has been handled, before returning to the caller.
        await Task.Delay(1000);
    }

    /// <summary>
    /// Copies the files of this level first, then recurses into each subdirectory, resolved under
    /// the destination root. Each file goes to a uniquely named staged copy in the destination
    /// folder and is then moved over its final name.
    /// </summary>
    private static void CopyDirectory(string src, string dest, bool overwrite)
    {
        string destinationRoot = SafeDestinationPath.PrepareDirectoryRoot(dest);
        foreach (var file in Directory.EnumerateFiles(src))
        {
            string destinationFile = SafeDestinationPath.PrepareFile(
                destinationRoot,
                Path.GetFileName(file));
            // With overwrite set to false, an existing target stops the copy with an IOException.
            // Files copied before that point stay in place.
            if (File.Exists(destinationFile) && !overwrite)
                throw new IOException("Destination file already exists.");

            string stagedFile = Path.GetFileName(file) + ".fre-stage-" + Guid.NewGuid().ToString("N");
            string stagedPath = SafeDestinationPath.PrepareFile(destinationRoot, stagedFile);
            try
            {
                // The staged copy must not already exist. After the copy, its length must equal
                // the source length before it replaces the real file.
                File.Copy(file, stagedPath, overwrite: false);
                long sourceSize = new FileInfo(file).Length;
                long stagedSize = new FileInfo(stagedPath).Length;
                if (sourceSize != stagedSize)
                    throw new IOException(
                        $"Copy verification failed for '{Path.GetFileName(file)}': " +
                        $"source {sourceSize} bytes != staged {stagedSize} bytes.");
                // Prepares the final name again just before the move. Its result is discarded;
                // only what the call checks or throws matters here.
                SafeDestinationPath.PrepareFile(destinationRoot, Path.GetFileName(file));
                File.Move(stagedPath, destinationFile, overwrite: true);
            }
            finally
            {
                // After a successful move the staged path no longer exists, and File.Delete does
                // nothing for a missing file. After a failure, this removes the partial staged
                // copy.
                try { File.Delete(stagedPath); } catch { }
            }
        }
        foreach (var sub in Directory.EnumerateDirectories(src))
        {
            string destSub = SafeDestinationPath.ResolveUnderRoot(
                destinationRoot,
                Path.GetFileName(sub));
            CopyDirectory(sub, destSub, overwrite);
        }
    }

    /// <summary>Transactional directory replacement contained to one already
    /// verified MT5 MQL5 data root. A snapshot of each replaced file is kept;
    /// Rollback deletes created files and restores the snapshots, and Commit
    /// removes only the rollback snapshot.</summary>
    private sealed class DirectoryDeploymentTransaction
    {
        private readonly string _sourceRoot;
        private readonly string _destinationRoot;
        private readonly string _backupRoot;
        private bool _committed;
        private readonly List<string> _created = new();
        private readonly List<(string Destination, string Backup)> _replaced = new();

        public DirectoryDeploymentTransaction(string sourceRoot, string destinationRoot, string backupRoot)
        {
            // Relative paths are computed against the full source path, so the ".." check in Apply
            // compares like with like.
            _sourceRoot = Path.GetFullPath(sourceRoot);
            // MQL5 is already an exact root proven during target discovery.
            // Do not create or repair it during deployment/rollback.
            _destinationRoot = SafeDestinationPath.PrepareExistingDirectoryRoot(destinationRoot);
            _backupRoot = Path.GetFullPath(backupRoot);
        }

        /// <summary>
        /// Walks every file under the source tree recursively. Each file is recorded either as a
        /// snapshot of the file it replaces or as a newly created file, and that record is made
        /// before the staged copy is attempted.
        /// </summary>
        public void Apply()
        {
            foreach (string source in Directory.EnumerateFiles(
                _sourceRoot, "*", SearchOption.AllDirectories))
            {
                string relativePath = Path.GetRelativePath(_sourceRoot, source);
                // A relative path starting with ".." means the file lies outside the source root,
                // and the whole terminal deploy fails.
                if (relativePath.StartsWith("..", StringComparison.Ordinal))
                    throw new InvalidDataException("Source file escapes package root.");

                string destination = SafeDestinationPath.PrepareFile(_destinationRoot, relativePath);
                if (File.Exists(destination))
                {
                    // The existing file's path chain is checked before the snapshot is taken, so
                    // no backup is made through a reparse point.
                    SafeDestinationPath.AssertExistingChainIsNonReparse(destination);
                    string backup = SafeDestinationPath.PrepareFile(_backupRoot, relativePath);
                    try
                    {
                        // The snapshot overwrites any earlier one at the same relative path in the
                        // backup folder. Access and IO errors are turned into a classified
                        // deployment block.
                        File.Copy(destination, backup, overwrite: true);
                    }
                    catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
                    {
                        throw DeploymentBlockedException.Classify(destination, ex);
                    }
                    // Recorded only after the snapshot exists, so Rollback never restores from a
                    // backup that was never written.
                    _replaced.Add((destination, backup));
                }
                else
                {
                    // Recorded before the copy. If the copy or move then fails, Rollback finds no
                    // file and skips it.
                    _created.Add(destination);
                }

                // Using the full relative path keeps the staged file in the same folder as its
                // destination, and the GUID keeps parallel or repeated names from colliding.
                string stagedFile = relativePath
                    + ".fre-stage-"
                    + Guid.NewGuid().ToString("N");
                string stagedPath = SafeDestinationPath.PrepareFile(_destinationRoot, stagedFile);
                try
                {
                    File.Copy(source, stagedPath, overwrite: false);
                    SafeDestinationPath.AssertExistingChainIsNonReparse(stagedPath);
                    // Only the length is compared here. Content has already been covered by the
                    // package hash and signature checks.
                    if (new FileInfo(source).Length != new FileInfo(stagedPath).Length)
                        throw new IOException("Staged package file failed size verification.");
                    SafeDestinationPath.PrepareFile(_destinationRoot, relativePath);
                    try
                    {
                        // Replacing with overwrite set to true lets an existing file be swapped in
                        // a single move. Lock and access failures are classified so
                        // IsFileLockedException can recognise them.
                        File.Move(stagedPath, destination, overwrite: true);
                    }
                    catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
                    {
                        throw DeploymentBlockedException.Classify(destination, ex);
                    }
                }
                finally
                {
                    try { if (File.Exists(stagedPath)) File.Delete(stagedPath); } catch { }
                }
            }
        }

        public void Commit()
        {
            // The flag is set before the snapshots are deleted, so even if that deletion fails, a
            // later Rollback leaves the deployed files alone.
            _committed = true;
            try { if (Directory.Exists(_backupRoot)) Directory.Delete(_backupRoot, recursive: true); }
            catch { }
        }

        public void Rollback()
        {
            if (_committed) return;
            // Newly created files are deleted first; each one is resolved as an existing file
            // under the destination root before removal. Errors per file are ignored so the
            // remaining files are still processed.
            foreach (string created in _created)
            {
                try
                {
                    if (File.Exists(created))
                    {
                        string relative = Path.GetRelativePath(_destinationRoot, created);
                        SafeDestinationPath.ResolveExistingFile(_destinationRoot, relative);
                        File.Delete(created);
                    }
                }
                catch { }
            }
            int restoreFailures = 0;
            // Snapshots are restored in reverse order of recording by copying them back over the
            // destination. A failure on one file does not stop the others.
            for (int index = _replaced.Count - 1; index >= 0; index--)
            {
                var (destination, backup) = _replaced[index];
                try
                {
                    string relative = Path.GetRelativePath(_destinationRoot, destination);
                    string restoreTarget = SafeDestinationPath.PrepareFile(_destinationRoot, relative);
                    File.Copy(backup, restoreTarget, overwrite: true);
                }
                catch (Exception)
                {
                    restoreFailures++;
                }
            }
        }
    }

    /// <summary>True for an install mode that uses the Strategy Tester layout.</summary>
    internal static bool IsTesterMode(string? modeId)
        => BotVersionMarker.IsTesterMode(modeId);

    /// <summary>The relative deploy target for a product in the given install mode.</summary>
    public static string ExpertRelPath(
        string? explicitExpertPath,
        string productName,
        string? modeId)
        => BotVersionMarker.ExpertRelPath(explicitExpertPath, productName, modeId);

    /// <summary>Overload without an install mode.</summary>
    public static string ExpertRelPath(string? explicitExpertPath, string productName)
        => ExpertRelPath(explicitExpertPath, productName, null);

    /// <summary>Version a specific install mode actually deployed.</summary>
    public static string? ReadInstalledBotVersion(
        string dataDir, string? expertPath, string productName, string? modeId = null)
        => BotVersionMarker.ReadInstalledBotVersion(dataDir, expertPath, productName, modeId);

    /// <summary>Read-back the deployed .ex5 from the exact path this mode uses.</summary>
    public static void VerifyAndStampBotVersion(
        string dataDir, string? expertPath, string productName, string version, string? modeId = null)
        => BotVersionMarker.VerifyAndStampBotVersion(
            dataDir, expertPath, productName, version, modeId);

    /// <summary>Moves legacy expert files into the current layout.</summary>
    public static int MigrateLegacyExpertLayout(string dataDir, string productName)
        => BotVersionMarker.MigrateLegacyExpertLayout(dataDir, productName);
}

/// <summary>
/// Carries one immutable progress message. Each stage in PackageInstallService reports one through
/// an optional IProgress&lt;InstallStatus&gt;.
/// </summary>
public sealed class InstallStatus
{
    public string Message { get; }
    public InstallStatus(string message) { Message = message; }
}
