/*
 * Turns the installer's signed-in session into a one-off browser token by POSTing to the API, then
 * wraps that token and a site path into an auto-login URL on the web host, escaping both query
 * values.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Exchanges the signed-in installer session for a browser token and builds the website
/// auto-login URL that carries it.
/// </summary>
internal static class BrowserAuthHelper
{
    internal const string AppWebBase = UrlConfig.WebBaseUrl;

    internal static async Task<string?> RequestBrowserTokenAsync()
    {
        // When not signed in, it returns null without making any request, and callers fall back to
        // an unauthenticated page.
        if (!AuthState.Instance.IsAuthenticated) return null;
        using HttpClient http = AppHttpClient.CreateAuthenticated(TimeSpan.FromSeconds(10));
        HttpResponseMessage response = await http.PostAsync(UrlConfig.ApiBaseUrl + "/v2/auth/browser-token", null);
        // A non-success status throws instead of returning null.
        response.EnsureSuccessStatusCode();
        using JsonDocument doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return doc.RootElement.GetProperty("token").GetString();
    }

    internal static string BuildAutoLoginUrl(string browserToken, string nextPath) =>
        AppWebBase + "/auth/auto-login" +
        $"?t={Uri.EscapeDataString(browserToken)}&next={Uri.EscapeDataString(nextPath)}";
}
