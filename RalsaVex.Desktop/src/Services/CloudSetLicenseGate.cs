using System;
using System.Collections.Generic;
using System.Linq;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Pure license gate for cloud sets.
///
/// <c>Best</c> is unlocked only by the license's <c>cloud_set_best_enabled</c> flag, never by the
/// paid-set whitelist. Any other set is allowed when the license lists no paid sets, otherwise
/// only when its name is listed (trimmed, case-insensitive).
/// </summary>
public static class CloudSetLicenseGate
{
    public static bool IsAllowed(bool cloudSetBestEnabled,
        IReadOnlyCollection<string>? allowedCloudSets, string setName)
    {
        // "Best" is compared without trimming, so " Best" goes through the whitelist path instead.
        if (string.Equals(setName, "Best", StringComparison.OrdinalIgnoreCase))
            return cloudSetBestEnabled;
        // A null or empty whitelist opens every set other than Best.
        if (allowedCloudSets is null || allowedCloudSets.Count == 0)
            return true; // the license enumerates no paid sets
        return allowedCloudSets.Any(s =>
            string.Equals(s?.Trim(), setName?.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The FIRST license whose access id equals <paramref name="wanted"/> (trimmed,
    /// case-insensitive). A blank <paramref name="wanted"/> matches nothing.
    /// </summary>
    public static T? FindByAccessId<T>(IEnumerable<T> licenses, Func<T, string?> accessId, string wanted) where T : class
    {
        // This guard stops a blank wanted value from matching licenses whose access id is blank.
        if (string.IsNullOrWhiteSpace(wanted)) return null;
        return licenses.FirstOrDefault(l =>
            string.Equals(accessId(l)?.Trim(), wanted.Trim(), StringComparison.OrdinalIgnoreCase));
    }
}
