namespace RalsaVex.Desktop.Services;

/// <summary>
/// Decides whether the signed-in account may download Cryptology AI <em>Support &amp; Analysis Data</em>.
///
/// This is a client-side pre-filter only: the server still decides entitlement. It exists to explain
/// a decline and to hide the download affordance for accounts that are not covered.
///
/// Entitled when:
/// <list type="bullet">
/// <item>any license row is a universal licence, or</item>
/// <item>a license row's slug OR API name is one of the Cryptology identifiers.</item>
/// </list>
/// </summary>
public static class CryptoDataGate
{
    // ── Short-lived cache ────────────────────────────────────────────────────────
    // The answer is cached for ten minutes, keyed by the access token: the token is compared
    // inside the lock against the key of the cached entry, so switching accounts cannot read
    // account A's answer back for account B.
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(10);

    private static readonly object Sync = new();
    private static DateTime _checkedUtc = DateTime.MinValue;
    private static string _checkedToken = "";
    private static bool _cachedCovered;

    // "Cannot read" (no token, or a failed fetch) maps to false, and a failed fetch is NOT
    // cached, so a transient error is retried on the next call rather than believed for ten minutes.
    public static async Task<bool> HasCryptoLicenseAsync(CancellationToken ct = default)
    {
        var auth = AuthState.Instance;
        // Returns without any network call, and without touching the cache, when there is no
        // token.
        if (!auth.IsAuthenticated || string.IsNullOrWhiteSpace(auth.AccessToken)) { return false; }

        var token = auth.AccessToken;
        lock (Sync)
        {
            // The cache hit needs both the same token and a fresh timestamp. A refreshed token
            // misses even for the same account.
            if (_checkedToken == token && DateTime.UtcNow - _checkedUtc < CacheTtl)
            { return _cachedCovered; }
        }

        // The lock is released during the fetch, so concurrent callers may both fetch. The last
        // writer wins, which is harmless because the answer is per token.
        try
        {
            using var api = new UserLicensesApi();
            var licenses = await api.FetchLicensesAsync(token, ct).ConfigureAwait(false);
            var covered = licenses.Any(CoversCryptology);

            lock (Sync)
            {
                _checkedToken = token;
                _checkedUtc = DateTime.UtcNow;
                _cachedCovered = covered;
            }

            return covered;
        }
        catch
        {
            // Any failure closes the affordance; the server remains the authority on entitlement.
        }
        return false;
    }

    /// <summary>
    /// The per-record coverage rule: a universal licence, or a slug / API name that is one of the
    /// Cryptology identifiers.
    ///
    /// Public static so it can be tested directly with a constructed
    /// <see cref="UserLicenseDto"/> (no network, no auth state) and so stays the single
    /// definition <see cref="HasCryptoLicenseAsync"/> applies.
    /// </summary>
    public static bool CoversCryptology(UserLicenseDto lic) =>
        lic.IsUniversal || MatchesCryptology(lic.ProductSlug) || MatchesCryptology(lic.ProductApiName);

    // Exact identifiers that mean "Cryptology AI"; deliberately no substring or prefix match.
    private static bool MatchesCryptology(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        // Only surrounding whitespace is forgiven; internal spacing must match exactly.
        var trimmed = value.Trim();
        return trimmed.Equals("cryptology-ai", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("cryptology", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Cryptology AI", StringComparison.OrdinalIgnoreCase);
    }
}
