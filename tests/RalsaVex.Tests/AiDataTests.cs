/*
 * Tests the AI-data archive services against a scripted fake HTTP handler and temporary folders.
 * The API path lists, downloads, extracts, checks and prunes day archives, and these tests check
 * that flow. They also cover how the crypto licence gate decides coverage and how the automatic
 * downloader combines its enabled setting, its cooldown and forced runs. A nested helper publishes
 * signed releases that carry an AI-model month index, so the FX service can be shown choosing the
 * signed path or falling back to the API. Forged or policy-breaking month rows must be refused
 * before any download.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalsaVex.Desktop.Models;
using RalsaVex.Desktop.Services;

using static RalsaVex.Tests.TestZip;

namespace RalsaVex.Tests;

/// <summary>
/// AI-data archives: the API path (FX and crypto), the crypto licence gate, automatic download
/// and the signed monthly path. The API clients share the session's handler and sign-in state,
/// and the installer folders live under the session's temp data root.
/// </summary>
[Collection(ApiSessionCollection.Name)]
public sealed class AiDataTests(ApiSession session) : IAsyncLifetime, IDisposable
{
    private const string Api = ApiSession.Api;
    /// <summary>
    /// Each test instance gets its own temporary folder, and Dispose deletes it.
    /// </summary>
    private readonly TempDir _temp = new();

    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// Sign-in state is a shared singleton, so each test logs out when it finishes to keep the next
    /// test from starting signed in.
    /// </summary>
    public Task DisposeAsync() => AuthState.Instance.LogoutAsync();

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Every service installs under common/&lt;group target folder&gt; inside this test's temporary
    /// folder, so FX and crypto data never share a directory.
    /// </summary>
    private AiDataApiService ApiService(AiDataGroup group, FakeHttp http) =>
        new(group, new DownloadService(http), _temp.Combine("common", group.TargetDirName));

    /// <summary>
    /// Builds the JSON listing the API returns: a files array of name, date and size_bytes objects.
    /// Called with no arguments, it gives an empty listing.
    /// </summary>
    private static string Listing(params (string Name, string Date, long Size)[] files) =>
        JsonSerializer.Serialize(new { files = files.Select(f => new { name = f.Name, date = f.Date, size_bytes = f.Size }) });

    /// <summary>
    /// The /auth/me reply is registered before LoginAsync runs, so it is ready when sign-in needs
    /// it; callers pass a token that is unique on each call.
    /// </summary>
    private static async Task SignInAsAsync(FakeHttp http, string token)
    {
        http.Add(Api + "/auth/me", ApiSession.Me);
        await AuthState.Instance.LoginAsync(JsonSerializer.Deserialize<AuthTokens>(ApiSession.Tokens(token))!);
    }

    [Fact]
    public async Task FxArchiveListedByTheApiIsDownloadedExtractedAndReportedInstalled()
    {
        var http = session.Http();
        await session.SignInAsync(http);
        // The archive holds two files in a day-named folder, and both must exist for the day to
        // count as installed.
        var zip = Zip(("2024-05-14/EURUSD.bin", "bars"), ("2024-05-14/GBPUSD.bin", "more bars"));
        // The listing's size is the zip's real byte length, and the download URL is the listing
        // URL followed by the archive name.
        http.Add(Api + "/v2/strategy-tester/ai-data", Listing(("2024-05-14.zip", "2024-05-14", zip.Length)))
            .Add(Api + "/v2/strategy-tester/ai-data/2024-05-14.zip", zip);
        var svc = ApiService(AiDataGroup.Fx, http);

        var archive = Assert.Single(await svc.GetAvailableArchivesAsync());
        Assert.False(archive.IsInstalled);
        await svc.DownloadAndInstallArchiveAsync(archive, new Progress<DownloadProgress>(), CancellationToken.None);

        // Entries are extracted with their folder paths kept, below the service's TargetDir.
        Assert.Equal("bars", File.ReadAllText(Path.Combine(svc.TargetDir, "2024-05-14", "EURUSD.bin")));
        Assert.True(Assert.Single(await svc.GetAvailableArchivesAsync()).IsInstalled);
        // The archive request carries the bearer token that session sign-in set up, so downloads
        // are authenticated.
        Assert.Equal("Bearer at-1", http.Requests.Last(r => r.RequestUri!.AbsolutePath.EndsWith(".zip")).Headers.Authorization?.ToString());

        // A file the user deleted makes the day "not installed" again.
        File.Delete(Path.Combine(svc.TargetDir, "2024-05-14", "GBPUSD.bin"));
        // The installed check looks at the extracted files themselves, so removing any one of them
        // turns the flag back off.
        Assert.False(Assert.Single(await svc.GetAvailableArchivesAsync()).IsInstalled);
    }

    [Fact]
    public async Task A404IsNoArchivesForCryptoButAFailureForFx()
    {
        var http = session.Http();
        await session.SignInAsync(http);

        // Neither listing is registered, so both requests get a 404. The crypto service reads that
        // as no archives, while the FX service lets the HttpRequestException through.
        Assert.Empty(await ApiService(AiDataGroup.Crypto, http).GetAvailableArchivesAsync());
        await Assert.ThrowsAsync<HttpRequestException>(() => ApiService(AiDataGroup.Fx, http).GetAvailableArchivesAsync());
    }

    [Fact]
    public async Task AnArchiveNameOutsideTheCacheIsRefusedBeforeAnyDownload()
    {
        var http = session.Http();
        await session.SignInAsync(http);
        // The archive is built by hand, so its ../ name never came from a listing; the service
        // must reject it from the name alone.
        var archive = new AiDataArchive { Name = "../../escape.zip", Date = "2024-05-15", SizeBytes = 10 };

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            ApiService(AiDataGroup.Fx, http).DownloadAndInstallArchiveAsync(archive, new Progress<DownloadProgress>(), CancellationToken.None));
        // No .zip request was sent, which shows the path check runs before the download starts.
        Assert.DoesNotContain(http.Requests, r => r.RequestUri!.AbsolutePath.EndsWith(".zip"));
    }

    [Fact]
    public async Task CryptoPruneRemovesDaysThatLeftTheIndexButAnEmptyIndexPrunesNothing()
    {
        var http = session.Http();
        await session.SignInAsync(http);
        var svc = ApiService(AiDataGroup.Crypto, http);
        // Each archive holds one .bin file named after the archive. Its date is the first ten
        // characters of the name, and the download route is registered for each one.
        var days = new[] { "2024-06-01_BTC.zip", "2024-06-02_BTC.zip" }.Select(name =>
        {
            var zip = Zip((name.Replace(".zip", ".bin"), name));
            http.Add(Api + "/v2/strategy-tester/ai-data-crypto/" + name, zip);
            return new AiDataArchive { Name = name, Date = name[..10], SizeBytes = zip.Length };
        }).ToList();
        foreach (var day in days)
            await svc.DownloadAndInstallArchiveAsync(day, new Progress<DownloadProgress>(), CancellationToken.None);

        // An empty index removes nothing, so an index that comes back empty cannot wipe out every
        // installed day.
        Assert.Equal(0, svc.PruneArchivesMissingFromIndex(Array.Empty<AiDataArchive>()));
        // An index that lists only the second day removes exactly one day: the first one, which
        // has left the index.
        Assert.Equal(1, svc.PruneArchivesMissingFromIndex(new[] { days[1] }));

        Assert.False(File.Exists(Path.Combine(svc.TargetDir, "2024-06-01_BTC.bin")));
        Assert.True(File.Exists(Path.Combine(svc.TargetDir, "2024-06-02_BTC.bin")));
        Assert.False(svc.IsArchiveInstalled("2024-06-01_BTC.zip"));
        Assert.True(svc.IsArchiveInstalled("2024-06-02_BTC.zip"));
    }

    [Fact]
    public async Task CryptoGateRefusesWithoutACryptoLicenceAndAllowsWithOne()
    {
        var http = session.Http();
        // While signed out, the gate returns false without making any HTTP request.
        Assert.False(await CryptoDataGate.HasCryptoLicenseAsync());
        Assert.Empty(http.Requests);

        // A licence for a different product is not enough to pass the gate.
        http.Add(Api + "/v2/user/licenses", """{"items":[{"access_id":"A1","product_slug":"scalperology-ai","allowed_experts":["Scalperology AI"]}]}""");
        await SignInAsAsync(http, "crypto-gate-" + Guid.NewGuid().ToString("N"));
        Assert.False(await CryptoDataGate.HasCryptoLicenseAsync());

        // Once the crypto product's slug appears in the licences, the gate passes.
        http.Add(Api + "/v2/user/licenses", """{"items":[{"access_id":"A2","product_slug":"cryptology-ai","allowed_experts":["Cryptology AI"]}]}""");
        await SignInAsAsync(http, "crypto-gate-" + Guid.NewGuid().ToString("N"));
        Assert.True(await CryptoDataGate.HasCryptoLicenseAsync());
    }

    [Theory]
    [InlineData("cryptology-ai", null, "Cryptology AI", true)]
    [InlineData(null, " Cryptology AI ", "Cryptology AI", true)]
    [InlineData("scalperology-ai", "Scalperology AI", null, true)] // universal licence: no expert restriction
    [InlineData("scalperology-ai", "Scalperology AI", "*", true)]
    [InlineData("cryptology-ai-pro", "Cryptology Pro", "Cryptology AI Pro", false)]
    [InlineData("scalperology-ai", "Cryptology  AI", "Scalperology AI", false)]
    public void CryptoCoverageIsAnExactIdentifierOrAUniversalLicence(string? slug, string? apiName, string? expert, bool covered)
    {
        // Coverage comes from an exact slug match, or from the API product name after trimming, or
        // from a universal licence with no expert list or a "*" entry. A -pro suffix on the slug
        // and a doubled space in the name both fail to match.
        var licence = new UserLicenseDto
        {
            ProductSlug = slug,
            ProductApiName = apiName,
            AllowedExperts = expert is null ? null : new List<string> { expert },
        };

        Assert.Equal(covered, CryptoDataGate.CoversCryptology(licence));
    }

    [Fact]
    public async Task AutoDownloadSkipsInsideItsCooldownAndRunsWhenForced()
    {
        var http = session.Http();
        await session.SignInAsync(http);
        http.Add(Api + "/v2/strategy-tester/ai-data", Listing());
        int Listings() => http.Requests.Count(r => r.RequestUri!.AbsolutePath.EndsWith("/ai-data"));
        // The service reads its enabled flag, cooldown and last-check time from the saved
        // StrategyTesterSettings, and Listings counts how often the FX listing was fetched.
        var sync = new AutoDownloadService();
        try
        {
            await sync.RunSyncAsync("test", force: true);
            // While auto-download is disabled, even a forced run does nothing.
            Assert.Equal(0, Listings()); // not enabled: nothing runs, even when forced

            new StrategyTesterSettings { AutoDownloadEnabled = true }.Save();
            await sync.RunSyncAsync("test", force: false);
            await sync.RunSyncAsync("test", force: false);
            // The first unforced run fetches the listing and starts the cooldown, so the second
            // unforced run is skipped and the count stays at one.
            Assert.Equal(1, Listings());

            await sync.RunSyncAsync("test", force: true);
            // A forced run ignores the cooldown and fetches again, and the last-check time is
            // saved.
            Assert.Equal(2, Listings());
            Assert.NotNull(StrategyTesterSettings.Load().LastCheckUtc);
        }
        finally
        {
            // Saving a default settings object in finally restores the persisted settings even if
            // an assertion fails, so later tests see auto-download switched off.
            new StrategyTesterSettings().Save();
        }
    }

    // ── Signed monthly packages ────────────────────────────────────────

    private sealed class SignedMonths(TestKeys keys, FakeHttp http, TempDir temp)
    {
        /// <summary>
        /// Every release this helper builds starts with one product package already added.
        /// </summary>
        public SignedRelease Release { get; } = WithProduct(new(keys, http));

        private static SignedRelease WithProduct(SignedRelease release)
        {
            release.AddProduct("scalperology", "Scalperology AI", "1.0.0", Zip(("MQL5/Experts/bot.ex5", "bot")));
            return release;
        }

        /// <summary>
        /// Makes one month row for the index. Its file is the ID plus .zip, and its artifact entry
        /// is made from the month's zip.
        /// </summary>
        public JsonObject Month(string id, byte[] zip) => new()
        {
            ["id"] = id,
            ["file"] = id + ".zip",
            ["artifact"] = Release.Artifact("ai-model-" + id, id, zip, id + ".zip"),
        };

        /// <summary>Publishes the release with an AI-model index of <paramref name="months"/>.</summary>
        public void Publish(params JsonObject[] months)
        {
            // The index records the release sequence as both its version and its releaseSequence,
            // together with the release ID, which ties the index to this release.
            var seq = Release.Sequence.ToString(CultureInfo.InvariantCulture);
            var index = new JsonObject
            {
                ["version"] = Release.Sequence,
                ["releaseSequence"] = Release.Sequence,
                ["releaseId"] = Release.ReleaseId,
                ["months"] = new JsonArray(months),
            };
            // The sets and AI-model indexes are attached as artifacts under the release's extra
            // indexes entry; this has to happen before Publish for the release to carry them.
            Release.Extra["indexes"] = new JsonObject
            {
                ["sets"] = Release.Artifact("sets-index", seq, "{}"u8.ToArray(), "index.json"),
                ["aiModels"] = Release.Artifact("ai-models-index", seq, Encoding.UTF8.GetBytes(index.ToJsonString()), "index.json"),
            };
            Release.Publish();
        }

        /// <summary>
        /// Each call makes a new manifest client with the test key store, the system clock, the
        /// fake HTTP client in both client slots, and a receipt file in the temporary folder.
        /// </summary>
        private ManifestClient Manifests() =>
            new(keys.Store, TimeProvider.System, http.Client, http.Client, temp.Combine("manifest.receipt.json"));

        /// <summary>
        /// The catalog client and the install service share one signed-artifact download service,
        /// and months are installed under common/easytradingai.
        /// </summary>
        public SignedAiDataService Signed()
        {
            var downloads = new SignedArtifactDownloadService(http, keys.Store);
            return new(new AiMonthsCatalogClient(Manifests(), downloads),
                new AiMonthsInstallService(downloads, temp.Combine("common", "easytradingai")));
        }

        /// <summary>
        /// The FX service gets the manifest client, the API service and the signed service, and
        /// chooses between the signed and API sources.
        /// </summary>
        public FxAiArchiveService Fx(AiDataApiService api) => new(Manifests(), api, Signed());
    }

    [Fact]
    public async Task SignedAiMonthInstallsThroughTheFxServiceWhenTheReleasePublishesAnAiIndex()
    {
        using var keys = new TestKeys();
        var http = session.Http();
        var months = new SignedMonths(keys, http, _temp);
        // No sign-in happens in this test, so the signed path has to work without API credentials.
        months.Publish(months.Month("2023-01", Zip(("2023-01/EURUSD.bin", "january"))));
        var fx = months.Fx(ApiService(AiDataGroup.Fx, http));

        var archive = Assert.Single(await fx.GetAvailableArchivesAsync());
        // A month ID becomes a date on the first day of that month and a name made of the ID plus
        // .zip.
        Assert.Equal(("2023-01.zip", "2023-01-01", false), (archive.Name, archive.Date, archive.IsInstalled));
        await fx.DownloadAndInstallArchiveAsync(archive, new Progress<DownloadProgress>(), CancellationToken.None);

        Assert.Equal("january", File.ReadAllText(Path.Combine(fx.TargetDir, "2023-01", "EURUSD.bin")));
        Assert.True(Assert.Single(await fx.GetAvailableArchivesAsync()).IsInstalled);
        // No request went to the API base URL, which shows that listing and installing both ran
        // through the signed release.
        Assert.DoesNotContain(http.Requests, r => r.RequestUri!.AbsoluteUri.StartsWith(Api, StringComparison.Ordinal));
    }

    [Fact]
    public async Task WithoutAnAiIndexInTheReleaseTheFxServiceKeepsTheApiPath()
    {
        using var keys = new TestKeys();
        var http = session.Http();
        await session.SignInAsync(http);
        var months = new SignedMonths(keys, http, _temp);
        // The release is published without any indexes entry, so the FX service has no AI index
        // and has to use the API listing.
        months.Release.Publish();
        http.Add(Api + "/v2/strategy-tester/ai-data", Listing(("2024-05-20.zip", "2024-05-20", 10)));

        var archive = Assert.Single(await months.Fx(ApiService(AiDataGroup.Fx, http)).GetAvailableArchivesAsync());

        Assert.Equal("2024-05-20", archive.Date);
        // A null SignedMonth marks the archive as coming from the API rather than from the signed
        // index.
        Assert.Null(archive.SignedMonth);
    }

    [Theory]
    [InlineData("absent", typeof(InvalidOperationException))] // a month the verified index does not list
    [InlineData("copy", typeof(InvalidDataException))]        // the listed month, but not the verified index's own row
    [InlineData("unsigned", typeof(InvalidDataException))]    // an archive from the API listing
    public async Task AnArchiveNotFromTheVerifiedIndexIsRefused(string kind, Type error)
    {
        using var keys = new TestKeys();
        var http = session.Http();
        var months = new SignedMonths(keys, http, _temp);
        var other = months.Month("2023-03", Zip(("2023-03/EURUSD.bin", "march")));
        months.Publish(months.Month("2023-02", Zip(("2023-02/EURUSD.bin", "february"))));
        var signed = months.Signed();
        var listed = Assert.Single(await signed.GetAvailableArchivesAsync());
        // This builds a month absent from the verified index, a new package object whose fields
        // equal the listed row's, and an archive with no signed month. The copy is still refused,
        // so matching field values alone are not enough.
        var archive = kind switch
        {
            "absent" => new AiDataArchive { Name = "2023-03.zip", Date = "2023-03-01", SignedMonth = other.Deserialize<AiMonthPackage>() },
            "copy" => new AiDataArchive { Name = listed.Name, Date = listed.Date, SignedMonth = new AiMonthPackage
                { Id = listed.SignedMonth!.Id, File = listed.SignedMonth.File, Artifact = listed.SignedMonth.Artifact } },
            _ => new AiDataArchive { Name = listed.Name, Date = listed.Date },
        };

        // IsType requires the exact exception type, so a subclass would not pass.
        Assert.IsType(error, await Assert.ThrowsAnyAsync<Exception>(() =>
            signed.DownloadAndInstallArchiveAsync(archive, new Progress<DownloadProgress>(), CancellationToken.None)));
        Assert.DoesNotContain(http.Requests, r => r.RequestUri!.AbsolutePath.EndsWith(".zip"));
        // Besides no .zip being requested, nothing may be written into the target directory.
        Assert.False(Directory.Exists(signed.TargetDir) && Directory.EnumerateFileSystemEntries(signed.TargetDir).Any());
    }

    [Theory]
    [InlineData("2023-13", "2023-13.zip", "2023-13.zip")] // no such month
    [InlineData("2023-04", "../2023-04.zip", "2023-04.zip")] // file name with a path
    [InlineData("2023-04", "2023-04.zip", "other.zip")] // file not bound to its signed URL
    public void AMonthIndexRowThatBreaksThePolicyIsRefused(string id, string file, string urlFile)
    {
        // Each row breaks one rule: a month number out of range, a file name with a path part, or
        // a file name that differs from the last segment of its signed URL.
        var index = new AiMonthsIndex
        {
            Months =
            {
                new AiMonthPackage
                {
                    Id = id, File = file,
                    Artifact = new SignedArtifactInfo { Url = "https://updates.vendor.example/releases/r1/ai-model-x/x/0123456789abcdef/" + urlFile },
                },
            },
        };

        // Validate is called directly, so the policy is tested without any release or download.
        Assert.Throws<InvalidDataException>(() => AiMonthsIndexPolicy.Validate(index));
    }
}
