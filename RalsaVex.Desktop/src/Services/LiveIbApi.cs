using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalsaVex.Desktop.Services;

/// <summary>Outcome of one call to the live-ib request endpoint.</summary>
public enum LiveIbResultKind
{
    /// <summary>The typed account is waiting for admin approval.</summary>
    Pending,
    /// <summary>Approved with a server licence (access id plus secret key).</summary>
    Approved,
    /// <summary>The admin rejected it; the account has not been activated.</summary>
    Rejected,
    /// <summary>A valid request that has never been made, or one that expired without a decision.</summary>
    None,
    /// <summary>account_login is not a non-empty digit string.</summary>
    InvalidAccount,
    /// <summary>Missing or invalid session.</summary>
    Unauthorized,
    /// <summary>Per-user request limit reached (429).</summary>
    RateLimited,
    /// <summary>No active Live IB license exists for this account on this product.</summary>
    NotEligibleProduct,
    /// <summary>Network failure or an unexpected response.</summary>
    Network
}

public sealed class LiveIbRequestResult
{
    public LiveIbResultKind Kind { get; init; }
    public int? RequestId { get; init; }
    public string AccessId { get; init; } = "";
    public string AccessKey { get; init; } = "";
    /// <summary>Reason code sent by the backend, if any.</summary>
    public string? ReasonCode { get; init; }
    public string? ExpiresAt { get; init; }

    public static LiveIbRequestResult Of(LiveIbResultKind kind) => new() { Kind = kind };
}

/// <summary>Client for the Live IB access request endpoint.
/// submit and status are a single endpoint: while the latest request is pending, a new POST refreshes
/// created_at and returns the same state without counting against the credit or the hourly limit, so
/// POST doubles as the poll.</summary>
public sealed class LiveIbApi : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly bool _ownsClient;

    /// <summary>
    /// This instance creates and owns its client, so Dispose releases it; the public overload
    /// borrows a caller's client.
    /// </summary>
    public LiveIbApi()
        : this(AppHttpClient.CreateAuthenticated(TimeSpan.FromSeconds(30)), UrlConfig.ApiBaseUrl, ownsClient: true)
    { }

    public LiveIbApi(HttpClient http, string baseUrl) : this(http, baseUrl, ownsClient: false) { }

    private LiveIbApi(HttpClient http, string baseUrl, bool ownsClient)
    {
        _http = http;
        // A trailing slash is removed so the appended paths do not produce "//".
        _baseUrl = baseUrl.TrimEnd('/');
        _ownsClient = ownsClient;
    }

    /// <summary>
    /// POST also serves as the poll: repeating it while pending returns the same state.
    /// </summary>
    public Task<LiveIbRequestResult> SubmitRequestAsync(string accessToken, string productSlug,
        string accountLogin, CancellationToken ct = default)
    {
        var body = JsonSerializer.Serialize(new
        {
            product = productSlug,
            account_login = accountLogin,
            source = "desktop"
        });
        var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/v2/user/live-ib/request")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        return SendAsync(req, accessToken, ct);
    }

    public Task<LiveIbRequestResult> GetStatusAsync(string accessToken, string productSlug,
        CancellationToken ct = default)
    {
        var req = new HttpRequestMessage(HttpMethod.Get,
            _baseUrl + "/v2/user/live-ib/request?product=" + Uri.EscapeDataString(productSlug));
        return SendAsync(req, accessToken, ct);
    }

    private async Task<LiveIbRequestResult> SendAsync(HttpRequestMessage request, string accessToken, CancellationToken ct)
    {
        using (request)
        {
            if (!string.IsNullOrWhiteSpace(accessToken))
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            try
            {
                using var resp = await _http.SendAsync(request, ct).ConfigureAwait(false);
                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                return Map(resp.StatusCode, body);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or JsonException)
            {
                return LiveIbRequestResult.Of(LiveIbResultKind.Network);
            }
        }
    }

    /// <summary>
    /// Any 2xx is parsed for its status; a 400 counts as InvalidAccount only with detail
    /// ACCOUNT_LOGIN_INVALID, and every other code becomes Network.
    /// </summary>
    public static LiveIbRequestResult Map(HttpStatusCode status, string? body)
    {
        int code = (int)status;
        if (code >= 200 && code < 300)
            return ParseStatus(body);

        return status switch
        {
            HttpStatusCode.BadRequest when ReadDetail(body) == "ACCOUNT_LOGIN_INVALID" => LiveIbRequestResult.Of(LiveIbResultKind.InvalidAccount),
            HttpStatusCode.Unauthorized => LiveIbRequestResult.Of(LiveIbResultKind.Unauthorized),
            HttpStatusCode.NotFound => LiveIbRequestResult.Of(LiveIbResultKind.NotEligibleProduct),
            HttpStatusCode.TooManyRequests => LiveIbRequestResult.Of(LiveIbResultKind.RateLimited),
            _ => LiveIbRequestResult.Of(LiveIbResultKind.Network)
        };
    }

    private static LiveIbRequestResult ParseStatus(string? body)
    {
        LiveIbStatusDto? dto;
        try
        {
            dto = string.IsNullOrWhiteSpace(body) ? null : JsonSerializer.Deserialize<LiveIbStatusDto>(body, JsonOpts);
        }
        catch (JsonException)
        {
            dto = null;
        }
        // An empty or unparseable success body is reported as Network, not None.
        if (dto == null) return LiveIbRequestResult.Of(LiveIbResultKind.Network);

        // An approval without both credentials is still treated as waiting.
        var kind = (dto.Status ?? "").Trim().ToLowerInvariant() switch
        {
            "pending" => LiveIbResultKind.Pending,
            "approved" => string.IsNullOrWhiteSpace(dto.AccessId) || string.IsNullOrWhiteSpace(dto.AccessKey)
                ? LiveIbResultKind.Pending
                : LiveIbResultKind.Approved,
            "rejected" => LiveIbResultKind.Rejected,
            "none" => LiveIbResultKind.None,
            _ => LiveIbResultKind.Network
        };

        return new LiveIbRequestResult
        {
            Kind = kind,
            RequestId = dto.RequestId,
            ReasonCode = dto.ReasonCode,
            AccessId = dto.AccessId?.Trim() ?? "",
            AccessKey = dto.AccessKey?.Trim() ?? "",
            ExpiresAt = dto.ExpiresAt
        };
    }

    /// <summary>
    /// Returns the "detail" string only when the body is a JSON object with a string detail;
    /// anything else gives null.
    /// </summary>
    private static string? ReadDetail(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            return root.ValueKind == JsonValueKind.Object
                   && root.TryGetProperty("detail", out var detail)
                   && detail.ValueKind == JsonValueKind.String
                ? detail.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        if (_ownsClient)
            _http.Dispose();
    }

    /// <summary>
    /// Only request_id, status, reason_code, access_id, access_key and expires_at are used; product
    /// and created_at are parsed but not copied.
    /// </summary>
    private sealed class LiveIbStatusDto
    {
        [JsonPropertyName("request_id")] public int? RequestId { get; set; }
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("product")] public string? Product { get; set; }
        [JsonPropertyName("created_at")] public string? CreatedAt { get; set; }
        [JsonPropertyName("reason_code")] public string? ReasonCode { get; set; }
        [JsonPropertyName("access_id")] public string? AccessId { get; set; }
        [JsonPropertyName("access_key")] public string? AccessKey { get; set; }
        [JsonPropertyName("expires_at")] public string? ExpiresAt { get; set; }
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
}
