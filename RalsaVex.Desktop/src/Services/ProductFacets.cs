using RalsaVex.Desktop.Models;

namespace RalsaVex.Desktop.Services;

/// <summary>Catalogue facets of a product: the dashboard filter tabs and the type badge.</summary>
public static class ProductFacets
{
    /// <summary>Filter tags: "all", "free", "paid", "ib-live", "ib-demo"; an unknown tag shows everything.</summary>
    public static bool MatchesFilter(Product product, string filter) => filter switch
    {
        "free" => product.IsFree,
        "paid" => !product.IsFree,
        "ib-live" => product.IbLive,
        "ib-demo" => product.IbDemo,
        _ => true
    };

    /// <summary>"Indicator", "Utility" or "Robot", from the catalogue type.</summary>
    public static string TypeLabel(Product product) => product.Type?.Trim().ToLowerInvariant() switch
    {
        "indicator" => "Indicator",
        "utility" => "Utility",
        _ => "Robot"
    };
}
