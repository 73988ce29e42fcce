/*
 * Installs or refreshes the Bootstrapper launcher from a signed update manifest, then places a
 * shortcut that points at it. EnsureInstalledAsync validates the manifest's Bootstrapper
 * descriptor, takes an exclusive file lock as a transaction gate, and downloads only when the
 * launcher on disk fails a size and SHA-256 match. A downgrade check runs before the download, and
 * the file is hashed again after it. The shortcut is built in a temporary folder, hashed, and
 * handed to VerifiedFilePromotion for placement. Path checks throughout reject directories and
 * reparse points.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text;
using RalsaVex.Desktop.Models;
using RalsaVex.UpdateContract;

namespace RalsaVex.Desktop.Services;

public sealed class BootstrapperMigrationService
{
    /// <summary>
    /// Floor for any migrated Bootstrapper. Version comparison treats a missing component as -1, so
    /// an artifact version of "1.3" parses with Build -1 and falls below 1.3.0, while "1.3.0"
    /// passes.
    /// </summary>
    internal static readonly Version MinimumMigratedVersion = new(1, 3, 0);
    private readonly Func<CancellationToken, Task<Manifest>> _loadManifest;
    private readonly Func<SignedArtifactInfo, string, string, CancellationToken, Task> _downloadVerifiedArtifact;
    private readonly IBootstrapperShortcutInstaller _shortcutInstaller;
    private readonly string _launcherPath;
    private readonly string _shortcutPath;
    /// <summary>
    /// Exclusive lock file that serialises migrations; by default it sits beside the launcher
    /// executable.
    /// </summary>
    private readonly string _transactionGatePath;

    /// <summary>
    /// Wires the production manifest client, signed downloader, COM-based shortcut factory and
    /// application paths into the validating constructor.
    /// </summary>
    public BootstrapperMigrationService()
        : this(
            cancellationToken => new ManifestClient().LoadAsync(cancellationToken),
            (artifact, version, destination, cancellationToken) =>
                new SignedArtifactDownloadService().DownloadVerifiedFileAsync(
                    artifact,
                    version,
                    destination,
                    null,
                    cancellationToken),
            new AtomicBootstrapperShortcutInstaller(new WindowsShellLinkFileFactory()),
            AppPaths.BootstrapperExecutablePath,
            AppPaths.OfficialBootstrapperShortcutPath,
            AppPaths.BootstrapperTransactionGatePath)
    {
    }

    /// <summary>
    /// Test seam: dependencies are injected and each path is normalised to a full path with its
    /// required extension checked.
    /// </summary>
    internal BootstrapperMigrationService(
        Func<CancellationToken, Task<Manifest>> loadManifest,
        Func<SignedArtifactInfo, string, string, CancellationToken, Task> downloadVerifiedArtifact,
        IBootstrapperShortcutInstaller shortcutInstaller,
        string launcherPath,
        string shortcutPath,
        string? transactionGatePath = null)
    {
        _loadManifest = loadManifest ?? throw new ArgumentNullException(nameof(loadManifest));
        _downloadVerifiedArtifact = downloadVerifiedArtifact ?? throw new ArgumentNullException(nameof(downloadVerifiedArtifact));
        _shortcutInstaller = shortcutInstaller ?? throw new ArgumentNullException(nameof(shortcutInstaller));
        _launcherPath = RequireAbsoluteFilePath(launcherPath, ".exe", nameof(launcherPath));
        _shortcutPath = RequireAbsoluteFilePath(shortcutPath, ".lnk", nameof(shortcutPath));
        // With no gate path given, the lock goes next to the launcher, e.g.
        // C:\Apps\RalsaVex\Bootstrapper.exe gives C:\Apps\RalsaVex\self-update-transaction.lock.
        _transactionGatePath = RequireAbsoluteFilePath(
            transactionGatePath ?? Path.Combine(Path.GetDirectoryName(_launcherPath)!, "self-update-transaction.lock"),
            ".lock",
            nameof(transactionGatePath));
    }

    public async Task<BootstrapperMigrationResult> EnsureInstalledAsync(CancellationToken cancellationToken = default)
    {
        var manifest = await _loadManifest(cancellationToken).ConfigureAwait(false);
        var artifact = manifest.Bootstrapper
            ?? throw new InvalidDataException("The verified update manifest has no Bootstrapper artifact.");
        // Descriptor checks run before the gate is taken, so a bad manifest fails without touching
        // the lock file.
        ValidateDescriptor(manifest, artifact);

        // The lock stays held until this method returns, which covers the download and the
        // shortcut install.
        using var transactionGate = BootstrapperMigrationTransactionGate.Acquire(_transactionGatePath);
        // True when the launcher is missing or differs from the descriptor in size or hash; in
        // either case it is replaced.
        var launcherUpdated = !await HasMatchingArtifactAsync(_launcherPath, artifact, cancellationToken).ConfigureAwait(false);
        if (launcherUpdated)
        {
            RejectDowngradeOverNewerLauncher(_launcherPath, artifact.Version);
            await _downloadVerifiedArtifact(artifact, artifact.Version, _launcherPath, cancellationToken)
                .ConfigureAwait(false);
            // The promoted file is hashed again, so the reported success depends on what is
            // actually on disk rather than only on the downloader.
            if (!await HasMatchingArtifactAsync(_launcherPath, artifact, cancellationToken).ConfigureAwait(false))
            {
                throw new UpdateSecurityException("The promoted Bootstrapper does not match its signed descriptor.");
            }
        }

        // The shortcut is rewritten on every run, including runs where the launcher was already
        // current.
        await _shortcutInstaller.InstallAsync(_shortcutPath, _launcherPath, cancellationToken).ConfigureAwait(false);
        return new BootstrapperMigrationResult(artifact.Version, launcherUpdated, _launcherPath, _shortcutPath);
    }

    /// <summary>
    /// Throws only when a readable installed version is strictly newer than the offered one. A
    /// missing file, or a FileVersion that is blank or not a plain dotted version, allows the
    /// overwrite.
    /// </summary>
    private static void RejectDowngradeOverNewerLauncher(string launcherPath, string offeredVersionText)
    {
        if (!File.Exists(launcherPath))
        {
            return;
        }

        string? installedText;
        try
        {
            installedText = FileVersionInfo.GetVersionInfo(launcherPath).FileVersion;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new UpdateSecurityException("The installed Bootstrapper version could not be inspected safely.", exception);
        }

        if (string.IsNullOrWhiteSpace(installedText) || !Version.TryParse(installedText, out var installed))
        {
            return;
        }

        if (!Version.TryParse(offeredVersionText, out var offered))
        {
            throw new UpdateSecurityException("The offered Bootstrapper version is invalid.");
        }

        if (NormalizeVersion(installed) > NormalizeVersion(offered))
        {
            throw new UpdateSecurityException("A newer Bootstrapper is already installed; migration will not overwrite it.");
        }
    }

    /// <summary>
    /// Maps an absent Build or Revision (-1) to 0 so that two-part and four-part versions compare
    /// equal.
    /// </summary>
    private static Version NormalizeVersion(Version version) =>
        new(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));

    /// <summary>
    /// Requires a parseable artifact version of at least 1.3.0 and at least the manifest's
    /// MinBootstrapperVersion. A missing or unparseable minimum also rejects the artifact. The
    /// artifact is then passed to the shared release-artifact validator under the Bootstrapper
    /// labels.
    /// </summary>
    private static void ValidateDescriptor(Manifest manifest, SignedArtifactInfo artifact)
    {
        if (!Version.TryParse(artifact.Version, out var artifactVersion) || artifactVersion < MinimumMigratedVersion)
        {
            throw new UpdateSecurityException($"Bootstrapper {MinimumMigratedVersion} or newer is required for migration.");
        }

        if (!Version.TryParse(manifest.MinBootstrapperVersion, out var minimumBootstrapper) || artifactVersion < minimumBootstrapper)
        {
            throw new UpdateSecurityException("The offered Bootstrapper does not satisfy the signed minimum version.");
        }

        ManifestPackageResolver.ValidatePublicReleaseArtifact(
            artifact,
            artifact.Version,
            "Bootstrapper",
            manifest.ReleaseId,
            "bootstrapper");
    }

    /// <summary>
    /// Returns false for a missing file or a size mismatch, so the caller downloads. A directory or
    /// reparse point at the path throws instead. Hashing runs only when the sizes already agree.
    /// </summary>
    private static async Task<bool> HasMatchingArtifactAsync(
        string path,
        SignedArtifactInfo artifact,
        CancellationToken cancellationToken)
    {
        FileAttributes attributes;
        try
        {
            attributes = File.GetAttributes(path);
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }

        // A reparse point or directory here is refused outright rather than treated as a mismatch,
        // so the download never writes through a link.
        if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
        {
            throw new UpdateSecurityException("The Bootstrapper destination is not a regular non-reparse file.");
        }

        var info = new FileInfo(path);
        if (info.Length != artifact.SizeBytes)
        {
            return false;
        }

        await using var input = new FileStream(
            info.FullName,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 128 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        var actual = await SHA256.HashDataAsync(input, cancellationToken).ConfigureAwait(false);
        // Lengths are checked again after hashing. A difference at this point is reported as a
        // change during verification, not as an ordinary mismatch.
        if (input.Length != artifact.SizeBytes || info.Length != artifact.SizeBytes)
        {
            throw new UpdateSecurityException("The installed Bootstrapper changed while it was verified.");
        }

        byte[] expected;
        try
        {
            // Odd-length or non-hex text throws FormatException, which is rewrapped. A valid hex
            // string of the wrong length decodes fine, and the comparison below then returns
            // false.
            expected = Convert.FromHexString(artifact.Sha256);
        }
        catch (FormatException exception)
        {
            throw new UpdateSecurityException("The Bootstrapper descriptor SHA-256 is invalid.", exception);
        }

        // FixedTimeEquals returns false when the two arrays differ in length and otherwise
        // compares every byte.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    /// <summary>
    /// GetFullPath resolves a relative path against the current directory, so a relative input is
    /// accepted once it has a full form. The extension check ignores case, so "Setup.EXE" passes
    /// for ".exe". Null or whitespace throws ArgumentException.
    /// </summary>
    private static string RequireAbsoluteFilePath(string path, string requiredExtension, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path, parameterName);
        var full = Path.GetFullPath(path);
        if (!Path.IsPathFullyQualified(full) ||
            !string.Equals(Path.GetExtension(full), requiredExtension, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"The path must be an absolute {requiredExtension} file path.", parameterName);
        }

        return full;
    }
}

/// <summary>
/// LauncherUpdated is true when a download happened in this call. Version is the descriptor's text,
/// not the installed file's.
/// </summary>
public sealed record BootstrapperMigrationResult(
    string Version,
    bool LauncherUpdated,
    string LauncherPath,
    string ShortcutPath);

/// <summary>
/// Builds the shortcut in a private temporary folder, checks and hashes it, and passes the length
/// and hash to VerifiedFilePromotion together with the final destination.
/// </summary>
internal sealed class AtomicBootstrapperShortcutInstaller : IBootstrapperShortcutInstaller
{
    /// <summary>
    /// Upper bound of 1 MiB (1,048,576 bytes) for a generated shortcut; an empty file is also
    /// rejected.
    /// </summary>
    private const long MaximumShortcutBytes = 1024 * 1024;
    private readonly IShellLinkFileFactory _shortcutFactory;

    public AtomicBootstrapperShortcutInstaller(IShellLinkFileFactory shortcutFactory)
    {
        _shortcutFactory = shortcutFactory ?? throw new ArgumentNullException(nameof(shortcutFactory));
    }

    public async Task InstallAsync(string shortcutPath, string targetPath, CancellationToken cancellationToken)
    {
        var fullShortcutPath = Path.GetFullPath(shortcutPath);
        var fullTargetPath = Path.GetFullPath(targetPath);
        // The target must already exist because the shortcut takes its path, working directory and
        // icon from it.
        if (!File.Exists(fullTargetPath) ||
            !string.Equals(Path.GetExtension(fullShortcutPath), ".lnk", StringComparison.OrdinalIgnoreCase))
        {
            throw new UpdateSecurityException("The Bootstrapper shortcut target or destination is invalid.");
        }

        // A fresh uniquely named directory per call, so the fixed staged file name cannot collide
        // between runs.
        var stagingDirectory = Directory.CreateTempSubdirectory("fxre-shortcut-");
        var stagedShortcut = Path.Combine(stagingDirectory.FullName, "RalsaVex Setup.lnk");
        try
        {
            _shortcutFactory.Create(stagedShortcut, fullTargetPath);
            var attributes = File.GetAttributes(stagedShortcut);
            var staged = new FileInfo(stagedShortcut);
            if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 ||
                staged.Length is <= 0 or > MaximumShortcutBytes)
            {
                throw new UpdateSecurityException("The generated Bootstrapper shortcut is not a bounded regular file.");
            }

            await using var input = new FileStream(
                staged.FullName,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 32 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            // Lowercase hex of the staged bytes, passed on with the length to promotion.
            var sha256 = Convert.ToHexString(await SHA256.HashDataAsync(input, cancellationToken).ConfigureAwait(false))
                .ToLowerInvariant();
            await VerifiedFilePromotion.PromoteAsync(
                staged.FullName,
                fullShortcutPath,
                staged.Length,
                sha256,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Cleanup removes the staged file and its folder unless either has become a reparse
            // point. Directory.Delete here is non-recursive, and any cleanup failure is ignored so
            // it does not replace the outcome of the try block.
            try
            {
                if (File.Exists(stagedShortcut) &&
                    (File.GetAttributes(stagedShortcut) & FileAttributes.ReparsePoint) == 0)
                {
                    File.Delete(stagedShortcut);
                }

                if (stagingDirectory.Exists &&
                    (stagingDirectory.Attributes & FileAttributes.ReparsePoint) == 0)
                {
                    stagingDirectory.Delete();
                }
            }
            catch
            {
            }
        }
    }
}

/// <summary>
/// Creates a .lnk file through the Windows Shell COM link object and saves it with IPersistFile.
/// </summary>
internal sealed class WindowsShellLinkFileFactory : IShellLinkFileFactory
{
    public void Create(string path, string targetPath)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Windows Shell Links require Windows.");
        }

        IShellLinkW? link = null;
        try
        {
            // Activates the COM class for this CLSID; the instance is cast to IShellLinkW, and the
            // cast fails if the interface is unsupported.
            var type = Type.GetTypeFromCLSID(new Guid("00021401-0000-0000-C000-000000000046"), throwOnError: true)!;
            link = (IShellLinkW?)Activator.CreateInstance(type)
                ?? throw new COMException("Could not create the Windows Shell Link object.");
            ThrowIfFailed(link.SetPath(targetPath), "set shortcut target");
            // Working directory becomes the target's folder, and the icon is index 0 inside the
            // target executable.
            ThrowIfFailed(link.SetWorkingDirectory(Path.GetDirectoryName(targetPath)!), "set shortcut working directory");
            ThrowIfFailed(link.SetDescription("RalsaVex secure update launcher"), "set shortcut description");
            ThrowIfFailed(link.SetIconLocation(targetPath, 0), "set shortcut icon");
            ((IPersistFile)link).Save(path, true);
        }
        finally
        {
            // Releases every runtime reference to the COM object, on both success and failure.
            if (link is not null && Marshal.IsComObject(link))
            {
                Marshal.FinalReleaseComObject(link);
            }
        }
    }

    /// <summary>
    /// An HRESULT with its high severity bit set is negative as an int. For example E_FAIL
    /// (0x80004005) is a failure, while S_OK and S_FALSE are not.
    /// </summary>
    private static void ThrowIfFailed(int hresult, string operation)
    {
        if (hresult < 0)
        {
            throw new COMException($"Could not {operation}.", hresult);
        }
    }

    /// <summary>
    /// COM calls this interface by vtable slot, so members must stay in native order, unused ones
    /// included. Reordering or removing any of them would make SetPath and the other calls hit the
    /// wrong slot.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        [PreserveSig]
        int GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int maximumCharacters, IntPtr findData, uint flags);

        [PreserveSig]
        int GetIDList(out IntPtr itemIdList);

        [PreserveSig]
        int SetIDList(IntPtr itemIdList);

        [PreserveSig]
        int GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder description, int maximumCharacters);

        [PreserveSig]
        int SetDescription([MarshalAs(UnmanagedType.LPWStr)] string description);

        [PreserveSig]
        int GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder directory, int maximumCharacters);

        [PreserveSig]
        int SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);

        [PreserveSig]
        int GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments, int maximumCharacters);

        [PreserveSig]
        int SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);

        [PreserveSig]
        int GetHotkey(out short hotkey);

        [PreserveSig]
        int SetHotkey(short hotkey);

        [PreserveSig]
        int GetShowCmd(out int showCommand);

        [PreserveSig]
        int SetShowCmd(int showCommand);

        [PreserveSig]
        int GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int maximumCharacters, out int iconIndex);

        [PreserveSig]
        int SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int iconIndex);

        [PreserveSig]
        int SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);

        [PreserveSig]
        int Resolve(IntPtr windowHandle, uint flags);

        [PreserveSig]
        int SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
    }
}

/// <summary>
/// Turns an exclusively opened lock file into a cross-process gate. While the returned stream is
/// open, another attempt fails and is reported as an active transaction.
/// </summary>
internal static class BootstrapperMigrationTransactionGate
{
    internal static FileStream Acquire(string transactionGatePath)
    {
        var fullPath = Path.GetFullPath(transactionGatePath);
        var directory = Path.GetDirectoryName(fullPath)
            ?? throw new UpdateSecurityException("The Bootstrapper transaction gate has no parent directory.");
        if (!Path.IsPathFullyQualified(fullPath) ||
            !string.Equals(Path.GetExtension(fullPath), ".lock", StringComparison.OrdinalIgnoreCase))
        {
            throw new UpdateSecurityException("The Bootstrapper transaction gate path is invalid.");
        }

        // The first pass creates missing folders and requires each one to be a real directory
        // before the lock file is opened.
        EnsureRegularDirectoryChain(directory, createMissing: true);
        if (File.Exists(fullPath) &&
            (File.GetAttributes(fullPath) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
        {
            throw new UpdateSecurityException("The Bootstrapper transaction gate is not a regular file.");
        }

        FileStream? stream = null;
        try
        {
            // FileShare.None makes the open fail while another process holds the gate.
            // OpenOrCreate lets a leftover lock file be reused.
            stream = new FileStream(
                fullPath,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None,
                bufferSize: 1,
                FileOptions.WriteThrough);
            // The second pass creates nothing and checks that the folders and the file were not
            // swapped for links while the file was being opened.
            EnsureRegularDirectoryChain(directory, createMissing: false);
            if ((File.GetAttributes(fullPath) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            {
                throw new UpdateSecurityException("The Bootstrapper transaction gate changed unexpectedly.");
            }

            // Ownership passes to the caller by clearing the local, so the finally block disposes
            // the stream only when validation failed.
            var owned = stream;
            stream = null;
            return owned;
        }
        catch (UpdateSecurityException)
        {
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new UpdateSecurityException("A Bootstrapper self-update transaction is already active.", exception);
        }
        finally
        {
            stream?.Dispose();
        }
    }

    /// <summary>
    /// Walks from the root down through each segment, e.g. C:\Apps\RalsaVex checks C:\Apps and then
    /// C:\Apps\RalsaVex. Each segment must be a directory with no reparse point; the root itself is
    /// not inspected.
    /// </summary>
    private static void EnsureRegularDirectoryChain(string absoluteDirectory, bool createMissing)
    {
        var absolute = Path.GetFullPath(absoluteDirectory);
        var root = Path.GetPathRoot(absolute);
        if (root is null)
        {
            throw new UpdateSecurityException("The Bootstrapper transaction gate has no filesystem root.");
        }

        var current = root;
        var relative = absolute[root.Length..];
        foreach (var segment in relative.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            FileAttributes attributes;
            try
            {
                if (!Directory.Exists(current))
                {
                    if (!createMissing)
                    {
                        throw new DirectoryNotFoundException("The transaction gate directory does not exist.");
                    }

                    Directory.CreateDirectory(current);
                }

                attributes = File.GetAttributes(current);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or FileNotFoundException or DirectoryNotFoundException)
            {
                throw new UpdateSecurityException("The Bootstrapper transaction gate directory is unavailable.", exception);
            }

            if ((attributes & FileAttributes.Directory) == 0 ||
                (attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new UpdateSecurityException("The Bootstrapper transaction gate directory chain is unsafe.");
            }
        }
    }
}
