/*
 * Holds the build's trusted update signing keys in a dictionary keyed by key ID, loaded from
 * exactly one embedded JSON resource. EnsureTrustedKey is the gate. It checks the form of the key
 * ID, requires the RSA-PSS-SHA256 algorithm, looks the ID up, and confirms that the stored entry
 * names the same algorithm. OpenRsa runs that gate before importing the stored PEM, so every RSA
 * object it returns belongs to a key that passed these checks. Every rejection is raised as
 * UpdateSecurityException.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalsaVex.UpdateContract;

/// <summary>
/// Public update signing keys compiled into the build. This is also the rotation boundary:
/// a client can install a newer manifest only if its signing key is already
/// present in this trust store.
/// </summary>
public sealed partial class TrustedKeyStore
{
    public const string RsaPssSha256 = "RSA-PSS-SHA256";
    public const string DefaultResourceSuffix = ".Security.trusted-update-signing-keys.json";

    private readonly IReadOnlyDictionary<string, TrustedPublicKey> _keys;

    private TrustedKeyStore(IReadOnlyDictionary<string, TrustedPublicKey> keys)
    {
        _keys = keys;
    }

    public int Count => _keys.Count;

    /// <summary>
    /// Returning normally means three things: the ID is 1 to 128 ASCII letters, digits, '-', '.' or
    /// '_'; the algorithm equals RsaPssSha256 exactly; and the stored entry carries that same
    /// string. The comparisons are ordinal, so "rsa-pss-sha256" is rejected.
    /// </summary>
    public void EnsureTrustedKey(string keyId, string algorithm)
    {
        if (string.IsNullOrWhiteSpace(keyId)
            || keyId.Length > 128
            || !keyId.All(IsSafeKeyIdCharacter))
        {
            throw new UpdateSecurityException("The advertised update signing key ID is invalid.");
        }

        if (!string.Equals(algorithm, RsaPssSha256, StringComparison.Ordinal))
        {
            throw new UpdateSecurityException("The advertised update signing algorithm is unsupported.");
        }

        if (!_keys.TryGetValue(keyId, out var trusted))
        {
            throw new UpdateSecurityException($"Update signing key '{keyId}' is not trusted by this build.");
        }

        // An entry whose ID matches but whose stored algorithm differs is refused, so it cannot be
        // used for RSA-PSS-SHA256 verification.
        if (!string.Equals(trusted.Algorithm, algorithm, StringComparison.Ordinal))
        {
            throw new UpdateSecurityException(
                $"Update signing algorithm does not match trusted key '{keyId}'.");
        }
    }

    /// <summary>
    /// Searches this library's own assembly by suffix, so the namespace prefix of the resource name
    /// does not matter.
    /// </summary>
    public static TrustedKeyStore LoadEmbeddedDefault() =>
        FromEmbeddedResource(typeof(TrustedKeyStore).Assembly, DefaultResourceSuffix);

    public static TrustedKeyStore FromEmbeddedResource(Assembly assembly, string resourceNameOrSuffix)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        ArgumentException.ThrowIfNullOrWhiteSpace(resourceNameOrSuffix);

        // A name matches if it equals the argument or ends with it. Zero matches and several
        // matches both throw, so two resources sharing the suffix make loading fail instead of
        // picking one.
        var matches = assembly.GetManifestResourceNames()
            .Where(name => name.Equals(resourceNameOrSuffix, StringComparison.Ordinal)
                || name.EndsWith(resourceNameOrSuffix, StringComparison.Ordinal))
            .ToArray();
        if (matches.Length != 1)
        {
            throw new UpdateSecurityException("The embedded update trust store was not found uniquely.");
        }

        // GetManifestResourceStream returns null when the resource cannot be opened, and that case
        // is turned into UpdateSecurityException.
        using var stream = assembly.GetManifestResourceStream(matches[0])
            ?? throw new UpdateSecurityException("The embedded update trust store cannot be opened.");
        using var reader = new StreamReader(stream);
        return FromJson(reader.ReadToEnd());
    }

    internal RSA OpenRsa(string keyId, string algorithm)
    {
        // Repeating the trust checks here means no key can be imported by ID without them. The
        // indexer on the next line cannot miss, because the same ID was just found.
        EnsureTrustedKey(keyId, algorithm);
        var trusted = _keys[keyId];
        try
        {
            // ImportFromPem throws ArgumentException when no PEM block is found and
            // CryptographicException for bad key content. Both are rewrapped below. The caller
            // receives a new RSA instance and is responsible for disposing it.
            var rsa = RSA.Create();
            rsa.ImportFromPem(trusted.PublicKeyPem);
            return rsa;
        }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException)
        {
            throw new UpdateSecurityException($"Trusted key '{keyId}' cannot be imported.", ex);
        }
    }

    private static bool IsSafeKeyIdCharacter(char value) =>
        char.IsAsciiLetterOrDigit(value) || value is '-' or '.' or '_';

    private sealed class TrustStoreDocument
    {
        [JsonPropertyName("schemaVersion")]
        public int SchemaVersion { get; init; }

        [JsonPropertyName("keys")]
        public List<TrustedPublicKey>? Keys { get; init; }

        [JsonPropertyName("requiredSlots")]
        public string[]? RequiredSlots { get; init; }
    }

    /// <summary>
    /// A missing JSON property leaves the default empty string rather than null.
    /// </summary>
    private sealed record TrustedPublicKey
    {
        [JsonPropertyName("keyId")]
        public string KeyId { get; init; } = string.Empty;

        [JsonPropertyName("algorithm")]
        public string Algorithm { get; init; } = string.Empty;

        [JsonPropertyName("slot")]
        public string Slot { get; init; } = string.Empty;

        [JsonPropertyName("publicKeyPem")]
        public string PublicKeyPem { get; init; } = string.Empty;
    }
}
