/*
 * Tests the desktop sign-in flow, its API clients and two checks on outside text, against an
 * in-process HTTP handler in place of the real host. ApiSession is one shared fixture: it moves
 * the local data root under a temp folder and hands each test a fresh FakeHttp by swapping it into
 * AppHttpClient.SharedHandler. On dispose it signs out and puts the handler and XDG_DATA_HOME
 * back. Each AuthTests case registers the URLs it expects, runs a client, then asserts on the
 * recorded requests and bodies and on the process-wide AuthState. The pairing URL and contact
 * checks need no session.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using RalsaVex.Desktop.Services;

namespace RalsaVex.Tests
{
    /// <summary>
    /// The API clients share one handler (<see cref="AppHttpClient.SharedHandler"/>) and one session
    /// (<see cref="AuthState.Instance"/>), so the tests that use them run alone, one after another.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public sealed class ApiSessionCollection : ICollectionFixture<ApiSession>
    {
        /// <summary>
        /// Test classes put this constant in their [Collection] attribute, so every class marked
        /// with it shares one ApiSession and runs serially.
        /// </summary>
        public const string Name = "API session";
    }

    /// <summary>
    /// Stands in for the API host and keeps the session's files in a temp folder.
    /// TokenStorage keeps the session with DPAPI, which is Windows-only: these tests never check what
    /// it protects. The pass-through <see cref="System.Security.Cryptography.ProtectedData"/> below lets
    /// it run, and XDG_DATA_HOME moves the local data root (and so auth.dat) under the temp folder.
    /// </summary>
    public sealed class ApiSession : IDisposable
    {
        /// <summary>
        /// Every fake route below is this base plus a path, the same base the clients are expected
        /// to call.
        /// </summary>
        public const string Api = UrlConfig.ApiBaseUrl;
        /// <summary>
        /// Captured when the fixture is built, before any test swaps the handler, and put back in
        /// Dispose.
        /// </summary>
        private readonly HttpMessageHandler _original = AppHttpClient.SharedHandler;
        /// <summary>
        /// Null when the variable was unset; Dispose passes the value back as is, and setting a
        /// variable to null removes it again.
        /// </summary>
        private readonly string? _xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly TempDir _data = new();

        public ApiSession()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data.Path);
            // If the root did not follow the variable, the fixture stops at once rather than let
            // the tests write into the user's real local data folder.
            if (!AppPaths.LocalAppRoot.StartsWith(_data.Path, StringComparison.Ordinal))
                throw new InvalidOperationException("The local data root cannot be moved to a temp folder here (Windows); run these tests on Linux.");
        }

        /// <summary>A fresh in-process API for one test.</summary>
        internal FakeHttp Http()
        {
            var http = new FakeHttp();
            // Each call replaces the shared handler, so requests recorded by an earlier FakeHttp
            // are not mixed into the new one.
            AppHttpClient.SharedHandler = http;
            return http;
        }

        /// <summary>
        /// Builds a token response: Tokens("at-2", "rt-2") gives access_token at-2, refresh_token
        /// rt-2, expires_in 900 and new_account false. The $$ raw string keeps single braces
        /// literal and takes {{ }} for the interpolated values.
        /// </summary>
        public static string Tokens(string access, string refresh = "rt-1", bool newAccount = false) =>
            $$"""{"access_token":"{{access}}","refresh_token":"{{refresh}}","token_type":"bearer","expires_in":900,"role":"user","username":"ann","new_account":{{(newAccount ? "true" : "false")}}}""";

        /// <summary>
        /// The profile served at /auth/me; tests check user_id 42, display_name Ann and
        /// email_verified true against AuthState after sign-in.
        /// </summary>
        public const string Me = """{"user_id":42,"username":"ann","email":"ann@mail.example","display_name":"Ann","role":"user","telegram_linked":false,"email_verified":true}""";

        /// <summary>Signs in through <see cref="AuthState.LoginAsync"/> with tokens "at-1"/"rt-1".</summary>
        internal async Task SignInAsync(FakeHttp http)
        {
            // LoginAsync fetches the profile, so /auth/me must be registered before it runs.
            http.Add(Api + "/auth/me", Me);
            var tokens = JsonSerializer.Deserialize<AuthTokens>(Tokens("at-1"))!;
            await AuthState.Instance.LoginAsync(tokens);
            // The session file under the moved data root shows that LoginAsync also stored the
            // tokens, which later tests read back through TokenStorage.Load.
            Assert.True(File.Exists(Path.Combine(AppPaths.LocalAppRoot, "auth.dat")));
        }

        public void Dispose()
        {
            // Signing out comes first, while the fake handler and temp data root are still in
            // place; then each swapped setting is restored and the temp folder deleted. Dispose is
            // synchronous, so the logout task is waited on.
            AuthState.Instance.LogoutAsync().GetAwaiter().GetResult();
            AppHttpClient.SharedHandler = _original;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _xdg);
            _data.Dispose();
        }
    }

    [Collection(ApiSessionCollection.Name)]
    public sealed class AuthTests(ApiSession session) : IAsyncLifetime
    {
        private const string Api = ApiSession.Api;

        public Task InitializeAsync() => Task.CompletedTask;

        /// <summary>
        /// Signing out after each test gives the next test in the collection a signed-out
        /// AuthState, whatever the previous one left behind.
        /// </summary>
        public Task DisposeAsync() => AuthState.Instance.LogoutAsync();

        [Fact]
        public async Task EmailCodeSignInCreatesTheAccountAndStartsTheSession()
        {
            // Routes cover the three calls in order: the code request, the code verify (answering
            // with new_account true) and the profile fetch made by LoginAsync.
            var http = session.Http()
                .Add(Api + "/auth/login/email-code/request", "{}")
                .Add(Api + "/auth/login/email-code/verify", ApiSession.Tokens("at-1", newAccount: true))
                .Add(Api + "/auth/me", ApiSession.Me);
            var loggedIn = 0;
            // Counts LoggedIn events; the handler is removed in finally so the shared AuthState
            // keeps no reference to this test.
            void OnLoggedIn() => loggedIn++;
            AuthState.Instance.LoggedIn += OnLoggedIn;
            try
            {
                using var svc = new AuthService();
                await svc.RequestEmailCodeAsync("ann@mail.example", "en");
                var tokens = await svc.VerifyEmailLoginCodeAsync("ann@mail.example", "123456", "en");
                await AuthState.Instance.LoginAsync(tokens);
            }
            finally { AuthState.Instance.LoggedIn -= OnLoggedIn; }

            // Bodies and Requests follow send order: index 0 is the code request, 1 the verify
            // call and 2 the profile fetch, which must carry the new access token as a bearer
            // header.
            using var request = JsonDocument.Parse(http.Bodies[0]);
            Assert.True(request.RootElement.GetProperty("create_if_missing").GetBoolean());
            Assert.Equal("123456", JsonDocument.Parse(http.Bodies[1]).RootElement.GetProperty("code").GetString());
            Assert.Equal("Bearer at-1", http.Requests[2].Headers.Authorization?.ToString());
            // One LoginAsync raises exactly one LoggedIn event.
            Assert.Equal(1, loggedIn);
            Assert.True(AuthState.Instance.IsAuthenticated);
            Assert.Equal("at-1", AuthState.Instance.AccessToken);
            // DisplayLabel comes out as the display_name "Ann", not the username "ann".
            Assert.Equal((42, "Ann", true), (AuthState.Instance.UserId, AuthState.Instance.DisplayLabel, AuthState.Instance.EmailVerified));
            Assert.True(AuthState.Instance.Tokens!.NewAccount);
        }

        /// <summary>
        /// Six error body shapes, each answered with 400: a bare code string, a code with a suffix
        /// after a colon, a nested code/detail object, a flat one, plain text and a non-JSON page.
        /// Code is expected to be the E_ code when there is one and null otherwise; Detail is the
        /// human text, the whole string when only a string is sent, and null when the body is not
        /// JSON.
        /// </summary>
        [Theory]
        [InlineData("""{"detail":"E_CODE_INVALID"}""", "E_CODE_INVALID", "E_CODE_INVALID")]
        [InlineData("""{"detail":"E_CODE_INVALID:attempts=2"}""", "E_CODE_INVALID", "E_CODE_INVALID:attempts=2")]
        [InlineData("""{"detail":{"code":"E_CODE_INVALID","detail":"Wrong code"}}""", "E_CODE_INVALID", "Wrong code")]
        [InlineData("""{"code":"E_CODE_INVALID","detail":"Wrong code"}""", "E_CODE_INVALID", "Wrong code")]
        [InlineData("""{"detail":"Wrong code"}""", null, "Wrong code")]
        [InlineData("<html>bad gateway</html>", null, null)]
        public async Task AnErrorBodyBecomesAuthApiExceptionWithItsCode(string body, string? code, string? detail)
        {
            // Only the verify route exists, so the outcome depends on the status and body alone.
            session.Http().Add(Api + "/auth/login/email-code/verify", body, HttpStatusCode.BadRequest);
            using var svc = new AuthService();

            var ex = await Assert.ThrowsAsync<AuthApiException>(() => svc.VerifyEmailLoginCodeAsync("ann@mail.example", "1", "en"));

            // StatusCode is the numeric 400 from the response, checked together with the parsed
            // code and detail.
            Assert.Equal((400, code, detail), (ex.StatusCode, ex.Code, ex.Detail));
        }

        [Fact]
        public async Task TelegramStatusEndsOnTokensOrOnExpiry()
        {
            // The poll token "p+1" must reach the server as p%2B1, so this route matches only if
            // the client URL-encodes the query value; "p2" needs no encoding.
            var http = session.Http()
                .Add(Api + "/auth/login/telegram-bot/status?poll_token=p%2B1", $$"""{"status":"success","tokens":{{ApiSession.Tokens("at-tg")}}}""")
                .Add(Api + "/auth/login/telegram-bot/status?poll_token=p2", """{"status":"expired","message":"Link expired"}""");
            using var svc = new AuthService();

            var success = await svc.TelegramBotStatusAsync("p+1");
            var expired = await svc.TelegramBotStatusAsync("p2");

            // A success status carries a nested token object; an expired one carries a message and
            // no tokens.
            Assert.Equal(("success", "at-tg"), (success.Status, success.Tokens?.AccessToken));
            Assert.Equal(("expired", "Link expired", null), (expired.Status, expired.Message, expired.Tokens));
            // Each status check hits the server once, so two calls make two requests.
            Assert.Equal(2, http.Requests.Count);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task A401RefreshesOnceAndRetriesOnce(bool refreshWorks)
        {
            var http = session.Http();
            await session.SignInAsync(http);
            var calls = 0;
            // The first demo-key call always gets 401, and later calls get 200 only when they
            // carry at-2. With refreshWorks the trace is 401 with at-1, refresh to at-2, then a
            // retry with at-2 giving 200. Without it, the refresh itself gets 401 and no retry is
            // sent.
            http.Add(Api + "/v2/user/demo-key", req => new HttpResponseMessage(++calls == 1 || req.Headers.Authorization?.Parameter != "at-2"
                ? HttpStatusCode.Unauthorized : HttpStatusCode.OK)
            {
                Content = new StringContent("""{"id":1,"access_id":"A1","access_key":"K1"}"""),
            });
            http.Add(Api + "/auth/refresh", refreshWorks ? ApiSession.Tokens("at-2", "rt-2") : """{"detail":"E_TOKEN_EXPIRED"}""",
                refreshWorks ? HttpStatusCode.OK : HttpStatusCode.Unauthorized);
            using var api = new DemoKeyApi();

            // The call starts before either branch so the same task can be awaited for its result
            // or its exception.
            var call = api.ProvisionDemoKeyAsync("", "1001");

            if (refreshWorks)
            {
                Assert.Equal("A1", (await call).AccessId);
                Assert.Equal("at-2", AuthState.Instance.AccessToken);
            }
            else
            {
                // When the refresh fails, the original 401 surfaces as an HttpRequestException
                // carrying that status.
                var ex = await Assert.ThrowsAsync<HttpRequestException>(() => call);
                Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
            }
            var refreshes = http.Requests.Where(r => r.RequestUri!.AbsolutePath.EndsWith("/auth/refresh")).ToList();
            Assert.Single(refreshes);
            // The refresh sends the refresh token stored at sign-in, rt-1, as its only field.
            Assert.Equal("""{"refresh_token":"rt-1"}""", http.Bodies[http.Requests.IndexOf(refreshes[0])]);
            var sends = http.Requests.Select((r, i) => (r, i)).Where(x => x.r.RequestUri!.AbsolutePath.EndsWith("/demo-key")).ToList();
            // Two sends only when the refresh succeeded; a failed refresh means no retry.
            Assert.Equal(refreshWorks ? 2 : 1, sends.Count);
            // The retry carries the new token and the same body.
            Assert.All(sends, s => Assert.Equal("""{"broker_account_login":"1001"}""", http.Bodies[s.i]));
            // The last send carries at-2 after a good refresh, or still at-1 when the refresh
            // failed.
            Assert.Equal(refreshWorks ? "at-2" : "at-1", sends[^1].r.Headers.Authorization?.Parameter);
        }

        /// <summary>
        /// 503 stands for an outage and 401 for a refused token; only the 401 is expected to drop
        /// the stored session.
        /// </summary>
        [Theory]
        [InlineData(HttpStatusCode.ServiceUnavailable, true)]
        [InlineData(HttpStatusCode.Unauthorized, false)]
        public async Task TheStartUpForgetsTheStoredSessionOnlyWhenItsTokenIsRefused(HttpStatusCode status, bool kept)
        {
            var http = session.Http();
            await session.SignInAsync(http);
            http.Add(Api + "/auth/refresh", """{"detail":"E_TOKEN_EXPIRED"}""", status);

            // InitAsync returns false in both cases, so the difference shows only in what
            // TokenStorage still holds.
            Assert.False(await AuthState.Instance.InitAsync());

            Assert.Equal(kept, TokenStorage.Load().tokens != null);
        }

        [Fact]
        public async Task ARefreshWithoutTheProfileKeepsTheOneHeld()
        {
            var http = session.Http();
            await session.SignInAsync(http);
            // The refresh succeeds, but the profile fetch after it fails with 502.
            http.Add(Api + "/auth/refresh", ApiSession.Tokens("at-2", "rt-2"))
                .Add(Api + "/auth/me", "{}", HttpStatusCode.BadGateway);

            // TryRefreshTokenAsync still reports success, and the new token sits beside the
            // profile kept from sign-in, both in memory and in the stored copy.
            Assert.True(await AuthState.Instance.TryRefreshTokenAsync());

            Assert.Equal(("at-2", 42, "ann@mail.example", true),
                (AuthState.Instance.AccessToken, AuthState.Instance.UserId, AuthState.Instance.Email, AuthState.Instance.EmailVerified));
            Assert.Equal("ann@mail.example", TokenStorage.Load().me?.Email);
        }

        [Fact]
        public async Task A401WhileSignedOutIsReturnedAsIs()
        {
            // No sign-in here, so there is no token to send and no refresh route is registered.
            var http = session.Http().Add(Api + "/v2/user/demo-key", "{}", HttpStatusCode.Unauthorized);
            using var api = new DemoKeyApi();

            await Assert.ThrowsAsync<HttpRequestException>(() => api.ProvisionDemoKeyAsync("", null));

            // A single request with no Authorization header shows that no refresh or retry was
            // attempted.
            Assert.Single(http.Requests);
            Assert.Null(http.Requests[0].Headers.Authorization);
        }

        [Fact]
        public async Task PairingStartsOnTheApiAndItsLoginUrlMayBeOpened()
        {
            // The login URL the fake API returns must pass BrowserLauncher.IsAllowed, checked
            // further down.
            var loginUrl = UrlConfig.WebBaseUrl + "/installer/connect?code=ABCD-2345";
            // The poll token "pt/1" must reach the status route as pt%2F1; the "gone" token gets a
            // 404 with a JSON detail.
            var http = session.Http()
                .Add(Api + "/v2/auth/desktop-pairing/start", $$"""{"pairing_code":"ABCD-2345","login_url":"{{loginUrl}}","expires_in":600,"poll_token":"pt/1"}""")
                .Add(Api + "/v2/auth/desktop-pairing/status?poll_token=pt%2F1",
                    """{"status":"consumed","tokens":{"access_token":"at-p","refresh_token":"rt-p","expires_in":900,"role":"user","username":"ann","email_verified":true}}""")
                .Add(Api + "/v2/auth/desktop-pairing/status?poll_token=gone", """{"detail":"Pairing not found"}""", HttpStatusCode.NotFound);
            using var svc = new DesktopPairingService();

            var start = await svc.StartAsync("1.0.0", "hash", "en-US");
            var status = await svc.StatusAsync(start.PollToken);
            var ex = await Assert.ThrowsAsync<PairingApiException>(() => svc.StatusAsync("gone"));

            // Bodies[0] is the start request, which must send the machine hash given to
            // StartAsync.
            Assert.Equal("hash", JsonDocument.Parse(http.Bodies[0]).RootElement.GetProperty("machine_id_hash").GetString());
            Assert.True(BrowserLauncher.IsAllowed(start.LoginUrl));
            // ToAuthTokens maps the pairing token object to AuthTokens, keeping access, refresh
            // and expires_in.
            var tokens = status.Tokens!.ToAuthTokens();
            Assert.Equal(("consumed", "at-p", "rt-p", 900), (status.Status, tokens.AccessToken, tokens.RefreshToken, tokens.ExpiresIn));
            // A 404 becomes a PairingApiException with the status and the detail text.
            Assert.Equal((404, "Pairing not found"), (ex.StatusCode, ex.Detail));
        }

        /// <summary>
        /// Allowed: the connect path with an upper-case code, with or without the hyphen and under
        /// a locale prefix, and a login page whose next parameter is the fully encoded connect
        /// path. Refused: an unencoded next, a lower-case code, an extra query parameter, a host
        /// that only starts with the right name, and plain http.
        /// </summary>
        [Theory]
        [InlineData(UrlConfig.WebBaseUrl + "/installer/connect?code=ABCD-2345", true)]
        [InlineData(UrlConfig.WebBaseUrl + "/pt-BR/installer/connect?code=ABCD2345", true)]
        [InlineData(UrlConfig.WebBaseUrl + "/login?method=google&next=%2Finstaller%2Fconnect%3Fcode%3DABCD-2345", true)]
        [InlineData(UrlConfig.WebBaseUrl + "/login?method=google&next=/installer/connect?code=ABCD-2345", false)]
        [InlineData(UrlConfig.WebBaseUrl + "/installer/connect?code=abcd-2345", false)]
        [InlineData(UrlConfig.WebBaseUrl + "/installer/connect?code=ABCD-2345&x=1", false)]
        [InlineData("https://app.vendor.example.evil.example/installer/connect?code=ABCD-2345", false)]
        [InlineData("http://app.vendor.example/installer/connect?code=ABCD-2345", false)]
        public void OnlyPairingLoginUrlsMayBeOpened(string url, bool allowed)
        {
            Assert.Equal(allowed, BrowserLauncher.IsAllowed(url));
            if (!allowed)
                Assert.StartsWith("E_PAIRING_URL_INVALID", Assert.Throws<ArgumentException>(() => BrowserLauncher.OpenDefault(url)).Message);
        }
    }

    public sealed class ContactVerifierTests
    {
        /// <summary>
        /// Official channels written in different forms: a handle with @, a channel URL, a mailto
        /// link, a URL in brackets with a trailing period, and a URL with a trailing line break.
        /// Each must be recognised as the matching channel.
        /// </summary>
        [Theory]
        [InlineData("@" + OfficialChannels.TelegramBotHandle, OfficialChannel.TelegramBot)]
        [InlineData(OfficialChannels.TelegramChannelUrl, OfficialChannel.TelegramChannel)]
        [InlineData("mailto:" + OfficialChannels.SupportEmail, OfficialChannel.SupportEmail)]
        [InlineData("(" + OfficialChannels.LicensingUrl + "/login).", OfficialChannel.Licensing)]
        // Copied with the line break that ends it.
        [InlineData(OfficialChannels.TelegramBotUrl + "\r\n", OfficialChannel.TelegramBot)]
        public void OfficialChannelsAreConfirmed(string candidate, OfficialChannel channel)
        {
            var result = ContactVerifier.Verify(candidate);

            Assert.Equal((Verdict.Ours, channel), (result.Verdict, result.Channel));
        }

        /// <summary>
        /// Each look-alike must be flagged with no channel, and MostSimilarOfficial must name the
        /// official value it comes closest to.
        /// </summary>
        [Theory]
        // Cyrillic "а" inside the official handle.
        [InlineData("@ex\u0430mplebr\u0430ndbot", OfficialChannels.TelegramBotHandle)]
        // Capital Cyrillic letters in place of "E", "X", "A", "M", "P" and "A".
        [InlineData("@\u0415\u0425\u0410\u041C\u0420LEBR\u0410ND", OfficialChannels.TelegramChannelHandle)]
        // One letter dropped.
        [InlineData("t.me/examplebrndbot", OfficialChannels.TelegramBotHandle)]
        // The official handle on a look-alike host.
        [InlineData("https://t.m\u0435/" + OfficialChannels.TelegramChannelHandle, OfficialChannels.TelegramChannelHandle)]
        // The right domain with a mailbox that is not published.
        [InlineData("billing@examplebrand.example", OfficialChannels.SupportEmail)]
        // A zero-width space inside an otherwise official handle.
        [InlineData("@examplebrand\u200Bbot", OfficialChannels.TelegramBotUrl)]
        public void LookAlikesAreImpersonations(string candidate, string mostSimilar)
        {
            var result = ContactVerifier.Verify(candidate);

            Assert.Equal((Verdict.Impersonation, OfficialChannel.None), (result.Verdict, result.Channel));
            Assert.Equal(mostSimilar, result.MostSimilarOfficial);
        }

        /// <summary>
        /// Text that matches no official channel, including a trading message and blank input, gets
        /// Unreadable rather than a verdict.
        /// </summary>
        [Theory]
        [InlineData("@someone_else")]
        [InlineData("https://example.org/help")]
        [InlineData("Buy EURUSD at 1.0850 today")]
        [InlineData("   ")]
        public void UnknownContactsAreNotJudged(string candidate)
        {
            Assert.Equal(Verdict.Unreadable, ContactVerifier.Verify(candidate).Verdict);
        }
    }
}

namespace System.Security.Cryptography
{
    /// <summary>
    /// DPAPI (what TokenStorage protects the session with) exists only on Windows and is not in the
    /// tests' framework. This pass-through lets the linked TokenStorage compile and run; it protects
    /// nothing, and no test checks protection.
    /// </summary>
    internal enum DataProtectionScope { CurrentUser, LocalMachine }

    /// <summary>
    /// Both methods return their input array and ignore entropy and scope, so Protect followed by
    /// Unprotect gives back the same bytes.
    /// </summary>
    internal static class ProtectedData
    {
        public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) => userData;

        public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) => encryptedData;
    }
}
