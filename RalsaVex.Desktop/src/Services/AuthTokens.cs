using System.Text.Json.Serialization;

namespace RalsaVex.Desktop.Services;

// ── Wire DTOs of the auth API (AuthService) ──────────────────────────────────
// The attributes align each C# property to its snake_case wire key, as the pairing DTOs do.

/// <summary>Token pair returned by login, e-mail-code verify and refresh. <see cref="ExpiresIn"/> is in seconds.</summary>
public sealed class AuthTokens
{
    [JsonPropertyName("access_token")] public string AccessToken { get; set; } = "";
    [JsonPropertyName("refresh_token")] public string RefreshToken { get; set; } = "";
    [JsonPropertyName("token_type")] public string TokenType { get; set; } = "bearer";
    [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
    [JsonPropertyName("role")] public string Role { get; set; } = "";
    [JsonPropertyName("username")] public string Username { get; set; } = "";
    /// <summary>True when the e-mail-code verify call created the account.</summary>
    [JsonPropertyName("new_account")] public bool NewAccount { get; set; }
}

/// <summary>Profile returned by <c>GET /auth/me</c>.</summary>
public sealed class AuthMe
{
    [JsonPropertyName("user_id")] public int UserId { get; set; }
    [JsonPropertyName("username")] public string Username { get; set; } = "";
    [JsonPropertyName("email")] public string? Email { get; set; }
    [JsonPropertyName("display_name")] public string? DisplayName { get; set; }
    [JsonPropertyName("role")] public string Role { get; set; } = "";
    [JsonPropertyName("avatar_url")] public string? AvatarUrl { get; set; }
    [JsonPropertyName("telegram_linked")] public bool TelegramLinked { get; set; }
    [JsonPropertyName("email_verified")] public bool EmailVerified { get; set; }
}

/// <summary>
/// Result of a Telegram bot status poll: <c>success</c> with <see cref="Tokens"/>, <c>expired</c>,
/// <c>error</c>, or anything else (still waiting).
/// </summary>
public sealed class TelegramBotStatusResult
{
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("tokens")] public AuthTokens? Tokens { get; set; }
}

/// <summary>Reply of the e-mail login code request; callers only await it.</summary>
public sealed class EmailCodeRequestResult
{
}
