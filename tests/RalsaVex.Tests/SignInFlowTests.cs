/*
 * Pins the pure helpers behind the sign-in screen: wrapping a pairing link in the Google sign-in
 * URL, judging whether text looks like an email address, pulling a code out of pasted text, and
 * turning a refused code request into a telemetry reason and a message for the user. No network or
 * shared state is involved; every case passes strings or status codes straight into static methods
 * and compares the result.
 */
using RalsaVex.Desktop.Auth;
using RalsaVex.Desktop.Services;

namespace RalsaVex.Tests;

public class SignInFlowTests
{
    // Continue with Google: the page opens the Google form of the pairing URL, which the
    // browser launcher must accept.
    [Theory]
    [InlineData("https://app.vendor.example/installer/connect?code=ABCD-2345",
        "https://app.vendor.example/login?method=google&next=%2Finstaller%2Fconnect%3Fcode%3DABCD-2345")]
    [InlineData("https://app.vendor.example/de/installer/connect?code=ABCD-2345",
        "https://app.vendor.example/login?method=google&next=%2Fde%2Finstaller%2Fconnect%3Fcode%3DABCD-2345")]
    public void Google_sign_in_url_wraps_the_pairing_page_and_passes_the_launcher(string loginUrl, string expected)
    {
        // Both the pairing link and the wrapped URL must pass the launcher, so the wrapping must
        // not produce a URL the browser launcher would refuse to open.
        Assert.True(BrowserLauncher.IsAllowed(loginUrl));
        // The link's path and query, including any locale prefix such as /de, become the
        // URL-encoded next parameter of the login page at the web base URL, and the link's host is
        // dropped.
        string url = SignInFlow.GoogleSignInUrl(UrlConfig.WebBaseUrl, loginUrl);
        Assert.Equal(expected, url);
        Assert.True(BrowserLauncher.IsAllowed(url));
    }

    [Theory]
    [InlineData("anna@example.com", true)]
    [InlineData("a.b+tag@mail.example.co.uk", true)]
    [InlineData("anna@example", false)]
    [InlineData("anna@.example.com", false)]
    [InlineData("anna@example.", false)]
    [InlineData("anna example@x.com", false)]
    [InlineData("@example.com", false)]
    [InlineData("anna@@example.com", false)]
    [InlineData("", false)]
    public void Email_shapes(string email, bool looksLikeEmail) =>
        Assert.Equal(looksLikeEmail, SignInFlow.LooksLikeEmail(email));

    [Theory]
    [InlineData("12", "12")]
    [InlineData("12a3", "123")]
    [InlineData("Your RalsaVex code is 482913. It expires in 10 minutes.", "482913")]
    [InlineData("Sent 2024-05-01: code 482913", "482913")]
    [InlineData("482 913", "482913")]
    [InlineData("48291377", "482913")]
    [InlineData("", "")]
    public void The_code_is_taken_from_pasted_text(string text, string code) =>
        Assert.Equal(code, SignInFlow.ExtractCode(text));

    // A refused code request or check: the server's error body, as AuthService turns it into an
    // AuthApiException, gives the telemetry reason and the message under the code box.
    [Theory]
    [InlineData(400, """{"detail":"E_INVALID_CODE"}""", "invalid_code", "isn't right")]
    [InlineData(400, """{"detail":"Wrong code"}""", "http_400", "isn't right")]
    [InlineData(400, """{"detail":{"code":"E_CODE_EXPIRED","detail":"Code expired"}}""", "code_expired", "expired")]
    [InlineData(410, "", "code_expired", "expired")]
    [InlineData(403, """{"code":"E_TOO_MANY_ATTEMPTS","detail":"Too many attempts"}""", "too_many_attempts", "Too many tries")]
    [InlineData(429, "", "rate_limited", "Too many tries")]
    [InlineData(503, "<html>Bad gateway</html>", "server_error", "not answering")]
    [InlineData(422, """{"detail":"Please enter a valid address"}""", "http_422", "couldn't check")]
    [InlineData(403, """{"detail":"E_EMAIL_BLOCKED:policy"}""", "email_blocked", "couldn't check")]
    public void Failure_reason_and_message_follow_status_and_error_code(int status, string body, string reason, string message)
    {
        // According to these cases, the error code can sit at the top level, nested inside detail,
        // or be the detail string itself; "E_EMAIL_BLOCKED:policy" still maps to email_blocked, so
        // the text after the colon is ignored.
        var (code, detail) = AuthErrorBody.Parse(body);
        var ex = new AuthApiException(status, detail, code);
        // When no known code is found, the reason falls back to the status: 410 gives
        // code_expired, 429 gives rate_limited, 503 gives server_error, and anything else gives
        // http_<status>, such as http_400 for "Wrong code".
        Assert.Equal(reason, SignInFlow.CodeFailureReason(ex.StatusCode, ex.ErrorKey));
        Assert.Contains(message, SignInFlow.CodeError(ex.StatusCode, ex.ErrorKey));
    }
}
