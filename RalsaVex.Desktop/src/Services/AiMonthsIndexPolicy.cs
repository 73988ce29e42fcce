/*
 * Checks a deserialized AI-model month index before anything from it is used. The index must hold
 * between 1 and 240 months. Each month needs a unique YYYY-MM ID, a plain .zip file name, and an
 * artifact URL whose last path segment equals that file name. ValidateMonthId applies the same
 * month-ID rule on its own, for callers that build paths from an ID.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace RalsaVex.Desktop.Services;

internal static partial class AiMonthsIndexPolicy
{
    private const int MaxMonths = 240;

    public static void Validate(Models.AiMonthsIndex? model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (model.Months is not { Count: >= 1 and <= MaxMonths })
            throw new InvalidDataException("AI-model month inventory is empty or oversized.");

        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var month in model.Months)
        {
            // IDs are compared ordinally, so only exact-string repeats count as duplicates. A null
            // entry also fails here.
            if (month is null || !IsSafeMonthId(month.Id) || !ids.Add(month.Id))
                throw new InvalidDataException("AI-model month ID is invalid or duplicated.");
            if (!IsSafePublicBasename(month.File) ||
                !month.File.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("AI-model month file name is invalid.");
            // Binds the listed file name to the signed artifact: the last segment of the absolute
            // URL must equal File exactly, including case.
            if (month.Artifact is null
                || !Uri.TryCreate(month.Artifact.Url, UriKind.Absolute, out var artifactUri)
                || !string.Equals(Path.GetFileName(artifactUri.AbsolutePath), month.File, StringComparison.Ordinal))
                throw new InvalidDataException("AI-model month file name is not bound to its signed artifact.");
        }
    }

    public static string ValidateMonthId(string? value)
    {
        if (!IsSafeMonthId(value))
            throw new InvalidDataException("AI-model month ID is invalid.");
        return value!;
    }

    private static bool IsSafeMonthId(string? value) =>
        value is not null && MonthIdRegex().IsMatch(value);

    /// <summary>
    /// Allows only ASCII letters, digits, '-', '.' and '_', up to 192 characters and starting with
    /// a letter or digit. Names with path separators or a leading dot fail.
    /// </summary>
    private static bool IsSafePublicBasename(string? value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 192 || !char.IsAsciiLetterOrDigit(value[0]))
            return false;
        return value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');
    }

    /// <summary>
    /// Four digits, a hyphen, then a month from 01 through 12. For example, 1999-13 and 1999-1 both
    /// fail.
    /// </summary>
    [GeneratedRegex("^[0-9]{4}-(?:0[1-9]|1[0-2])$", RegexOptions.CultureInvariant)]
    private static partial Regex MonthIdRegex();
}
