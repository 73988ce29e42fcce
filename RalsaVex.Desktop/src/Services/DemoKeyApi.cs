/*
 * Asks the server for a demo access key by POSTing an optional broker account login as JSON to the
 * demo-key endpoint, then reads the JSON reply into DemoKeyResult. Each instance owns one
 * HttpClient, created with a 30-second timeout and released by Dispose, so one instance can make
 * several requests.
 */
using System.Net.Http;

using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalsaVex.Desktop.Services;

public sealed class DemoKeyApi : IDisposable
{
    private readonly HttpClient _http = AppHttpClient.CreateAuthenticated(TimeSpan.FromSeconds(30));

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public async Task<DemoKeyResult> ProvisionDemoKeyAsync(string accessToken, string? brokerAccountLogin, CancellationToken ct = default)
    {
        var url = $"{UrlConfig.ApiBaseUrl.TrimEnd('/')}/v2/user/demo-key";
        // With default serializer options a null login is still sent, as "broker_account_login":
        // null, rather than left out.
        var bodyObj = new { broker_account_login = brokerAccountLogin };
        var bodyJson = JsonSerializer.Serialize(bodyObj);

        using var content = new StringContent(bodyJson, System.Text.Encoding.UTF8, "application/json");
        using var resp = await _http.PostAsync(url, content, ct).ConfigureAwait(false);
        // Any non-2xx status throws HttpRequestException here, before the body is read.
        resp.EnsureSuccessStatusCode();

        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var result = await JsonSerializer.DeserializeAsync<DemoKeyResult>(stream, JsonOpts, ct).ConfigureAwait(false);
        // A reply body of JSON null deserializes to null and is reported as
        // InvalidOperationException instead.
        return result ?? throw new InvalidOperationException("Empty response from demo-key endpoint");
    }

    public void Dispose() => _http.Dispose();
}

public sealed class DemoKeyResult
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("access_id")] public string AccessId { get; set; } = "";
    [JsonPropertyName("access_key")] public string AccessKey { get; set; } = "";
    [JsonPropertyName("expires_at")] public string? ExpiresAt { get; set; }
    [JsonPropertyName("already_existed")] public bool AlreadyExisted { get; set; }
    [JsonPropertyName("broker_account_login")] public string? BrokerAccountLogin { get; set; }
}
