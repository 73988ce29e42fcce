/*
 * Talks to the marketplace reviews backend. Each endpoint builds its URL from Base plus the
 * escaped product slug. The three GET calls (summary, review page, caller's tier) deserialize
 * snake_case JSON into the DTOs below or read one field. The POST call serializes a
 * ReviewCreateDto. Every failure is turned into null or a ReviewSubmitResult, so callers never
 * need a try block. Whether requests carry credentials is decided once, when the instance is
 * constructed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace RalsaVex.Desktop.Services;

/// <summary>Rating summary of a product: average, review count, per-star distribution and category averages.</summary>
public sealed class ReviewSummaryDto
{
    [JsonPropertyName("avg_rating")]       public double AvgRating            { get; set; }
    [JsonPropertyName("total_reviews")]    public int    TotalReviews         { get; set; }
    /// <summary>
    /// Star keys are strings because JSON object keys are strings. The initializer leaves an empty
    /// dictionary when the response omits the field.
    /// </summary>
    [JsonPropertyName("star_distribution")] public Dictionary<string, int> StarDistribution { get; set; } = new();
    [JsonPropertyName("category_averages")] public Dictionary<string, double> CategoryAverages { get; set; } = new();
}

/// <summary>One page of reviews.</summary>
public sealed class ReviewsListDto
{
    [JsonPropertyName("items")]    public List<ReviewDto> Items { get; set; } = new();
    /// <summary>
    /// Callers request page + 1 only while this is true.
    /// </summary>
    [JsonPropertyName("has_more")] public bool HasMore { get; set; }
}

/// <summary>One published review.</summary>
public sealed class ReviewDto
{
    [JsonPropertyName("rating")]             public int     Rating            { get; set; }
    [JsonPropertyName("title")]              public string? Title             { get; set; }
    [JsonPropertyName("body")]               public string? Body              { get; set; }
    [JsonPropertyName("author_display_name")] public string? AuthorDisplayName { get; set; }
    [JsonPropertyName("author_avatar_url")]  public string? AuthorAvatarUrl   { get; set; }
    [JsonPropertyName("reviewer_tier")]      public string? ReviewerTier      { get; set; }
    /// <summary>
    /// Kept as the raw string from the server; no date parsing happens here.
    /// </summary>
    [JsonPropertyName("published_at")]       public string? PublishedAt       { get; set; }
    [JsonPropertyName("broker_name")]        public string? BrokerName        { get; set; }
    [JsonPropertyName("usage_period")]       public string? UsagePeriod       { get; set; }
    [JsonPropertyName("deposit_range")]      public string? DepositRange      { get; set; }
    [JsonPropertyName("helpful_count")]      public int     HelpfulCount      { get; set; }
}

/// <summary>Body of a review submit.</summary>
public sealed class ReviewCreateDto
{
    [JsonPropertyName("rating")]        public int     Rating       { get; set; }
    /// <summary>
    /// Title and Body default to "" so that a submit without them serializes empty strings rather
    /// than null.
    /// </summary>
    [JsonPropertyName("title")]         public string  Title        { get; set; } = "";
    [JsonPropertyName("body")]          public string  Body         { get; set; } = "";
    [JsonPropertyName("broker_name")]   public string? BrokerName   { get; set; }
    [JsonPropertyName("usage_period")]  public string? UsagePeriod  { get; set; }
    [JsonPropertyName("deposit_range")] public string? DepositRange { get; set; }
    /// <summary>
    /// An untouched list is serialized as an empty JSON array.
    /// </summary>
    [JsonPropertyName("categories")]    public List<ReviewCategoryDto> Categories { get; set; } = new();
}

/// <summary>Score (1–5) the reviewer gave one category.</summary>
public sealed class ReviewCategoryDto
{
    [JsonPropertyName("category")] public string Category { get; set; } = "";
    [JsonPropertyName("score")]    public int    Score    { get; set; }
}

/// <summary>
/// Reviews API client for the Marketplace. Uses an authenticated <see cref="HttpClient"/> when signed in;
/// failures are returned as null or as an error result instead of being thrown.
/// </summary>
public sealed class ReviewsApi : IDisposable
{
    private readonly HttpClient _http;
    /// <summary>
    /// A single shared instance. Case-insensitive matching applies when reading; when writing in
    /// SubmitReviewAsync, the JsonPropertyName attributes supply the snake_case keys.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public ReviewsApi()
    {
        // Auth state is read only here, so signing in or out later does not change the headers
        // this instance sends. Both branches use a 20-second timeout.
        _http = AuthState.Instance.IsAuthenticated
            ? AppHttpClient.CreateAuthenticated(TimeSpan.FromSeconds(20))
            : AppHttpClient.Create(TimeSpan.FromSeconds(20));
    }

    // ── Endpoints ─────────────────────────────────────────────────────────────

    /// <summary>Summary for a product. Returns null on transport/parse failure so the caller can show "retry".</summary>
    public async Task<ReviewSummaryDto?> FetchSummaryAsync(string slug, CancellationToken ct = default)
    {
        try
        {
            // The slug is escaped, so "my bot" becomes "my%20bot" in the path.
            using var resp = await _http.GetAsync($"{Base}/marketplace/products/{Uri.EscapeDataString(slug)}/reviews/summary", ct).ConfigureAwait(false);
            // A non-success status returns null without reading the body. The catch below also
            // turns timeouts, network errors, malformed JSON and cancellation into null.
            if (!resp.IsSuccessStatusCode) return null;
            await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // A body that is the JSON literal null also yields null.
            return await JsonSerializer.DeserializeAsync<ReviewSummaryDto>(stream, JsonOpts, ct).ConfigureAwait(false);
        }
        catch { return null; }
    }

    /// <summary>One page of reviews (20 per page), newest first, in all languages. Null on failure.</summary>
    public async Task<ReviewsListDto?> FetchReviewsAsync(string slug, int page = 1, CancellationToken ct = default)
    {
        try
        {
            // Always send `lang=all` — reviews are not filtered by interface language.
            var url = $"{Base}/marketplace/products/{Uri.EscapeDataString(slug)}/reviews"
                    + $"?lang=all&sort_by=newest&page={page}&per_page=20";
            using var resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            return await JsonSerializer.DeserializeAsync<ReviewsListDto>(stream, JsonOpts, ct).ConfigureAwait(false);
        }
        catch { return null; }
    }

    /// <summary>
    /// The caller's reviewer tier for a product as reported by the backend.
    /// Returns null when not signed in, when no tier is returned, or on failure.
    /// </summary>
    public async Task<string?> FetchMyTierAsync(string slug, CancellationToken ct = default)
    {
        // Returns before any request when signed out.
        if (!AuthState.Instance.IsAuthenticated) return null;
        try
        {
            var url = $"{Base}/marketplace/products/{Uri.EscapeDataString(slug)}/reviews/my-tier";
            using var resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            // Only a string tier is returned; a missing, numeric or null "tier" gives null.
            return doc.RootElement.TryGetProperty("tier", out var t) && t.ValueKind == JsonValueKind.String
                ? t.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>Submit the caller's review of a product. Requires an authenticated client.</summary>
    public async Task<ReviewSubmitResult> SubmitReviewAsync(string slug, ReviewCreateDto dto, CancellationToken ct = default)
    {
        try
        {
            // Null optional fields are written as JSON nulls, because these options do not ignore
            // nulls.
            var json = JsonSerializer.Serialize(dto, JsonOpts);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync($"{Base}/marketplace/products/{Uri.EscapeDataString(slug)}/reviews", content, ct).ConfigureAwait(false);
            // On success the response body is not read.
            if (resp.IsSuccessStatusCode) return new ReviewSubmitResult(true, null);

            // The detail is read even for statuses that get a fixed message below; it is used only
            // in the default arm.
            var detail = await ReadDetailAsync(resp, ct);
            // Statuses 403, 429 and 401 get fixed texts that replace any server detail. Any other
            // status uses the server's detail; if that is empty, a 500 for example gives "Could
            // not submit the review (500)."
            var error = resp.StatusCode switch
            {
                HttpStatusCode.Forbidden          => "Only customers who have used this product can leave a review. Install and run it first, then come back.",
                HttpStatusCode.TooManyRequests    => "You've already reviewed this product recently. Please try again later.",
                HttpStatusCode.Unauthorized       => "Please sign in to leave a review.",
                _ => string.IsNullOrWhiteSpace(detail) ? $"Could not submit the review ({(int)resp.StatusCode})." : detail
            };
            // The catch that follows also covers cancellation and timeouts, reporting the
            // exception message after a fixed prefix.
            return new ReviewSubmitResult(false, error);
        }
        catch (Exception ex) { return new ReviewSubmitResult(false, "Could not submit the review: " + ex.Message); }
    }

    private static async Task<string> ReadDetailAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            var raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(raw);
            // A string "detail" is returned as is. A JSON null gives "". A non-string value such
            // as an array or object makes GetString throw, so the catch returns "" and the caller
            // falls back to the status-code message.
            return doc.RootElement.TryGetProperty("detail", out var d) ? d.GetString() ?? "" : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Trimming a trailing slash keeps paths from starting with "//". The value is re-read from
    /// UrlConfig on every request.
    /// </summary>
    private static string Base => UrlConfig.ApiBaseUrl.TrimEnd('/');

    /// <summary>
    /// Disposes the underlying HttpClient; the instance cannot send requests afterwards.
    /// </summary>
    public void Dispose() => _http.Dispose();
}

/// <summary>Result of a submit attempt; <see cref="Error"/> holds the message to show on failure.</summary>
public sealed record ReviewSubmitResult(bool Success, string? Error);
