/*
 * Downloads marketplace media for all products in one GET and turns it into a lookup of card
 * extras: rating, review count, slug and a gallery of absolute image URLs. Each product is stored
 * under both its normalized slug and its normalized API name, so callers can look it up with
 * either after passing their own key through NormalizeKey. BuildSlides is separate: it merges a
 * hero URL with a gallery for display. Network, status and parse failures never throw from
 * FetchAsync; the map is returned with whatever entries were added before the failure, possibly
 * none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace RalsaVex.Desktop.Services;

public sealed class ProductCardExtras
{
    public double? Rating { get; init; }
    public int ReviewCount { get; init; }
    public string? Slug { get; init; }
    public List<string> Gallery { get; init; } = new();
}

public sealed class ProductMediaApi : IDisposable
{
    /// <summary>
    /// Owned by this instance and released in Dispose; requests time out after 20 seconds.
    /// </summary>
    private readonly HttpClient _http = AppHttpClient.Create(TimeSpan.FromSeconds(20));

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Trims, lower-cases and drops a single trailing "-ai", so " Trend-AI " becomes "trend". Null
    /// becomes the empty string.
    /// </summary>
    public static string NormalizeKey(string? s)
    {
        s = (s ?? "").Trim().ToLowerInvariant();
        return s.EndsWith("-ai", StringComparison.Ordinal) ? s[..^3] : s;
    }

    /// <summary>
    /// Hero first, then gallery items in order. Blank entries are dropped and duplicates are
    /// detected on the trimmed URL ignoring case, so "A.png" and " a.png" yield one slide, the
    /// first spelling kept.
    /// </summary>
    public static List<string> BuildSlides(string? heroUrl, IReadOnlyList<string>? gallery)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var slides = new List<string>();

        void AddSlide(string? u)
        {
            if (string.IsNullOrWhiteSpace(u))
            {
                return;
            }
            if (seen.Add(u.Trim()))
            {
                slides.Add(u.Trim());
            }
        }

        AddSlide(heroUrl);
        if (gallery is not null)
        {
            foreach (var u in gallery)
            {
                AddSlide(u);
            }
        }

        return slides;
    }

    public async Task<IReadOnlyDictionary<string, ProductCardExtras>> FetchAsync(CancellationToken ct = default)
    {
        var map = new Dictionary<string, ProductCardExtras>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var url = UrlConfig.ApiBaseUrl.TrimEnd('/') + "/marketplace/products-media";
            using var resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return map;
            }

            await using var s = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            var doc = await JsonSerializer.DeserializeAsync<ProductsMediaEnvelope>(s, JsonOpts, ct).ConfigureAwait(false);
            if (doc?.Products is null)
            {
                return map;
            }

            foreach (var p in doc.Products)
            {
                // Images with blank URLs are removed before the relative ones are made absolute.
                var gallery = (p.Images ?? new List<ProductMediaImageDto>())
                    .Select(im => im.Url)
                    .Where(u => !string.IsNullOrWhiteSpace(u))
                    .Select(u => Absolutize(u!))
                    .ToList();

                var extras = new ProductCardExtras
                {
                    Gallery = gallery,
                    Rating = p.Rating,
                    ReviewCount = p.ReviewCount,
                    Slug = p.Slug
                };

                // Both keys point at the same extras instance; if two products share a key, the
                // one read later replaces the earlier.
                foreach (var key in Keys(p.Slug, p.ApiName))
                {
                    map[key] = extras;
                }
            }
        }
        catch
        {
        }

        return map;
    }

    /// <summary>
    /// Yields at most two keys, skipping empty ones and collapsing slug and API name when they
    /// normalize to the same text.
    /// </summary>
    private static IEnumerable<string> Keys(string? slug, string? apiName)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in new[] { slug, apiName })
        {
            var key = NormalizeKey(raw);
            if (key.Length > 0 && seen.Add(key))
            {
                yield return key;
            }
        }
    }

    private static string Absolutize(string url)
    {
        url = url.Trim();
        // Anything starting with "http", in any case, is kept as given. Otherwise exactly one
        // slash is placed between base and path: "/img/a.png" and "img/a.png" both become
        // WebBaseUrl + "/img/a.png".
        if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            return url;
        }

        return UrlConfig.WebBaseUrl.TrimEnd('/') + "/" + url.TrimStart('/');
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>
/// Wire shapes of the products-media response; JSON names come from the attributes.
/// </summary>
public sealed class ProductsMediaEnvelope
{
    [JsonPropertyName("products")]
    public List<ProductMediaDto> Products { get; set; } = new();
}

public sealed class ProductMediaDto
{
    [JsonPropertyName("slug")]
    public string? Slug { get; set; }

    [JsonPropertyName("api_name")]
    public string? ApiName { get; set; }

    [JsonPropertyName("hero_url")]
    public string? HeroUrl { get; set; }

    [JsonPropertyName("rating")]
    public double? Rating { get; set; }

    [JsonPropertyName("review_count")]
    public int ReviewCount { get; set; }

    [JsonPropertyName("images")]
    public List<ProductMediaImageDto> Images { get; set; } = new();
}

public sealed class ProductMediaImageDto
{
    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("alt")]
    public string? Alt { get; set; }
}
