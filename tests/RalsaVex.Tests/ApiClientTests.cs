/*
 * Tests the desktop API clients against a scripted fake HTTP handler and the shared sign-in
 * session. The tests check how licences, offers, reviews, preset packages and Live IB requests
 * turn JSON into DTO fields, which requests carry the bearer token, and which failures throw or
 * return empty results. Calls that need a user are checked to send nothing while signed out. A
 * second class checks how Live IB responses map to result kinds, UI states and error texts, and
 * how account logins are normalized.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using RalsaVex.Desktop.Services;

namespace RalsaVex.Tests;

/// <summary>
/// This class shares the ApiSession collection with the AI-data tests, so they use the same handler
/// and sign-in state and do not run in parallel.
/// </summary>
[Collection(ApiSessionCollection.Name)]
public sealed class ApiClientTests(ApiSession session) : IAsyncLifetime
{
    private const string Api = ApiSession.Api;

    public Task InitializeAsync() => Task.CompletedTask;

    public Task DisposeAsync() => AuthState.Instance.LogoutAsync();

    [Fact]
    public async Task MyLicencesParseWhenSignedIn()
    {
        // The reply is registered before sign-in, so any request to it would have shown up in the
        // request log.
        var http = session.Http().Add(Api + "/v2/user/licenses", """
            {"items":[{"access_id":"A1","access_key":"KEY123456","id":7,"product_id":3,"product_slug":"alpha",
              "product_name":"Alpha","status":"active","expires_at":"2030-01-01T00:00:00Z","allow_demo":true,"allow_real":true,
              "allowed_experts":["Alpha"],"allowed_broker_servers":["Broker-Live"],"concurrent_accounts_limit":3,"slots_used":1}]}
            """);
        using var api = new UserLicensesApi();

        // While signed out, the fetch returns an empty list without sending any request.
        Assert.Empty(await api.FetchLicensesAsync(""));
        Assert.Empty(http.Requests);

        await session.SignInAsync(http);
        var lic = Assert.Single(await api.FetchLicensesAsync(""));

        Assert.Equal(("A1", "KEY123456", 7, 3, "alpha"), (lic.AccessId, lic.AccessKey, lic.Id, lic.ProductId, lic.ProductSlug));
        // SlotsAvailable is the accounts limit minus slots used (3 - 1 = 2), and a licence with a
        // named expert list is not universal. allow_demo is true here, yet AllowReal is read from
        // allow_real.
        Assert.Equal((true, false, "Broker-Live", 2), (lic.AllowReal, lic.IsUniversal, lic.AllowedBrokerServers![0], lic.SlotsAvailable));
        Assert.True(lic.CloudSetBestEnabled);
        // http.Requests[^1] is the last request sent, and it carries the session's bearer token.
        Assert.Equal("Bearer at-1", http.Requests[^1].Headers.Authorization?.ToString());

        // Registering the same URL again replaces its reply, and a 500 from the licence endpoint
        // throws instead of returning an empty list.
        http.Add(Api + "/v2/user/licenses", "{}", HttpStatusCode.InternalServerError);
        await Assert.ThrowsAsync<HttpRequestException>(() => api.FetchLicensesAsync(""));
    }

    [Fact]
    public async Task OffersParseAndFailuresGiveNone()
    {
        // The offers client reads from three endpoints: personal offers, older system offers and
        // the user's own pricing offers.
        var http = session.Http()
            .Add(Api + "/v2/user/offers/personal", """
                {"offers":[{"offer_id":5,"public_token":"tok","discount_pct":20,"discount_label":"Spring -20%","valid_to":"2030-05-01","days_left":3,
                  "products":[{"name":"Alpha","slug":"alpha","api_name":"Alpha","original_price_cents":10000,"final_cents":8000}]}]}
                """)
            .Add(Api + "/user/offers", """[{"offer_name":"Spring","description":"All bots","product_name":"Alpha","product_slug":"alpha","expires_at":"2030-05-01"}]""")
            .Add(Api + "/marketplace/pricing-offers/mine", """{"offers":[{"status":"countered","product_name":"Alpha","product_slug":"alpha","counter_price_cents":9000,"offered_price_cents":7000,"pay_url":"/pay/1"}]}""");
        using var api = new UserOffersApi();

        var personal = Assert.Single(await api.FetchPersonalAsync());
        var system = Assert.Single(await api.FetchSystemAsync());
        var pricing = Assert.Single(await api.FetchPricingAsync());

        var product = Assert.Single(personal.Products);
        Assert.Equal(("tok", 20, 3), (personal.PublicToken, personal.DiscountPct, personal.DaysLeft));
        Assert.Equal(("alpha", "Alpha", 10000, 8000), (product.Slug, product.ApiName, product.OriginalPriceCents, product.FinalCents));
        Assert.Equal(("Spring", "All bots", "alpha", "2030-05-01"), (system.OfferName, system.Description, system.ProductSlug, system.ExpiresAt));
        Assert.Equal(("countered", 9000, 7000, "/pay/1"), (pricing.Status, pricing.CounterPriceCents, pricing.OfferedPriceCents, pricing.PayUrl));

        // Unlike the licence client, the personal and system offer fetches turn a 502 or a
        // non-JSON body into an empty list instead of throwing.
        http.Add(Api + "/v2/user/offers/personal", "{}", HttpStatusCode.BadGateway)
            .Add(Api + "/user/offers", "not json");
        Assert.Empty(await api.FetchPersonalAsync());
        Assert.Empty(await api.FetchSystemAsync());
    }

    [Fact]
    public async Task ReviewPagesParseAndMyTierIsAskedOnlyWhenSignedIn()
    {
        var http = session.Http()
            .Add(Api + "/marketplace/products/alpha/reviews?lang=all&sort_by=newest&page=2&per_page=20", """
                {"items":[{"rating":4,"title":"Solid","body":"Works well on EURUSD.","author_display_name":"Bob","author_avatar_url":"/a/b.png",
                  "reviewer_tier":"verified","published_at":"2030-01-02T10:00:00Z","broker_name":"Broker","usage_period":"3-6 months",
                  "deposit_range":"1k-5k","helpful_count":2}],"has_more":true}
                """)
            .Add(Api + "/marketplace/products/alpha/reviews/summary", """{"avg_rating":4.5,"total_reviews":12,"star_distribution":{"5":8,"4":4},"category_averages":{"support":4.2}}""")
            .Add(Api + "/marketplace/products/alpha/reviews/my-tier", """{"tier":"verified"}""");
        // The signed-out client fetches reviews with page 2, all languages, newest first and 20
        // per page.
        using (var signedOut = new ReviewsApi())
        {
            var page = await signedOut.FetchReviewsAsync("alpha", page: 2);
            var summary = await signedOut.FetchSummaryAsync("alpha");
            // While signed out, the tier fetch returns null without sending a request.
            Assert.Null(await signedOut.FetchMyTierAsync("alpha"));

            var review = Assert.Single(page!.Items);
            Assert.True(page.HasMore);
            Assert.Equal((4, "Solid", "Bob", "verified", "2030-01-02T10:00:00Z"), (review.Rating, review.Title, review.AuthorDisplayName, review.ReviewerTier, review.PublishedAt));
            Assert.Equal(("Broker", "3-6 months", "1k-5k", 2), (review.BrokerName, review.UsagePeriod, review.DepositRange, review.HelpfulCount));
            Assert.Equal((4.5, 12, 8), (summary!.AvgRating, summary.TotalReviews, summary.StarDistribution["5"]));
            // Only the page and summary requests were sent, which confirms that the signed-out
            // tier fetch made no call.
            Assert.Equal(2, http.Requests.Count);
        }

        await session.SignInAsync(http);
        using var api = new ReviewsApi();
        Assert.Equal("verified", await api.FetchMyTierAsync("alpha"));
    }

    [Theory]
    [InlineData(HttpStatusCode.Created, """{"id":1}""", null)]
    [InlineData(HttpStatusCode.Forbidden, """{"detail":"not a user"}""", "Only customers who have used this product can leave a review. Install and run it first, then come back.")]
    [InlineData(HttpStatusCode.UnprocessableEntity, """{"detail":"Title too long"}""", "Title too long")]
    [InlineData(HttpStatusCode.UnprocessableEntity, """{"detail":[{"loc":["body"]}]}""", "Could not submit the review (422).")]
    public async Task AReviewSubmitPostsTheDtoBody(HttpStatusCode status, string reply, string? error)
    {
        var http = session.Http();
        await session.SignInAsync(http);
        // The slug is escaped in the path, so a space becomes %20.
        http.Add(Api + "/marketplace/products/alpha%20beta/reviews", reply, status);
        var dto = new ReviewCreateDto
        {
            Rating = 5, Title = "Great", Body = "Ran it for months.", BrokerName = "Broker", UsagePeriod = "6+ months", DepositRange = null,
            Categories = { new ReviewCategoryDto { Category = "support", Score = 4 } },
        };
        using var api = new ReviewsApi();

        var result = await api.SubmitReviewAsync("alpha beta", dto);

        // Success is true only when no error is returned. A 403 maps to a fixed message, a 422
        // with a text detail shows that text, and a 422 whose detail is an array falls back to a
        // generic message with the status code.
        Assert.Equal((error is null, error), (result.Success, result.Error));
        var post = http.Requests[^1];
        Assert.Equal((HttpMethod.Post, "Bearer at-1"), (post.Method, post.Headers.Authorization?.ToString()));
        Assert.Equal(
            """{"rating":5,"title":"Great","body":"Ran it for months.","broker_name":"Broker","usage_period":"6\u002B months","deposit_range":null,"categories":[{"category":"support","score":4}]}""",
            http.Bodies[^1]);
    }

    [Fact]
    public async Task PresetPackagesParseWithTheServersSlug()
    {
        // The handler is configured without being stored, because PresetPackagesApi is static and
        // uses the shared session handler.
        session.Http()
            .Add(Api + "/marketplace/products/alpha-ai/preset-packages", """
                {"slug":"alpha","api_name":"AlphaPro","packages":[{"id":11,"name":"Quarter","description":"3 months","price_cents":9900,
                  "original_price_cents":12900,"period_days":90,"accounts_limit":2,"is_featured":true,"badge_text":"Best","badge_color":"#ff0000"}]}
                """)
            .Add(Api + "/marketplace/products/beta/preset-packages", """{"packages":[]}""")
            .Add(Api + "/marketplace/products/gamma/preset-packages", "{}", HttpStatusCode.ServiceUnavailable);

        var alpha = await PresetPackagesApi.FetchAsync("alpha-ai", "Alpha");
        var beta = await PresetPackagesApi.FetchAsync("beta", "Beta");

        var pkg = Assert.Single(alpha.Packages);
        // A slug and API name sent by the server take the place of the values the caller passed.
        Assert.Equal(("alpha", "AlphaPro"), (alpha.ApiSlug, alpha.ApiProductName));
        Assert.Equal((11, "Quarter", 9900, 12900, 90, 2), (pkg.Id, pkg.Name, pkg.PriceCents, pkg.OriginalPriceCents, pkg.PeriodDays, pkg.AccountsLimit));
        Assert.Equal((true, "Best", "#ff0000"), (pkg.IsFeatured, pkg.BadgeText, pkg.BadgeColor));
        // When the reply has no slug or API name, the caller's slug and name are kept, and an
        // empty packages array gives zero packages.
        Assert.Equal(("beta", "Beta", 0), (beta.ApiSlug, beta.ApiProductName, beta.Packages.Count));
        // A 503 throws rather than returning an empty result.
        await Assert.ThrowsAsync<HttpRequestException>(() => PresetPackagesApi.FetchAsync("gamma", "Gamma"));
    }

    [Fact]
    public async Task LiveIbRequestAndStatusGoToTheApi()
    {
        // The status route includes the product as an escaped query value, so a space becomes %20.
        var http = session.Http()
            .Add(Api + "/v2/user/live-ib/request", """{"request_id":9,"status":"pending","product":"alpha"}""")
            .Add(Api + "/v2/user/live-ib/request?product=alpha%20x",
                """{"request_id":9,"status":"approved","access_id":" A9 ","access_key":"K9","expires_at":"2030-01-01"}""");
        using var api = new LiveIbApi();

        // Both calls take an explicit access token instead of using the signed-in session.
        var sent = await api.SubmitRequestAsync("at-x", "alpha", "12345");
        var status = await api.GetStatusAsync("at-x", "alpha x");

        Assert.Equal((LiveIbResultKind.Pending, 9), (sent.Kind, sent.RequestId));
        // The request body adds a desktop source field next to the product and the account login.
        Assert.Equal("""{"product":"alpha","account_login":"12345","source":"desktop"}""", http.Bodies[0]);
        // The access ID is trimmed, and the bearer header on every request is the token passed in,
        // not the session's token.
        Assert.Equal((LiveIbResultKind.Approved, "A9", "K9"), (status.Kind, status.AccessId, status.AccessKey));
        Assert.All(http.Requests, r => Assert.Equal("Bearer at-x", r.Headers.Authorization?.ToString()));
    }
}

/// <summary>
/// These tests need no HTTP or sign-in state, so this class is not part of the session collection.
/// </summary>
public sealed class LiveIbLogicTests
{
    [Theory]
    [InlineData(200, """{"status":"pending"}""", LiveIbResultKind.Pending, LiveIbUiState.Waiting, null)]
    [InlineData(200, """{"status":"approved","access_id":"A","access_key":"K"}""", LiveIbResultKind.Approved, LiveIbUiState.Approved, null)]
    [InlineData(200, """{"status":"approved","access_id":"A"}""", LiveIbResultKind.Pending, LiveIbUiState.Waiting, null)]
    [InlineData(200, """{"status":"Rejected"}""", LiveIbResultKind.Rejected, LiveIbUiState.Rejected, null)]
    [InlineData(200, """{"status":"none"}""", LiveIbResultKind.None, LiveIbUiState.Input, null)]
    [InlineData(200, "", LiveIbResultKind.Network, LiveIbUiState.Input, LiveIbTexts.NetworkError)]
    [InlineData(400, """{"detail":"ACCOUNT_LOGIN_INVALID"}""", LiveIbResultKind.InvalidAccount, LiveIbUiState.Input, LiveIbTexts.InvalidInput)]
    [InlineData(400, """{"detail":"OTHER"}""", LiveIbResultKind.Network, LiveIbUiState.Input, LiveIbTexts.NetworkError)]
    [InlineData(401, "", LiveIbResultKind.Unauthorized, LiveIbUiState.Input, LiveIbTexts.SessionExpired)]
    [InlineData(404, "", LiveIbResultKind.NotEligibleProduct, LiveIbUiState.Input, LiveIbTexts.NetworkError)]
    [InlineData(429, "", LiveIbResultKind.RateLimited, LiveIbUiState.Input, LiveIbTexts.RateLimited)]
    public void StatusMapsToItsUiStateAndText(int status, string body, LiveIbResultKind kind, LiveIbUiState state, string? text)
    {
        // Map works on a status code and a raw body. An approved status without an access key maps
        // to Pending, status text is matched without regard to case, and a 200 with an empty body
        // counts as a network error.
        var result = LiveIbApi.Map((HttpStatusCode)status, body);

        // A 400 maps to InvalidAccount only when the detail is the login-invalid code, and any
        // other detail becomes a network error. A 404 gets its own kind but shows the network
        // error text.
        Assert.Equal((kind, state, text), (result.Kind, LiveIbLogic.ToUiState(result.Kind), LiveIbLogic.ErrorText(result.Kind)));
    }

    [Theory]
    [InlineData(" 12 345 ", "12345")]
    [InlineData("12a45", null)]
    [InlineData("١٢٣", null)]
    [InlineData("  ", null)]
    public void AccountLoginIsDigitsOnly(string raw, string? normalized)
    {
        // Spaces are removed from the login. A login with letters, non-ASCII digits or only
        // whitespace gives null, so only ASCII digits are accepted.
        Assert.Equal(normalized, LiveIbLogic.NormalizeAccountLogin(raw));
    }
}
