/*
 * Fills the labels from a Product, formats its starting price in whole dollars, and loads the
 * product image once the window has loaded. One button records a telemetry click and hands off to
 * the pricing window. The other opens the product page in the default browser, or a marketplace
 * URL built from the product id when no page URL is set.
 */
using System.Diagnostics;
using System.Windows;
using RalsaVex.Desktop.Models;
using RalsaVex.Desktop.Services;
using RalsaVex.Desktop.Services.Telemetry;
using TeleEvents = RalsaVex.Desktop.Services.Telemetry.TelemetryEvents;

namespace RalsaVex.Desktop.Dialogs;

/// <summary>
/// Shows a product with its starting price and offers its packages or its product page.
/// </summary>
public partial class BuyFullVersionDialog : Window
{
    private readonly Product _product;
    private readonly ImageCacheService _imageCache = new();

    public BuyFullVersionDialog(Product product)
    {
        _product = product;
        InitializeComponent();

        ProductNameText.Text = product.Name;

        // Cents become dollars rounded to no decimals, so 4999 cents shows as "$50". Zero or
        // negative prices switch all three texts to wording without a price.
        var minPrice = product.MinPriceCents > 0
            ? $"${product.MinPriceCents / 100.0:N0}"
            : "—";
        PriceText.Text = product.MinPriceCents > 0 ? $"from {minPrice}" : "See packages";
        ViewPackagesBtn.Content = product.MinPriceCents > 0
            ? $"From {minPrice} — View packages"
            : "View packages";

        // Any exception or null result leaves the placeholder image from the XAML in place.
        Loaded += async (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(product.ImageUrl)) return;
            try
            {
                var img = await _imageCache.GetImageAsync(product.ImageUrl, System.Threading.CancellationToken.None);
                if (img != null) ProductImage.Source = img;
            }
            catch { /* keep placeholder */ }
        };
    }

    // Replaces this dialog with the pricing window for the product.
    private void ViewPackages_Click(object sender, RoutedEventArgs e)
    {
        TelemetryServiceV2.Instance.Track(new TeleEvents.Nav.PageClicked($"dashboard.buy.packages.{_product.Id}"));
        // The pricing window is created before Close so it can take this dialog's owner, or this
        // dialog when there is no owner.
        var pricingWindow = new PricingWindow(_product) { Owner = Owner ?? this };
        Close();
        pricingWindow.ShowDialog();
    }

    private void OpenProductPage_Click(object sender, RoutedEventArgs e)
    {
        var url = !string.IsNullOrWhiteSpace(_product.ProductPageUrl)
            ? _product.ProductPageUrl
            : $"https://app.vendor.example/marketplace/{_product.Id}";
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
