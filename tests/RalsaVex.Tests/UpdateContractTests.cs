/*
 * Checks the update-contract library against releases built by SignedRelease. A well-formed
 * manifest verifies through the client, while a manifest, artifact, trust store, oversized
 * download or altered cache receipt that fails a check is refused with UpdateSecurityException. A
 * table of URIs is also matched against the release URI policy. Every test makes its own keys,
 * release and temp folders, so nothing carries over between cases.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalsaVex.UpdateContract;

namespace RalsaVex.Tests;

public class UpdateContractTests
{
    private static SignedManifestClient Client(SignedRelease release) => new(release.Http.Client(), release.Keys.Store);

    private static SignedRelease Release(TestKeys keys)
    {
        var release = new SignedRelease(keys);
        // One product gives the manifest a known name, "Alpha", that the tamper cases can alter.
        release.AddProduct("alpha", "Alpha", "1.2.0", Encoding.UTF8.GetBytes("package"));
        return release;
    }

    [Fact]
    public async Task SignedManifestVerifiesThroughTheClient()
    {
        using var keys = new TestKeys();
        var release = Release(keys);
        release.Publish();

        // The minimum equals the release's sequence of 7, so an equal sequence must be accepted.
        var verified = await Client(release).FetchAsync(minimumReleaseSequence: 7);

        Assert.Equal(7, verified.ReleaseSequence);
        Assert.Equal("alpha", Assert.Single(verified.Manifest.Products).Id);
    }

    [Theory]
    [InlineData("tampered")]
    [InlineData("untrusted")]
    [InlineData("algorithm")]
    [InlineData("rollback")]
    [InlineData("expired")]
    public void ManifestThatFailsVerificationIsRefused(string fault)
    {
        using var keys = new TestKeys();
        using var other = new TestKeys("other-key");
        var release = Release(keys);
        if (fault == "expired")
        {
            // Both dates are in the past, so the manifest expired a day ago, while its signature
            // stays valid.
            release.Generated = DateTimeOffset.UtcNow.AddDays(-10);
            release.Expires = DateTimeOffset.UtcNow.AddDays(-1);
        }

        var bytes = release.ManifestBytes();
        // "untrusted" signs with a key the store does not hold; "algorithm" uses the right key but
        // has the envelope name another algorithm.
        var envelope = fault switch
        {
            "untrusted" => other.Envelope(bytes),
            "algorithm" => keys.Envelope(bytes, algorithm: "RSA-PKCS1-SHA256"),
            _ => keys.Envelope(bytes),
        };
        // The bytes are changed after the envelope was made, so the payload hash and signature no
        // longer cover them.
        if (fault == "tampered")
            bytes = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(bytes).Replace("\"Alpha\"", "\"Alphb\""));
        // The required minimum of 8 is one above the release's 7, which makes the manifest look
        // like a rollback.
        var options = new ManifestValidationOptions { MinimumReleaseSequence = fault == "rollback" ? 8 : 0 };

        Assert.Throws<UpdateSecurityException>(() => SignedManifestVerifier.Verify(bytes, envelope, keys.Store, null, options));
    }

    [Theory]
    [InlineData("size")]
    [InlineData("hash")]
    [InlineData("signature")]
    public async Task ArtifactThatDoesNotMatchItsDescriptorIsRefused(string fault)
    {
        using var keys = new TestKeys();
        using var dir = new TempDir();
        var release = new SignedRelease(keys);
        var payload = Encoding.UTF8.GetBytes("artifact payload");
        var descriptor = release.Artifact("installer", "1.0.0", payload, "setup.exe", serve: false).Deserialize<ArtifactDescriptor>()!;
        // "size" adds one byte; "hash" keeps the length but swaps two letters, so only the hash
        // check can catch it; "signature" keeps the file intact but signs other bytes in the
        // sidecar.
        var onDisk = fault switch
        {
            "size" => Encoding.UTF8.GetBytes("artifact payload!"),
            "hash" => Encoding.UTF8.GetBytes("artifact paylaod"),
            _ => payload,
        };
        var path = dir.Combine("setup.exe");
        File.WriteAllBytes(path, onDisk);
        var signature = keys.Sidecar(fault == "signature" ? Encoding.UTF8.GetBytes("something else") : payload);

        await Assert.ThrowsAsync<UpdateSecurityException>(() =>
            ArtifactVerifier.VerifyFileAsync(path, descriptor, signature, keys.Store));
    }

    [Theory]
    [InlineData("https://updates.vendor.example/releases/r1/installer/1.0.0/0123456789abcdef/setup.exe", true)]
    [InlineData("https://downloads.example/releases/r1/installer/1.0.0/0123456789abcdef/setup.exe", false)]
    [InlineData("https://updates.vendor.example/releases/r1/installer/1.0.0/0123456789abcdef/setup.exe?x=1", false)]
    [InlineData("https://updates.vendor.example/releases/r1/../1.0.0/0123456789abcdef/setup.exe", false)]
    [InlineData("https://updates.vendor.example/releases/r1/%2e%2e/1.0.0/0123456789abcdef/setup.exe", false)]
    [InlineData("http://updates.vendor.example/releases/r1/installer/1.0.0/0123456789abcdef/setup.exe", false)]
    public void ReleaseUriPolicy(string uri, bool allowed) =>
        Assert.Equal(allowed, UpdateEndpoints.IsAllowedUpdateUri(new Uri(uri), UpdateResourceKind.Artifact));

    [Fact]
    public void TrustStoreRefusesDuplicateKeyIdsAndMissingRequiredSlots()
    {
        using var rsa = RSA.Create(2048);
        // The same key id twice must be refused even though the key itself is identical.
        Assert.Throws<UpdateSecurityException>(() => TrustedKeyStore.FromJson(TestKeys.StoreJson(("k1", rsa), ("k1", rsa))));

        var noSlot = JsonNode.Parse(TestKeys.StoreJson(("k1", rsa)))!;
        // A required backup slot that no key fills must be refused.
        noSlot["requiredSlots"] = new JsonArray("primary", "backup");
        Assert.Throws<UpdateSecurityException>(() => TrustedKeyStore.FromJson(noSlot.ToJsonString()));

        Assert.Equal(1, TrustedKeyStore.LoadEmbeddedDefault().Count);
    }

    [Fact]
    public async Task DownloaderRefusesABodyOverItsLimit()
    {
        var url = "https://updates.vendor.example/releases/r1/installer/1.0.0/0123456789abcdef/setup.exe";
        // A 2048-byte body is refused under a 1024-byte limit by both download paths and accepted
        // under 4096.
        var http = new FakeHttp().Add(url, new byte[2048]);
        using var dir = new TempDir();
        var downloader = new BoundedHttpDownloader(http.Client());

        await Assert.ThrowsAsync<UpdateSecurityException>(() => downloader.DownloadBytesAsync(new Uri(url), 1024));
        await Assert.ThrowsAsync<UpdateSecurityException>(() => downloader.DownloadFileAsync(new Uri(url), dir.Combine("f"), 1024));
        // The refused file download must leave nothing in the folder, not even a partial file.
        Assert.Empty(Directory.GetFiles(dir.Path));
        Assert.Equal(2048, (await downloader.DownloadBytesAsync(new Uri(url), 4096)).Length);
    }

    [Fact]
    public async Task ManifestCacheReverifiesAndRefusesATamperedReceipt()
    {
        using var keys = new TestKeys();
        using var dir = new TempDir();
        var release = Release(keys);
        release.Publish();
        var verified = await Client(release).FetchAsync();
        var path = dir.Combine("manifest.receipt.json");
        var cache = new VerifiedManifestCacheStore(path, keys.Store);
        await cache.SaveAsync(verified);
        Assert.Equal(7, (await cache.LoadAndVerifyAsync()).ReleaseSequence);

        var receipt = JsonNode.Parse(File.ReadAllText(path))!;
        // The receipt keeps the exact manifest bytes in base64. Changing them breaks the stored
        // signature, so loading must verify again instead of trusting the file.
        var manifest = Encoding.UTF8.GetString(Convert.FromBase64String(receipt["exactManifestBase64"]!.GetValue<string>()));
        receipt["exactManifestBase64"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(manifest.Replace("\"Alpha\"", "\"Omega\"")));
        File.WriteAllText(path, receipt.ToJsonString());

        await Assert.ThrowsAsync<UpdateSecurityException>(() => cache.LoadAndVerifyAsync());
    }
}
