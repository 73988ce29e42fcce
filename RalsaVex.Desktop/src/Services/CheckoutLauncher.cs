using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Opens the website checkout for a selected preset package through a signed-in browser
/// session; when no browser token can be obtained, the product's marketplace page is opened
/// instead.
/// </summary>
public static class CheckoutLauncher
{
    public static async Task<bool> OpenPackageCheckoutAsync(string apiSlug, string apiProductName, PresetPackageInfo pkg)
    {
        try
        {
            string? browserToken = await BrowserAuthHelper.RequestBrowserTokenAsync().ConfigureAwait(false);
            // Both an empty token and a signed-out state fall back to the public marketplace page
            // and report false.
            if (string.IsNullOrEmpty(browserToken))
            {
                OpenMarketplacePage(apiSlug);
                return false;
            }
            // The intent is escaped as a whole again inside BuildAutoLoginUrl, so these parameters
            // reach the site as one next value.
            string intent =
                "product=" + Uri.EscapeDataString(apiSlug) +
                $"&period_days={pkg.PeriodDays}" +
                $"&accounts={pkg.AccountsLimit}" +
                $"&preset_package_id={pkg.Id}" +
                "&package_name=" + Uri.EscapeDataString(pkg.Name) +
                "&intent_pricing_mode=preset_package" +
                "&intent_product_name=" + Uri.EscapeDataString(apiProductName) +
                $"&intent_estimated_total_cents={pkg.PriceCents}";
            string next = "/portal/marketplace/checkout?" + intent;
            // True means only that a launch was attempted, not that a checkout happened.
            Process.Start(new ProcessStartInfo(BrowserAuthHelper.BuildAutoLoginUrl(browserToken, next)) { UseShellExecute = true });
            return true;
        }
        catch
        {
            OpenMarketplacePage(apiSlug);
            return false;
        }
    }

    /// <summary>
    /// Opens the product's marketplace page through the auto-login URL when a browser token
    /// is available; otherwise (or on failure) opens the marketplace page directly in the
    /// default browser.
    /// </summary>
    public static async Task OpenMarketplaceSignedInAsync(string apiSlug)
    {
        try
        {
            string? browserToken = await BrowserAuthHelper.RequestBrowserTokenAsync().ConfigureAwait(false);
            if (!string.IsNullOrEmpty(browserToken))
            {
                // The slug is added unescaped here and in OpenMarketplacePage.
                Process.Start(new ProcessStartInfo(BrowserAuthHelper.BuildAutoLoginUrl(browserToken, "/marketplace/" + apiSlug)) { UseShellExecute = true });
                return;
            }
        }
        catch { }
        OpenMarketplacePage(apiSlug);
    }

    private static void OpenMarketplacePage(string apiSlug)
    {
        string url = BrowserAuthHelper.AppWebBase + "/marketplace/" + apiSlug;
        // Launch errors are swallowed, so this fallback never throws.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }
}
