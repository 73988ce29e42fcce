using System;
using System.Text.Json;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Разбор тела ошибки API. Parse возвращает
/// <c>(code, detail)</c>: <c>code</c> — стабильный ключ ошибки,
/// <c>detail</c> — запасной английский текст. Разбираем ОДИН раз, чтобы
/// <see cref="AuthApiException"/> и сервис-специфичные исключения
/// несли код ошибки одинаково.
/// </summary>
public static class AuthErrorBody
{
    /// <summary>
    /// Never throws on bad JSON; empty, whitespace, non-object or malformed bodies give (null,
    /// null).
    /// </summary>
    public static (string? Code, string? Detail) Parse(string? body)
    {
        string? code = null;
        string? detail = null;
        if (string.IsNullOrWhiteSpace(body)) return (null, null);
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A root array or scalar carries no known fields.
            if (root.ValueKind != JsonValueKind.Object) return (null, null);
            // {"detail": "..."}, {"detail": {"code","detail"}} или {"code","detail"} напрямую.
            if (root.TryGetProperty("code", out var directCode) && directCode.ValueKind == JsonValueKind.String)
                code = directCode.GetString();
            if (root.TryGetProperty("detail", out var detailElement))
            {
                if (detailElement.ValueKind == JsonValueKind.String) detail = detailElement.GetString();
                else if (detailElement.ValueKind == JsonValueKind.Object)
                {
                    // A top-level code wins over a nested one.
                    if (code == null && detailElement.TryGetProperty("code", out var nestedCode) && nestedCode.ValueKind == JsonValueKind.String)
                        code = nestedCode.GetString();
                    // A nested object without a string detail is kept whole as raw JSON text.
                    detail = detailElement.TryGetProperty("detail", out var nestedDetail) && nestedDetail.ValueKind == JsonValueKind.String
                        ? nestedDetail.GetString() : detailElement.ToString();
                }
                else detail = detailElement.ToString();
            }
        }
        catch (JsonException)
        {
            // Malformed JSON does not fall through to the E_ prefix rule below.
            return (null, null);
        }
        // Detail вида "E_CODE" или "E_CODE:..." без пробелов — код это префикс
        // до первого двоеточия.
        if (code == null && detail is { } d && d.StartsWith("E_", StringComparison.Ordinal)
            && !d.Contains(' '))
            code = d.Split(':')[0].Trim();
        // Example: detail "E_TOKEN_EXPIRED:refresh" with no code gives code "E_TOKEN_EXPIRED".
        return (code, detail);
    }
}
