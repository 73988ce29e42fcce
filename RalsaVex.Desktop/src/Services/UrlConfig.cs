namespace RalsaVex.Desktop.Services;

/// <summary>
/// Centralised URL constants for all RalsaVex services.
/// Change staging vs production here — no hardcoded URLs scattered across the codebase.
/// </summary>
public static class UrlConfig
{
    // ------------------------------------------------------------------
    // Base URLs
    // ------------------------------------------------------------------

    /// <summary>Static update-server base URL (no trailing slash).</summary>
    public const string UpdateBaseUrl = "https://updates.vendor.example";

    /// <summary>Root URL of the RalsaVex API (v2).</summary>
    public const string ApiBaseUrl = "https://app.vendor.example/api";

    // ------------------------------------------------------------------
    // Static manifest URLs
    // ------------------------------------------------------------------

    /// <summary>Signed product manifest — canonical update check endpoint.</summary>
    public const string ManifestUrl = $"{UpdateBaseUrl}/v2/channels/stable/manifest.json";

    /// <summary>Detached signature for the manifest.</summary>
    public const string ManifestSignatureUrl = $"{UpdateBaseUrl}/v2/channels/stable/manifest.json.sig";

    /// <summary>Set download index.</summary>
    public const string SetsIndexUrl = $"{UpdateBaseUrl}/v2/indexes/sets/index.json";

    /// <summary>AI model assets index.</summary>
    public const string AiModelIndexUrl = $"{UpdateBaseUrl}/v2/indexes/ai-models/index.json";

    // ------------------------------------------------------------------
    // App backend / web portal
    // ------------------------------------------------------------------

    /// <summary>Web portal base — used by the chat widget JS and guide links.</summary>
    public const string WebBaseUrl = "https://app.vendor.example";

    /// <summary>Chat widget JavaScript URL.</summary>
    public const string ChatWidgetBaseUrl =
        $"{WebBaseUrl}/embed/chat-widget.js";

    /// <summary>
    /// The exact chat-widget bundle version this desktop build loads.
    /// </summary>
    public const string ChatWidgetUrl =
        $"{ChatWidgetBaseUrl}?v=9366fe69";

    // ------------------------------------------------------------------
    // Storefront / marketing URLs
    // ------------------------------------------------------------------

    /// <summary>
    /// URL to the public product guide page, anchored to the requested tab.
    /// Legacy "ai" SKUs (e.g. "magenta-blue-ai") share the guide with their canonical slug.
    /// </summary>
    public static string ProductGuideUrl(string productId, string tab = "install-guide")
    {
        // Only a trailing "-ai" is stripped, case-insensitively: "magenta-blue-AI" becomes
        // "magenta-blue", while "ai" alone stays unchanged.
        var baseProductId = productId.EndsWith("-ai", StringComparison.OrdinalIgnoreCase)
            ? productId[..^3]
            : productId;
        // The product id and tab are inserted unescaped, so ids containing '/', '#' or '?' change
        // the path or the fragment.
        return $"{WebBaseUrl}/guides/{baseProductId}#{tab}";
    }

    /// <summary>URL to the full version storefront (product list/purchase page).</summary>
    public const string BuyFullVersionUrl =
        "https://www.vendor.example/ai-trading-robots";

    /// <summary>MT5 download page for NDD.Market free trial.</summary>
    public const string NddMt5DownloadUrl =
        "https://download.terminal.free/cdn/web/no.dealing.desk/mt5/nodealingdesk5setup.exe";

    /// <summary>Generic MT5 download page (fallback if NDD-specific link changes).</summary>
    public const string GenericMt5DownloadUrl =
        "https://download.terminal.free/cdn/web/metaquotes.ltd/mt5/mt5setup.exe?utm_source=www.metatrader5.com&utm_campaign=download";

    /// <summary>
    /// NDD.Market broker partner demo registration link.
    /// </summary>
    public const string NddDemoBrokerUrl = "https://secure.ndd.broker/auth/demo?ref=PARTNER_REF";

    /// <summary>
    /// NDD.Market broker partner LIVE/real registration link.
    /// </summary>
    public const string NddLiveBrokerUrl = "https://secure.ndd.broker/auth/register?ref=PARTNER_REF";

    /// <summary>
    /// RalsaVex IB partner registration page.
    /// </summary>
    public const string IbPartnerRegistrationUrl = "https://eco.vendor.example/freestart/";

    /// <summary>Free offer page.</summary>
    public const string FreePageUrl = "https://eco.vendor.example/free/";

    /// <summary>Guided trial / testing page.</summary>
    public const string DemoTestPageUrl = "https://eco.vendor.example/demo-test/";
}
