/*
 * Decides whether one licence covers a product id. A blank id never matches, and a universal
 * licence matches any other id. Otherwise the trimmed slug or api name must equal the id, ignoring
 * case. The slug alone is also compared with the id after "-ai" is removed.
 */
using RalsaVex.Desktop.Models;

namespace RalsaVex.Desktop.Services;

/// <summary>UL-slug Kurallari: universal = her bot, slug eslestirme, -ai temizle.</summary>
public static class LicenseProductMatch
{
    public static bool Matches(UserLicenseDto lic, string productId)
    {
        // This check comes before the universal test, so even a universal licence rejects a blank
        // id.
        if (string.IsNullOrWhiteSpace(productId)) return false;
        var id = productId.Trim();

        if (lic.IsUniversal) return true;

        if (!string.IsNullOrWhiteSpace(lic.ProductSlug) &&
            string.Equals(lic.ProductSlug.Trim(), id, StringComparison.OrdinalIgnoreCase))
            return true;

        if (!string.IsNullOrWhiteSpace(lic.ProductApiName) &&
            string.Equals(lic.ProductApiName.Trim(), id, StringComparison.OrdinalIgnoreCase))
            return true;

        // SERT kurali: -ai suffix hic eslestirmede gerekmez; sadece product_slug.
        var baseId = id.Replace("-ai", "");
        // Replace removes every "-ai" in the id, so "gold-ai" becomes "gold" and then matches the
        // slug "gold".
        if (!string.IsNullOrWhiteSpace(lic.ProductSlug) &&
            string.Equals(lic.ProductSlug.Trim(), baseId, StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }
}
