/*
 * Tests the release path from a signed manifest to files in a terminal folder, plus licence-file
 * rules, zip and download limits, and telemetry. ManifestWorld builds one temp setup per test:
 * signing keys, a SignedRelease served from its own fake HTTP handler holding one product zip, and
 * a terminal data folder. Its factory methods wire ManifestClient, PackageInstallService and
 * discovery to those parts. Tests publish the release, load the manifest and resolve a product
 * mode. They then install or update and check the expert file, licence file, install registry and
 * version stamp. All four test classes join the API session collection, so they share the moved
 * data root and sign-in state and run one at a time.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using RalsaVex.Desktop.Models;
using RalsaVex.Desktop.Services;
using RalsaVex.Desktop.Services.Telemetry;
using RalsaVex.UpdateContract;

namespace RalsaVex.Tests;

/// <summary>
/// A signed release with one product whose package is a zip holding its expert, an MT5 data folder
/// laid out in a temp folder, and the program's manifest and install classes wired to them.
/// </summary>
internal sealed class ManifestWorld : IDisposable
{
    /// <summary>
    /// Name of the single terminal data folder; discovery is expected to report it as the
    /// terminal's Hash, and the install registry is read back by it.
    /// </summary>
    public const string TerminalHash = "0123456789ABCDEF0123456789ABCDEF";

    /// <summary>
    /// Keys are built before the release that signs with them. MQL5 and Common/Files are created so
    /// discovery and licence writing have targets, then the first product is added; the expert
    /// defaults to the text "expert " plus the version.
    /// </summary>
    public ManifestWorld(string productId, string version = "1.0.0", byte[]? expert = null)
    {
        ProductId = productId;
        Keys = new TestKeys();
        Release = new SignedRelease(Keys);
        Temp = new TempDir();
        Directory.CreateDirectory(Path.Combine(DataDir, "MQL5"));
        Directory.CreateDirectory(CommonFiles);
        AddProduct(version, expert ?? Encoding.UTF8.GetBytes("expert " + version));
    }

    public string ProductId { get; }
    public TestKeys Keys { get; }
    public SignedRelease Release { get; }
    public TempDir Temp { get; }
    public string TerminalsRoot => Temp.Combine("MetaQuotes", "Terminal");
    public string DataDir => Path.Combine(TerminalsRoot, TerminalHash);
    public string CommonFiles => Path.Combine(TerminalsRoot, "Common", "Files");
    /// <summary>
    /// Where the expert is expected after install; it matches expertPath in AddProduct, which is
    /// relative to the MQL5 folder.
    /// </summary>
    public string ExpertFile => Path.Combine(DataDir, "MQL5", "Experts", "EASY Bots", "Bot " + ProductId + ".ex5");
    public string LicenseFileName => ProductId + ".lic";

    /// <summary>
    /// Each call adds another version of the same product; the zip entry takes "Bot " plus the id
    /// as its name so it lands at ExpertFile.
    /// </summary>
    public JsonObject AddProduct(string version, byte[] expert, string modeId = "real") =>
        Release.AddProduct(ProductId, "Bot " + ProductId, version, PackageZip(expert, name: "Bot " + ProductId), modeId, new JsonObject
        {
            ["description"] = "A bot",
            ["licenseFileName"] = LicenseFileName,
            ["expertPath"] = @"Experts\EASY Bots\Bot " + ProductId + ".ex5",
        });

    /// <summary>
    /// entryName is a format string whose {0} takes name, so the default with name "Bot x" gives
    /// MQL5/Experts/EASY Bots/Bot x.ex5; path tests pass a literal entry instead. The archive is
    /// disposed before ToArray because ZipArchive writes its central directory on dispose, and
    /// leaveOpen keeps the buffer usable after that.
    /// </summary>
    public static byte[] PackageZip(byte[] expert, string entryName = "MQL5/Experts/EASY Bots/{0}.ex5", string name = "")
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            using var stream = zip.CreateEntry(string.Format(entryName, name)).Open();
            stream.Write(expert);
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// The release's fake handler serves both HTTP clients. The receipt path sits in the temp
    /// folder, so a later client in the same test reads the cache the first one wrote.
    /// </summary>
    public ManifestClient Client() => new(Keys.Store, TimeProvider.System, Release.Http.Client, Release.Http.Client,
        Temp.Combine("cache", "manifest.receipt.json"));

    /// <summary>
    /// Downloads go through the release handler, licences go to CommonFiles, and package signatures
    /// are checked against the test key store.
    /// </summary>
    public PackageInstallService Installer() => new(new DownloadService(Release.Http), new LicenseService(CommonFiles),
        new PackageSignatureVerifier(Keys.Store));

    public Mt5DiscoveryService Discovery() => new(TerminalsRoot);

    public void Dispose()
    {
        Temp.Dispose();
        Keys.Dispose();
    }
}

/// <summary>Install records, caches and logs live under AppPaths, which the API session moves to a temp folder.</summary>
[Collection(ApiSessionCollection.Name)]
public class ManifestTests
{
    /// <summary>
    /// Passes the resolved mode's URL, hash, size and signature details to the installer with
    /// access id ACC-1 and key KEY-1, which the licence file is later checked for.
    /// </summary>
    private static Task InstallAsync(ManifestWorld world, Product product, ProductMode mode,
        IReadOnlyList<Mt5TerminalInstance> terminals) =>
        world.Installer().InstallProductAsync(mode.PackageUrl, product.LicenseFileName!, "ACC-1", "KEY-1", terminals,
            null, null, CancellationToken.None, mode.Sha256, mode.SizeBytes, true, mode.SignatureUrl,
            mode.SignatureKeyId, mode.SignatureAlgorithm, mode.SignatureEncoding, true);

    [Fact]
    public async Task Product_list_loads_from_the_signed_manifest()
    {
        using var world = new ManifestWorld("list-ai", "2.1.0");
        // Publishing serves the signed manifest that LoadAsync fetches.
        world.Release.Publish();

        var manifest = await world.Client().LoadAsync();

        var product = Assert.Single(manifest.Products);
        Assert.Equal(("list-ai", "Bot list-ai", "2.1.0", "A bot"), (product.Id, product.Name, product.BotVersion, product.Description));
        // The product has only the "real" mode, yet asking for "full" still resolves to it.
        var mode = ManifestPackageResolver.ResolveRequired(manifest, "list-ai", "full").Mode;
        Assert.Equal(("real", "2.1.0"), (mode.Id, mode.Version));
        // Package URLs sit under the release path by product id, mode and version, and the
        // signature URL is the package URL plus .sig.
        Assert.StartsWith(SignedRelease.Host + "/releases/r1/product-list-ai-real/2.1.0/", mode.PackageUrl);
        Assert.Equal(mode.PackageUrl + ".sig", mode.SignatureUrl);
        // No admin artifact was published, so its state stays NotAttempted.
        Assert.Equal(AdminArtifactState.NotAttempted, manifest.AdminArtifactState);
    }

    [Fact]
    public async Task A_tampered_manifest_falls_back_to_the_verified_cache()
    {
        using var world = new ManifestWorld("cache-ai");
        var signed = world.Release.Publish();
        // The first load verifies the manifest and writes the receipt cache.
        await world.Client().LoadAsync();

        // Changing the product name breaks the signature, so the next load must reject these bytes
        // and return the cached copy with the original name.
        var tampered = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(signed).Replace("Bot cache-ai", "Evil cache-ai"));
        world.Release.Http.Add(UpdateEndpoints.CanonicalManifestUri.AbsoluteUri, tampered);
        var manifest = await world.Client().LoadAsync();

        Assert.Equal("Bot cache-ai", Assert.Single(manifest.Products).Name);
    }

    [Fact]
    public async Task Classic_install_deploys_expert_licence_record_and_version_marker()
    {
        using var world = new ManifestWorld("classic-ai", "3.0.1", Encoding.UTF8.GetBytes("expert bytes"));
        world.Release.Publish();
        var manifest = await world.Client().LoadAsync();
        var (product, mode) = ManifestPackageResolver.ResolveRequired(manifest, "classic-ai", "real");
        var terminals = world.Discovery().FindTerminals();

        await InstallAsync(world, product, mode, terminals);
        // The registry entry and version stamp are written by these explicit calls after the
        // install and read back below.
        new ProductInstallRegistry().RecordInstall(product.Id, mode.Version!, mode.Id, terminals);
        PackageInstallService.VerifyAndStampBotVersion(world.DataDir, product.ExpertPath, product.Name, mode.Version!, mode.Id);

        Assert.Equal(ManifestWorld.TerminalHash, Assert.Single(terminals).Hash);
        Assert.Equal("expert bytes", File.ReadAllText(world.ExpertFile));
        // The licence file in Common/Files must carry the access id passed to the installer.
        Assert.Contains("AIAccessID:ACC-1", File.ReadAllText(Path.Combine(world.CommonFiles, world.LicenseFileName)));
        Assert.Equal("3.0.1", new ProductInstallRegistry().GetInstall("classic-ai", ManifestWorld.TerminalHash)?.Version);
        Assert.Equal("3.0.1", PackageInstallService.ReadInstalledBotVersion(world.DataDir, product.ExpertPath, product.Name, mode.Id));
    }

    [Theory]
    [InlineData("hash")]
    [InlineData("signature")]
    public async Task A_package_failing_its_checks_leaves_the_terminal_untouched(string fault)
    {
        // Two failures: a package whose last byte is flipped, so its hash no longer matches, and
        // the right package with a signature made by an unrelated key.
        using var world = new ManifestWorld("bad-ai");
        world.Release.Publish();
        var manifest = await world.Client().LoadAsync();
        var (product, mode) = ManifestPackageResolver.ResolveRequired(manifest, "bad-ai", "real");
        // Fetched once from the fake handler so the faulty copy is built from the real bytes and
        // served in its place.
        var package = await world.Release.Http.Client().GetByteArrayAsync(mode.PackageUrl);
        if (fault == "hash")
        {
            package[^1] ^= 0xFF;
            world.Release.Http.Add(mode.PackageUrl, package);
        }
        else
        {
            using var other = new TestKeys();
            world.Release.Http.Add(mode.SignatureUrl, other.Sidecar(package));
        }
        // An existing expert is planted first so the test can show it survives the failed install.
        Directory.CreateDirectory(Path.GetDirectoryName(world.ExpertFile)!);
        File.WriteAllText(world.ExpertFile, "old expert");

        await Assert.ThrowsAnyAsync<Exception>(() => InstallAsync(world, product, mode, world.Discovery().FindTerminals()));

        Assert.Equal("old expert", File.ReadAllText(world.ExpertFile));
        // The old expert must be the only file anywhere under MQL5, so nothing was extracted
        // beside it, and Common/Files must hold no licence.
        Assert.Single(Directory.EnumerateFiles(Path.Combine(world.DataDir, "MQL5"), "*", SearchOption.AllDirectories));
        Assert.Empty(Directory.EnumerateFileSystemEntries(world.CommonFiles));
    }

    [Fact]
    public async Task Quick_update_replaces_an_older_installed_version()
    {
        using var world = new ManifestWorld("update-ai", "1.1.0", Encoding.UTF8.GetBytes("new expert"));
        world.Release.Publish();
        var manifest = await world.Client().LoadAsync();
        var product = Assert.Single(manifest.Products);
        var terminals = world.Discovery().FindTerminals();
        // Sets up an installed 1.0.0 (an old expert file, its version stamp and a registry
        // record), which the quick update must replace with the manifest's 1.1.0.
        Directory.CreateDirectory(Path.GetDirectoryName(world.ExpertFile)!);
        File.WriteAllText(world.ExpertFile, "old expert");
        PackageInstallService.VerifyAndStampBotVersion(world.DataDir, product.ExpertPath, product.Name, "1.0.0", "real");
        new ProductInstallRegistry().RecordInstall(product.Id, "1.0.0", "real", terminals);

        var outcome = await new ProductQuickUpdateService(world.Discovery(), world.Installer()).QuickUpdateAsync(product, null);

        Assert.Equal(new ClassicUpdateOutcome(1, 1, 0), outcome);
        Assert.Equal("new expert", File.ReadAllText(world.ExpertFile));
        Assert.Equal("1.1.0", PackageInstallService.ReadInstalledBotVersion(world.DataDir, product.ExpertPath, product.Name, "real"));
        Assert.Equal("1.1.0", new ProductInstallRegistry().GetInstall("update-ai", ManifestWorld.TerminalHash)?.Version);
    }

    [Fact]
    public void Telemetry_reaches_the_flushed_file_and_stops_after_dispose()
    {
        using var temp = new TempDir();
        // Events go to the given JSONL file, one JSON object per line with event and payload
        // fields.
        var telemetry = new TelemetryServiceV2(temp.Combine("telemetry.jsonl"));

        telemetry.Track("install.completed", new { product_id = "a" });
        // A typed event gets its event name from its type, here update.admin_bot_swap.failed, and
        // its properties keep their C# names in the payload, such as HashMismatch.
        telemetry.Track(new TelemetryEvents.Update.AdminBotSwapFailed("Bot", HashMismatch: true));
        telemetry.Dispose();
        // Tracked after Dispose, this event must not reach the file; only the two earlier lines
        // are expected.
        telemetry.Track("late.event");

        var lines = File.ReadAllLines(telemetry.FilePath).Select(l => JsonNode.Parse(l)!).ToList();
        Assert.Equal(new[] { "install.completed", "update.admin_bot_swap.failed" }, lines.Select(l => (string?)l["event"]));
        Assert.Equal("a", (string?)lines[0]["payload"]!["product_id"]);
        Assert.True((bool)lines[1]["payload"]!["HashMismatch"]!);
    }
}

/// <summary>The private cohort merge reads the process-wide sign-in state.</summary>
[Collection(ApiSessionCollection.Name)]
public class ManifestCohortTests(ApiSession session)
{
    [Fact]
    public async Task A_private_cohort_product_merges_in_for_a_signed_in_token()
    {
        using var world = new ManifestWorld("public-ai");
        world.Release.Publish();
        var privateJson = PrivateManifest(world, "beta-ai");
        // The private manifest and its signature envelope are served from the API, beside the
        // public release.
        world.Release.Http.Add(UrlConfig.ApiBaseUrl + "/v2/desktop/private-manifest", privateJson);
        world.Release.Http.Add(UrlConfig.ApiBaseUrl + "/v2/desktop/private-manifest.sig", world.Keys.Envelope(privateJson));

        Manifest manifest;
        // The merge depends on the process-wide sign-in, so the test signs in first and signs out
        // in finally even if loading throws.
        await session.SignInAsync(session.Http());
        try
        {
            manifest = await world.Client().LoadAsync();
        }
        finally
        {
            await AuthState.Instance.LogoutAsync();
        }

        // Public products come first and the private one is appended, keeping its private_beta
        // scope.
        Assert.Equal(new[] { "public-ai", "beta-ai" }, manifest.Products.Select(p => p.Id));
        Assert.Equal("private_beta", manifest.Products[1].Scope);
    }

    private static byte[] PrivateManifest(ManifestWorld world, string productId)
    {
        var package = ManifestWorld.PackageZip(Encoding.UTF8.GetBytes("beta"), name: "Beta");
        var sha = TestKeys.Sha256Hex(package);
        // The URL holds the first 16 hex characters of the package hash, under the release id,
        // product and mode.
        var url = $"{UrlConfig.ApiBaseUrl}/v2/desktop/private-packages/{world.Release.ReleaseId}/{productId}/real/{sha[..16]}/beta.zip";
        return Encoding.UTF8.GetBytes(new JsonObject
        {
            ["schemaVersion"] = 2,
            ["channel"] = "stable",
            ["releaseSequence"] = world.Release.Sequence,
            ["releaseId"] = world.Release.ReleaseId,
            ["generatedUtc"] = DateTimeOffset.UtcNow.AddMinutes(-1).ToString("O"),
            ["expiresUtc"] = DateTimeOffset.UtcNow.AddDays(1).ToString("O"),
            ["signature"] = new JsonObject { ["keyId"] = world.Keys.KeyId, ["algorithm"] = "RSA-PSS-SHA256", ["encoding"] = "base64" },
            ["products"] = new JsonArray(new JsonObject
            {
                ["id"] = productId,
                ["name"] = "Beta AI",
                ["scope"] = "private_beta",
                ["licenseProductId"] = 5,
                ["version"] = "0.9.0",
                ["licenseFileName"] = "Beta.lic",
                ["expertPath"] = @"Experts\EASY Bots\Beta.ex5",
                ["modes"] = new JsonArray(new JsonObject
                {
                    ["id"] = "real",
                    ["name"] = "Full",
                    ["artifact"] = world.Release.ArtifactJson(url, "0.9.0", package.LongLength, sha),
                }),
            }),
        }.ToJsonString());
    }

}

/// <summary>
/// Joins the serial collection because a test here sets the static, process-wide
/// LicenseService.Context.
/// </summary>
[Collection(ApiSessionCollection.Name)]
public class LicenseFilePolicyTests
{
    /// <summary>
    /// The account's keys: a paid key allowed for real trading, a demo key that is not, and an
    /// expired paid key. Decide consults this list to tell the account's own keys from someone
    /// else's.
    /// </summary>
    private static readonly LicenseKeyFacts[] Account =
    {
        new() { AccessId = "PAID-1", AllowReal = true },
        new() { AccessId = "DEMO-1", AllowReal = false },
        new() { AccessId = "OLD-1", AllowReal = true, Expired = true },
    };

    /// <summary>
    /// New key against what the file holds now. No file or the same key (matched ignoring case and
    /// surrounding spaces) is written, and an unknown key needs confirmation. The account's own
    /// demo or expired key is replaced, a demo key never replaces a paid one, and an empty key is
    /// skipped.
    /// </summary>
    [Theory]
    [InlineData("PAID-1", "k", null, LicenseWriteDecision.Write)]              // new file
    [InlineData("PAID-1", "k", " paid-1 ", LicenseWriteDecision.Write)]        // same key
    [InlineData("PAID-1", "k", "SOMEONE-ELSE", LicenseWriteDecision.AskBeforeReplacing)] // other key
    [InlineData("PAID-1", "k", "DEMO-1", LicenseWriteDecision.Write)]          // own demo key upgraded
    [InlineData("PAID-1", "k", "OLD-1", LicenseWriteDecision.Write)]           // own expired key
    [InlineData("DEMO-1", "k", "PAID-1", LicenseWriteDecision.KeepExisting)]   // a demo key never overwrites
    [InlineData("DEMO-1", "", null, LicenseWriteDecision.SkipEmpty)]
    public void Decide(string newId, string newKey, string? current, LicenseWriteDecision expected) =>
        Assert.Equal(expected, LicenseFilePolicy.Decide(newId, newKey, current, Account));

    /// <summary>
    /// With no key list the policy cannot tell keys apart, and a different existing key is simply
    /// replaced.
    /// </summary>
    [Fact]
    public void Without_a_licence_list_a_different_key_is_written() =>
        Assert.Equal(LicenseWriteDecision.Write, LicenseFilePolicy.Decide("PAID-1", "k", "SOMEONE-ELSE", null));

    [Fact]
    public void Repair_restores_the_paid_key_only_over_the_accounts_demo_key()
    {
        // owned leaves out the demo key. RepairTarget picks the paid key only when the file holds
        // the account's demo key and the account has an entitlement, and returns null for another
        // person's key.
        var owned = Account.Where(f => f.AccessId != "DEMO-1").ToList();
        Assert.Equal("PAID-1", LicenseFilePolicy.RepairTarget("DEMO-1", Account, owned, hasEntitlement: true)?.AccessId);
        Assert.Null(LicenseFilePolicy.RepairTarget("DEMO-1", Account, owned, hasEntitlement: false));
        Assert.Null(LicenseFilePolicy.RepairTarget("SOMEONE-ELSE", Account, owned, hasEntitlement: true));
    }

    [Fact]
    public void A_key_held_by_someone_else_stays_in_the_file_until_confirmed()
    {
        using var temp = new TempDir();
        var service = new LicenseService(temp.Path);
        service.WriteLicenseFile("Bot.lic", "SOMEONE-ELSE", "k0");
        // Context is static, so the test sets it and clears it in finally to keep it from leaking
        // into later tests.
        LicenseService.Context = new LicenseWriteContext { Licenses = Account };
        try
        {
            // Without confirmation the write is refused, and the file still holds the old id.
            Assert.Equal(LicenseWriteDecision.AskBeforeReplacing, service.WriteLicenseFile("Bot.lic", "PAID-1", "k1"));
            Assert.Equal("SOMEONE-ELSE", service.ReadAccessId("Bot.lic"));
            // Adding the file name to ReplaceConfirmed lets the same write go through.
            LicenseService.Context.ReplaceConfirmed.Add("Bot.lic");
            Assert.Equal(LicenseWriteDecision.Write, service.WriteLicenseFile("Bot.lic", "PAID-1", "k1"));
            Assert.Equal("PAID-1", service.ReadAccessId("Bot.lic"));
        }
        finally
        {
            LicenseService.Context = null;
        }
    }
}

[Collection(ApiSessionCollection.Name)]
public class SafeExtractionTests
{
    /// <summary>
    /// A parent step, a parent step after a folder, and an absolute path each point outside out, so
    /// none may be extracted.
    /// </summary>
    [Theory]
    [InlineData("../escape.ex5")]
    [InlineData("MQL5/../../escape.ex5")]
    [InlineData("/abs/escape.ex5")]
    public void Zip_entries_that_leave_the_target_are_skipped(string entry)
    {
        using var temp = new TempDir();
        File.WriteAllBytes(temp.Combine("a.zip"), ManifestWorld.PackageZip(new byte[] { 1 }, entry));

        var extracted = SafeZipExtractor.Extract(temp.Combine("a.zip"), temp.Combine("out"), overwrite: false, maxFiles: 10);

        Assert.Empty(extracted);
        // The temp folder is the parent of out, so a file there would mean the ../ entry escaped.
        Assert.False(File.Exists(temp.Combine("escape.ex5")));
    }

    [Fact]
    public void Zip_limits_are_enforced_before_writing()
    {
        using var temp = new TempDir();
        File.WriteAllBytes(temp.Combine("a.zip"), ManifestWorld.PackageZip(new byte[100], "MQL5/a.ex5"));

        // The single 100-byte entry exceeds the 99-byte total limit, and maxFiles 0 allows no
        // files at all. Both must throw before anything is written, so out/MQL5 never appears.
        Assert.Throws<InvalidDataException>(() => SafeZipExtractor.Extract(temp.Combine("a.zip"), temp.Combine("out"),
            overwrite: false, maximumEntries: 10, maximumTotalUncompressedBytes: 99, maximumSingleEntryBytes: 1000));
        Assert.Throws<InvalidDataException>(() => SafeZipExtractor.Extract(temp.Combine("a.zip"), temp.Combine("out"),
            overwrite: false, maxFiles: 0));
        Assert.False(Directory.Exists(temp.Combine("out", "MQL5")));
    }

    [Fact]
    public async Task A_download_larger_than_its_bound_leaves_no_file()
    {
        using var temp = new TempDir();
        var http = new FakeHttp().Add("https://files.example/a.zip", new byte[64]);

        // The 64-byte response is one byte over maxBytes 63, so the download throws and no partial
        // file may stay behind.
        await Assert.ThrowsAsync<InvalidDataException>(() => new DownloadService(http).DownloadFileAsync(
            "https://files.example/a.zip", temp.Combine("a.zip"), null, CancellationToken.None, null, maxBytes: 63));

        Assert.Empty(Directory.EnumerateFiles(temp.Path));
    }
}
