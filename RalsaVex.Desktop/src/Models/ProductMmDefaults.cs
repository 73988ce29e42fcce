namespace RalsaVex.Desktop.Models;

/// <summary>Starting money-management values.</summary>
public static class ProductMmDefaults
{
    /// <summary>Minimum tradable volume — lot mode default.</summary>
    public const double StandardLot = 0.01;

    /// <summary>Starting risk % for percent-risk mode (NEWS Flow AI starts at 0.5%).</summary>
    public const double StandardRiskPercent = 1.0;

    /// <summary>
    /// Case-insensitive match, so "NewsFlow-AI" also gets 0.5; every other id, including an empty
    /// one, gets 1.0.
    /// </summary>
    public static double DefaultRiskPercent(string productId) =>
        string.Equals(productId, "newsflow-ai", StringComparison.OrdinalIgnoreCase) ? 0.5 : StandardRiskPercent;
}
