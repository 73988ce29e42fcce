/*
 * Builds a TrustedKeyStore from a JSON trust-store document and rejects the whole document with
 * UpdateSecurityException at the first problem. It deserializes with strict options and then
 * checks the schema version and that both lists are present. Each key's ID, algorithm, slot and
 * PEM are checked before the key goes into an ordinal-keyed dictionary. The store is constructed
 * only after every required slot is confirmed to have a key.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RalsaVex.UpdateContract;

public sealed partial class TrustedKeyStore
{
    /// <summary>
    /// Parses a trust store document strictly. Every key must be a well-formed, importable
    /// RSA-PSS-SHA256 public key with a unique ID, and every required slot must hold a key.
    /// </summary>
    public static TrustedKeyStore FromJson(string json)
    {
        TrustStoreDocument document;
        try
        {
            // A literal JSON null deserializes to null and is reported as an empty store;
            // malformed JSON is wrapped in UpdateSecurityException, so callers only have to catch
            // that one type.
            document = JsonSerializer.Deserialize<TrustStoreDocument>(json, JsonOptions.Strict)
                ?? throw new UpdateSecurityException("The update trust store is empty.");
        }
        catch (JsonException ex)
        {
            throw new UpdateSecurityException("The update trust store is invalid JSON.", ex);
        }

        // Only schema version 1 is accepted, and a missing keys or required-slots list counts as
        // unsupported rather than as an empty list.
        if (document.SchemaVersion != 1 || document.Keys is null || document.RequiredSlots is null)
            throw new UpdateSecurityException("The update trust store schema is unsupported.");

        // Ordinal comparison means two IDs that differ only in letter case are treated as
        // different keys.
        var keys = new Dictionary<string, TrustedPublicKey>(StringComparer.Ordinal);
        foreach (var key in document.Keys)
        {
            // A key ID must not be blank, must be at most 128 characters long, and every character
            // must pass IsSafeKeyIdCharacter.
            if (string.IsNullOrWhiteSpace(key.KeyId) || key.KeyId.Length > 128 || !key.KeyId.All(IsSafeKeyIdCharacter))
                throw new UpdateSecurityException("The update trust store has an invalid key ID.");
            if (!string.Equals(key.Algorithm, RsaPssSha256, StringComparison.Ordinal))
                throw new UpdateSecurityException($"Trusted key '{key.KeyId}' has an unsupported algorithm.");
            if (string.IsNullOrWhiteSpace(key.Slot))
                throw new UpdateSecurityException($"Trusted key '{key.KeyId}' has no slot.");
            try
            {
                using var rsa = RSA.Create();
                // The import is only a check that the PEM is well formed; the RSA instance is
                // disposed right away, and the stored record still holds the PEM text.
                rsa.ImportFromPem(key.PublicKeyPem);
            }
            catch (Exception ex) when (ex is ArgumentException or CryptographicException)
            {
                throw new UpdateSecurityException($"Trusted key '{key.KeyId}' cannot be imported.", ex);
            }

            // TryAdd returns false for an ID that is already present, so a repeated ID fails the
            // load instead of replacing the earlier key.
            if (!keys.TryAdd(key.KeyId, key))
                throw new UpdateSecurityException($"Trusted key '{key.KeyId}' is listed twice.");
        }

        foreach (var slot in document.RequiredSlots)
        {
            // A required slot needs at least one key with exactly that slot name. Keys in slots
            // that are not required are still accepted, and an empty required list passes.
            if (!keys.Values.Any(key => string.Equals(key.Slot, slot, StringComparison.Ordinal)))
                throw new UpdateSecurityException($"The update trust store has no key for the required slot '{slot}'.");
        }

        return new TrustedKeyStore(keys);
    }
}
