using System;
using System.Collections.Generic;
using System.Linq;

namespace RalsaVex.Desktop.Services;

/// <summary>What each install mode means for a portable installation.</summary>
public static class PortableModePolicy
{
    /// <summary>
    /// Partner (IB) modes run on the partner's fixed server; every other mode may use a broker's
    /// MT5 base (or the built-in one).
    /// </summary>
    public static bool UsesCustomBase(string modeId) => !UsesPartnerServer(modeId);

    public static bool UsesPartnerServer(string modeId)
        => string.Equals(modeId, "demo-ib", StringComparison.OrdinalIgnoreCase)
        || string.Equals(modeId, "live-ib", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The licence whose cloud-set rights apply: in the full (real) mode the listed licence with
    /// the entered access id; otherwise none (default), as no licence list is loaded for them.
    /// </summary>
    public static T LicenseForCloudSets<T>(string modeId, IReadOnlyList<T> licenses, Func<T, string?> accessIdOf, string? accessId)
    {
        if (!string.Equals(modeId, "full", StringComparison.OrdinalIgnoreCase)
            || licenses is null || string.IsNullOrWhiteSpace(accessId))
            return default!;
        return licenses.FirstOrDefault(l =>
            string.Equals(accessIdOf(l)?.Trim(), accessId.Trim(), StringComparison.OrdinalIgnoreCase))!;
    }
}
