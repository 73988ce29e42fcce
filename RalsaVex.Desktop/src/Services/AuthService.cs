/*
 * Defines the API error type, the Telegram-bot start payload and a client for the auth endpoints.
 * Every call joins BaseUrl with a path, sends JSON built from anonymous objects, and passes the
 * response to ReadResponseAsync. That method deserializes the body on success; otherwise it parses
 * the error body with AuthErrorBody.Parse and throws AuthApiException. The client is built on the
 * plain shared-handler client, not the authenticated pipeline, so a 401 is never refreshed here. A
 * bearer token is either fixed in the constructor or, for GetMeAsync, passed with each request.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Ошибка Server API: HTTP-статус плюс разобранные код и описание.
/// </summary>
public sealed class AuthApiException : Exception
{
    public int StatusCode { get; }
    public string? Detail { get; }
    public string? Code { get; } // stable code key, e.g. "E_USER_INVALID_TOKEN"

    /// <summary>Single source of truth for error-code extraction across all API clients.</summary>
    public string? ErrorKey => Code ?? Detail;

    /// <summary>
    /// The exception message prefers detail, then code, then a fallback; a 401 with an empty body
    /// gives "Auth API error 401".
    /// </summary>
    public AuthApiException(int statusCode, string? detail, string? code = null)
        : base(detail ?? code ?? $"Auth API error {statusCode}")
    {
        StatusCode = statusCode;
        Detail = detail;
        Code = code;
    }
}

/// <summary>
/// Snake_case JSON names map onto these properties; a field missing from the response leaves the
/// string as "" and ExpiresIn as 0.
/// </summary>
public sealed class TelegramBotStartResult
{
    [JsonPropertyName("deep_link")]
    public string DeepLink { get; set; } = "";

    [JsonPropertyName("poll_token")]
    public string PollToken { get; set; } = "";

    [JsonPropertyName("bot_username")]
    public string BotUsername { get; set; } = "";

    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; }
}

/// <summary>
/// Тонкий клиент Server API: вход/обновление/отзыв/профиль/письма.
/// </summary>
public sealed class AuthService : IDisposable
{
    /// <summary>
    /// Read once when the type initializes, so a later change to UrlConfig.ApiBaseUrl does not
    /// reach this class.
    /// </summary>
    private static readonly string BaseUrl = UrlConfig.ApiBaseUrl;

    /// <summary>
    /// Case-insensitive names make reading tolerant. WhenWritingNull drops null members from
    /// request bodies, so a null language is left out of the JSON instead of being sent as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient _http;

    // Без токена (bearerAccessToken == null) — логин/регистрация/refresh/письма.
    // С токеном — он ставится Bearer-заголовком по умолчанию для всех запросов.
    public AuthService(string? bearerAccessToken = null)
    {
        // The client shares the process-wide handler, so disposing _http leaves the connection
        // pool intact; 30 seconds bounds each whole call.
        _http = AppHttpClient.Create(TimeSpan.FromSeconds(30));
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("EvsaRa/1.0");
        // The token is trimmed, and a blank or whitespace-only token leaves the client without an
        // Authorization header.
        if (!string.IsNullOrWhiteSpace(bearerAccessToken))
            _http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", bearerAccessToken.Trim());
    }

    public Task<AuthTokens> LoginAsync(string email, string password, CancellationToken ct = default)
        => PostAsync<AuthTokens>("/auth/login/user", new { email, password }, ct);

    // Requests a one-use login code for the given e-mail.
    public Task<EmailCodeRequestResult> RequestEmailCodeAsync(
        string email, string language, CancellationToken ct = default)
        => PostAsync<EmailCodeRequestResult>(
            "/auth/login/email-code/request",
            new { email, create_if_missing = true, preserve_existing = true, language },
            ct);

    // Verifies the one-use code delivered to that exact identity.
    public Task<AuthTokens> VerifyEmailLoginCodeAsync(
        string email, string code, string language, CancellationToken ct = default)
        => PostAsync<AuthTokens>(
            "/auth/login/email-code/verify",
            new { email, code, language },
            ct);

    public Task<AuthTokens> LoginGoogleAsync(string idToken, CancellationToken ct = default)
        => PostAsync<AuthTokens>("/auth/login/google", new { id_token = idToken }, ct);

    public Task<TelegramBotStartResult> TelegramBotStartAsync(CancellationToken ct = default)
        => PostAsync<TelegramBotStartResult>("/auth/login/telegram-bot/start", new { }, ct);

    public async Task<TelegramBotStatusResult> TelegramBotStatusAsync(
        string pollToken, CancellationToken ct = default)
    {
        // The poll token is escaped, so "a+b" is sent as "a%2Bb" instead of being read as "a b".
        var url = BaseUrl + "/auth/login/telegram-bot/status?poll_token="
            + Uri.EscapeDataString(pollToken);
        using var resp = await _http.GetAsync(url, ct);
        return await ReadResponseAsync<TelegramBotStatusResult>(resp);
    }

    public Task<AuthTokens> RefreshAsync(string refreshToken, CancellationToken ct = default)
        => PostAsync<AuthTokens>("/auth/refresh", new { refresh_token = refreshToken }, ct);

    public async Task<AuthMe> GetMeAsync(string accessToken, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/auth/me");
        // A header on the request itself takes precedence over any default Authorization set in
        // the constructor, so this call always uses the passed token.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var resp = await _http.SendAsync(req, ct);
        return await ReadResponseAsync<AuthMe>(resp);
    }

    public async Task LogoutAsync(string refreshToken, CancellationToken ct = default)
    {
        // A bare catch swallows everything, including AuthApiException, network errors and
        // cancellation, so logout never throws.
        try { await PostAsync<JsonElement>("/auth/logout", new { refresh_token = refreshToken }, ct); }
        catch { /* ошибка отзыва не критична для выхода */ }
    }

    public async Task ForgotPasswordAsync(string email, CancellationToken ct = default)
        => await PostAsync<JsonElement>("/auth/forgot-password", new { email }, ct);

    public async Task RequestEmailVerificationAsync(CancellationToken ct = default)
        => await PostAsync<JsonElement>("/auth/email/request-verification", new { }, ct);

    public async Task VerifyEmailCodeAsync(string email, string code, CancellationToken ct = default)
        => await PostAsync<JsonElement>("/auth/verify-email", new { email, code }, ct);

    private async Task<T> PostAsync<T>(string path, object body, CancellationToken ct)
    {
        using var resp = await _http.PostAsJsonAsync(BaseUrl + path, body, JsonOpts, ct);
        return await ReadResponseAsync<T>(resp);
    }

    private static async Task<T> ReadResponseAsync<T>(HttpResponseMessage resp)
    {
        // A success body of literal JSON null yields null or default despite the null-forgiving
        // operator.
        if (resp.IsSuccessStatusCode)
            return (await resp.Content.ReadFromJsonAsync<T>(JsonOpts))!;

        string? body = null;
        // If the body cannot be read, Parse receives null and returns no code or detail, and the
        // exception falls back to "Auth API error N".
        try { body = await resp.Content.ReadAsStringAsync(); } catch { }
        var (code, detail) = AuthErrorBody.Parse(body);
        throw new AuthApiException((int)resp.StatusCode, detail, code);
    }

    /// <summary>
    /// Disposes only this client; the shared handler survives because Create passes disposeHandler:
    /// false.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
