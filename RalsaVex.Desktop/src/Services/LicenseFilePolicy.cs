namespace RalsaVex.Desktop.Services;

/// <summary>What the licence-file policy knows about one of the account's keys.</summary>
public sealed class LicenseKeyFacts
{
    public string AccessId { get; init; } = "";

    /// <summary>A paid key (real accounts allowed).</summary>
    public bool AllowReal { get; init; }

    /// <summary>The key is bound to broker servers.</summary>
    public bool BrokerLocked { get; init; }

    /// <summary>The key's expiry lies before the moment the facts were taken.</summary>
    public bool Expired { get; init; }

    public static LicenseKeyFacts From(UserLicenseDto license, DateTimeOffset now) => new()
    {
        AccessId = license.AccessId ?? "",
        AllowReal = license.AllowReal,
        BrokerLocked = license.AllowedBrokerServers is { Count: > 0 },
        Expired = DateTimeOffset.TryParse(license.ExpiresAt, out var expires) && expires <= now
    };
}

/// <summary>
/// Decides whether a licence file may be (re)written. A file that is missing or empty, or holds
/// the same key, is written; a demo key never replaces another key; any other replacement of an
/// intact key asks first, unless the file holds an expired or demo key of the same account that a
/// paid key replaces.
/// </summary>
public static class LicenseFilePolicy
{
    /// <summary>The last four characters of a key, for logs.</summary>
    public static string Tail(string? key)
    {
        var k = key?.Trim() ?? "";
        return k.Length == 0 ? "(none)" : "…" + (k.Length <= 4 ? k : k[^4..]);
    }

    public static LicenseWriteDecision Decide(string? newAccessId, string? newAccessKey, string? currentAccessId,
        IReadOnlyCollection<LicenseKeyFacts>? licenses)
    {
        if (string.IsNullOrWhiteSpace(newAccessId) || string.IsNullOrWhiteSpace(newAccessKey))
            return LicenseWriteDecision.SkipEmpty;
        if (string.IsNullOrWhiteSpace(currentAccessId) || SameKey(newAccessId, currentAccessId))
            return LicenseWriteDecision.Write;
        // No licence list for this session: written without the check.
        if (licenses == null)
            return LicenseWriteDecision.Write;

        var incoming = Find(licenses, newAccessId);
        var onDisk = Find(licenses, currentAccessId);
        if (incoming is { AllowReal: false })
            return LicenseWriteDecision.KeepExisting;
        if (incoming is { AllowReal: true, Expired: false } && onDisk is { } own && (own.Expired || !own.AllowReal))
            return LicenseWriteDecision.Write;
        return LicenseWriteDecision.AskBeforeReplacing;
    }

    /// <summary>
    /// The paid key to restore into a licence file that holds one of the account's demo keys, or
    /// null when the file is not the account's demo key or the account has no usable paid key.
    /// </summary>
    public static LicenseKeyFacts? RepairTarget(string? fileAccessId, IReadOnlyCollection<LicenseKeyFacts> allFacts,
        IReadOnlyCollection<LicenseKeyFacts> ownedFacts, bool hasEntitlement)
    {
        if (!hasEntitlement || string.IsNullOrWhiteSpace(fileAccessId))
            return null;
        var onDisk = Find(allFacts, fileAccessId);
        if (onDisk is null || onDisk.AllowReal)
            return null;
        return ownedFacts.FirstOrDefault(f => f.AllowReal && !f.Expired && !string.IsNullOrWhiteSpace(f.AccessId));
    }

    private static bool SameKey(string a, string b) =>
        string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    private static LicenseKeyFacts? Find(IEnumerable<LicenseKeyFacts> facts, string accessId) =>
        facts.FirstOrDefault(f => SameKey(f.AccessId, accessId));
}
