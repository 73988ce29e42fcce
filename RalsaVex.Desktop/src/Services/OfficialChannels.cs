/*
 * Gathers contact handles, hosts, links and brand word lists as public constants and read-only
 * arrays, so other code reads them from one place.
 */
namespace RalsaVex.Desktop.Services;

/// <summary>
/// Single source of the official contact channels and links.
/// </summary>
public static class OfficialChannels
{
    public const string TelegramBotHandle = "examplebrandbot";
    public const string TelegramChannelHandle = "examplebrand";
    public const string SupportEmail = "support@examplebrand.example";
    public const string LicensingHost = "app.examplebrand.example";

    /// <summary>
    /// Interpolated constants built at compile time, so editing a handle or host above updates the
    /// matching URL with no other change.
    /// </summary>
    public const string TelegramBotUrl = $"https://t.me/{TelegramBotHandle}";
    public const string TelegramChannelUrl = $"https://t.me/{TelegramChannelHandle}";
    public const string SupportMailto = $"mailto:{SupportEmail}";
    public const string LicensingUrl = $"https://{LicensingHost}";
    public const string PublicWebsiteUrl = "https://www.examplebrand.example";
    public const string YouTubeUrl = "https://youtube.com/@examplebrand";
    public const string InstagramUrl = "https://instagram.com/examplebrand";
    public const string FacebookUrl = "https://facebook.com/examplebrand";

    /// <summary>Hosts used by Telegram contact URLs.</summary>
    public static readonly string[] TelegramHosts = { "t.me", "telegram.me" };

    /// <summary>
    /// Bare host names without a scheme; the licensing host is not in this list.
    /// </summary>
    public static readonly string[] OwnedNonBusinessHosts = { "examplebrand.example", "www.examplebrand.example", "updates.examplebrand.example", "eco.examplebrand.example" };

    public static readonly string[] RetiredHandles = { "examplebrand_official" };

    public static readonly string[] BrandTokens = { "examplebrand", "exampletradebrand", "tradebrand", "exbrand" };

    /// <summary>
    /// Holds the four base values, not the URLs derived from them, and follows any edit to those
    /// constants.
    /// </summary>
    public static readonly string[] AllPinnedValues = { TelegramBotHandle, TelegramChannelHandle, SupportEmail, LicensingHost };
}
