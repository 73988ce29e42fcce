/*
 * Fetches the packages for sale for one product and renders them as cards built in code. On
 * Loaded, LoadPackagesAsync shows the loading overlay, calls PresetPackagesApi.FetchAsync and
 * stores the returned slug, product name and packages in fields. It then builds an empty-state
 * panel or one card per package. On failure it shows the error overlay, whose Retry button reruns
 * the whole load. The stored slug and product name are later read by the empty-state link and by
 * each card's buy button, which passes its package to CheckoutLauncher and then closes the window.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using RalsaVex.Desktop.Models;
using RalsaVex.Desktop.Services;

namespace RalsaVex.Desktop.Dialogs;

public partial class PricingWindow : Window
{
    private readonly Product _product;
    /// <summary>
    /// Empty until a load succeeds. The website button and checkout read this and the product name,
    /// so they use values from the most recent successful fetch.
    /// </summary>
    private string _apiSlug = "";
    private string _apiProductName = "";
    private List<PresetPackageInfo> _packages = new();

    public PricingWindow(Product product)
    {
        _product = product;
        InitializeComponent();
        // Trigger load once the window is loaded.
        Loaded += async (_, _) => await LoadPackagesAsync();
    }

    private async Task LoadPackagesAsync()
    {
        LoadingOverlay.Visibility = Visibility.Visible;
        ErrorOverlay.Visibility = Visibility.Collapsed;
        // Clearing first means a Retry starts from a blank panel instead of adding to cards left
        // by an earlier attempt.
        PackagesPanel.Children.Clear();

        try
        {
            var data = await PresetPackagesApi.FetchAsync(_product.Id, _product.Name);
            _apiSlug = data.ApiSlug;
            _apiProductName = data.ApiProductName;
            // The existing list is refilled in place; the cards and their button Tags hold the
            // package objects themselves.
            _packages.Clear();
            _packages.AddRange(data.Packages);

            // The overlay is hidden here on success and by ShowError on an exception, so it is not
            // left over the result either way.
            LoadingOverlay.Visibility = Visibility.Collapsed;

            if (_packages.Count == 0)
            {
                BuildEmptyState();
                return;
            }

            BuildPackageCards();
        }
        catch (Exception ex)
        {
            // The panel was cleared above, so only the error overlay and its message are shown.
            ShowError("Failed to load pricing: " + ex.Message);
        }
    }

    private void BuildEmptyState()
    {
        PackagesPanel.Children.Clear();
        var panel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 40, 0, 0)
        };
        panel.Children.Add(new TextBlock
        {
            Text = "No packages are available for this product yet.",
            FontSize = 15,
            Foreground = (System.Windows.Media.Brush)FindResource("TextMutedBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 16)
        });
        var btn = new Button
        {
            Content = "View on Website",
            Style = (Style)FindResource("PrimaryBtn"),
            FontSize = 13,
            Padding = new Thickness(20, 8, 20, 8),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // Opens the marketplace page for the stored slug in the default browser through shell
        // execute. A failure to launch is ignored, and the window closes either way.
        btn.Click += (_, _) =>
        {
            var url = "https://app.vendor.example/marketplace/" + _apiSlug;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
            Close();
        };
        panel.Children.Add(btn);
        PackagesPanel.Children.Add(panel);
    }

    private void BuildPackageCards()
    {
        PackagesPanel.Children.Clear();

        var wrapPanel = new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Orientation = Orientation.Horizontal
        };

        foreach (var pkg in _packages)
        {
            // Featured packages get a 2-pixel primary-coloured border and the others a 1-pixel
            // standard border. The fixed 240 width lets the WrapPanel flow cards into as many rows
            // as the window width needs.
            var card = new System.Windows.Controls.Border
            {
                Width = 240,
                Background = System.Windows.Media.Brushes.White,
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(20, 18, 20, 18),
                Margin = new Thickness(8, 8, 8, 8),
                BorderBrush = pkg.IsFeatured
                    ? (System.Windows.Media.Brush)FindResource("PrimaryBrush")
                    : (System.Windows.Media.Brush)FindResource("BorderBrush"),
                BorderThickness = new Thickness(pkg.IsFeatured ? 2 : 1),
            };

            var sp = new StackPanel();

            // Badge
            if (!string.IsNullOrWhiteSpace(pkg.BadgeText))
            {
                // The badge appears only when BadgeText is non-blank. Its colour comes from the
                // package, with a default used when BadgeColor is blank or does not parse.
                var badgeColor = ParseColor(pkg.BadgeColor, "#6366f1");
                var badge = new System.Windows.Controls.Border
                {
                    Background = new System.Windows.Media.SolidColorBrush(badgeColor),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(8, 3, 8, 3),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 0, 0, 10)
                };
                badge.Child = new TextBlock
                {
                    Text = pkg.BadgeText,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = System.Windows.Media.Brushes.White
                };
                sp.Children.Add(badge);
            }

            // Name
            sp.Children.Add(new TextBlock
            {
                Text = pkg.Name,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = (System.Windows.Media.Brush)FindResource("DarkBrush"),
                Margin = new Thickness(0, 0, 0, 6)
            });

            // Price
            var priceStr = $"${pkg.PriceCents / 100.0:N0}";
            // Prices are in cents and shown with no decimals in the current culture: 4999 cents
            // becomes 49.99, which N0 rounds to "$50". A struck-through original price appears
            // only when it is set and differs from the current price; otherwise a single price
            // line is shown.
            if (pkg.OriginalPriceCents > 0 && pkg.OriginalPriceCents != pkg.PriceCents)
            {
                var strikePanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
                strikePanel.Children.Add(new TextBlock
                {
                    Text = $"${pkg.OriginalPriceCents / 100.0:N0}",
                    FontSize = 14,
                    Foreground = (System.Windows.Media.Brush)FindResource("TextMutedBrush"),
                    TextDecorations = System.Windows.TextDecorations.Strikethrough,
                    Margin = new Thickness(0, 0, 8, 0)
                });
                strikePanel.Children.Add(new TextBlock
                {
                    Text = priceStr,
                    FontSize = 20,
                    FontWeight = FontWeights.Bold,
                    Foreground = (System.Windows.Media.Brush)FindResource("DarkBrush")
                });
                sp.Children.Add(strikePanel);
            }
            else
            {
                sp.Children.Add(new TextBlock
                {
                    Text = priceStr,
                    FontSize = 20,
                    FontWeight = FontWeights.Bold,
                    Foreground = (System.Windows.Media.Brush)FindResource("DarkBrush"),
                    Margin = new Thickness(0, 0, 0, 4)
                });
            }

            // Duration label
            var durationLabel = pkg.PeriodDays >= 9000 ? "Lifetime" : $"{pkg.PeriodDays} days";
            // A PeriodDays of 9000 or more is labelled "Lifetime"; otherwise 30 gives "30 days".
            // The accounts line after this adds an "s" unless the limit is exactly 1.
            sp.Children.Add(new TextBlock
            {
                Text = durationLabel,
                FontSize = 12,
                Foreground = (System.Windows.Media.Brush)FindResource("TextMutedBrush"),
                Margin = new Thickness(0, 0, 0, 2)
            });

            // Accounts limit
            sp.Children.Add(new TextBlock
            {
                Text = $"Up to {pkg.AccountsLimit} account{(pkg.AccountsLimit != 1 ? "s" : "")}",
                FontSize = 12,
                Foreground = (System.Windows.Media.Brush)FindResource("TextMutedBrush"),
                Margin = new Thickness(0, 0, 0, 8)
            });

            // Description
            if (!string.IsNullOrWhiteSpace(pkg.Description))
            {
                // Descriptions over 120 characters are cut to 117 plus an ellipsis, 118 in all; a
                // 120-character one stays whole. MaxHeight 50 also clips text that wraps past a
                // few lines.
                var desc = pkg.Description.Length > 120 ? pkg.Description[..117] + "…" : pkg.Description;
                sp.Children.Add(new TextBlock
                {
                    Text = desc,
                    FontSize = 11,
                    Foreground = (System.Windows.Media.Brush)FindResource("TextMutedBrush"),
                    TextWrapping = TextWrapping.Wrap,
                    MaxHeight = 50,
                    Margin = new Thickness(0, 0, 0, 12)
                });
            }

            // Buy button
            var buyBtn = new Button
            {
                Content = "Get Started",
                Style = (Style)FindResource(pkg.IsFeatured ? "PrimaryBtn" : "SecondaryBtn"),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(16, 7, 16, 7),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Tag = pkg
            };
            // The package is kept in the button's Tag so one shared handler can tell which card
            // was clicked.
            buyBtn.Click += PackageBuy_Click;
            sp.Children.Add(buyBtn);

            card.Child = sp;
            wrapPanel.Children.Add(card);
        }

        PackagesPanel.Children.Add(wrapPanel);
    }

    private async void PackageBuy_Click(object sender, RoutedEventArgs e)
    {
        // Ignores any sender that is not a Button whose Tag holds a PresetPackageInfo.
        if (sender is not Button { Tag: PresetPackageInfo pkg }) return;
        // The window closes only after the checkout call has completed.
        await CheckoutLauncher.OpenPackageCheckoutAsync(_apiSlug, _apiProductName, pkg);
        Close();
    }

    private static System.Windows.Media.Color ParseColor(string hex, string fallback)
    {
        try
        {
            // A blank value takes the fallback, and a missing '#' is added, so "6366f1" parses the
            // same as "#6366f1". Any parse failure returns the fallback colour, which must itself
            // parse.
            if (string.IsNullOrWhiteSpace(hex)) hex = fallback;
            if (!hex.StartsWith('#')) hex = "#" + hex;
            return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
        }
        catch
        {
            return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(fallback);
        }
    }

    private void ShowError(string message)
    {
        // Hides the loading overlay so it does not stay stacked with the error overlay.
        LoadingOverlay.Visibility = Visibility.Collapsed;
        ErrorText.Text = message;
        ErrorOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Retry reruns the full load, which resets both overlays and clears the panel. The task is
    /// discarded because failures while fetching or building are caught inside LoadPackagesAsync.
    /// </summary>
    private void Retry_Click(object sender, RoutedEventArgs e) => _ = LoadPackagesAsync();
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
