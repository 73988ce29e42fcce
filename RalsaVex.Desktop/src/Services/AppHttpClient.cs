using System;
using System.Net.Http;
using System.Net.Http.Headers;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Фабрика HttpClient для всех обращений к Server API (Orders/Auth/BinaryUrls).
/// Один и тот же инстанс handler'а выдаётся всем клиентам, чтобы разделить
/// пул TCP/TLS-соединений — критично на медленных каналах.
/// Без этого каждый клиент создавал бы свой handler с отдельным
/// пулом, что приводило к заметному лагу при первом запросе (холодный TLS).
///
/// На API-эндпоинтах поверх этого базового HttpClient должны использоваться
/// <see cref="AuthState"/> / <see cref="AuthService"/>, которые навешивают
/// Bearer-токен через стандартные механизмы.
/// </summary>
public static class AppHttpClient
{
    /// <summary>
    /// One handler for the whole process so every client shares its connection pool; it is never
    /// disposed. Tests replace it with an in-process handler.
    /// </summary>
    internal static HttpMessageHandler SharedHandler = new HttpClientHandler();

    /// <summary>
    /// Stateless HttpClient с пулом соединений, без авторизации. Используется
    /// для публичных эндпоинтов.
    /// </summary>
    public static HttpClient Create(TimeSpan? timeout = null)
    {
        // disposeHandler false keeps the shared handler alive when this client is disposed.
        var client = new HttpClient(SharedHandler, disposeHandler: false);
        if (timeout.HasValue) client.Timeout = timeout.Value;
        return client;
    }

    /// <summary>
    /// HttpClient для защищённых эндпоинтов Server API (orders, etc.).
    /// Bearer-токен подставляется per-request через статический AuthState.
    /// </summary>
    public static HttpClient CreateAuthenticated(TimeSpan? timeout = null)
    {
        // Унифицированный путь обработки 401: AuthRetryHandler в pipeline
        // перехватывает Unauthorized, делает ОДИН refresh через AuthState и
        // повторяет запрос.
        var innerHandler = new AuthRetryHandler(SharedHandler);
        // The retry handler wraps the shared handler and is not disposed with the client, so each
        // call leaves one small wrapper to the collector.
        var client = new HttpClient(innerHandler, disposeHandler: false);
        client.DefaultRequestHeaders.UserAgent.ParseAdd("EvsaRa/1.0");
        if (timeout.HasValue) client.Timeout = timeout.Value;
        return client;
    }
}
