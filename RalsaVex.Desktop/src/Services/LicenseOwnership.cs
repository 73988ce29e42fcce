using RalsaVex.Desktop.Models;

namespace RalsaVex.Desktop.Services;

/// <summary>A licence is owned for a product on its stable identity: universal licences own
/// everything, otherwise the licence's slug or api name must equal the product id, with or without
/// its "-ai" suffix.</summary>
public static class LicenseOwnership
{
    /// <summary>
    /// Universal licences match any product, even one with an empty id.
    /// </summary>
    public static bool Matches(UserLicenseDto lic, Product product)
    {
        if (lic.IsUniversal) return true;

        var id = product.Id?.Trim() ?? "";
        if (id.Length == 0) return false;

        if (Eq(lic.ProductSlug, id) || Eq(lic.ProductApiName, id)) return true;

        // Only a trailing "-ai" is removed, so "alpha-ai" also matches a licence named "alpha".
        var baseId = id.EndsWith("-ai", StringComparison.OrdinalIgnoreCase) ? id[..^3] : id;
        return Eq(lic.ProductSlug, baseId) || Eq(lic.ProductApiName, baseId);
    }

    /// <summary>
    /// Full ownership needs a licence that both allows real accounts and matches the product.
    /// </summary>
    public static bool OwnsFull(IEnumerable<UserLicenseDto> licenses, Product product) =>
        licenses.Any(l => l.AllowReal && Matches(l, product));

    /// <summary>
    /// A blank licence field never matches; the id side is already trimmed by the caller.
    /// </summary>
    private static bool Eq(string? a, string b) =>
        !string.IsNullOrWhiteSpace(a) && string.Equals(a.Trim(), b, StringComparison.OrdinalIgnoreCase);
}
