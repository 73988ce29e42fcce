/*
 * Fetches the signed release manifest, follows its SET index descriptor through the verified
 * downloader, and returns the index only after binding and content checks pass. LoadAsync requires
 * the descriptor, the index and its package to carry the manifest's release sequence and release
 * id. It parses the bytes with strict options, validates the package as a public release artifact,
 * and finally runs SetsIndexPolicy; any failed check throws InvalidDataException. SetsIndexPolicy
 * bounds inventory sizes and restricts identifiers, folder names and display text to narrow
 * character sets. Its two public validators let other code check a single folder name or key.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalsaVex.Desktop.Models;
using RalsaVex.UpdateContract;

namespace RalsaVex.Desktop.Services;

public sealed class SetsCatalogClient
{
    public async Task<SetsIndex> LoadAsync(CancellationToken ct)
    {
        var manifest = await _manifestClient.LoadAsync(ct);
        if (manifest.Indexes?.Sets is not { } sets)
        {
            throw new InvalidDataException("Signed SET index descriptor is missing.");
        }

        // The sequence is formatted with the invariant culture and compared ordinally, so sequence
        // 1042 requires a descriptor version of exactly "1042", and "01042" fails.
        var expectedSequence = manifest.ReleaseSequence.ToString(
            CultureInfo.InvariantCulture);
        if (!string.Equals(sets.Version, expectedSequence, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "SET index descriptor version is not bound to the current release sequence.");
        }

        // Verification happens inside the downloader before any parsing, with the descriptor
        // version and the Index kind passed along.
        var bytes = await _downloads.DownloadVerifiedBytesAsync(
            sets, sets.Version, UpdateResourceKind.Index, ct);
        SetsIndex index;
        try
        {
            // A JSON literal null deserializes to null and is reported as empty. A JsonException,
            // including one raised for unknown members under the strict options, is rewrapped as
            // invalid.
            index = JsonSerializer.Deserialize<SetsIndex>(bytes, JsonOptions)
                ?? throw new InvalidDataException("Verified SET index JSON is empty.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Verified SET index JSON is invalid.", ex);
        }

        if (index.Package is null)
        {
            throw new InvalidDataException("SET index: signed package descriptor is missing.");
        }

        // Three bindings must hold: the same release id, the same release sequence, and the
        // index's own version equal to that sequence. An index from another release is therefore
        // rejected.
        if (!string.Equals(index.ReleaseId, manifest.ReleaseId, StringComparison.Ordinal)
            || index.ReleaseSequence != manifest.ReleaseSequence
            || index.Version != manifest.ReleaseSequence)
        {
            throw new InvalidDataException("SET index is not bound to the current release identity and sequence.");
        }

        if (!string.Equals(
                index.Package.Version, expectedSequence, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "SET package version is not bound to the current release sequence.");
        }

        // The same public-artifact check the installer staging uses, labelled here for the SET
        // package.
        ManifestPackageResolver.ValidatePublicReleaseArtifact(
            index.Package, index.Package.Version, "SET package",
            manifest.ReleaseId, "sets-package");

        // Structural checks come last, after the index is known to belong to this release.
        SetsIndexPolicy.Validate(index);
        return index;
    }

    private readonly ManifestClient _manifestClient;
    private readonly SignedArtifactDownloadService _downloads;

    public SetsCatalogClient() : this(new ManifestClient(), new SignedArtifactDownloadService()) { }

    /// <summary>Lets the manifest client and the verified downloader be replaced.</summary>
    internal SetsCatalogClient(ManifestClient manifestClient, SignedArtifactDownloadService downloads)
    {
        _manifestClient = manifestClient;
        _downloads = downloads;
    }
    /// <summary>
    /// Names are case-sensitive, and trailing commas, comments and unknown members are rejected, so
    /// the verified bytes must match the model exactly.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        AllowTrailingCommas = false,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };
}

internal static class SetsIndexPolicy
{
    /// <summary>
    /// Caps on inventory size, each inclusive: 128 bots pass and 129 fail.
    /// </summary>
    private const int MaxBots = 128;
    private const int MaxMethodsPerBot = 64;
    private const int MaxCriteriaPerBot = 64;

    public static void Validate(SetsIndex model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // A null or empty bot list fails, as does a list of more than 128.
        if (model.Bots is null || model.Bots.Count is < 1 or > MaxBots)
        {
            throw new InvalidDataException("SET index bot inventory is empty or oversized.");
        }

        // The timestamp must parse under the invariant culture, and a value without an offset is
        // read as UTC.
        if (string.IsNullOrWhiteSpace(model.UpdatedUtc)
            || !DateTimeOffset.TryParse(
                model.UpdatedUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out _))
        {
            throw new InvalidDataException("SET index timestamp is invalid.");
        }

        // Ids and folder names must be unique across all bots, ignoring case, so "Trend" and
        // "trend" collide.
        var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var bot in model.Bots)
        {
            if (bot is null)
            {
                throw new InvalidDataException("SET index bot row is null.");
            }

            if (!IsSafeIdentifier(bot.Id, 64)
                || !identities.Add(bot.Id))
            {
                throw new InvalidDataException("SET index bot ID is invalid or duplicated.");
            }

            if (!IsSafeFolderName(bot.FolderName)
                || !folders.Add(bot.FolderName))
            {
                throw new InvalidDataException("SET index bot folder is invalid or duplicated.");
            }

            ValidateDisplayText(bot.DisplayName, "bot display name");
            // Each bot needs 1 to 64 methods, with codes of at most 32 characters that are unique
            // per bot, ignoring case.
            if (bot.Methods is null || bot.Methods.Count is < 1 or > MaxMethodsPerBot)
            {
                throw new InvalidDataException("SET index method inventory is empty or oversized.");
            }

            var methods = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var method in bot.Methods)
            {
                if (method is null || !IsSafeIdentifier(method.Code, 32)
                    || !methods.Add(method.Code))
                {
                    throw new InvalidDataException("SET index method code is invalid or duplicated.");
                }

                ValidateDisplayText(method.DisplayName, "method display name");
            }

            // Criteria may be empty but not null, with at most 64 per bot, each a trimmed token of
            // up to 64 characters.
            if (bot.Criteria is null || bot.Criteria.Count > MaxCriteriaPerBot)
            {
                throw new InvalidDataException("SET index criteria inventory is oversized.");
            }

            var criteria = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var criterion in bot.Criteria)
            {
                if (!IsSafeDisplayToken(criterion, 64) || !criteria.Add(criterion))
                {
                    throw new InvalidDataException("SET index criterion is invalid or duplicated.");
                }
            }
        }
    }

    /// <summary>
    /// Returns the name unchanged when it passes and throws otherwise, so callers can use it
    /// inline.
    /// </summary>
    public static string ValidateFolderName(string? value)
        => IsSafeFolderName(value)
            ? value!
            : throw new InvalidDataException("SET bot folder is invalid.");

    public static string ValidateBotKey(string? value)
        => IsSafeIdentifier(value, 64)
            ? value!
            : throw new InvalidDataException("SET destination key is invalid.");

    /// <summary>
    /// The value must start with an ASCII letter or digit and continue with letters, digits, '-' or
    /// '_'. "trend_v2" passes; "_trend" and "trend.v2" fail.
    /// </summary>
    private static bool IsSafeIdentifier(string? value, int maxLength)
        => !string.IsNullOrEmpty(value)
            && value.Length <= maxLength
            && char.IsAsciiLetterOrDigit(value[0])
            && value.All(character => char.IsAsciiLetterOrDigit(character)
                || character is '-' or '_');

    /// <summary>
    /// Allows up to 96 characters from letters, digits, space, parentheses, plus, hyphen, dot and
    /// underscore. The name must start with a letter or digit, must not end in a space or dot, must
    /// not contain "..", and must not be a reserved device name. "Trend (EURUSD)" passes; "a..b"
    /// and "nul.set" fail.
    /// </summary>
    private static bool IsSafeFolderName(string? value)
        => !string.IsNullOrEmpty(value)
            && value.Length <= 96
            && char.IsAsciiLetterOrDigit(value[0])
            && value[^1] is not ' ' and not '.'
            && !value.Contains("..", StringComparison.Ordinal)
            && !IsReservedWindowsName(value)
            && value.All(character => char.IsAsciiLetterOrDigit(character)
                || character is ' ' or '(' or ')' or '+' or '-' or '.' or '_');

    /// <summary>
    /// Rejects blank text, leading or trailing whitespace, and any control character.
    /// </summary>
    private static bool IsSafeDisplayToken(string? value, int maxLength)
        => !string.IsNullOrWhiteSpace(value)
            && value.Length <= maxLength
            && string.Equals(value, value.Trim(), StringComparison.Ordinal)
            && value.All(character => !char.IsControl(character));

    private static void ValidateDisplayText(string? value, string field)
    {
        // Display names are capped at 128 characters, the same value as the bot limit.
        if (!IsSafeDisplayToken(value, MaxBots))
        {
            throw new InvalidDataException($"SET index {field} is invalid.");
        }
    }

    private static bool IsReservedWindowsName(string value)
    {
        // Only the part before the first dot is checked, so "CON.set" is reserved. COM and LPT
        // count only with a single digit from 1 to 9, so "COM1" is reserved but "COM0" and "COM10"
        // are not.
        var stem = value.Split('.', StringSplitOptions.None)[0];
        return stem.Equals("CON", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("PRN", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("AUX", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("NUL", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("CLOCK$", StringComparison.OrdinalIgnoreCase)
            || stem.Length == 4
                && (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                    || stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
                && stem[3] is >= '1' and <= '9';
    }
}
