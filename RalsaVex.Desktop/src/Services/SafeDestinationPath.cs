using System.IO;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Resolves paths that the installer writes or deletes so that they stay under a chosen root and
/// never pass through a link (reparse point). Relative paths may use either separator; every
/// segment must be a plain name (no "..", ".", drive or stream syntax). All methods return full
/// paths and throw <see cref="InvalidDataException"/> when a path breaks these rules.
/// </summary>
public static class SafeDestinationPath
{
    private static readonly char[] Separators = { '\\', '/' };

    /// <summary>The full path of a directory root, created when missing.</summary>
    public static string PrepareDirectoryRoot(string directory)
    {
        var root = FullRoot(directory);
        AssertExistingChainIsNonReparse(root);
        Directory.CreateDirectory(root);
        AssertExistingChainIsNonReparse(root);
        return root;
    }

    /// <summary>The full path of a directory root that must already exist.</summary>
    public static string PrepareExistingDirectoryRoot(string directory)
    {
        var root = FullRoot(directory);
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException($"Directory '{root}' does not exist.");
        AssertExistingChainIsNonReparse(root);
        return root;
    }

    /// <summary>The full path of a file under <paramref name="root"/>, with its parent folders
    /// created. An existing target must be a regular file.</summary>
    public static string PrepareFile(string root, string relativePath)
    {
        var path = ResolveUnderRoot(root, relativePath);
        var parent = Path.GetDirectoryName(path)!;
        AssertExistingChainIsNonReparse(parent);
        Directory.CreateDirectory(parent);
        AssertExistingChainIsNonReparse(path);
        if (Directory.Exists(path))
            throw new InvalidDataException("The destination is a directory.");
        return path;
    }

    /// <summary>The full path of an existing regular file under <paramref name="root"/>.</summary>
    public static string ResolveExistingFile(string root, string relativePath)
    {
        var path = ResolveUnderRoot(root, relativePath);
        if (!File.Exists(path))
            throw new FileNotFoundException("The file does not exist.", path);
        AssertExistingChainIsNonReparse(path);
        return path;
    }

    /// <summary>Joins a validated relative path to the root; nothing on disk is touched.</summary>
    public static string ResolveUnderRoot(string root, string relativePath)
    {
        var fullRoot = FullRoot(root);
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
            throw new InvalidDataException("The relative path is empty or rooted.");

        var segments = relativePath.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0 || segments.Any(s => !IsPlainSegment(s)))
            throw new InvalidDataException("The relative path contains an unsafe segment.");

        var path = Path.GetFullPath(Path.Combine(new[] { fullRoot }.Concat(segments).ToArray()));
        var rootWithSeparator = Path.EndsInDirectorySeparator(fullRoot) ? fullRoot : fullRoot + Path.DirectorySeparatorChar;
        if (!path.StartsWith(rootWithSeparator, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new InvalidDataException("The path escapes its root.");
        return path;
    }

    /// <summary>Throws when the path or any existing folder above it is a link.</summary>
    public static void AssertExistingChainIsNonReparse(string path)
    {
        var current = Path.GetFullPath(path);
        while (!string.IsNullOrEmpty(current))
        {
            FileSystemInfo info = Directory.Exists(current) ? new DirectoryInfo(current) : new FileInfo(current);
            if (info.Exists && (info.Attributes.HasFlag(FileAttributes.ReparsePoint) || info.LinkTarget is not null))
                throw new InvalidDataException($"The path '{current}' passes through a link.");
            current = Path.GetDirectoryName(current);
        }
    }

    private static string FullRoot(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
            throw new InvalidDataException("The root directory is empty.");
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
    }

    private static bool IsPlainSegment(string segment) =>
        segment is not ("." or "..")
        && segment.Trim().Length > 0
        && segment.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && !segment.Contains(':');
}
