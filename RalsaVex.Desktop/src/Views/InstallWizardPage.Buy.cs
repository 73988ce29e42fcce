/*
 * Runs the Buy step of the install wizard and the portable-mode form that comes before installing.
 * When the user has no license, it shows package cards from the API and, for signed-in users, a
 * banner for a personal offer. A click on a package opens checkout in the browser. After that, a
 * timer plus window activation check the user's licenses until one that matches the product and
 * allows real trading appears, and then the full license panel replaces the empty state. Every
 * async path checks `_currentStep` and the empty-state visibility after its await, so a late
 * result never draws over another view. `_buyInProgress`, `_licensePollTimer` and
 * `_pollAttachedWindow` hold the polling state. `StartLicensePoll` and `StopLicensePoll` are the
 * main points that set them up and tear them down.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QRCoder;
using RalsaVex.Desktop.Models;
using RalsaVex.Desktop.Services;
using RalsaVex.Desktop.Services.Telemetry;
using RalsaVex.UpdateContract;

namespace RalsaVex.Desktop.Views
{
    public partial class InstallWizardPage : Page
    {
        /// <summary>
        /// Each failed check writes its message to `Step1C_Error` and returns before
        /// `_portableParams` is built or the wizard moves on, so the user stays on the form.
        /// </summary>
        private void Step1C_Next_Click(object sender, RoutedEventArgs e)
        {
            // Hidden first so an old error does not linger once a retry passes.
            Step1C_Error.Visibility = Visibility.Collapsed;
            // The trimmed password is stored even when it is blank; the check comes after.
            _brokerPassword = Step1C_PasswordBox.Password.Trim();
            if (string.IsNullOrWhiteSpace(_brokerPassword))
            {
                Step1C_Error.Text = "Trader password is required.";
                Step1C_Error.Visibility = Visibility.Visible;
                return;
            }
            // Rebuilt on every click so symbols unticked since a failed attempt are dropped. A
            // checked but disabled box is skipped, and so is a box whose Tag is not a string.
            _selectedSymbols.Clear();
            foreach (var cb in _symbolCheckBoxes)
            {
                if (cb.IsChecked == true && cb.IsEnabled && cb.Tag is string sym)
                    _selectedSymbols.Add(sym);
            }
            if (_selectedSymbols.Count == 0)
            {
                Step1C_Error.Text = "Please select at least one symbol.";
                Step1C_Error.Visibility = Visibility.Visible;
                return;
            }
            var setItem = Step1C_CloudSetCombo.SelectedItem as ComboBoxItem;
            // The cloud set and depth tags must be boxed ints, while the MM tag is a string parsed
            // as an int. A missing selection or a tag of another type quietly gives the defaults
            // 6, 0 and 1.
            int cloudSetType = setItem?.Tag is int s ? s : 6;
            var depthItem = Step1C_DepthCombo.SelectedItem as ComboBoxItem;
            int depth = depthItem?.Tag is int d ? d : 0;
            var mmItem = Step1C_MmCombo.SelectedItem as ComboBoxItem;
            int mmMode = mmItem?.Tag is string m && int.TryParse(m, out var mV) ? mV : 1;
            bool mmOverride = Step1C_MmOwnRadio.IsChecked == true;
            // These defaults apply unless the "own" radio is checked; in that case both values
            // come from the text boxes. The default risk depends on the product id.
            double lot = ProductMmDefaults.StandardLot;
            double risk = ProductMmDefaults.DefaultRiskPercent(_product.Id);
            if (mmOverride)
            {
                // The invariant culture means a comma such as "0,5" fails, hence the hint about
                // a dot. Valid lot range is 0.01 to 100
                // inclusive, for example 0.01 passes and 0.005 fails.
                if (!double.TryParse(Step1C_LotBox.Text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out lot) || lot < 0.01 || lot > 100)
                {
                    Step1C_Error.Text = "Lot size must be a number between 0.01 and 100 (use a dot as decimal separator).";
                    Step1C_Error.Visibility = Visibility.Visible;
                    return;
                }
                // Risk must be above zero and may equal ten: 0 fails, 10 passes and 10.01 fails.
                if (!double.TryParse(Step1C_RiskBox.Text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out risk) || risk <= 0 || risk > 10)
                {
                    Step1C_Error.Text = "Risk % must be greater than 0 and at most 10 (use a dot as decimal separator).";
                    Step1C_Error.Visibility = Visibility.Visible;
                    return;
                }
            }
            // A null suffix text becomes an empty string.
            _portableParams = new PortableEaParams
            {
                CloudSetType = cloudSetType,
                CloudDepth = depth,
                MmMode = mmMode,
                Lot = lot,
                RiskPercent = risk,
                MmOverride = mmOverride,
                SymbolSuffix = Step1C_SuffixBox.Text?.Trim() ?? ""
            };

            // Admin-only overrides.
            if (AuthState.Instance.IsAdmin)
            {
                // The server override is set only when a broker company is selected. It becomes
                // empty if the server combo's item is not a string.
                var companyItem = Step1C_BrokerCompanyCombo.SelectedItem as ComboBoxItem;
                if (companyItem?.Tag is BrokerCompanyItem broker)
                {
                    _portableParams.AccountCompanyOverride = broker.DisplayName;
                    _portableParams.AccountServerOverride = Step1C_BrokerServerCombo.SelectedItem as string ?? "";
                }

                // The account type is left as is unless the selected item carries a string tag.
                var typeItem = Step1C_AccountTypeCombo.SelectedItem as ComboBoxItem;
                if (typeItem?.Tag is string accType)
                    _portableParams.AccountTypeOverride = accType;

                // Always true for admins, so an unchecked screenshots box is still sent as an
                // explicit false.
                _portableParams.ScreenshotsOverride = true;
                _portableParams.ScreenshotsEnable = Step1C_ScreenshotsEnable.IsChecked == true;
                var shotsModeItem = Step1C_ScreenshotsMode.SelectedItem as ComboBoxItem;
                // Falls back to mode 1 when the tag is missing or not numeric.
                _portableParams.ScreenshotsMode = shotsModeItem?.Tag is string sm && int.TryParse(sm, out var smV) ? smV : 1;
            }

            // Set before `GoToStep`, so the flag is already true when the step change runs.
            _isPortableMode = true;
            GoToStep(WizardStep.Installing);
        }

        // ---------------------------------------------------------
        // Step 1 — Buy / get a license. Auto-loads the product's
        // packages from the API.
        // ---------------------------------------------------------
        private void ShowBuyEmptyState()
        {
            // Auth state is read once and drives the sign-in link, the subtitle and the telemetry
            // flag. The waiting panel and hint are collapsed and the packages panel shown, so
            // coming back here always starts at the package list.
            var isLoggedIn = AuthState.Instance.IsAuthenticated;
            Step1_FullPanel.Visibility = Visibility.Collapsed;
            Step1_BuyEmptyState.Visibility = Visibility.Visible;
            Step1_BuyWaitingPanel.Visibility = Visibility.Collapsed;
            Step1_BuyOtherAccountHint.Visibility = Visibility.Collapsed;
            Step1_PackagesLoadFailed.Visibility = Visibility.Collapsed;
            Step1_PackagesPanel.Visibility = Visibility.Visible;
            Step1_SignInLink.Visibility = isLoggedIn ? Visibility.Collapsed : Visibility.Visible;
            // The live-IB option needs both the product flag and a real mode. The demo link needs
            // a demo mode or a tester mode.
            Step1_BuyAltLiveIb.Visibility = (_product.IbLive && FindRealMode() != null) ? Visibility.Visible : Visibility.Collapsed;
            Step1_TryDemoLink.Visibility  = (FindDemoMode() != null || FindTesterMode() != null) ? Visibility.Visible : Visibility.Collapsed;
            Step1_BuyHeadline.Text = "Get your " + _product.Name + " license";
            Step1_Subtitle.Text = isLoggedIn
                ? "You don't have a license for this product yet — here's how to get one."
                : "Pick a package below, or sign in if you already own a license.";

            // Hidden because there is no license yet to move forward with.
            Step1_NextBtn.Visibility = Visibility.Collapsed;

            // The flag limits ActivationShown to one event per page instance, even if the empty
            // state is shown again.
            if (!_activationShownTracked)
            {
                _activationShownTracked = true;
                TelemetryServiceV2.Instance.Track(new TelemetryEvents.Install.ActivationShown(
                    _product.Id, false, isLoggedIn));
            }

            // Both loads start without being awaited. Each one checks the wizard state again after
            // its own request.
            _ = LoadPackagesForBuyAsync();
            _ = LoadPersonalOfferBannerAsync();
        }

        /// <summary>
        /// Shows the spinner and drops any old cards, then fetches the packages. An empty list or
        /// any exception leads to the fallback panel. The API slug and name from the response are
        /// kept for checkout.
        /// </summary>
        private async Task LoadPackagesForBuyAsync()
        {
            Step1_PackagesLoading.Visibility = Visibility.Visible;
            Step1_PackagesPanel.Children.Clear();
            try
            {
                var packages = await PresetPackagesApi.FetchAsync(_product.Id, _product.Name).ConfigureAwait(true);
                // The user may have left the key-entry step, or the empty state may have been
                // replaced, while the request ran. In that case the result is discarded.
                if (_currentStep != WizardStep.KeyEntry || Step1_BuyEmptyState.Visibility != Visibility.Visible) return;
                // `Step1_PackageBuy_Click` uses these values, and falls back to the product id and
                // name when they are blank.
                _buyApiSlug = packages.ApiSlug;
                _buyApiProductName = packages.ApiProductName;
                Step1_PackagesLoading.Visibility = Visibility.Collapsed;

                if (packages.Packages.Count == 0)
                {
                    ShowPackagesFallback();
                    return;
                }

                BuildBuyPackageCards(packages.Packages);
                TelemetryServiceV2.Instance.Track(new TelemetryEvents.Install.BuyPackagesShown(
                    _product.Id, packages.Packages.Count, _hasPersonalOffer));
            }
            catch
            {
                // The same guard applies on failure, so the fallback appears only if this view is
                // still showing.
                if (_currentStep != WizardStep.KeyEntry || Step1_BuyEmptyState.Visibility != Visibility.Visible) return;
                Step1_PackagesLoading.Visibility = Visibility.Collapsed;
                ShowPackagesFallback();
            }
        }

        /// <summary>
        /// Clears partial cards as well. `Step1_BackToPackages_Click` later treats an empty panel
        /// as a reason to fetch again.
        /// </summary>
        private void ShowPackagesFallback()
        {
            Step1_PackagesPanel.Children.Clear();
            Step1_PackagesLoadFailed.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Builds one card per package in list order. A featured package gets the primary border at
        /// 2 px and the primary button style. Each button carries its package in `Tag` for the
        /// click handler.
        /// </summary>
        private void BuildBuyPackageCards(IReadOnlyList<PresetPackageInfo> packages)
        {
            Step1_PackagesPanel.Children.Clear();
            foreach (var pkg in packages)
            {
                var border = new Border
                {
                    Width = 240,
                    Background = Brushes.White,
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(18, 16, 18, 16),
                    Margin = new Thickness(0, 0, 10, 10),
                    BorderBrush = pkg.IsFeatured ? (Brush)FindResource("PrimaryBrush") : (Brush)FindResource("BorderBrush"),
                    BorderThickness = new Thickness(pkg.IsFeatured ? 2 : 1),
                };

                var stack = new StackPanel();

                // The badge appears only when its text is non-blank. Its color comes from
                // `ParseHexColor` with a fallback.
                if (!string.IsNullOrWhiteSpace(pkg.BadgeText))
                {
                    var badge = new Border
                    {
                        Background = new SolidColorBrush(ParseHexColor(pkg.BadgeColor, "#6366f1")),
                        CornerRadius = new CornerRadius(4),
                        Padding = new Thickness(8, 3, 8, 3),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Margin = new Thickness(0, 0, 0, 8),
                        Child = new TextBlock
                        {
                            Text = pkg.BadgeText,
                            FontSize = 10,
                            FontWeight = FontWeights.SemiBold,
                            Foreground = Brushes.White
                        }
                    };
                    stack.Children.Add(badge);
                }

                stack.Children.Add(new TextBlock
                {
                    Text = pkg.Name,
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Foreground = (Brush)FindResource("DarkBrush"),
                    Margin = new Thickness(0, 0, 0, 4)
                });

                // Price (+ optional retail original with strikethrough).
                var priceText = $"${pkg.PriceCents / 100.0:N0}";
                // The struck-through original shows only when it is positive and differs from the
                // price. For example, 9900 and 4999 cents show "$99" struck out next to "$50",
                // because N0 rounds to whole dollars and uses the current culture's group
                // separator.
                if (pkg.OriginalPriceCents > 0 && pkg.OriginalPriceCents != pkg.PriceCents)
                {
                    var priceRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 2) };
                    priceRow.Children.Add(new TextBlock
                    {
                        Text = $"${pkg.OriginalPriceCents / 100.0:N0}",
                        FontSize = 12,
                        Foreground = (Brush)FindResource("TextMutedBrush"),
                        TextDecorations = TextDecorations.Strikethrough,
                        Margin = new Thickness(0, 0, 8, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    });
                    priceRow.Children.Add(new TextBlock
                    {
                        Text = priceText,
                        FontSize = 18,
                        FontWeight = FontWeights.Bold,
                        Foreground = (Brush)FindResource("DarkBrush")
                    });
                    stack.Children.Add(priceRow);
                }
                else
                {
                    stack.Children.Add(new TextBlock
                    {
                        Text = priceText,
                        FontSize = 18,
                        FontWeight = FontWeights.Bold,
                        Foreground = (Brush)FindResource("DarkBrush"),
                        Margin = new Thickness(0, 0, 0, 2)
                    });
                }

                // Any period of 9000 days or more reads "Lifetime"; 365 reads "365 days".
                stack.Children.Add(new TextBlock
                {
                    Text = pkg.PeriodDays >= 9000 ? "Lifetime" : $"{pkg.PeriodDays} days",
                    FontSize = 11,
                    Foreground = (Brush)FindResource("TextMutedBrush")
                });

                // Only exactly 1 is singular: "Up to 1 account". 0 or 3 give "accounts".
                stack.Children.Add(new TextBlock
                {
                    Text = $"Up to {pkg.AccountsLimit} account{(pkg.AccountsLimit != 1 ? "s" : "")}",
                    FontSize = 11,
                    Foreground = (Brush)FindResource("TextMutedBrush"),
                    Margin = new Thickness(0, 0, 0, 10)
                });

                var buyBtn = new Button
                {
                    Content = "Get Started",
                    Style = (Style)FindResource(pkg.IsFeatured ? "PrimaryBtn" : "SecondaryBtn"),
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Padding = new Thickness(14, 6, 14, 6),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Tag = pkg
                };
                // The handler reads the package back from the button's Tag.
                buyBtn.Click += Step1_PackageBuy_Click;
                stack.Children.Add(buyBtn);

                border.Child = stack;
                Step1_PackagesPanel.Children.Add(border);
            }
        }

        /// <summary>
        /// A blank value uses the fallback, and a missing '#' is added, so "ff8800" becomes
        /// "#ff8800". A named color such as "red" turns into "#red", fails to parse and falls back.
        /// The fallback is parsed inside the catch, so it must be a valid color string.
        /// </summary>
        private static Color ParseHexColor(string? hex, string fallback)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(hex)) hex = fallback;
                if (!hex.StartsWith('#')) hex = "#" + hex;
                return (Color)ColorConverter.ConvertFromString(hex)!;
            }
            catch
            {
                return (Color)ColorConverter.ConvertFromString(fallback)!;
            }
        }

        private async Task LoadPersonalOfferBannerAsync()
        {
            // Reset before the auth check, so an anonymous user or a failed request leaves no
            // banner from an earlier visit. `_hasPersonalOffer` also feeds the BuyPackagesShown
            // telemetry.
            _hasPersonalOffer = false;
            Step1_OfferBanner.Visibility = Visibility.Collapsed;

            if (!AuthState.Instance.IsAuthenticated) return;

            try
            {
                using var api = new UserOffersApi();
                var offers = await api.FetchPersonalAsync().ConfigureAwait(true);

                // Banner only shows when the offer actually discounts THIS product.
                if (_currentStep != WizardStep.KeyEntry || Step1_BuyEmptyState.Visibility != Visibility.Visible) return;

                // Takes the first offer with a positive discount where any product's slug or API
                // name matches this product.
                var match = offers.FirstOrDefault(o => o.DiscountPct > 0 &&
                    o.Products.Any(p =>
                        (!string.IsNullOrWhiteSpace(p.Slug) && OfferProductMatches(p.Slug!)) ||
                        (!string.IsNullOrWhiteSpace(p.ApiName) && OfferProductMatches(p.ApiName!))));
                if (match == null) return;

                _hasPersonalOffer = true;
                // With no label, a 15 percent offer reads "15% discount". A DaysLeft of 3 adds " —
                // 3 day(s) left", and a null or zero value adds nothing.
                var label = string.IsNullOrWhiteSpace(match.DiscountLabel)
                    ? $"{match.DiscountPct}% discount"
                    : match.DiscountLabel;
                var expiry = match.DaysLeft is > 0
                    ? $" — {match.DaysLeft} day(s) left"
                    : "";
                Step1_OfferBannerText.Text = $"🎁 Your personal {label} is active{expiry}.";
                Step1_OfferBanner.Visibility = Visibility.Visible;
            }
            catch { }
        }

        /// <summary>
        /// Compares trimmed values, ignoring case, in three ways: an exact match, the product id
        /// with "-ai" removed, and the candidate with "-ai" added. For product "alpha-ai", the
        /// candidate "ALPHA" matches. For product "alpha", "alpha" matches exactly.
        /// </summary>
        private bool OfferProductMatches(string slugOrApiName)
        {
            bool matches(string candidate)
            {
                if (string.IsNullOrWhiteSpace(candidate)) return false;
                var productId = _product.Id.Trim();
                var name = candidate.Trim();
                return string.Equals(name, productId, StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(name, productId.Replace("-ai", ""), StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(name + "-ai", productId, StringComparison.OrdinalIgnoreCase);
            }

            if (matches(slugOrApiName)) return true;
            return false;
        }

        /// <summary>
        /// Telemetry is recorded before checkout opens. Waiting starts only if the launcher reports
        /// success and this view is still showing after the await.
        /// </summary>
        private async void Step1_PackageBuy_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not PresetPackageInfo pkg) return;
            TelemetryServiceV2.Instance.Track(new TelemetryEvents.Install.BuyOpened(_product.Id, pkg.Id, pkg.PriceCents));

            var slug = !string.IsNullOrWhiteSpace(_buyApiSlug) ? _buyApiSlug! : _product.Id;
            var apiName = !string.IsNullOrWhiteSpace(_buyApiProductName) ? _buyApiProductName! : _product.Name;
            var opened = await CheckoutLauncher.OpenPackageCheckoutAsync(slug, apiName, pkg).ConfigureAwait(true);
            if (opened && _currentStep == WizardStep.KeyEntry && Step1_BuyEmptyState.Visibility == Visibility.Visible)
                StartBuyWaiting();
        }

        /// <summary>
        /// `StartLicensePoll` calls `StopLicensePoll`, which clears `_buyInProgress`. The flag and
        /// the start time must therefore be set after it, or the first tick would stop polling at
        /// once.
        /// </summary>
        private void StartBuyWaiting()
        {
            StartLicensePoll();
            _buyInProgress = true;
            _buyPollStartedUtc = DateTime.UtcNow;
            Step1_PackagesPanel.Visibility = Visibility.Collapsed;
            Step1_PackagesLoadFailed.Visibility = Visibility.Collapsed;
            Step1_BuyWaitingPanel.Visibility = Visibility.Visible;
            Step1_BuyOtherAccountHint.Visibility = Visibility.Collapsed;
            Step1_BuyWaitingText.Text = "Complete your purchase in the browser — we'll detect your license here automatically.";
        }

        /// <summary>
        /// Tears down any earlier timer and window hook first, so repeated calls do not stack
        /// handlers. Licenses are checked every 5 seconds and also each time the window is
        /// activated, for example when the user comes back from the browser. If the page has no
        /// window, only the timer runs.
        /// </summary>
        private void StartLicensePoll()
        {
            StopLicensePoll();
            _licensePollTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            _licensePollTimer.Tick += LicensePollTimer_Tick;
            _licensePollTimer.Start();

            var window = Window.GetWindow(this);
            if (window != null)
            {
                _pollAttachedWindow = window;
                window.Activated += PollWindow_Activated;
            }
        }

        /// <summary>
        /// Safe to call twice. Clearing `_buyInProgress` makes later ticks, activations and
        /// in-flight checks do nothing.
        /// </summary>
        private void StopLicensePoll()
        {
            if (_licensePollTimer != null)
            {
                _licensePollTimer.Stop();
                _licensePollTimer.Tick -= LicensePollTimer_Tick;
                _licensePollTimer = null;
            }
            if (_pollAttachedWindow != null)
            {
                _pollAttachedWindow.Activated -= PollWindow_Activated;
                _pollAttachedWindow = null;
            }
            _buyInProgress = false;
        }

        private async void LicensePollTimer_Tick(object? sender, EventArgs e)
        {
            // Stops polling once the buy ended or the wizard left key entry.
            if (!_buyInProgress || _currentStep != WizardStep.KeyEntry)
            {
                StopLicensePoll();
                return;
            }

            var elapsed = DateTime.UtcNow - _buyPollStartedUtc;
            // After 10 minutes the timer and window hook are removed, but `_buyInProgress` stays
            // true. The waiting panel stays, and a manual "check now" can still finish, because
            // `CheckLicenseAfterBuyAsync` needs that flag after its fetch.
            if (elapsed > TimeSpan.FromMinutes(10))
            {
                _licensePollTimer?.Stop();
                if (_licensePollTimer != null) _licensePollTimer.Tick -= LicensePollTimer_Tick;
                _licensePollTimer = null;
                if (_pollAttachedWindow != null) _pollAttachedWindow.Activated -= PollWindow_Activated;
                _pollAttachedWindow = null;
                Step1_BuyWaitingText.Text = "This is taking longer than expected. Finish the purchase in your browser, then use the button below.";
                Step1_BuyOtherAccountHint.Visibility = Visibility.Visible;
                return;
            }

            // After 2 minutes the interval grows from 5 to 15 seconds and the other-account hint
            // appears. Ticks between 2 and 10 minutes keep setting both.
            if (elapsed > TimeSpan.FromMinutes(2) && _licensePollTimer != null)
                _licensePollTimer.Interval = TimeSpan.FromSeconds(15);

            if (elapsed > TimeSpan.FromMinutes(2))
                Step1_BuyOtherAccountHint.Visibility = Visibility.Visible;

            // Overlapping checks from ticks and activations are blocked by `_buyCheckBusy`.
            await CheckLicenseAfterBuyAsync(auto: true);
        }

        private void PollWindow_Activated(object? sender, EventArgs e)
        {
            // Runs without being awaited; the busy flag in the check prevents duplicates.
            if (_buyInProgress && _currentStep == WizardStep.KeyEntry)
                _ = CheckLicenseAfterBuyAsync(auto: true);
        }

        /// <summary>
        /// Returns at once if a check is already running or there is no signed-in token, so a
        /// manual click while signed out does nothing. The busy flag is cleared in finally, even
        /// after a failure. Errors are swallowed, and the next tick tries again.
        /// </summary>
        private async Task CheckLicenseAfterBuyAsync(bool auto)
        {
            if (_buyCheckBusy) return;
            var auth = AuthState.Instance;
            if (!auth.IsAuthenticated || string.IsNullOrWhiteSpace(auth.AccessToken)) return;

            _buyCheckBusy = true;
            try
            {
                using var api = new UserLicensesApi();
                var all = await api.FetchLicensesAsync(auth.AccessToken!, CancellationToken.None).ConfigureAwait(true);
                // Only licenses that allow real trading count. Others leave the wizard waiting.
                var matches = all.Where(l => LicenseMatchesProduct(l, _product) && l.AllowReal).ToList();

                // This wizard may have navigated away while the request was in flight.
                if (!_buyInProgress || _currentStep != WizardStep.KeyEntry) return;
                // Whole seconds waited, truncated: 95.7 seconds records as 95.
                var waitedSec = (int)(DateTime.UtcNow - _buyPollStartedUtc).TotalSeconds;

                if (matches.Count > 0)
                {
                    TelemetryServiceV2.Instance.Track(new TelemetryEvents.Install.LicensesRefreshedAfterBuy(
                        _product.Id, auto, waitedSec, Found: true));
                    // Polling stops before the UI switch, so no later tick runs a second
                    // detection.
                    StopLicensePoll();
                    OnLicenseDetectedAfterBuy();
                }
                else
                {
                    // Automatic misses stay silent. Only a manual check records a miss and updates
                    // the text.
                    if (!auto)
                    {
                        TelemetryServiceV2.Instance.Track(new TelemetryEvents.Install.LicensesRefreshedAfterBuy(
                            _product.Id, Auto: false, waitedSec, Found: false));
                        Step1_BuyWaitingText.Text = "No license found yet. It can take a minute after payment — we'll keep checking.";
                    }
                }
            }
            catch { }
            finally { _buyCheckBusy = false; }
        }

        /// <summary>
        /// Swaps the empty state for the full license panel, shows Next and the detected banner,
        /// then reloads the license list without awaiting it.
        /// </summary>
        private void OnLicenseDetectedAfterBuy()
        {
            Step1_BuyEmptyState.Visibility = Visibility.Collapsed;
            Step1_FullPanel.Visibility = Visibility.Visible;
            Step1_NextBtn.Visibility = Visibility.Visible;
            ResetFullLicensePanel();
            Step1_LicenseDetectedBanner.Visibility = Visibility.Visible;
            Step1_Subtitle.Text = "Choose a license from your account or get one below.";
            _ = LoadFullLicensesAsync();
        }

        private void Step1_BuyCheckNow_Click(object sender, RoutedEventArgs e)
        {
            _ = CheckLicenseAfterBuyAsync(auto: false);
        }

        /// <summary>
        /// Stops polling and returns to the list. Packages are fetched again only when the panel
        /// holds no cards, such as after a failed or empty load.
        /// </summary>
        private void Step1_BackToPackages_Click(object sender, RoutedEventArgs e)
        {
            StopLicensePoll();
            Step1_BuyWaitingPanel.Visibility = Visibility.Collapsed;
            Step1_BuyOtherAccountHint.Visibility = Visibility.Collapsed;
            Step1_PackagesPanel.Visibility = Visibility.Visible;
            if (Step1_PackagesPanel.Children.Count == 0)
                _ = LoadPackagesForBuyAsync();
        }
    }
}
