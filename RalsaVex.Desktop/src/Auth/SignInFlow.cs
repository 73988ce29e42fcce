using System;
using System.Text.RegularExpressions;

namespace RalsaVex.Desktop.Auth;

/// <summary>
/// The rules the sign-in pages share: what counts as an e-mail address, which part of the typed or
/// pasted text is the code, how a failed code request or check is reported and worded, and the
/// Google variant of the pairing URL. Pure logic, no UI.
/// </summary>
public static class SignInFlow
{
    private const int CodeLength = 6;

    // Something before the @, then a domain of at least two non-empty labels; no spaces.
    private static readonly Regex EmailShape = new(@"^[^\s@]+@[^\s@.]+(\.[^\s@.]+)+$");

    // A run of exactly six digits that is not part of a longer number.
    private static readonly Regex SixDigitRun = new(@"(?<!\d)\d{6}(?!\d)");

    // A stable server code such as "E_INVALID_CODE", also at the start of "E_CODE:detail".
    private static readonly Regex ServerCode = new(@"^E_[A-Z0-9_]+");

    public static bool LooksLikeEmail(string email) =>
        !string.IsNullOrEmpty(email) && EmailShape.IsMatch(email);

    /// <summary>
    /// The language of the e-mails the server sends: the program's screens are in English.
    /// </summary>
    public static string AppLanguage() => "en";

    /// <summary>
    /// The code inside what was typed or pasted: a six-digit run when the text holds one
    /// ("Your code is 123456."), otherwise its digits, at most six ("123 456" gives "123456").
    /// </summary>
    public static string ExtractCode(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var run = SixDigitRun.Match(text);
        if (run.Success) return run.Value;
        var digits = new System.Text.StringBuilder(CodeLength);
        foreach (char c in text)
        {
            if (c >= '0' && c <= '9') digits.Append(c);
            if (digits.Length == CodeLength) break;
        }
        return digits.ToString();
    }

    /// <summary>
    /// A stable telemetry reason for a failed code request or check. The error key may be a
    /// free-text detail; only a server code is used from it, never the text itself.
    /// </summary>
    public static string CodeFailureReason(int statusCode, string? errorKey)
    {
        string? code = ServerCodeOf(errorKey);
        if (code == "E_INVALID_CODE") return "invalid_code";
        if (code == "E_TOO_MANY_ATTEMPTS") return "too_many_attempts";
        if (code != null && code.Contains("EXPIRED", StringComparison.Ordinal)) return "code_expired";
        if (statusCode == 429) return "rate_limited";
        if (statusCode >= 500) return "server_error";
        if (statusCode == 410) return "code_expired";
        if (code != null) return code[2..].ToLowerInvariant();
        return "http_" + statusCode;
    }

    /// <summary>The message shown under the code box when the server refuses the code.</summary>
    public static string CodeError(int statusCode, string? errorKey) =>
        CodeFailureReason(statusCode, errorKey) switch
        {
            "invalid_code" or "http_400" or "http_401" =>
                "That code isn't right. Check the latest email and try again.",
            "code_expired" =>
                "This code has expired. Send a new code and use the one from the latest email.",
            "too_many_attempts" or "rate_limited" =>
                "Too many tries. Wait a minute, then send a new code.",
            "server_error" =>
                "RalsaVex is not answering right now. Try again in a minute.",
            _ => "We couldn't check this code. Send a new code and try again.",
        };

    /// <summary>
    /// The portal's Google sign-in page, which returns to the pairing page afterwards: the path and
    /// query of <paramref name="loginUrl"/> go, percent-encoded, into its <c>next</c> parameter.
    /// </summary>
    public static string GoogleSignInUrl(string webBaseUrl, string loginUrl)
    {
        string next = Uri.TryCreate(loginUrl, UriKind.Absolute, out var uri) ? uri.PathAndQuery : loginUrl;
        return webBaseUrl.TrimEnd('/') + "/login?method=google&next=" + Uri.EscapeDataString(next);
    }

    private static string? ServerCodeOf(string? errorKey)
    {
        if (string.IsNullOrEmpty(errorKey)) return null;
        var m = ServerCode.Match(errorKey);
        return m.Success ? m.Value : null;
    }
}
