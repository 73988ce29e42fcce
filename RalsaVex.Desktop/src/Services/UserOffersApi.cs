/*
 * Reads three kinds of discount data for the signed-in user and defines the DTOs they bind to,
 * alongside helpers for application version strings. Each Fetch method sends one GET on a client
 * the instance owns, with a 20-second timeout. Personal and pricing offers arrive inside an
 * "offers" envelope, while system offers are a bare JSON array. VersionInfo reports the running
 * application's version. VersionHelper parses and orders version strings, ranking unparsable
 * values below parsable ones.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Discount offers for the authenticated user — three server endpoints:
///
///   1. Personal offers:  GET /api/v2/user/offers/personal     → { offers: [...] }
///   2. System offers:    GET /api/user/offers                 → flat array
///   3. Pricing offers:   GET /api/marketplace/pricing-offers/mine → { offers: [...] }
///
/// Any failure (non-success status or exception) yields an empty list.
/// </summary>
public sealed class UserOffersApi : IDisposable
{
    private readonly HttpClient _http = AppHttpClient.CreateAuthenticated(TimeSpan.FromSeconds(20));
    /// <summary>
    /// Computed on each access. Trimming a trailing slash keeps the appended paths from doubling
    /// the separator.
    /// </summary>
    private static string Base => UrlConfig.ApiBaseUrl.TrimEnd('/');

    /// <summary>
    /// Case-insensitive matching lets differently cased keys still bind to the explicitly named
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>List the user's personal discount offers (read-only).</summary>
    public async Task<IReadOnlyList<PersonalOfferDto>> FetchPersonalAsync(CancellationToken ct = default)
    {
        // The bare catch also absorbs OperationCanceledException, so cancelling ct returns an
        // empty list instead of throwing. Callers cannot tell cancellation, errors and a user with
        // no offers apart.
        try
        {
            using var resp = await _http.GetAsync($"{Base}/v2/user/offers/personal", ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return Array.Empty<PersonalOfferDto>();

            await using var s = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            var env = await JsonSerializer.DeserializeAsync<PersonalOffersEnvelope>(s, JsonOpts, ct).ConfigureAwait(false);
            // A null envelope or an explicit null "offers" value becomes a new empty collection
            // through the collection expression.
            return env?.Offers ?? [];
        }
        catch
        {
            return Array.Empty<PersonalOfferDto>();
        }
    }

    /// <summary>System offers — store-wide active discounts (flat list).</summary>
    public async Task<IReadOnlyList<SystemOfferDto>> FetchSystemAsync(CancellationToken ct = default)
    {
        try
        {
            // This path sits directly under ApiBaseUrl without the v2 segment that the personal
            // endpoint uses.
            using var resp = await _http.GetAsync($"{Base}/user/offers", ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return Array.Empty<SystemOfferDto>();

            await using var s = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // The body is a top-level JSON array, so it binds straight to a list with no envelope;
            // a literal null body yields null and then an empty list.
            var list = await JsonSerializer.DeserializeAsync<List<SystemOfferDto>>(s, JsonOpts, ct).ConfigureAwait(false);
            return list ?? [];
        }
        catch
        {
            return Array.Empty<SystemOfferDto>();
        }
    }

    /// <summary>Pricing offers — individualized per-customer prices.</summary>
    public async Task<IReadOnlyList<PricingOfferDto>> FetchPricingAsync(CancellationToken ct = default)
    {
        try
        {
            // Also outside the v2 segment, under the marketplace path.
            using var resp = await _http.GetAsync($"{Base}/marketplace/pricing-offers/mine", ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return Array.Empty<PricingOfferDto>();

            await using var s = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // Shares the envelope pattern of the personal endpoint, so null handling matches
            // FetchPersonalAsync.
            var env = await JsonSerializer.DeserializeAsync<PricingOffersEnvelope>(s, JsonOpts, ct).ConfigureAwait(false);
            return env?.Offers ?? [];
        }
        catch
        {
            return Array.Empty<PricingOfferDto>();
        }
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>Envelope for /v2/user/offers/personal — `{ offers: [...] }`.</summary>
public sealed class PersonalOffersEnvelope
{
    /// <summary>
    /// An absent key leaves the empty list; an explicit JSON null sets null, which
    /// FetchPersonalAsync replaces with an empty collection.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("offers")]
    public List<PersonalOfferDto> Offers { get; set; } = new();
}

/// <summary>One personal discount offer.</summary>
public sealed class PersonalOfferDto
{
    [System.Text.Json.Serialization.JsonPropertyName("offer_id")]       public int OfferId { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("public_token")]   public string PublicToken { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("discount_pct")]   public int DiscountPct { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("discount_label")] public string? DiscountLabel { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("valid_to")]       public string? ValidTo { get; set; }
    /// <summary>
    /// Nullable, so an absent or null "days_left" stays null instead of reading as zero days
    /// remaining.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("days_left")]      public int? DaysLeft { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("products")]       public List<PersonalOfferProductDto> Products { get; set; } = new();
}

/// <summary>Envelope for /marketplace/pricing-offers/mine — `{ offers: [...] }`.</summary>
public sealed class PricingOffersEnvelope
{
    /// <summary>
    /// Same null handling as the personal envelope; FetchPricingAsync replaces a null list with an
    /// empty one.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("offers")]
    public List<PricingOfferDto> Offers { get; set; } = new();
}

/// <summary>Utility class for version string handling.</summary>
public static class VersionInfo
{
    /// <summary>Gets the current application version string.</summary>
    public static string GetAppVersionString()
    {
        try
        {
            // The first choice is the file version of the running executable. MainModule can be
            // null or throw, and the outer catch turns any failure into "unknown".
            var filePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (!string.IsNullOrWhiteSpace(filePath))
            {
                var fv = System.Diagnostics.FileVersionInfo.GetVersionInfo(filePath);
                if (!string.IsNullOrWhiteSpace(fv.FileVersion)) return fv.FileVersion;
            }

            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            // The informational version may carry build metadata such as "+hash"; it is cut off
            // so that VersionHelper.TryParse accepts the version.
            var info = asm.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(info)) return info.Split('+')[0];
            // This is the last resort. A missing assembly version also yields "unknown", which
            // VersionHelper.TryParse rejects.
            return asm.GetName().Version?.ToString() ?? "unknown";
        }
        catch
        {
            return "unknown";
        }
    }
}

/// <summary>
/// Parses dotted version strings with System.Version and orders them, with fixed rules for values
/// that do not parse.
/// </summary>
public static class VersionHelper
{
    /// <summary>
    /// Trims before parsing, so " 4.0.7 " parses, but "4.0.7-beta" and a bare "4" fail. On failure
    /// the out value is 0.0 rather than null, so callers must check the return value.
    /// </summary>
    public static bool TryParse(string? value, out Version result)
    {
        if (!string.IsNullOrWhiteSpace(value) && Version.TryParse(value.Trim(), out var parsed))
        {
            result = parsed;
            return true;
        }
        result = new Version(0, 0);
        return false;
    }

    public static int Compare(string? a, string? b)
    {
        var aOk = TryParse(a, out var va);
        var bOk = TryParse(b, out var vb);
        if (!aOk && !bOk) return 0;
        if (!aOk) return -1;
        if (!bOk) return 1;
        return va.CompareTo(vb);
    }

    /// <summary>
    /// Compares version strings treating unset build/revision (-1) as 0 so that
    /// "4.0.7" equals "4.0.7.0".
    /// </summary>
    public static int CompareNormalized(string? a, string? b)
    {
        var aOk = TryParse(a, out var va);
        var bOk = TryParse(b, out var vb);
        if (!aOk && !bOk) return 0;
        if (!aOk) return -1;
        if (!bOk) return 1;
        return Normalize(va).CompareTo(Normalize(vb));
    }

    /// <summary>
    /// A successful parse always sets major and minor, so only build and revision can be -1.
    /// </summary>
    private static Version Normalize(Version v) =>
        new(v.Major, v.Minor,
            v.Build < 0 ? 0 : v.Build,
            v.Revision < 0 ? 0 : v.Revision);
}

/// <summary>One product of a personal offer, with its prices in cents.</summary>
public sealed class PersonalOfferProductDto
{
    [System.Text.Json.Serialization.JsonPropertyName("name")]                 public string? Name { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("slug")]                 public string? Slug { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("api_name")]             public string? ApiName { get; set; }
    /// <summary>
    /// Prices are whole cents, so 1999 means 19.99; an absent price stays null rather than reading
    /// as 0.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("original_price_cents")] public int? OriginalPriceCents { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("final_cents")]          public int? FinalCents { get; set; }
}

/// <summary>One store-wide system offer (bare array item of /user/offers).</summary>
public sealed class SystemOfferDto
{
    [System.Text.Json.Serialization.JsonPropertyName("offer_name")]   public string? OfferName { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("description")]  public string? Description { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("product_name")] public string? ProductName { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("product_slug")] public string? ProductSlug { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("expires_at")]   public string? ExpiresAt { get; set; }
}

/// <summary>One individual price proposal of the user; prices in cents.</summary>
public sealed class PricingOfferDto
{
    /// <summary>
    /// Defaults to an empty string when the key is missing, unlike the nullable fields beside it.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("status")]              public string Status { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("product_name")]        public string? ProductName { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("product_slug")]        public string? ProductSlug { get; set; }
    /// <summary>
    /// Both prices are nullable cents, so either may be missing without the other.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("counter_price_cents")] public int? CounterPriceCents { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("offered_price_cents")] public int? OfferedPriceCents { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("pay_url")]             public string? PayUrl { get; set; }
}
