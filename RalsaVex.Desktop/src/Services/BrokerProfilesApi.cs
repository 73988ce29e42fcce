using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Thin client for the public broker-profile discovery endpoints the installer uses to
/// pre-select a broker server. A non-success response yields an empty list; network errors
/// surface to the caller.
/// </summary>
public sealed class BrokerProfilesApi : IDisposable
{
    /// <summary>
    /// This client is owned by the instance and released in Dispose.
    /// </summary>
    private readonly HttpClient _http;

    public BrokerProfilesApi()
    {
        // Let HttpRequestException surface so callers can distinguish "network error"
        // from "broker genuinely not listed".
        _http = AppHttpClient.Create(TimeSpan.FromSeconds(15));
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Broker companies known to the server (1 row per company).</summary>
    public async Task<IReadOnlyList<BrokerCompanyItem>> FetchCompaniesAsync(CancellationToken ct = default)
    {
        // Only the first page of at most 100 companies is requested, and later pages are never
        // read.
        string url = UrlConfig.ApiBaseUrl.TrimEnd('/') + "/v2/brokers?per_page=100";
        using var resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
        // A non-success status returns an empty list instead of throwing, so it looks the same as
        // "no brokers".
        if (!resp.IsSuccessStatusCode) return Array.Empty<BrokerCompanyItem>();
        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var env = await JsonSerializer.DeserializeAsync<BrokerCompaniesEnvelope>(stream, JsonOpts, ct).ConfigureAwait(false);
        // A null body or an empty items array both collapse to an empty array.
        return env?.Items is { Count: > 0 } items ? items : Array.Empty<BrokerCompanyItem>();
    }

    /// <summary>Server suffixes of one company, in the server's display order.</summary>
    public async Task<IReadOnlyList<string>> FetchServersAsync(string slug, CancellationToken ct = default)
    {
        // The slug is escaped so a slash or '?' in it stays inside one path segment.
        string url = UrlConfig.ApiBaseUrl.TrimEnd('/') + "/v2/brokers/" + Uri.EscapeDataString(slug);
        using var resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) return Array.Empty<string>();
        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var detail = await JsonSerializer.DeserializeAsync<BrokerCompanyDetail>(stream, JsonOpts, ct).ConfigureAwait(false);
        if (detail?.Servers is not { Count: > 0 } servers) return Array.Empty<string>();
        var list = new List<string>(detail.Servers.Count);
        // Blank server names are dropped, and the server's order is kept otherwise.
        foreach (var s in detail.Servers)
            if (!string.IsNullOrWhiteSpace(s.ServerName)) list.Add(s.ServerName);
        return list;
    }

    public void Dispose() => _http.Dispose();
}

public sealed class BrokerCompaniesEnvelope
{
    [JsonPropertyName("items")]
    public List<BrokerCompanyItem> Items { get; set; } = new();
}

public sealed class BrokerCompanyItem
{
    [JsonPropertyName("slug")]
    public string Slug { get; set; } = "";
    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// The display name is returned so that a list control bound to these items shows it directly.
    /// </summary>
    public override string ToString() => DisplayName;
}

public sealed class BrokerCompanyDetail
{
    [JsonPropertyName("servers")]
    public List<BrokerServerItem> Servers { get; set; } = new();
}

public sealed class BrokerServerItem
{
    [JsonPropertyName("server_name")]
    public string ServerName { get; set; } = "";
}
