/*
 * Fetches the signed-in user's license rows from the v2 licenses endpoint and exposes each row as
 * a DTO with derived permission checks and display strings. FetchLicensesAsync sends no request
 * while AuthState reports no authentication. Otherwise it issues one GET on the instance's client,
 * throws on a non-success status, and unwraps the items envelope. UserLicenseDto keeps the raw
 * server fields and computes universality, symbol permission, slot counts and the masked key from
 * them on each read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Wrapper around /api/v2/user/licenses.
///
/// The server returns the license rows scoped to the authenticated user.
/// </summary>
public sealed class UserLicensesApi : IDisposable
{
    /// <summary>
    /// Each instance creates its own client with a 30-second timeout, and Dispose releases it, so
    /// callers should dispose the API when finished with it.
    /// </summary>
    private readonly HttpClient _http = AppHttpClient.CreateAuthenticated(TimeSpan.FromSeconds(30));

    /// <summary>
    /// Case-insensitive matching lets keys such as "Items" or "ITEMS" still bind to the explicitly
    /// named properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    public async Task<IReadOnlyList<UserLicenseDto>> FetchLicensesAsync(string accessToken, CancellationToken ct = default)
    {
        // Returns the shared empty array without sending a request, so callers cannot tell a
        // signed-out state apart from a user with no licenses.
        if (!AuthState.Instance.IsAuthenticated)
            return Array.Empty<UserLicenseDto>();

        // TrimEnd prevents a double slash if the base URL ever ends with one before the
        // "/v2/user/licenses" path is appended.
        var url = UrlConfig.ApiBaseUrl.TrimEnd('/') + "/v2/user/licenses";

        using var resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
        // A non-success status throws HttpRequestException here, unlike the offers API, so callers
        // must handle HTTP errors themselves.
        resp.EnsureSuccessStatusCode();

        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var envelope = await JsonSerializer.DeserializeAsync<UserLicensesEnvelope>(stream, JsonOpts, ct).ConfigureAwait(false);
        // A null envelope, a null items list and an empty list all collapse to the shared empty
        // array; otherwise the deserialized list itself is returned.
        return (envelope?.Items is { Count: > 0 }) ? envelope.Items : Array.Empty<UserLicenseDto>();
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>Envelope: the server wraps the array as {"items": [...]}.</summary>
public sealed class UserLicensesEnvelope
{
    /// <summary>
    /// An absent "items" key leaves the empty list, while an explicit JSON null sets it to null,
    /// which FetchLicensesAsync treats as empty.
    /// </summary>
    [JsonPropertyName("items")] public List<UserLicenseDto> Items { get; set; } = new();
}

public sealed class UserLicenseDto
{
    /// <summary>
    /// When these keys are absent they stay empty strings, which MaskedAccessKey turns into "***".
    /// </summary>
    [JsonPropertyName("access_id")]  public string AccessId  { get; set; } = "";
    [JsonPropertyName("access_key")] public string AccessKey { get; set; } = "";

    [JsonPropertyName("id")]                   public int Id { get; set; }
    [JsonPropertyName("product_id")]           public int? ProductId { get; set; }
    [JsonPropertyName("product_slug")]         public string? ProductSlug { get; set; }
    /// <summary>
    /// Stable server-side product identifier (e.g. "MagentaBlue").
    /// </summary>
    [JsonPropertyName("product_api_name")]     public string? ProductApiName { get; set; }
    [JsonPropertyName("product_name")]         public string? ProductName { get; set; }
    [JsonPropertyName("installation_video_url")]    public string? InstallationVideoUrl { get; set; }
    [JsonPropertyName("status")]               public string? Status { get; set; }
    [JsonPropertyName("expires_at")]           public string? ExpiresAt { get; set; }
    [JsonPropertyName("allow_demo")]           public bool    AllowDemo { get; set; }
    [JsonPropertyName("allow_real")]           public bool    AllowReal { get; set; }
    [JsonPropertyName("order_type")]           public string? OrderType { get; set; }

    /// <summary>
    /// Server-side permissions. null = universal license (any expert).
    /// </summary>
    [JsonPropertyName("allowed_experts")]      public List<string>? AllowedExperts { get; set; }
    [JsonPropertyName("allowed_symbols")]      public List<string>? AllowedSymbols { get; set; }
    [JsonPropertyName("allowed_cloud_sets")]   public List<string>? AllowedCloudSets { get; set; }
    [JsonPropertyName("allowed_broker_servers")] public List<string>? AllowedBrokerServers { get; set; }
    [JsonPropertyName("auto_future_instruments")] public bool AutoFutureInstruments { get; set; }
    /// <summary>
    /// Unlike the other flags this defaults to true, so a response that omits the key leaves it
    /// enabled.
    /// </summary>
    [JsonPropertyName("cloud_set_best_enabled")] public bool CloudSetBestEnabled { get; set; } = true;

    /// <summary>Tier identifier and human-readable tier label (e.g. "Expert", "Casual").</summary>
    [JsonPropertyName("tier_slug")]             public string? TierSlug { get; set; }
    [JsonPropertyName("tier_label")]            public string? TierLabel { get; set; }

    /// <summary>Total account-login slots this tier allows.</summary>
    [JsonPropertyName("concurrent_accounts_limit")] public int ConcurrentAccountsLimit { get; set; }
    /// <summary>How many of those slots the customer is currently using.</summary>
    [JsonPropertyName("slots_used")]                public int SlotsUsed { get; set; }

    /// <summary>
    /// Requires demo allowed, real not allowed, and no expert list. A "*" entry does not count
    /// here, so ["*"] with a demo-only license gives IsUniversal true but IsUniversalDemo false.
    /// </summary>
    public bool IsUniversalDemo => AllowDemo && !AllowReal
        && (AllowedExperts is null || AllowedExperts.Count == 0);

    /// <summary>
    /// A null list, an empty list or an exact "*" entry all mean every expert; Contains uses exact,
    /// case-sensitive equality, so " *" does not match.
    /// </summary>
    public bool IsUniversal => AllowedExperts is null || AllowedExperts.Count == 0 || AllowedExperts.Contains("*");
    public bool AllowsAllSymbols => AllowedSymbols is null || AllowedSymbols.Count == 0 || AllowedSymbols.Contains("*");
    /// <summary>
    /// Both sides are trimmed and compared case-insensitively, so an allowed entry " xauusd "
    /// matches "XAUUSD". The "== true" turns a null result into false.
    /// </summary>
    public bool AllowsSymbol(string canonical) =>
        AllowsAllSymbols || (AllowedSymbols?.Any(s => string.Equals(s?.Trim(), canonical?.Trim(),
            StringComparison.OrdinalIgnoreCase)) == true);

    /// <summary>Display label used when listing licenses.</summary>
    public string DisplayLabel => IsUniversal
        ? $"Universal — all bots — {AccessId}"
        : string.IsNullOrWhiteSpace(ProductName)
            ? $"{AccessId}"
            : $"{ProductName} — {AccessId}";

    /// <summary>"Demo" or "Full".</summary>
    public string TypeLabel => AllowReal ? "Full" : "Demo";

    /// <summary>
    /// Clamped at zero, so an over-used tier (limit 2, used 3) reports 0 instead of -1.
    /// </summary>
    public int SlotsAvailable => System.Math.Max(0, ConcurrentAccountsLimit - SlotsUsed);
    /// <summary>
    /// Shows the raw numbers, so the over-used case above reads "3/2 used".
    /// </summary>
    public string SlotsLabel => $"{SlotsUsed}/{ConcurrentAccountsLimit} used";
    /// <summary>
    /// Keys longer than six characters keep their first and last three: "abcdefgh" becomes
    /// "abc...fgh". Keys of six or fewer are fully hidden, because the two ends would reveal the
    /// whole key.
    /// </summary>
    public string MaskedAccessKey => AccessKey.Length > 6
        ? $"{AccessKey[..3]}...{AccessKey[^3..]}"
        : "***";
}
