/*
 * Shows the signed-in user's licenses as a list of cards that are built in code. Loading starts
 * when the page loads and again on Refresh or Retry. LoadLicensesAsync reads the access token from
 * AuthState, fetches the licenses through UserLicensesApi, and puts one card per license into
 * LicensesList. SetLoading and ShowError switch between the loading, error, empty and list states
 * by setting the visibility of the same panels. Each card has Copy buttons that keep their text in
 * Tag and share one static click handler.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalsaVex.Desktop.Services;

namespace RalsaVex.Desktop.Views
{
    public partial class MyLicensesPage : Page
    {
        public MyLicensesPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Records a page view for this page and then starts the load without awaiting it, so the
        /// Loaded handler returns at once while the fetch runs.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            TelemetryServiceV2.Instance.TrackPageView("my_licenses");
            // The discarded task is safe to ignore here because LoadLicensesAsync catches its own
            // exceptions and reports them through ShowError.
            _ = LoadLicensesAsync();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            _ = LoadLicensesAsync();
        }

        private void Retry_Click(object sender, RoutedEventArgs e)
        {
            _ = LoadLicensesAsync();
        }

        /// <summary>
        /// Refresh, Retry and page load all run this same method, so every load resets the whole
        /// view.
        /// </summary>
        private async Task LoadLicensesAsync()
        {
            var token = AuthState.Instance.AccessToken;
            // With no usable token, no request is made and the error panel asks the user to sign
            // in.
            if (string.IsNullOrWhiteSpace(token))
            {
                ShowError("Sign in to view your licenses.");
                return;
            }

            try
            {
                // Clears the error panel and any old list before the request, so stale cards never
                // show while a reload is running.
                SetLoading(true);
                // The API client is disposed when the method leaves this block, on success, on an
                // empty result and when the fetch throws.
                using var api = new UserLicensesApi();
                var licenses = await api.FetchLicensesAsync(token);
                SetLoading(false);

                // An empty result shows EmptyText and no cards, which is a different state from
                // the error panel.
                if (licenses.Count == 0)
                {
                    LicensesList.ItemsSource = null;
                    EmptyText.Visibility = Visibility.Visible;
                    return;
                }

                EmptyText.Visibility = Visibility.Collapsed;
                // Builds a fresh UI element for each license on every load rather than reusing
                // cards from an earlier load.
                var cards = licenses.Select(BuildLicenseCard).ToList();
                LicensesList.ItemsSource = cards;
            }
            catch (Exception ex)
            {
                // SetLoading(false) is skipped when the fetch throws, so ShowError itself hides
                // the loading panel and enables Refresh again.
                ShowError("Failed to load licenses: " + ex.Message);
            }
        }

        /// <summary>
        /// Refresh is disabled while a load runs, which stops a second load from starting from that
        /// button.
        /// </summary>
        private void SetLoading(bool loading)
        {
            LoadingPanel.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Collapsed;
            // The list and the empty text are cleared only when loading starts; SetLoading(false)
            // leaves both for the caller to set.
            if (loading)
            {
                EmptyText.Visibility = Visibility.Collapsed;
                LicensesList.ItemsSource = null;
            }
            RefreshBtn.IsEnabled = !loading;
        }

        /// <summary>
        /// Puts the page into the error state: only the error panel is visible, the list is emptied
        /// and Refresh is enabled again.
        /// </summary>
        private void ShowError(string message)
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
            ErrorText.Text = message;
            ErrorPanel.Visibility = Visibility.Visible;
            EmptyText.Visibility = Visibility.Collapsed;
            LicensesList.ItemsSource = null;
            RefreshBtn.IsEnabled = true;
        }

        /// <summary>
        /// Builds one license card: a header with the label, a type badge and a status badge, then
        /// rows for the Access ID, the Access Key and the expiry and slot details.
        /// </summary>
        private UIElement BuildLicenseCard(UserLicenseDto lic)
        {
            // Status is compared without regard to case, so "EXPIRED" and "expired" both count as
            // expired.
            var isExpired = !string.IsNullOrWhiteSpace(lic.Status) && lic.Status.Equals("expired", StringComparison.OrdinalIgnoreCase);
            var isSuspended = !string.IsNullOrWhiteSpace(lic.Status) && lic.Status.Equals("suspended", StringComparison.OrdinalIgnoreCase);
            // A null, blank or unrecognised status counts as Active.
            var isActive = !isExpired && !isSuspended;

            // Green is used for active, red for suspended, and slate grey for expired.
            var statusColor = isActive ? Color.FromRgb(34, 197, 94) : isSuspended ? Color.FromRgb(239, 68, 68) : Color.FromRgb(148, 163, 184);
            var statusText = isActive ? "Active" : isSuspended ? "Suspended" : "Expired";

            var card = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(20, 16, 20, 16),
                Margin = new Thickness(0, 0, 0, 12)
            };

            card.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 12,
                Opacity = 0.1,
                ShadowDepth = 2,
                Color = Colors.Black
            };

            var panel = new StackPanel();

            var headerRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            headerRow.Children.Add(new TextBlock
            {
                Text = lic.DisplayLabel,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)Application.Current.Resources["DarkBrush"],
                VerticalAlignment = VerticalAlignment.Center
            });

            // The badge colour depends on AllowReal. Alpha 20 out of 255 gives the badge only a
            // faint tint behind its fully coloured text.
            var typeBadge = new Border
            {
                Background = lic.AllowReal
                    ? new SolidColorBrush(Color.FromArgb(20, 59, 130, 246))
                    : new SolidColorBrush(Color.FromArgb(20, 34, 197, 94)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            typeBadge.Child = new TextBlock
            {
                Text = lic.TypeLabel,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = lic.AllowReal ? (Brush)Application.Current.Resources["PrimaryBrush"] : (Brush)Application.Current.Resources["SuccessBrush"]
            };
            headerRow.Children.Add(typeBadge);

            // Reuses the RGB values of the status colour with alpha 20, so the badge background is
            // a pale tint of its own text colour.
            var statusBadge = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(20, statusColor.R, statusColor.G, statusColor.B)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            statusBadge.Child = new TextBlock
            {
                Text = statusText,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(statusColor)
            };
            headerRow.Children.Add(statusBadge);
            panel.Children.Add(headerRow);

            // The body grid has a star-sized column for the details and an Auto column next to it.
            // Only column 0 is filled here.
            var bodyGrid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel();

            var idRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            idRow.Children.Add(new TextBlock
            {
                Text = "Access ID: ",
                FontSize = 13,
                Foreground = (Brush)Application.Current.Resources["TextMutedBrush"],
                VerticalAlignment = VerticalAlignment.Center
            });
            idRow.Children.Add(new TextBlock
            {
                Text = lic.AccessId,
                FontSize = 13,
                FontWeight = FontWeights.Medium,
                Foreground = (Brush)Application.Current.Resources["DarkBrush"],
                VerticalAlignment = VerticalAlignment.Center
            });
            var copyIdBtn = new Button
            {
                Content = "Copy",
                Style = (Style)Application.Current.Resources["LinkBtn"],
                FontSize = 11,
                Foreground = (Brush)Application.Current.Resources["PrimaryBrush"],
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Tag = lic.AccessId
            };
            copyIdBtn.Click += CopyToClipboard_Click;
            idRow.Children.Add(copyIdBtn);
            left.Children.Add(idRow);

            var keyRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            keyRow.Children.Add(new TextBlock
            {
                Text = "Access Key: ",
                FontSize = 13,
                Foreground = (Brush)Application.Current.Resources["TextMutedBrush"],
                VerticalAlignment = VerticalAlignment.Center
            });
            keyRow.Children.Add(new TextBlock
            {
                Text = lic.MaskedAccessKey,
                FontSize = 13,
                FontWeight = FontWeights.Medium,
                Foreground = (Brush)Application.Current.Resources["DarkBrush"],
                VerticalAlignment = VerticalAlignment.Center
            });
            // The key row displays MaskedAccessKey, but this button's Tag holds the unmasked
            // AccessKey, so Copy puts the full key on the clipboard.
            var copyKeyBtn = new Button
            {
                Content = "Copy",
                Style = (Style)Application.Current.Resources["LinkBtn"],
                FontSize = 11,
                Foreground = (Brush)Application.Current.Resources["PrimaryBrush"],
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Tag = lic.AccessKey
            };
            copyKeyBtn.Click += CopyToClipboard_Click;
            keyRow.Children.Add(copyKeyBtn);
            left.Children.Add(keyRow);

            var metaRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            // The expiry shows a dash when ExpiresAt is null or blank.
            var expirySnippet = "—";
            if (!string.IsNullOrWhiteSpace(lic.ExpiresAt))
            {
                // Parses with the invariant culture and RoundtripKind, and shows only the
                // year-month-day part. If the string cannot be parsed, it is shown exactly as
                // received.
                if (DateTime.TryParse(lic.ExpiresAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
                {
                    expirySnippet = parsed.ToString("yyyy-MM-dd");
                }
                else
                {
                    expirySnippet = lic.ExpiresAt;
                }
            }
            metaRow.Children.Add(new TextBlock
            {
                Text = "Expires: " + expirySnippet,
                FontSize = 12,
                Foreground = (Brush)Application.Current.Resources["TextMutedBrush"],
                Margin = new Thickness(0, 0, 20, 0)
            });
            // Shows the used slots against the limit. For example, SlotsUsed 2 and
            // ConcurrentAccountsLimit 5 give "Slots: 2 / 5".
            metaRow.Children.Add(new TextBlock
            {
                Text = $"Slots: {lic.SlotsUsed} / {lic.ConcurrentAccountsLimit}",
                FontSize = 12,
                Foreground = (Brush)Application.Current.Resources["TextMutedBrush"]
            });
            left.Children.Add(metaRow);

            Grid.SetColumn(left, 0);
            bodyGrid.Children.Add(left);

            panel.Children.Add(bodyGrid);
            card.Child = panel;

            return card;
        }

        /// <summary>
        /// Both Copy buttons share this handler, which reads the text to copy from the clicking
        /// button's Tag.
        /// </summary>
        private static void CopyToClipboard_Click(object sender, RoutedEventArgs e)
        {
            // Copies nothing when the Tag is not a string or is blank, for example when a license
            // has no AccessId.
            if (sender is Button btn && btn.Tag is string text && !string.IsNullOrWhiteSpace(text))
            {
                try
                {
                    // Any exception from the clipboard call is caught and dropped, so a failed
                    // copy shows nothing to the user.
                    Clipboard.SetText(text);
                }
                catch
                {
                }
            }
        }
    }
}
