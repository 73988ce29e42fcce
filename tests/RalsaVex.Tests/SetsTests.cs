/*
 * Exercises the set-file paths against fake HTTP and temporary folders: a catalogue set is
 * browsed, downloaded and written into each chosen terminal's presets; a signed sets package is
 * published through a SignedRelease and installed for a product; and the cloud-set licence gate is
 * checked case by case. xUnit builds a new instance for each test, so every test gets its own
 * TempDir and its own fake terminals, and presets written by one test never reach another. The
 * catalogue test signs in through the shared ApiSession, and DisposeAsync logs the process-wide
 * AuthState out after each test so the next one starts signed out.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using RalsaVex.Desktop.Models;
using RalsaVex.Desktop.Services;
using RalsaVex.UpdateContract;

using static RalsaVex.Tests.TestZip;

namespace RalsaVex.Tests;

/// <summary>
/// Set files: the subscription catalogue into the terminals' presets, the signed sets package of
/// a product, and the cloud-set licence rule. The sets cache lives under the session's temp data
/// root; terminals are temp folders laid out like MT5 data folders.
/// </summary>
[Collection(ApiSessionCollection.Name)]
public sealed class SetsTests(ApiSession session) : IAsyncLifetime, IDisposable
{
    private const string Api = ApiSession.Api;
    /// <summary>
    /// A fresh temporary folder for each test instance; Dispose deletes it with every terminal and
    /// receipt written under it.
    /// </summary>
    private readonly TempDir _temp = new();

    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// AuthState.Instance is shared by all tests in the process, so a sign-in left behind here
    /// would leak into later tests.
    /// </summary>
    public Task DisposeAsync() => AuthState.Instance.LogoutAsync();

    public void Dispose() => _temp.Dispose();

    private Mt5TerminalInstance Terminal(string hash)
    {
        // Only MQL5 is created, not Presets, so the refusal test can check that a failed install
        // made no Presets folder at all.
        var dataDir = _temp.Combine("Terminal", hash);
        Directory.CreateDirectory(Path.Combine(dataDir, "MQL5"));
        return new Mt5TerminalInstance(hash, dataDir, hash);
    }

    private static string Preset(Mt5TerminalInstance terminal, string botKey, string file) =>
        Path.Combine(terminal.DataDirectory, "MQL5", "Presets", "RalsaVex", botKey, file);

    [Fact]
    public async Task ASetFromTheCatalogueLandsInThePresetsOfEachChosenTerminalUnderItsBotFolder()
    {
        var http = session.Http();
        await session.SignInAsync(http);
        // The catalogue lists a single cloud set with id 5, and the download route is keyed to
        // that id, so a different id in the download request would get the fake's 404.
        http.Add(Api + "/v2/user/set-catalog/browse", """{"sets":[{"id":5,"expert_name":"Breakopedia AI","symbol":"EURUSD","set_type":"cloud","version":2}]}""")
            .Add(Api + "/v2/user/set-catalog/5/download-set", _ =>
            {
                var content = new StringContent("Lots=0.1");
                // The file name arrives wrapped in quotes, while the expected path ends in the
                // bare EURUSD_M1.set, so the quotes have to be gone before the file is written.
                content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = "\"EURUSD_M1.set\"" };
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = content };
            });
        var svc = new SetFilesApiService();
        var terminals = new[] { Terminal("AAAA"), Terminal("BBBB") };

        var set = Assert.Single(await svc.BrowseSetsAsync());
        var (content, fileName) = await svc.DownloadSetFileAsync(set.Id);
        var written = svc.InstallSetToTerminals(content, fileName, set.ExpertName, terminals);

        // The expected paths follow the order of the terminals array, and the expert name
        // "Breakopedia AI" is expected under the lower-case bot folder "breakopedia".
        Assert.Equal(terminals.Select(t => Preset(t, "breakopedia", "EURUSD_M1.set")), written);
        Assert.All(written, path => Assert.Equal("Lots=0.1", File.ReadAllText(path)));
    }

    [Theory]
    [InlineData("../../Experts/evil.set", "Trendopedia AI", "trendopedia/evil.set")]
    [InlineData("plain.set", "Someone Else", "unknown/plain.set")]
    public void OnlyTheLeafNameIsWrittenIntoTheBotFolder(string fileName, string expert, string expected)
    {
        var terminal = Terminal("CCCC");

        // The content "x" plays no part; only the single returned path is checked.
        var path = Assert.Single(new SetFilesApiService().InstallSetToTerminals("x", fileName, expert, new[] { terminal }));

        Assert.Equal(Preset(terminal, expected.Split('/')[0], expected.Split('/')[1]), path);
    }

    // ── Signed sets package ───────────────────────────────────────────

    /// <summary>Publishes a release whose SET index lists one bot and points at <paramref name="package"/>.</summary>
    private static void PublishSets(SignedRelease release, byte[] package, Action<JsonObject>? edit = null)
    {
        // The release also carries a product package, so the manifest has a product entry next to
        // the sets index.
        release.AddProduct("scalperology", "Scalperology AI", "1.0.0", Zip(("MQL5/Experts/bot.ex5", "bot")));
        // Invariant culture keeps the sequence text the same under any locale; that text is the
        // version part of the package's artifact path.
        var seq = release.Sequence.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var index = new JsonObject
        {
            ["version"] = release.Sequence,
            ["updatedUtc"] = "2024-07-01T00:00:00Z",
            ["releaseSequence"] = release.Sequence,
            ["releaseId"] = release.ReleaseId,
            ["package"] = release.Artifact("sets-package", seq, package, "sets.zip"),
            ["bots"] = new JsonArray(new JsonObject
            {
                ["id"] = "scalperology",
                ["displayName"] = "Scalperology AI",
                ["folderName"] = "Scalperology",
                ["methods"] = new JsonArray(new JsonObject { ["code"] = "M1", ["displayName"] = "Method 1" }),
                ["criteria"] = new JsonArray("PF"),
            }),
        };
        // The hook runs after the index is built but before the manifest is signed, so every
        // injected fault is still covered by a valid manifest signature and only the deeper checks
        // can catch it.
        edit?.Invoke(index);
        // The index JSON becomes the sets-index artifact inside the manifest, and Publish then
        // signs and serves that manifest.
        release.Publish(release.ManifestBytes(Encoding.UTF8.GetBytes(index.ToJsonString())));
    }

    private ProductOptionalInstallsService Installs(TestKeys keys, FakeHttp http)
    {
        var downloads = new SignedArtifactDownloadService(http, keys.Store);
        // The manifest receipt goes into the test's own temp folder, so no verified manifest is
        // shared between tests.
        var manifests = new ManifestClient(keys.Store, TimeProvider.System, http.Client, http.Client, _temp.Combine("manifest.receipt.json"));
        return new ProductOptionalInstallsService(new SetsCatalogClient(manifests, downloads), new SetsPackageService2(downloads));
    }

    /// <summary>
    /// The product is matched by its Id "scalperology" against the bot id in the sets index.
    /// </summary>
    private static readonly Product Scalperology = new() { Id = "scalperology", Name = "Scalperology AI" };

    [Fact]
    public async Task ASignedSetsPackageInstallsForAProduct()
    {
        using var keys = new TestKeys();
        var release = new SignedRelease(keys);
        // Two Scalperology presets and one preset for another bot: only the first two should land,
        // under the lower-case folder "scalperology".
        PublishSets(release, Zip(("Scalperology/M1_EURUSD_PF.set", "Risk=1"), ("Scalperology/M1_GBP_USD_DD.set", "Risk=2"),
            ("Trendopedia/M2_EURUSD_PF.set", "other bot")));
        var terminals = new[] { Terminal("DDDD"), Terminal("EEEE") };

        await Installs(keys, release.Http).InstallSetsForProductAsync(Scalperology, terminals, null, null, CancellationToken.None);

        foreach (var terminal in terminals)
        {
            Assert.Equal("Risk=1", File.ReadAllText(Preset(terminal, "scalperology", "M1_EURUSD_PF.set")));
            Assert.Equal("Risk=2", File.ReadAllText(Preset(terminal, "scalperology", "M1_GBP_USD_DD.set")));
            // Exactly two files must be there, so the Trendopedia entry was not copied; the "x"
            // file name is used only to get the folder.
            Assert.Equal(2, Directory.GetFiles(Path.GetDirectoryName(Preset(terminal, "scalperology", "x"))!).Length);
        }
    }

    [Theory]
    [InlineData("tampered", typeof(UpdateSecurityException))]  // the package bytes differ from the signed ones
    [InlineData("unbound", typeof(InvalidDataException))]      // the index names another release
    [InlineData("no-bot", typeof(InvalidOperationException))]  // the product has no presets in the index
    public async Task ASetsPackageThatFailsItsChecksIsRefusedAndNothingIsWritten(string fault, Type error)
    {
        using var keys = new TestKeys();
        var release = new SignedRelease(keys);
        var package = Zip(("Scalperology/M1_EURUSD_PF.set", "Risk=1"));
        PublishSets(release, package, index =>
        {
            // "r0" is not the release's "r1", so the index no longer belongs to the manifest that
            // lists it.
            if (fault == "unbound") index["releaseId"] = "r0";
            if (fault == "no-bot")
            {
                // Renaming the only bot leaves the index with no entry for scalperology.
                index["bots"]![0]!["id"] = "breakopedia";
                index["bots"]![0]!["folderName"] = "Breakopedia";
            }
            if (fault == "tampered")
            {
                // One bit of a copy is flipped near its end and served at the signed URL; this
                // replaces the route Artifact registered, so the downloaded bytes no longer match
                // the signed hash.
                var tampered = (byte[])package.Clone();
                tampered[^10] ^= 0x01;
                release.Http.Add(index["package"]!["url"]!.GetValue<string>(), tampered);
            }
        });
        var terminal = Terminal("FFFF");

        // ThrowsAnyAsync also accepts derived exceptions, and IsType then pins the exact type
        // expected for each fault.
        Assert.IsType(error, await Assert.ThrowsAnyAsync<Exception>(() =>
            Installs(keys, release.Http).InstallSetsForProductAsync(Scalperology, new[] { terminal }, null, null, CancellationToken.None)));
        // The Presets folder must not exist at all, so every check must fail before any directory
        // is created.
        Assert.False(Directory.Exists(Path.Combine(terminal.DataDirectory, "MQL5", "Presets")));
    }

    [Theory]
    [InlineData(true, null, "Best", true)]
    [InlineData(false, null, "best", false)]      // Best only through its own flag...
    [InlineData(false, new[] { "Best" }, "Best", false)] // ...never through the paid-set list
    [InlineData(false, null, "Conservative", true)] // no paid-set list: every other set
    [InlineData(false, new[] { " conservative " }, "Conservative", true)]
    [InlineData(true, new[] { "Aggressive" }, "Conservative", false)]
    public void CloudSetLicenceRule(bool bestEnabled, string[]? allowed, string set, bool expected)
    {
        // In these cases "Best" is allowed only by its own flag, in any letter case, and never
        // through the paid-set list. With no list, every other set passes. List entries match
        // regardless of case and surrounding spaces, and a list that lacks the set refuses it even
        // when the Best flag is on.
        Assert.Equal(expected, CloudSetLicenseGate.IsAllowed(bestEnabled, allowed, set));
    }
}
