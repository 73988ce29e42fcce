/*
 * Decides whether a URI may be fetched for a given kind of update resource. Every URI must be
 * absolute HTTPS to the canonical host on the default port, with no user info, query or fragment.
 * After that, the kind chooses the path rule: the fixed manifest paths, the two index paths, or
 * the six-segment release layout enforced by IsCanonicalReleasePath. EnsureAllowedUpdateUri turns
 * a false result into UpdateSecurityException.
 */
namespace RalsaVex.UpdateContract;

public enum UpdateResourceKind
{
    Manifest,
    ManifestSignature,
    Artifact,
    ArtifactSignature,
    Index,
    IndexSignature,
}

public static class UpdateEndpoints
{
    /// <summary>
    /// Compared against Uri.IdnHost, so an internationalized host is matched in its punycode form.
    /// </summary>
    public const string CanonicalHost = "updates.vendor.example";

    public static readonly Uri CanonicalManifestUri =
        new("https://updates.vendor.example/v2/channels/stable/manifest.json");
    public static readonly Uri CanonicalManifestSignatureUri =
        new("https://updates.vendor.example/v2/channels/stable/manifest.json.sig");
    public static readonly Uri SetsIndexUri =
        new("https://updates.vendor.example/v2/indexes/sets/index.json");
    public static readonly Uri AiModelsIndexUri =
        new("https://updates.vendor.example/v2/indexes/ai-models/index.json");

    /// <summary>
    /// Compared case-insensitively, so "SETUP.EXE" passes the extension check.
    /// </summary>
    private static readonly HashSet<string> ReleaseExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".bin", ".csv", ".dll", ".ex4", ".ex5", ".exe", ".json", ".onnx",
        ".png", ".jpg", ".jpeg", ".set", ".sig", ".tpl", ".webp", ".zip",
    };

    public static bool IsAllowedUpdateUri(Uri? uri, UpdateResourceKind kind)
    {
        if (uri is null
            || !uri.IsAbsoluteUri
            || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(uri.IdnHost, CanonicalHost, StringComparison.OrdinalIgnoreCase)
            || !uri.IsDefaultPort
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Fragment)
            || !string.IsNullOrEmpty(uri.Query))
        {
            return false;
        }

        var path = uri.AbsolutePath;
        return kind switch
        {
            UpdateResourceKind.Manifest =>
                string.Equals(path, "/v2/channels/stable/manifest.json", StringComparison.Ordinal),
            UpdateResourceKind.ManifestSignature =>
                string.Equals(path, "/v2/channels/stable/manifest.json.sig", StringComparison.Ordinal),
            UpdateResourceKind.Artifact => IsCanonicalReleasePath(path),
            UpdateResourceKind.ArtifactSignature =>
                path.EndsWith(".sig", StringComparison.Ordinal)
                && IsCanonicalReleasePath(path),
            UpdateResourceKind.Index =>
                IsCanonicalIndexPath(path)
                || IsCanonicalReleasePath(path),
            UpdateResourceKind.IndexSignature =>
                path.EndsWith(".sig", StringComparison.Ordinal)
                && (IsCanonicalIndexPath(path[..^4]) || IsCanonicalReleasePath(path)),
            _ => false,
        };
    }

    public static void EnsureAllowedUpdateUri(Uri? uri, UpdateResourceKind kind)
    {
        if (!IsAllowedUpdateUri(uri, kind))
        {
            throw new UpdateSecurityException(
                $"Update URI is outside the allowed {kind} origin/path policy.");
        }
    }

    /// <summary>
    /// Rejects backslashes, empty segments ("//"), "." and ".." segments, and percent-encoded slash
    /// or backslash in either letter case. This ensures the later segment split sees the real path
    /// structure.
    /// </summary>
    private static bool HasNoUnsafePathSegment(string path)
    {
        if (path.Contains('\\', StringComparison.Ordinal)
            || path.Contains("//", StringComparison.Ordinal))
        {
            return false;
        }

        return !path.Split('/', StringSplitOptions.RemoveEmptyEntries).Any(segment =>
            segment is "." or ".." || segment.Contains("%2f", StringComparison.OrdinalIgnoreCase)
            || segment.Contains("%5c", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsCanonicalIndexPath(string path) =>
        string.Equals(path, SetsIndexUri.AbsolutePath, StringComparison.Ordinal)
        || string.Equals(path, AiModelsIndexUri.AbsolutePath, StringComparison.Ordinal);

    private static bool IsCanonicalReleasePath(string path)
    {
        if (!HasNoUnsafePathSegment(path))
        {
            return false;
        }

        // Example: "/releases/app/win-x64/stable/0123456789abcdef/setup.exe" splits into six
        // parts: "releases", three slugs, a 16-character hex segment and a file name.
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 6
            || !string.Equals(parts[0], "releases", StringComparison.Ordinal)
            || !IsSafeSlug(parts[1])
            || !IsSafeSlug(parts[2])
            || !IsSafeSlug(parts[3])
            || parts[4].Length != 16
            || !parts[4].All(value => value is >= '0' and <= '9' or >= 'a' and <= 'f')
            || !IsSafeFileName(parts[5]))
        {
            return false;
        }

        // Path.GetExtension takes the text from the last '.', so "setup.tar.zip" yields ".zip". A
        // name without a dot yields an empty string, which is not in the set.
        return ReleaseExtensions.Contains(Path.GetExtension(parts[5]));
    }

    /// <summary>
    /// A slug must start with a letter or digit, so a leading '.', '-' or '_' is refused. Length is
    /// 1 to 96 characters.
    /// </summary>
    private static bool IsSafeSlug(string value) =>
        value.Length is >= 1 and <= 96
        && char.IsAsciiLetterOrDigit(value[0])
        && value.All(character => char.IsAsciiLetterOrDigit(character)
            || character is '-' or '.' or '_');

    /// <summary>
    /// Same character rule as IsSafeSlug, but file names may be up to 192 characters.
    /// </summary>
    private static bool IsSafeFileName(string value) =>
        value.Length is >= 1 and <= 192
        && char.IsAsciiLetterOrDigit(value[0])
        && value.All(character => char.IsAsciiLetterOrDigit(character)
            || character is '-' or '.' or '_');
}
