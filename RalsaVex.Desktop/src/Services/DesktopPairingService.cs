using System.IO;

using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// HTTP client for the desktop-pairing flow.
///
/// A non-2xx reply surfaces as a <see cref="PairingApiException"/> carrying the HTTP status and the
/// server's <c>detail</c> text when one is present.
/// </summary>
public sealed class DesktopPairingService : IDisposable
{
    private static readonly string BaseUrl = UrlConfig.ApiBaseUrl;
    private readonly HttpClient _http;

    public DesktopPairingService()
    {
        _http = AppHttpClient.Create(TimeSpan.FromSeconds(30));
        // The client is unauthenticated, unlike the demo-key client, because pairing happens
        // before any token exists.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("EvsaRa/1.0");
    }

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>POST /api/v2/auth/desktop-pairing/start</summary>
    public async Task<PairingStart> StartAsync(
        string installerVersion, string machineIdHash, string clientLocale, CancellationToken ct = default)
    {
        var body = new PairingStartRequest
        {
            InstallerVersion = installerVersion ?? "",
            MachineIdHash = machineIdHash ?? "",
            ClientLocale = clientLocale ?? "",
        };

        using var resp = await _http.PostAsJsonAsync(BaseUrl + "/v2/auth/desktop-pairing/start", body, JsonOpts, ct);
        // There is no ConfigureAwait(false), so continuations return to the caller's context.
        return await ReadAsync<PairingStart>(resp);
    }

    /// <summary>GET /api/v2/auth/desktop-pairing/status?poll_token=</summary>
    public async Task<PairingStatus> StatusAsync(string pollToken, CancellationToken ct = default)
    {
        var url = BaseUrl + "/v2/auth/desktop-pairing/status?poll_token=" + Uri.EscapeDataString(pollToken);
        using var resp = await _http.GetAsync(url, ct);
        return await ReadAsync<PairingStatus>(resp);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage resp)
    {
        if (resp.IsSuccessStatusCode)
        {
            var ok = await resp.Content.ReadFromJsonAsync<T>(JsonOpts);
            // A literal "null" success body gives null despite the non-null return type.
            return ok!;
        }

        string? detail = null;
        try
        {
            using var doc = await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync());
            if (doc.RootElement.TryGetProperty("detail", out var d))
            {
                // A non-string detail, such as a validation array, is kept as its raw JSON text.
                detail = d.ValueKind == JsonValueKind.String ? d.GetString() : d.ToString();
            }
        }
        catch
        {
            // Non-JSON error body: keep the HTTP status code as the only signal.
        }

        throw new PairingApiException((int)resp.StatusCode, detail);
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Next backoff interval after a 429, doubling up to 8s from a 1s start.
    /// </summary>
    public static int Backoff429Ms(int previousMs) => previousMs <= 0 ? 1000 : Math.Min(8000, previousMs * 2);

    /// <summary>
    /// Stable per-machine fingerprint: SHA-256("&lt;MachineGuid&gt;|&lt;UserName&gt;").
    ///
    /// MachineGuid is the Windows install identifier from HKLM\SOFTWARE\Microsoft\Cryptography; when
    /// it cannot be read the machine name is used instead. Falls back to a random GUID only when
    /// hashing itself fails.
    /// </summary>
    public static string ComputeMachineFingerprint()
    {
        try
        {
            string? machineGuid = null;
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                machineGuid = key?.GetValue("MachineGuid") as string;
            }
            catch
            {
                // Registry inaccessible; fall back to the machine name below.
            }

            // The user name is included so that two accounts on one machine give different hashes.
            var raw = (machineGuid ?? Environment.MachineName) + "|" + Environment.UserName;
            using var sha = SHA256.Create();
            return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw)));
        }
        catch
        {
            // This fallback differs on every call, so the fingerprint is no longer stable in that
            // case.
            return Guid.NewGuid().ToString("N");
        }
    }
}

// ── Wire DTOs for the pairing contract ───────────────────────────────────────
// The attributes align each C# property to its snake_case wire key so the JSON needs no
// per-call naming policy.

public sealed class PairingStartRequest
{
    [JsonPropertyName("installer_version")] public string InstallerVersion { get; set; } = "";
    [JsonPropertyName("machine_id_hash")] public string MachineIdHash { get; set; } = "";
    [JsonPropertyName("client_locale")] public string ClientLocale { get; set; } = "";
}

public sealed class PairingStart
{
    [JsonPropertyName("pairing_code")] public string PairingCode { get; set; } = "";
    [JsonPropertyName("login_url")] public string LoginUrl { get; set; } = "";
    [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
    [JsonPropertyName("poll_token")] public string PollToken { get; set; } = "";
}

public sealed class PairingTokensOut
{
    [JsonPropertyName("access_token")] public string AccessToken { get; set; } = "";
    [JsonPropertyName("refresh_token")] public string RefreshToken { get; set; } = "";
    [JsonPropertyName("token_type")] public string TokenType { get; set; } = "bearer";
    [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
    [JsonPropertyName("role")] public string Role { get; set; } = "";
    [JsonPropertyName("username")] public string Username { get; set; } = "";
    [JsonPropertyName("email_verified")] public bool EmailVerified { get; set; }
    /// <summary>True when the account's stored email is a synthetic placeholder address.</summary>
    [JsonPropertyName("email_is_synthetic")] public bool EmailIsSynthetic { get; set; }
    /// <summary>User avatar URL, or null when none is provided.</summary>
    [JsonPropertyName("avatar_url")] public string? AvatarUrl { get; set; }

    /// <summary>
    /// EmailVerified, EmailIsSynthetic and AvatarUrl are not copied into AuthTokens.
    /// </summary>
    public AuthTokens ToAuthTokens() => new()
    {
        AccessToken = AccessToken,
        RefreshToken = RefreshToken,
        TokenType = TokenType,
        ExpiresIn = ExpiresIn,
        Role = Role,
        Username = Username,
    };
}

/// <summary>
/// Result of a status poll. <see cref="Status"/> defaults to <c>pending</c>.
/// </summary>
public sealed class PairingStatus
{
    /// <summary>
    /// If the server omits status, the default keeps a poller waiting instead of treating the reply
    /// as final.
    /// </summary>
    [JsonPropertyName("status")] public string Status { get; set; } = "pending";
    [JsonPropertyName("message")] public string Message { get; set; } = "";
    [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
    [JsonPropertyName("tokens")] public PairingTokensOut? Tokens { get; set; }
}

/// <summary>Thrown by <see cref="DesktopPairingService"/> when the server replies with a non-2xx status.</summary>
public sealed class PairingApiException : Exception
{
    public int StatusCode { get; }
    public string? Detail { get; }

    public PairingApiException(int statusCode, string? detail) : base(detail ?? $"Pairing API error {statusCode}")
    {
        StatusCode = statusCode;
        Detail = detail;
    }
}
