namespace RalsaVex.UpdateContract;

/// <summary>
/// Names that signed metadata may give for files the desktop writes: a licence file is a bare
/// file name in the terminal's Common\Files folder, and an expert path is a relative path under
/// MQL5 (for example <c>Experts\EASY Bots\Foo.ex5</c>).
/// </summary>
public static class ManifestPathPolicy
{
    private static readonly char[] Separators = { '\\', '/' };

    public static bool IsSafeLicenseFileName(string? value) =>
        !string.IsNullOrEmpty(value)
        && value.Length <= 128
        && IsSafeSegment(value);

    public static bool IsSafeExpertPath(string? value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 260 || Path.IsPathRooted(value))
            return false;

        var segments = value.Split(Separators);
        return segments.Length >= 2
            && (segments[0].Equals("Experts", StringComparison.OrdinalIgnoreCase)
                || segments[0].Equals("Indicators", StringComparison.OrdinalIgnoreCase))
            && segments.All(IsSafeSegment)
            && value.EndsWith(".ex5", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Letters, digits, spaces and <c>- _ . ( )</c>; no leading dot or space, no trailing dot or
    /// space, so "." and ".." never pass.
    /// </summary>
    private static bool IsSafeSegment(string segment) =>
        segment.Length is >= 1 and <= 128
        && char.IsAsciiLetterOrDigit(segment[0])
        && segment[^1] is not ('.' or ' ')
        && segment.All(c => char.IsAsciiLetterOrDigit(c) || c is ' ' or '-' or '_' or '.' or '(' or ')');
}
