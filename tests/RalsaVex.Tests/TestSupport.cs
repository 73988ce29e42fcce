/*
 * Shared fixtures: a signing key for each test with a trust store that holds it, an in-process
 * HTTP handler that serves registered URLs, a builder that lays out and signs a whole release on
 * that handler, a self-deleting temp folder, and an in-memory zip maker. SignedRelease ties them
 * together. Artifact hashes some bytes, serves them and their .sig at a release path, and returns
 * a descriptor. ManifestBytes embeds such descriptors along with a snapshot of Products. Publish
 * signs the chosen manifest bytes with TestKeys and serves them with their envelope. Products and
 * Extra must be filled in before ManifestBytes is called.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalsaVex.UpdateContract;

// The program's services share static state (the API session, the shared HTTP handler): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalsaVex.Tests;

/// <summary>A signing key made for one test, and a trust store that holds its public half.</summary>
internal sealed class TestKeys : IDisposable
{
    /// <summary>
    /// A new 2048-bit key for each instance, so a signature from one TestKeys never verifies under
    /// another's store; this is how the untrusted-key case is built.
    /// </summary>
    public TestKeys(string keyId = "test-key")
    {
        KeyId = keyId;
        Rsa = RSA.Create(2048);
        Store = TrustedKeyStore.FromJson(StoreJson((keyId, Rsa)));
    }

    public RSA Rsa { get; }
    public string KeyId { get; }
    public TrustedKeyStore Store { get; }

    /// <summary>
    /// One trust entry per key, all in the primary slot, with primary required. Passing two keys
    /// with the same id is how the duplicate-id test builds a store that must be refused.
    /// </summary>
    public static string StoreJson(params (string KeyId, RSA Rsa)[] keys) => new JsonObject
    {
        ["schemaVersion"] = 1,
        ["keys"] = new JsonArray(keys.Select(k => (JsonNode)new JsonObject
        {
            ["keyId"] = k.KeyId,
            ["algorithm"] = TrustedKeyStore.RsaPssSha256,
            ["slot"] = "primary",
            ["publicKeyPem"] = k.Rsa.ExportSubjectPublicKeyInfoPem(),
        }).ToArray()),
        ["requiredSlots"] = new JsonArray("primary"),
    }.ToJsonString();

    /// <summary>
    /// RSA-PSS over SHA-256, the same algorithm that the store entries, descriptors and envelopes
    /// declare by name.
    /// </summary>
    public byte[] Sign(byte[] data) => Rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);

    /// <summary>The base64 text of a raw <c>.sig</c> sidecar.</summary>
    public byte[] Sidecar(byte[] data) => Encoding.ASCII.GetBytes(Convert.ToBase64String(Sign(data)) + "\n");

    /// <summary>The detached JSON envelope for a signed payload (manifest, private manifests).</summary>
    public byte[] Envelope(byte[] payload, string? keyId = null, string algorithm = TrustedKeyStore.RsaPssSha256) =>
        Encoding.UTF8.GetBytes(new JsonObject
        {
            ["schemaVersion"] = 1,
            ["keyId"] = keyId ?? KeyId,
            ["algorithm"] = algorithm,
            ["encoding"] = "base64",
            ["payloadSha256"] = Sha256Hex(payload),
            ["value"] = Convert.ToBase64String(Sign(payload)),
        }.ToJsonString());

    /// <summary>
    /// Lower-case hex: the form written into descriptors and envelopes, and, cut to its first 16
    /// characters, into artifact paths.
    /// </summary>
    public static string Sha256Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    public void Dispose() => Rsa.Dispose();
}

/// <summary>
/// An in-process HTTP server: answers registered URLs (exact absolute URI, query included) and
/// 404 otherwise. Every response carries its request, as the library checks the final URI.
/// </summary>
internal sealed class FakeHttp : HttpMessageHandler
{
    /// <summary>
    /// Both registration and lookup go through Uri.AbsoluteUri, so they normalise the same way, and
    /// ordinal comparison keeps the path and query case-sensitive.
    /// </summary>
    private readonly Dictionary<string, Func<HttpRequestMessage, HttpResponseMessage>> _routes = new(StringComparer.Ordinal);

    /// <summary>
    /// Requests and Bodies grow together in call order, so index i of each describes the same
    /// request.
    /// </summary>
    public List<HttpRequestMessage> Requests { get; } = new();
    public List<string> Bodies { get; } = new();

    public FakeHttp Add(string url, byte[] body, HttpStatusCode status = HttpStatusCode.OK)
    {
        // Registering a URL again replaces its earlier route. Each request gets a new response
        // with new content, so a route can be hit any number of times.
        _routes[new Uri(url).AbsoluteUri] = _ => new HttpResponseMessage(status) { Content = new ByteArrayContent(body) };
        return this;
    }

    public FakeHttp Add(string url, string body, HttpStatusCode status = HttpStatusCode.OK)
    {
        _routes[new Uri(url).AbsoluteUri] = _ => new HttpResponseMessage(status)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        return this;
    }

    public FakeHttp Add(string url, Func<HttpRequestMessage, HttpResponseMessage> responder)
    {
        _routes[new Uri(url).AbsoluteUri] = responder;
        return this;
    }

    /// <summary>
    /// With disposeHandler false, disposing one client leaves the handler, its routes and its
    /// records usable by other clients.
    /// </summary>
    public HttpClient Client() => new(this, disposeHandler: false);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        // Requests without content are recorded as "" so that Bodies stays aligned with Requests.
        Bodies.Add(request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken));
        // An unregistered URL gets a 404 with an empty body instead of an exception, so callers
        // see an ordinary HTTP failure.
        var response = _routes.TryGetValue(request.RequestUri!.AbsoluteUri, out var responder)
            ? responder(request)
            : new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("") };
        response.RequestMessage = request;
        return response;
    }
}

/// <summary>
/// Builds a signed release the way the update server publishes it: artifacts at canonical release
/// paths with <c>.sig</c> sidecars, and a manifest with its detached envelope, all served by
/// <see cref="Http"/>.
/// </summary>
internal sealed class SignedRelease
{
    public const string Host = "https://" + UpdateEndpoints.CanonicalHost;

    /// <summary>
    /// The defaults r1 and 7 matter: the sets index is bound to "r1", and the manifest tests expect
    /// sequence 7.
    /// </summary>
    public SignedRelease(TestKeys keys, FakeHttp? http = null, string releaseId = "r1", long sequence = 7)
    {
        Keys = keys;
        Http = http ?? new FakeHttp();
        ReleaseId = releaseId;
        Sequence = sequence;
    }

    public TestKeys Keys { get; }
    public FakeHttp Http { get; }
    public string ReleaseId { get; }
    public long Sequence { get; set; }
    /// <summary>
    /// Generated a minute ago and expiring in a week, so a default manifest is inside its validity
    /// window; the expiry test moves both dates into the past.
    /// </summary>
    public DateTimeOffset Generated { get; set; } = DateTimeOffset.UtcNow.AddMinutes(-1);
    public DateTimeOffset Expires { get; set; } = DateTimeOffset.UtcNow.AddDays(7);
    public JsonArray Products { get; } = new();
    public JsonObject Extra { get; } = new();

    /// <summary>Publishes bytes as a release artifact and returns its descriptor JSON.</summary>
    public JsonObject Artifact(string component, string version, byte[] bytes, string fileName, bool serve = true)
    {
        var sha = TestKeys.Sha256Hex(bytes);
        // Layout: /releases/<releaseId>/<component>/<version>/<first 16 hex of sha>/<fileName>;
        // for example, "installer" at "1.0.0" gives /releases/r1/installer/1.0.0/<16
        // hex>/setup.exe.
        var url = $"{Host}/releases/{ReleaseId}/{component}/{version}/{sha[..16]}/{fileName}";
        // With serve false only the descriptor comes back, for tests that verify a file on disk
        // without any HTTP.
        if (serve)
        {
            Http.Add(url, bytes);
            Http.Add(url + ".sig", Keys.Sidecar(bytes));
        }

        return ArtifactJson(url, version, bytes.LongLength, sha);
    }

    /// <summary>
    /// The signature entry points at the artifact URL plus ".sig" and names this release's key and
    /// algorithm.
    /// </summary>
    public JsonObject ArtifactJson(string url, string version, long size, string sha) => new()
    {
        ["version"] = version,
        ["url"] = url,
        ["sizeBytes"] = size,
        ["sha256"] = sha,
        ["signature"] = new JsonObject
        {
            ["url"] = url + ".sig",
            ["keyId"] = Keys.KeyId,
            ["algorithm"] = TrustedKeyStore.RsaPssSha256,
            ["encoding"] = "base64",
        },
    };

    /// <summary>Adds a public product with one mode whose package is <paramref name="package"/>.</summary>
    public JsonObject AddProduct(string id, string name, string version, byte[] package, string modeId = "live", JsonObject? extra = null)
    {
        var product = new JsonObject
        {
            ["id"] = id,
            ["name"] = name,
            ["version"] = version,
            ["modes"] = new JsonArray(new JsonObject
            {
                ["id"] = modeId,
                ["name"] = modeId,
                ["artifact"] = Artifact($"product-{id}-{modeId}", version, package, $"{id}.zip"),
            }),
        };
        // Extra fields are deep-cloned onto the product because a JsonNode can belong to only one
        // parent, and they overwrite any field of the same name.
        foreach (var pair in extra ?? new JsonObject())
            product[pair.Key] = pair.Value?.DeepClone();
        Products.Add(product);
        return product;
    }

    public byte[] ManifestBytes(byte[]? setsIndex = null)
    {
        // The invariant sequence text is the version of the sets-index artifact. Each call
        // registers the bootstrapper, installer and golden artifacts again, which simply replaces
        // their routes.
        var seq = Sequence.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var manifest = new JsonObject
        {
            ["schemaVersion"] = 2,
            ["releaseSequence"] = Sequence,
            ["generatedUtc"] = Generated.ToString("O"),
            ["expiresUtc"] = Expires.ToString("O"),
            ["channel"] = "stable",
            ["releaseId"] = ReleaseId,
            ["minBootstrapperVersion"] = "1.0",
            ["minDesktopVersion"] = "1.0",
            ["bootstrapper"] = Artifact("bootstrapper", "1.0.0", Encoding.UTF8.GetBytes("boot"), "bootstrapper.exe"),
            ["installer"] = Artifact("installer", "1.0.0", Encoding.UTF8.GetBytes("installer"), "setup.exe"),
            ["goldenMt5"] = Artifact("golden-mt5", "1.0.0", Encoding.UTF8.GetBytes("golden"), "golden.zip"),
            ["signature"] = new JsonObject { ["keyId"] = Keys.KeyId, ["algorithm"] = TrustedKeyStore.RsaPssSha256, ["encoding"] = "base64" },
            ["endpoints"] = new JsonObject
            {
                ["control"] = new JsonObject { ["host"] = "control.vendor.example", ["port"] = 5560 },
                ["ai"] = new JsonObject { ["host"] = "ai.vendor.example", ["port"] = 5555 },
            },
            ["products"] = Products.DeepClone(),
            ["indexes"] = new JsonObject
            {
                ["sets"] = Artifact("sets-index", seq, setsIndex ?? Encoding.UTF8.GetBytes("{}"), "index.json"),
            },
        };
        // Extra is applied last, so its keys override any field built above; values are cloned so
        // the manifest can be built more than once.
        foreach (var pair in Extra)
            manifest[pair.Key] = pair.Value?.DeepClone();
        return Encoding.UTF8.GetBytes(manifest.ToJsonString());
    }

    /// <summary>Signs the manifest and serves it with its envelope at the canonical URIs.</summary>
    public byte[] Publish(byte[]? manifestBytes = null)
    {
        // The envelope is made over exactly the bytes served, so changing the manifest after
        // Publish means publishing it again.
        var bytes = manifestBytes ?? ManifestBytes();
        Http.Add(UpdateEndpoints.CanonicalManifestUri.AbsoluteUri, bytes);
        Http.Add(UpdateEndpoints.CanonicalManifestSignatureUri.AbsoluteUri, Keys.Envelope(bytes));
        return bytes;
    }
}

internal sealed class TempDir : IDisposable
{
    /// <summary>
    /// Each instance makes its own "rvx-" folder with a GUID name under the system temp path,
    /// created at construction.
    /// </summary>
    public TempDir() => Directory.CreateDirectory(Path);

    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "rvx-" + Guid.NewGuid().ToString("N"));

    public string Combine(params string[] parts) => System.IO.Path.Combine(new[] { Path }.Concat(parts).ToArray());

    public void Dispose()
    {
        // Only IOException is ignored, so a file still held open does not fail the test; other
        // errors propagate.
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

internal static class TestZip
{
    /// <summary>A zip of text entries, built in memory.</summary>
    public static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var buffer = new MemoryStream();
        // The archive has to be disposed, which writes its central directory, before ToArray reads
        // the buffer; leaveOpen keeps the MemoryStream usable after that.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, text) in entries)
            {
                using var stream = zip.CreateEntry(name).Open();
                stream.Write(Encoding.UTF8.GetBytes(text));
            }
        return buffer.ToArray();
    }
}
