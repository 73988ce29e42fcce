using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Persists authentication tokens encrypted with Windows DPAPI (user-scope).
/// Stored as auth.dat under the application's local data root.
///
/// Trust note: DPAPI encryption is bound to the currently logged-in Windows user.
/// A different local user cannot decrypt the file.
/// </summary>
public static class TokenStorage
{
    /// <summary>
    /// The directory is created on every save, so removing the local data root between runs does
    /// not break writing.
    /// </summary>
    private static readonly string FilePath = Path.Combine(AppPaths.LocalAppRoot, "auth.dat");

    public static void Save(AuthTokens tokens, AuthMe? me = null)
    {
        // Fields from the profile win over the token response; without a profile, UserId falls
        // back to 0 and TelegramLinked to false.
        var data = new StoredData
        {
            AccessToken  = tokens.AccessToken,
            RefreshToken = tokens.RefreshToken,
            Username     = me?.Username     ?? tokens.Username,
            Email        = me?.Email,
            DisplayName  = me?.DisplayName,
            Role         = me?.Role         ?? tokens.Role,
            AvatarUrl    = me?.AvatarUrl,
            UserId       = me?.UserId       ?? 0,
            TelegramLinked = me?.TelegramLinked ?? false,
            SavedAt      = DateTimeOffset.UtcNow,
        };

        string json      = JsonSerializer.Serialize(data);
        byte[] plainBytes = Encoding.UTF8.GetBytes(json);
        // No extra entropy is passed, so any process running as the same Windows user can
        // unprotect this blob.
        byte[] encrypted = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);

        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // WriteAllBytes replaces the whole file, so each save fully overwrites the previous
        // session.
        File.WriteAllBytes(FilePath, encrypted);
    }

    /// <summary>
    /// Loads stored tokens. Returns null if no file exists (not logged in) or
    /// if decryption fails (e.g. Windows user changed — treated as logged out).
    /// </summary>
    public static (AuthTokens? tokens, AuthMe? me) Load()
    {
        if (!File.Exists(FilePath))
            return (null, null);

        // Any failure from reading, unprotecting or parsing lands in the catch, which deletes the
        // file, so a bad file is removed rather than retried on the next start.
        try
        {
            byte[] encrypted  = File.ReadAllBytes(FilePath);
            byte[] plainBytes = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            string json       = Encoding.UTF8.GetString(plainBytes);
            var data          = JsonSerializer.Deserialize<StoredData>(json);

            // A JSON literal null deserializes to null here; that is treated as logged out, but
            // the file is left in place.
            if (data == null) return (null, null);

            var tokens = new AuthTokens
            {
                AccessToken  = data.AccessToken,
                RefreshToken = data.RefreshToken,
                Username     = data.Username,
                Role         = data.Role,
            };

            // The profile is rebuilt even when only tokens were saved, so callers get a non-null
            // profile whenever tokens are non-null.
            var me = new AuthMe
            {
                Username       = data.Username,
                Email          = data.Email,
                DisplayName    = data.DisplayName,
                Role           = data.Role,
                AvatarUrl      = data.AvatarUrl,
                UserId         = data.UserId,
                TelegramLinked = data.TelegramLinked,
            };

            return (tokens, me);
        }
        catch
        {
            // Decryption failed — Windows user account changed or file is corrupt.
            TryDelete();
            return (null, null);
        }
    }

    public static void Clear() => TryDelete();

    private static void TryDelete()
    {
        // Deletion errors are swallowed, so Clear never throws, but the file may survive a failed
        // delete.
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch { /* ignore */ }
    }

    // ------------------------------------------------------------------
    // Private serialization shape — includes user info for offline display
    // ------------------------------------------------------------------
    private sealed class StoredData
    {
        [JsonPropertyName("access_token")]   public string AccessToken  { get; set; } = "";
        [JsonPropertyName("refresh_token")]  public string RefreshToken { get; set; } = "";
        [JsonPropertyName("username")]       public string Username     { get; set; } = "";
        [JsonPropertyName("email")]          public string? Email       { get; set; }
        [JsonPropertyName("display_name")]   public string? DisplayName { get; set; }
        /// <summary>
        /// Role defaults to an empty string while the other optional fields default to null, so a
        /// missing role loads as "".
        /// </summary>
        [JsonPropertyName("role")]           public string? Role        { get; set; } = "";
        [JsonPropertyName("avatar_url")]     public string? AvatarUrl   { get; set; }
        [JsonPropertyName("user_id")]        public int    UserId       { get; set; }
        [JsonPropertyName("telegram_linked")]public bool   TelegramLinked { get; set; }
        [JsonPropertyName("saved_at")]       public DateTimeOffset SavedAt { get; set; }
    }
}
