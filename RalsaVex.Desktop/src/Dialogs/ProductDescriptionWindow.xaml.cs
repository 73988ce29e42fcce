/*
 * Shows one product's name and full description in a dialog and records three telemetry events for
 * it: when it opens, when its product-page link is clicked, and how long it stayed open once it
 * closes.
 */
using System.Diagnostics;
using System.Windows;
using RalsaVex.Desktop.Models;
using RalsaVex.Desktop.Services;
using RalsaVex.Desktop.Services.Telemetry;

namespace RalsaVex.Desktop.Dialogs;

/// <summary>
/// A product's full description (the dashboard card shows only its first line), with a link to
/// the product page when the manifest names one.
/// </summary>
public partial class ProductDescriptionWindow : Window
{
    private readonly Product _product;
    /// <summary>
    /// Field initializers run before the constructor body, so this marks the moment the window
    /// object was built. OnClosed subtracts it and casts to int, which drops the fraction: 2.9
    /// seconds open reports 2.
    /// </summary>
    private readonly DateTime _shownUtc = DateTime.UtcNow;

    public ProductDescriptionWindow(Product product)
    {
        _product = product;
        InitializeComponent();
        Title = product.Name;
        ProductNameText.Text = product.Name;
        DescriptionText.Text = product.Description;
        // The button is hidden for a null, empty or whitespace URL. That is why
        // OpenProductPage_Click can treat the URL as non-null.
        ProductPageBtn.Visibility = string.IsNullOrWhiteSpace(product.ProductPageUrl)
            ? Visibility.Collapsed
            : Visibility.Visible;
        TelemetryServiceV2.Instance.Track(new TelemetryEvents.Product.DescriptionShown(product.Id, "dashboard"));
    }

    private void OpenProductPage_Click(object sender, RoutedEventArgs e)
    {
        TelemetryServiceV2.Instance.Track(new TelemetryEvents.Product.ProductPageClicked(_product.Id));
        // UseShellExecute passes the URL to the system's default handler. A failed launch is
        // swallowed, so the click then only records the telemetry event.
        try { Process.Start(new ProcessStartInfo(_product.ProductPageUrl!) { UseShellExecute = true }); } catch { }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        TelemetryServiceV2.Instance.Track(new TelemetryEvents.Product.DescriptionClosed(
            _product.Id, (int)(DateTime.UtcNow - _shownUtc).TotalSeconds));
        base.OnClosed(e);
    }
}
