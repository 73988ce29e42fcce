/*
 * Fetches the signed-in user's trading accounts from the API and turns the JSON into
 * TradingAccount objects. Each account is shown as a card built in code, with buttons that open
 * that account's web dashboard in the default browser. Loading starts when the page loads and
 * again on Refresh or Retry. LoadAccountsAsync switches the view between states through SetLoading
 * and ShowError, which decide which of the loading panel, error panel, empty text and list is
 * visible. Parsing is lenient: missing or mistyped fields fall back to empty strings, zero or
 * false, and entries without a login are dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using RalsaVex.Desktop.Models;
using RalsaVex.Desktop.Services;

namespace RalsaVex.Desktop.Views;

public partial class AccountsPage : Page
{
    public AccountsPage()
    {
        InitializeComponent();
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        RalsaVex.Desktop.Services.TelemetryServiceV2.Instance.TrackPageView("accounts");
        // The task is discarded; failures inside LoadAccountsAsync's try block are reported
        // through ShowError rather than surfacing here.
        _ = LoadAccountsAsync();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        _ = LoadAccountsAsync();
    }

    private void Retry_Click(object sender, RoutedEventArgs e)
    {
        _ = LoadAccountsAsync();
    }

    /// <summary>
    /// A signed-out user gets the error panel straight away, with no loading state and no request.
    /// ConfigureAwait(true) keeps each continuation on the UI thread, which is needed because every
    /// step after an await touches WPF controls.
    /// </summary>
    private async Task LoadAccountsAsync()
    {
        if (!AuthState.Instance.IsAuthenticated)
        {
            ShowError("Sign in to view your accounts.");
            return;
        }

        try
        {
            SetLoading(true);

            // Trimming stops a base URL that ends in "/" from producing "//v2/user/accounts".
            var apiBase = UrlConfig.ApiBaseUrl.TrimEnd('/');
            var url = apiBase + "/v2/user/accounts";

            // A new client is created and disposed on each load. If the 45-second timeout expires,
            // HttpClient throws, and the catch below reports it as "Failed to load accounts: ...".
            using var http = AppHttpClient.CreateAuthenticated(TimeSpan.FromSeconds(45));
            using var resp = await http.GetAsync(url).ConfigureAwait(true);
            if (!resp.IsSuccessStatusCode)
            {
                // The cast shows the numeric status, for example "(401)", instead of the enum
                // name.
                ShowError($"Could not load accounts ({(int)resp.StatusCode}). Try again.");
                return;
            }

            await using var stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(true);
            using var doc = await JsonDocument.ParseAsync(stream).ConfigureAwait(true);

            var accounts = ParseAccountsPayload(doc.RootElement);

            // SetLoading(false) only hides the loading and error panels and re-enables Refresh.
            // Each branch below has to set the list and the empty text itself.
            SetLoading(false);
            if (accounts.Count == 0)
            {
                AccountsList.ItemsSource = null;
                EmptyText.Visibility = Visibility.Visible;
                return;
            }

            EmptyText.Visibility = Visibility.Collapsed;
            // ItemsSource receives ready-made UIElements rather than data items, so the list shows
            // the cards exactly as BuildAccountCard builds them.
            var cards = accounts.Select(BuildAccountCard).ToList();
            AccountsList.ItemsSource = cards;
        }
        catch (Exception ex)
        {
            ShowError("Failed to load accounts: " + ex.Message);
        }
    }

    /// <summary>
    /// When loading, it also clears the list and the empty text so cards from an earlier load are
    /// not shown during a refresh. The Refresh button is disabled only while loading is true.
    /// </summary>
    private void SetLoading(bool loading)
    {
        LoadingPanel.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Collapsed;
        if (loading)
        {
            EmptyText.Visibility = Visibility.Collapsed;
            AccountsList.ItemsSource = null;
        }
        RefreshBtn.IsEnabled = !loading;
    }

    /// <summary>
    /// Moves to the error state from any earlier state and re-enables Refresh so the user can try
    /// again.
    /// </summary>
    private void ShowError(string message)
    {
        LoadingPanel.Visibility = Visibility.Collapsed;
        ErrorText.Text = message;
        ErrorPanel.Visibility = Visibility.Visible;
        EmptyText.Visibility = Visibility.Collapsed;
        AccountsList.ItemsSource = null;
        RefreshBtn.IsEnabled = true;
    }

    /// <summary>
    /// Accepts either a bare JSON array or an object whose "items" property is an array. An object
    /// without an array "items" gives an empty list, which the caller shows as the empty state
    /// rather than as an error.
    /// </summary>
    private static List<TradingAccount> ParseAccountsPayload(JsonElement root)
    {
        JsonElement arr;
        if (root.ValueKind == JsonValueKind.Array)
        {
            arr = root;
        }
        else if (root.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            arr = items;
        }
        else
        {
            return new List<TradingAccount>();
        }

        if (arr.ValueKind != JsonValueKind.Array)
            return new List<TradingAccount>();

        var list = new List<TradingAccount>();
        foreach (var el in arr.EnumerateArray())
        {
            var acc = ParseAccountElement(el);
            if (acc != null)
                list.Add(acc);
        }

        return list;
    }

    /// <summary>
    /// Returns null when no non-blank login is found, so ParseAccountsPayload skips that entry.
    /// Broker and server are combined: with broker "X" and server "Live1" the result is "X —
    /// Live1". With only a broker it is "X", and with only a server it is "Live1".
    /// </summary>
    private static TradingAccount? ParseAccountElement(JsonElement el)
    {
        var login = FirstString(el, "login", "account_login");
        if (string.IsNullOrWhiteSpace(login))
            return null;

        // `id` builds the /portal/dashboard/{id} link that the card buttons open in the user's browser.
        var id = FirstInt(el, "id");

        var server = FirstString(el, "server", "server_name");
        var broker = FirstString(el, "broker");
        if (!string.IsNullOrWhiteSpace(broker) && !string.IsNullOrWhiteSpace(server))
            server = $"{broker} — {server}";
        else if (string.IsNullOrWhiteSpace(server) && !string.IsNullOrWhiteSpace(broker))
            server = broker;

        return new TradingAccount
        {
            Id = id,
            Login = login,
            Server = server,
            Balance = FirstDecimal(el, "balance"),
            Equity = FirstDecimal(el, "equity"),
            Profit = FirstDecimal(el, "profit"),
            IsOnline = FirstBool(el, "is_online", "online"),
            ProductName = FirstStringNullable(el, "product_name"),
        };
    }

    /// <summary>
    /// Tries the names in order and returns the first property whose value is a string or a number.
    /// A property of any other kind, such as null or an object, is passed over and the next name is
    /// tried. Numbers come back as raw JSON text, so a login of 12345 becomes "12345". The result
    /// is never null: it is "" when nothing matches.
    /// </summary>
    private static string FirstString(JsonElement el, params string[] names)
    {
        foreach (var n in names)
        {
            if (!el.TryGetProperty(n, out var p))
                continue;
            if (p.ValueKind == JsonValueKind.String)
                return p.GetString() ?? "";
            if (p.ValueKind == JsonValueKind.Number)
                return p.GetRawText();
        }

        return "";
    }

    /// <summary>
    /// A blank result becomes null so that BuildAccountCard leaves out the product line.
    /// </summary>
    private static string? FirstStringNullable(JsonElement el, params string[] names)
    {
        var s = FirstString(el, names);
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string. A value that does not fit an Int32, such as 3.5,
    /// gives 0, which disables the card's buttons because they require Id &gt; 0.
    /// </summary>
    private static int FirstInt(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var p) || p.ValueKind == JsonValueKind.Null)
            return 0;
        return p.ValueKind switch
        {
            JsonValueKind.String => int.TryParse(p.GetString(), out var s) ? s : 0,
            JsonValueKind.Number => p.TryGetInt32(out var i) ? i : 0,
            _ => 0,
        };
    }

    /// <summary>
    /// Numeric strings are parsed with the invariant culture and NumberStyles.Any, so "1,234.50"
    /// reads as 1234.50 whatever the user's locale. An absent, null or unparseable value gives 0m.
    /// </summary>
    private static decimal FirstDecimal(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var p) || p.ValueKind == JsonValueKind.Null)
            return 0m;
        if (p.ValueKind == JsonValueKind.Number && p.TryGetDecimal(out var d))
            return d;
        if (p.ValueKind == JsonValueKind.String && decimal.TryParse(p.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var invariant))
            return invariant;
        return 0m;
    }

    /// <summary>
    /// Only JSON true and false count. A string "true" or a 1 is skipped and the next name is
    /// tried, and a missing flag ends as false, so the account is shown offline.
    /// </summary>
    private static bool FirstBool(JsonElement el, params string[] names)
    {
        foreach (var n in names)
        {
            if (!el.TryGetProperty(n, out var p))
                continue;
            if (p.ValueKind == JsonValueKind.True)
                return true;
            if (p.ValueKind == JsonValueKind.False)
                return false;
        }

        return false;
    }

    /// <summary>
    /// The profit colour follows the sign: positive uses SuccessBrush, negative uses DangerBrush,
    /// and zero uses a fixed dark colour. The status dot is green when the account is online and
    /// grey when it is not.
    /// </summary>
    private UIElement BuildAccountCard(TradingAccount acc)
    {
        var profitColor = acc.Profit > 0 ? (Brush)Application.Current.Resources["SuccessBrush"]
            : acc.Profit < 0 ? (Brush)Application.Current.Resources["DangerBrush"]
            : new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A));

        var onlineColor = acc.IsOnline ? Color.FromRgb(0x22, 0xC5, 0x5E) : Color.FromRgb(0x94, 0xA3, 0xB8);

        var card = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(20, 16, 20, 16),
            Margin = new Thickness(0, 0, 0, 12),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 12,
                Opacity = 0.10,
                ShadowDepth = 2,
                Color = Colors.Black,
            },
        };

        // The star column gives the text all remaining width, while the auto column is sized to
        // fit the buttons.
        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel();
        var titleRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        titleRow.Children.Add(new Ellipse
        {
            Width = 10,
            Height = 10,
            Fill = new SolidColorBrush(onlineColor),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        });
        titleRow.Children.Add(new TextBlock
        {
            Text = acc.Login,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)Application.Current.Resources["DarkBrush"],
            VerticalAlignment = VerticalAlignment.Center,
        });
        left.Children.Add(titleRow);

        left.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(acc.Server) ? "—" : acc.Server,
            FontSize = 13,
            Foreground = (Brush)Application.Current.Resources["TextMutedBrush"],
            Margin = new Thickness(0, 0, 0, 10),
        });

        if (!string.IsNullOrWhiteSpace(acc.ProductName))
        {
            left.Children.Add(new TextBlock
            {
                Text = acc.ProductName,
                FontSize = 12,
                Foreground = (Brush)Application.Current.Resources["TextMutedBrush"],
                Margin = new Thickness(0, 0, 0, 8),
            });
        }

        left.Children.Add(new TextBlock
        {
            Text = $"Balance {acc.Balance:N2}   ·   Equity {acc.Equity:N2}",
            FontSize = 13,
            Foreground = (Brush)Application.Current.Resources["DarkBrush"],
            Margin = new Thickness(0, 0, 0, 4),
        });
        left.Children.Add(new TextBlock
        {
            Text = $"P&L {acc.Profit:+0.00;-0.00;0.00}",
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = profitColor,
        });

        Grid.SetColumn(left, 0);
        root.Children.Add(left);

        var rightPanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Vertical,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // The account id travels in Tag so the static click handlers can read it. Both buttons are
        // disabled when the id was missing or unparseable, which leaves it at 0.
        var dashBtn = new Button
        {
            Content = "Open Dashboard",
            Style = (Style)Application.Current.Resources["PrimaryBtn"],
            Padding = new Thickness(16, 8, 16, 8),
            Tag = acc.Id,
            IsEnabled = acc.Id > 0,
            Margin = new Thickness(0, 0, 0, 6),
        };
        dashBtn.Click += OpenMonitoring_Click;
        rightPanel.Children.Add(dashBtn);

        var setBtn = new Button
        {
            Content = "Manage SET",
            Style = (Style)Application.Current.Resources["SecondaryBtn"],
            Padding = new Thickness(16, 6, 16, 6),
            Tag = acc.Id,
            IsEnabled = acc.Id > 0,
            FontSize = 12,
            ToolTip = "Manage trading bot settings in your web dashboard",
        };
        setBtn.Click += OpenSetManagement_Click;
        rightPanel.Children.Add(setBtn);

        Grid.SetColumn(rightPanel, 1);
        root.Children.Add(rightPanel);

        card.Child = root;
        return card;
    }

    /// <summary>
    /// Checks the Tag again for a positive int before building the URL. UseShellExecute lets the
    /// operating system open the URL in the default browser. If that fails, a message box shows the
    /// URL so the user can open it by hand.
    /// </summary>
    private static void OpenMonitoring_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not int id || id <= 0)
            return;

        var url = $"{UrlConfig.WebBaseUrl}/portal/dashboard/{id}";
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            MessageBox.Show("Could not open:\n" + url, "RalsaVex Desktop", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Opens the same dashboard URL as OpenMonitoring_Click; only the button that triggers it
    /// differs.
    /// </summary>
    private static void OpenSetManagement_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not int id || id <= 0)
            return;

        // SET management happens in the web dashboard
        var url = $"{UrlConfig.WebBaseUrl}/portal/dashboard/{id}";
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            MessageBox.Show("Could not open:\n" + url, "RalsaVex Desktop", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
