using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Retry-handler из AppHttpClient.CreateAuthenticated — общий для всех
/// защищённых API. Делает 401-refresh без циклов: максимум ОДИН retry per-request.
/// Если refresh провалился (refresh token протух), первый 401-response
/// возвращается клиенту как есть.
/// </summary>
internal sealed class AuthRetryHandler : DelegatingHandler
{
    public AuthRetryHandler(HttpMessageHandler inner) : base(inner)
    {
    }

    /// <summary>
    /// The token is read per send, so a refresh elsewhere applies to the next request.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken ct)
    {
        ApplyBearer(request);
        var response = await base.SendAsync(request, ct);

        // Only 401 triggers the retry path; all other statuses pass through unchanged.
        if (response.StatusCode != HttpStatusCode.Unauthorized) return response;

        // Без активной сессии 401 не должен trigger refresh.
        if (!AuthState.Instance.IsAuthenticated) return response;

        // Single refresh + single retry. Если refresh провалился — возвращаем
        // 401 как есть, чтобы клиент корректно переключился в logged-out state.
        if (!await AuthState.Instance.TryRefreshTokenAsync(ct)) return response;

        // The first response is released only after a successful refresh, because on failure it is
        // returned to the caller.
        response.Dispose();

        // Повторяем запрос копией оригинала (метод, URI, заголовки, content).
        using var retry = await CloneRequestAsync(request);
        ApplyBearer(retry);
        // The retry's result is returned as is, even a second 401, so there is no loop.
        return await base.SendAsync(retry, ct);
    }

    /// <summary>
    /// With no token the request goes out without Authorization rather than with an empty header.
    /// </summary>
    private static void ApplyBearer(HttpRequestMessage request)
    {
        var token = AuthState.Instance.AccessToken;
        // Overwrites any Authorization already set, so the retry carries the refreshed token.
        if (!string.IsNullOrWhiteSpace(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    private static async Task<HttpRequestMessage> CloneRequestAsync(HttpRequestMessage original)
    {
        // A sent HttpRequestMessage cannot be sent again, so a fresh copy is built.
        var clone = new HttpRequestMessage(original.Method, original.RequestUri);

        if (original.Content != null)
        {
            // Buffers the body into memory; content that can be read only once may no longer be
            // readable here.
            var bytes = await original.Content.ReadAsByteArrayAsync();
            var content = new ByteArrayContent(bytes);
            foreach (var h in original.Content.Headers)
                content.Headers.TryAddWithoutValidation(h.Key, h.Value);
            clone.Content = content;
        }

        // The copied Authorization is replaced by ApplyBearer afterwards.
        foreach (var h in original.Headers)
            clone.Headers.TryAddWithoutValidation(h.Key, h.Value);

        clone.Version = original.Version;
        return clone;
    }
}
