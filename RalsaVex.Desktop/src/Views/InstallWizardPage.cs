/*
 * Drives the MT5 continuation, the demo-path choice and the key-entry step of the install wizard.
 * Each step is chosen by a "leaf" key in _selectedModeId, such as "full", "live-ib", "demo",
 * "demo-ib" or "tester". The leaf decides the manifest mode, whether a license is needed, which
 * Step 1 panel is shown and what Next does, so SelectLeafMode must run before PrepareStep1.
 * Licenses, the manifest and demo keys are loaded asynchronously, and each loader checks the
 * current step and leaf again before it changes the page, because the user may have moved on. Next
 * builds _installPlan with the wizard's product first and the ticked extra bots after it, then
 * moves to the terminals or install-type step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalsaVex.Desktop.Models;
using RalsaVex.Desktop.Services;
using RalsaVex.Desktop.Services.Telemetry;

namespace RalsaVex.Desktop.Views
{
    public partial class InstallWizardPage : Page
    {
        /// <summary>
        /// Sends the MT4-interest event before the platform is set. The platform is stored as "mt5"
        /// before ProceedWithMt5 runs, so whatever that call reads already sees the choice.
        /// </summary>
        private void StepM_ContinueMt5_Click(object sender, RoutedEventArgs e)
        {
            RalsaVex.Desktop.Services.TelemetryServiceV2.Instance.Track(
                new RalsaVex.Desktop.Services.Telemetry.TelemetryEvents.Install.Mt4Interest(_product.Id, "continue_mt5"));
            _selectedPlatform = "mt5";
            RalsaVex.Desktop.Services.TelemetryServiceV2.Instance.Track(
                new RalsaVex.Desktop.Services.Telemetry.TelemetryEvents.Install.PlatformSelected(_product.Id, "mt5"));
            ProceedWithMt5();
        }

        private void StepM_Back_Click(object sender, RoutedEventArgs e)
        {
            // Returning to the platform step leaves _selectedPlatform as it is; a later choice
            // there overwrites it.
            GoToStep(WizardStep.Platform);
        }

        // ── MT4 "tell me when it's out" interest signal ──────────────────────

        /// <summary>
        /// Durable "already signaled" flag — a tiny file in the local app folder (created on demand).
        /// </summary>
        private static string GetMt4NotifyFlagPath()
        {
            // Only the file's existence counts as the flag; the shown code never reads its
            // contents back.
            return Path.Combine(AppPaths.LocalAppRoot, "mt4-notify.flag");
        }

        /// <summary>
        /// An exception while checking counts as "not yet signaled", so a folder that can't be read
        /// only means the interest prompt may appear again.
        /// </summary>
        private static bool HasMt4NotifyFlag()
        {
            try { return File.Exists(GetMt4NotifyFlagPath()); }
            catch { return false; }
        }

        private static void SetMt4NotifyFlag()
        {
            try
            {
                // WriteAllText does not create missing folders, so the app folder is ensured
                // first.
                Directory.CreateDirectory(AppPaths.LocalAppRoot);
                // The content is a round-trip UTC timestamp. If either step fails, the exception
                // is swallowed and the flag is simply not written.
                File.WriteAllText(GetMt4NotifyFlagPath(), DateTime.UtcNow.ToString("o"));
            }
            catch
            {
                // Best-effort.
            }
        }
        
        /// <summary>
        /// The live card depends on the product's "demo" manifest mode and the tester card on its
        /// "tester" mode. A product with neither gets an explanatory error.
        /// </summary>
        private void PrepareDemoChoice()
        {
            // FindDemoMode looks up the product's "demo" mode, and the live-demo card is tied to
            // that same mode.
            bool hasLive = FindDemoMode() != null;
            bool hasTester = FindTesterMode() != null;
            StepD_LiveCard.Visibility = hasLive ? Visibility.Visible : Visibility.Collapsed;
            StepD_TesterCard.Visibility = hasTester ? Visibility.Visible : Visibility.Collapsed;
            if (!hasLive && !hasTester)
            {
                StepD_Error.Text = "No demo options are available for this product.";
                StepD_Error.Visibility = Visibility.Visible;
            }
            else
            {
                // Hides an error left over from an earlier visit, once at least one card is
                // available.
                StepD_Error.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The live card picks the "demo-ib" leaf. FindModeFor maps it to the manifest "demo" mode,
        /// and DetermineKeyMode marks it as needing a license.
        /// </summary>
        private void DemoLive_Click(object sender, MouseButtonEventArgs e)
        {
            RalsaVex.Desktop.Services.TelemetryServiceV2.Instance.Track(
                new RalsaVex.Desktop.Services.Telemetry.TelemetryEvents.Install.DemoPathChosen(_product.Id, "live"));
            SelectLeafMode("demo-ib");
            GoToStep(WizardStep.KeyEntry);
        }

        /// <summary>
        /// The tester leaf starts with _needsLicense false; LoadTesterLicensesAsync sets it true
        /// only if demo keys are found on the account.
        /// </summary>
        private void DemoTester_Click(object sender, MouseButtonEventArgs e)
        {
            RalsaVex.Desktop.Services.TelemetryServiceV2.Instance.Track(
                new RalsaVex.Desktop.Services.Telemetry.TelemetryEvents.Install.DemoPathChosen(_product.Id, "tester"));
            SelectLeafMode("tester");
            GoToStep(WizardStep.KeyEntry);
        }

        /// <summary>
        /// Back from the demo choice. When we arrived here from the key-entry step, this returns to key entry on
        /// the full/real path; otherwise it goes back to the platform step.
        /// </summary>
        private void StepD_Back_Click(object sender, RoutedEventArgs e)
        {
            // The flag is cleared first, so a second Back from this step goes to the platform
            // step.
            if (_cameFromActivationToDemo)
            {
                _cameFromActivationToDemo = false;
                // Restore the real-account activation path the user was already on.
                _entryChoice = "full";
                // track is false, so restoring the earlier path is not sent as a new mode
                // selection.
                SelectLeafMode("full", track: false);
                GoToStep(WizardStep.KeyEntry);
                return;
            }
            GoToStep(WizardStep.Platform);
        }

        // ── Path selector + per-path step scrambling ─────────────────────────

        private static bool IsIndicatorProduct(Product p)
        {
            // Either the catalog type label or an ExpertPath rooted in Indicators\ marks an indicator; the path
            // check covers items the catalog doesn't list.
            if (ProductFacets.TypeLabel(p) == "Indicator") return true;
            // A null ExpertPath gives null, and null == true is false. "Indicators\Foo.ex5" counts
            // as an indicator, while "Experts\Foo.ex5" does not.
            return p.ExpertPath?.StartsWith(@"Indicators\", StringComparison.OrdinalIgnoreCase) == true;
        }

        /// <summary>
        /// A license-free package (manifest FREE = true, no license file).
        /// </summary>
        private static bool IsLicenseFreeProduct(Product p)
        {
            // Both conditions are needed: a product flagged free that still names a license file
            // is not license-free here.
            return p.IsFree && string.IsNullOrWhiteSpace(p.LicenseFileName);
        }

        /// <summary>
        /// The ownership check in LicenseOwnership comes first. Otherwise the license's
        /// AllowedExperts entries are compared, trimmed and case-insensitively, with the expert
        /// file stem or the product name. With ExpertPath "Experts\Alpha.ex5" the stem is "Alpha",
        /// so an entry " alpha " matches. A null or empty list gives false.
        /// </summary>
        private static bool LicenseCoversProduct(UserLicenseDto lic, Product p)
        {
            if (LicenseOwnership.Matches(lic, p))
            {
                return true;
            }

            if (lic.AllowedExperts is { Count: > 0 } allowed)
            {
                // A null ExpertPath becomes "", giving an empty stem. Blank entries are skipped
                // below, so they can never match that empty stem.
                string? expertStem = Path.GetFileNameWithoutExtension(p.ExpertPath ?? "");
                foreach (var e in allowed)
                {
                    string? ae = e?.Trim();
                    if (!string.IsNullOrEmpty(ae) &&
                        (string.Equals(ae, expertStem, StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(ae, p.Name?.Trim(), StringComparison.OrdinalIgnoreCase)))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Trading bots (= non-indicator products with a license file and at least one package) that `lic`
        /// unlocks. Returns [] when there is no cached manifest or the license covers nothing.
        /// </summary>
        private List<Product> TradingBotsCoveredBy(UserLicenseDto lic)
        {
            // Without a cached manifest nothing can be checked, so an empty list comes back;
            // callers load the manifest before calling.
            if (_cachedManifest == null)
            {
                return new List<Product>();
            }

            // Indicators, the "easy-fortress" id, products with no license file and products with
            // no package URL in any mode are all excluded before the license itself is checked.
            return _cachedManifest.Products
                .Where(p => !IsIndicatorProduct(p)
                         && !string.Equals(p.Id, "easy-fortress", StringComparison.OrdinalIgnoreCase)
                         // Must be activatable via a product key: it has a license file and at least one package.
                         && !string.IsNullOrWhiteSpace(p.LicenseFileName)
                         && p.Modes.Any(m => !string.IsNullOrWhiteSpace(m.PackageUrl))
                         && LicenseCoversProduct(lic, p))
                .ToList();
        }

        private static ProductMode? FindModeFor(Product p, string leafKey)
        {
            // Maps leaf keys to manifest mode ids; both IB leaves share the mode of their plain
            // leaf. Unknown keys pass through unchanged, so "real" still finds the "real" mode.
            string requiredModeId = leafKey switch
            {
                "full" or "live-ib" => "real",
                "demo" or "demo-ib" => "demo",
                "tester" => "tester",
                _ => leafKey
            };

            // SingleOrDefault returns null when no mode matches, but throws
            // InvalidOperationException if two modes share the id, compared case-insensitively.
            return p.Modes.SingleOrDefault(mode =>
                string.Equals(mode.Id, requiredModeId, StringComparison.OrdinalIgnoreCase));
        }

        private static ProductMode RequireModeFor(Product product, string leafKey)
        {
            // A missing mode is turned into an InvalidDataException that names the product and the
            // leaf key, not the mapped mode id.
            ProductMode mode = FindModeFor(product, leafKey)
                               ?? throw new InvalidDataException(
                                   product.Name + " has no '" + leafKey + "' package in the verified manifest.");
            // The resolver is given the manifest's own mode id, not the leaf key.
            return ManifestPackageResolver.ResolveRequired(product, mode.Id);
        }

        private IReadOnlyList<Product> EffectivePlan()
        {
            // Next fills the plan; before that, or after an empty plan, the wizard's product alone
            // is used.
            if (_installPlan.Count > 0)
            {
                return _installPlan;
            }

            return new List<Product> { _product };
        }

        private UserLicenseDto ActiveLicenseOrSynthetic()
        {
            // When no active license is found, one is made from the keys held on the page. "full"
            // or "live-ib" gives AllowReal true and AllowDemo false, while "demo", "demo-ib" or
            // "tester" gives the reverse.
            var lic = ResolveActiveLicense();
            return lic ?? new RalsaVex.Desktop.Services.UserLicenseDto
            {
                AccessId = _accessId ?? "",
                AccessKey = _accessKey ?? "",
                AllowReal = _selectedModeId is "full" or "live-ib",
                AllowDemo = _selectedModeId is "demo" or "demo-ib" or "tester",
            };
        }

        private ProductMode? FindDemoMode()   => FindModeFor(_product, "demo");
        private ProductMode? FindRealMode()   => FindModeFor(_product, "full");
        private ProductMode? FindTesterMode() => FindModeFor(_product, "tester");

        /// <summary>
        /// Each leaf goes through the wizard product's helpers; an unknown leaf yields no mode
        /// rather than throwing.
        /// </summary>
        private ProductMode? ResolveProductMode(string leafKey) => leafKey switch
        {
            "full" or "live-ib" => FindRealMode(),
            "demo" or "demo-ib" => FindDemoMode(),
            "tester" => FindTesterMode(),
            _ => null
        };

        private void SelectLeafMode(string leafKey, bool track = true)
        {
            // Order matters: the mode id is stored first because DetermineKeyMode reads it.
            _selectedModeId = leafKey;
            _selectedMode   = ResolveProductMode(leafKey);
            DetermineKeyMode();
            if (track) RalsaVex.Desktop.Services.TelemetryServiceV2.Instance.Track(
                new RalsaVex.Desktop.Services.Telemetry.TelemetryEvents.Install.ModeSelected(_product.Id, leafKey));
        }

        private void DetermineKeyMode()
        {
            // "tester" and unknown leaves leave _needsLicense false; only the tester loader can
            // turn it on later.
            _needsLicense = _selectedModeId is
                "demo" or "full" or
                "demo-ib" or "live-ib";
        }

        // ── Step 1 prepare / polling (paths + scrambling) ────────────────────

        private void PrepareStep1()
        {
            // Both polls stop before any panel changes, so a poll from the previous path can't
            // update panels that are about to be hidden.
            StopLicensePoll();
            StopLiveIbPoll();

            // Every Step 1 panel is collapsed and Next is reset, so each path starts from the same
            // state and the switch below reveals only its own panel.
            Step1_DemoPanel.Visibility      = Visibility.Collapsed;
            Step1_DemoIbPanel.Visibility    = Visibility.Collapsed;
            Step1_DemoKeysInfo.Visibility   = Visibility.Collapsed;
            Step1_DemoIbSignInLink.Visibility = Visibility.Collapsed;
            Step1_LiveIbPanel.Visibility    = Visibility.Collapsed;
            Step1_FullPanel.Visibility      = Visibility.Collapsed;
            Step1_BuyEmptyState.Visibility  = Visibility.Collapsed;
            Step1_BuyWaitingPanel.Visibility = Visibility.Collapsed;
            Step1_LicenseDetectedBanner.Visibility = Visibility.Collapsed;
            Step1_BackToPackagesLink.Visibility = Visibility.Collapsed;
            Step1_PathSelector.Visibility   = Visibility.Collapsed;
            Step1_TesterPanel.Visibility    = Visibility.Collapsed;
            Step1_Error.Visibility          = Visibility.Collapsed;
            Step1_NextBtn.Visibility        = Visibility.Visible;
            Step1_NextBtn.IsEnabled         = true;
            Step1_NextBtn.Content           = "Next";

            // A leaf not listed here leaves every panel hidden and keeps the previous title text.
            switch (_selectedModeId)
            {
                case "demo" or "demo-ib":
                    Step1_Title.Text    = "Live Market Demo";
                    Step1_Subtitle.Text = "Open a free NDD broker demo account and enter your account number to receive license keys.";
                    Step1_DemoIbPanel.Visibility = Visibility.Visible;
                    // The sign-in link is offered only to signed-out users; ProvisionDemoKeysAsync
                    // shows it again if Next is pressed without signing in.
                    if (!AuthState.Instance.IsAuthenticated)
                        Step1_DemoIbSignInLink.Visibility = Visibility.Visible;
                    // Fire-and-forget: the method checks the step and leaf again after loading the
                    // manifest.
                    _ = PopulateDemoBotSelectorAsync();
                    break;

                case "full" or "live-ib":
                    // Both real-account leaves share the activation step, which picks the
                    // sub-panel itself.
                    PrepareActivation();
                    break;

                case "tester":
                    Step1_Title.Text    = "Strategy Tester";
                    Step1_Subtitle.Text = "Install for backtesting with demo keys.";
                    Step1_TesterPanel.Visibility = Visibility.Visible;
                    _ = LoadTesterLicensesAsync();
                    break;
            }
        }

        private void PrepareActivation()
        {
            // ibToggle is true only when the product allows live IB and has a real mode. A
            // "live-ib" leaf without it is switched to "full" before any panel is chosen.
            Step1_Title.Text = "Activate " + _product.Name;

            // Offer the IB path only when the product supports it and a real-account mode exists.
            bool ibToggle = _product.IbLive && FindRealMode() != null;
            // Coherence guard: fall back to the license path when the product can't carry the Live-IB path.
            if (_selectedModeId is "live-ib" && !ibToggle)
                SelectLeafMode("full", track: false);
            // With no IB option there is nothing to choose between, so the selector stays hidden.
            Step1_PathSelector.Visibility = ibToggle ? Visibility.Visible : Visibility.Collapsed;
            UpdatePathSelectorVisual();

            // Checked after the guard above, so this can only be "live-ib" when the product
            // supports it.
            if (_selectedModeId == "live-ib")
            {
                Step1_Subtitle.Text = "Open a real trading account via our partner link and enter your account number.";
                Step1_LiveIbPanel.Visibility = Visibility.Visible;
                // Live-IB state handling is done elsewhere; this branch only reveals its panel.
                PrepareLiveIbPanel();
            }
            else
            {
                Step1_Subtitle.Text = "Choose a license from your account or get one below.";
                Step1_FullPanel.Visibility = Visibility.Visible;
                // The reset runs before the fetch so that old licenses and keys never show while
                // the new list loads.
                ResetFullLicensePanel();
                // Fire-and-forget; LoadFullLicensesAsync returns at once unless the leaf is "full"
                // and this panel is visible, which holds here.
                _ = LoadFullLicensesAsync();
            }
        }

        private void UpdatePathSelectorVisual()
        {
            // The active path's card gets the primary brush and a 2-pixel border, and the other
            // card gets the plain border brush at 1 pixel.
            bool ibActive = _selectedModeId == "live-ib";
            Step1_PathLicenseCard.BorderBrush   = (System.Windows.Media.Brush)FindResource(ibActive ? "BorderBrush" : "PrimaryBrush");
            Step1_PathLicenseCard.BorderThickness = new Thickness(ibActive ? 1 : 2);
            Step1_PathLiveIbCard.BorderBrush    = (System.Windows.Media.Brush)FindResource(ibActive ? "PrimaryBrush" : "BorderBrush");
            Step1_PathLiveIbCard.BorderThickness  = new Thickness(ibActive ? 2 : 1);
        }

        private void SwitchActivationPath(string leafKey)
        {
            // Clicking the current path again while on key entry does nothing, so polling and
            // license loading are not restarted.
            if (_selectedModeId == leafKey && _currentStep == WizardStep.KeyEntry) return;
            StopLicensePoll();
            // Mode selection is not tracked here; ActivationPathChosen below records the switch as
            // "live_ib" or "license".
            SelectLeafMode(leafKey, track: false);
            RalsaVex.Desktop.Services.TelemetryServiceV2.Instance.Track(
                new RalsaVex.Desktop.Services.Telemetry.TelemetryEvents.Install.ActivationPathChosen(_product.Id, leafKey == "live-ib" ? "live_ib" : "license"));
            // Rebuilding Step 1 also stops the live-IB poll and reloads the chosen path's panel.
            PrepareStep1();
        }

        private void PathLicense_Click(object sender, MouseButtonEventArgs e) => SwitchActivationPath("full");
        private void PathLiveIb_Click(object sender, MouseButtonEventArgs e)  => SwitchActivationPath("live-ib");

        /// <summary>
        /// The live-IB panel's fallback link switches to the key path in the same way as the path
        /// card.
        /// </summary>
        private void Step1_LiveIbUseKeys_Click(object sender, RoutedEventArgs e) => SwitchActivationPath("full");

        private void Step1_LiveIbSupport_Click(object sender, RoutedEventArgs e)
        {
            // In-app chat is used only when WebView2 is available and the page sits in a
            // MainWindow; otherwise the fixed support address opens in the mail client.
            if (WebView2Helper.IsAvailable && Window.GetWindow(this) is MainWindow mw)
            { mw.OpenSupportChat(); return; }

            // Manifest supportEmail is advisory only — never route support by it.
            string? manifestSupportEmail = _cachedManifest?.SupportEmail;
            // A manifest address that differs from the pinned address is only logged; the mailto
            // below always uses the pinned address.
            if (!string.IsNullOrWhiteSpace(manifestSupportEmail) &&
                !string.Equals(manifestSupportEmail, "support@vendor.example", StringComparison.OrdinalIgnoreCase))
                AppLogger.Instance.Warn(
                    $"Manifest supportEmail '{manifestSupportEmail}' disagrees with the pinned channel; using the pinned value.");
            // A missing mail handler throws, and the exception is swallowed so the wizard stays
            // usable.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mailto:support@vendor.example") { UseShellExecute = true }); } catch { }
        }

        // ── Full path (Buy model) ────────────────────────────────────────────

        private void Step1_SignIn_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is modal. Step 1 is rebuilt only if the user is signed in once it closes,
            // so its license list can now load.
            var loginWin = new RalsaVex.Desktop.Auth.LoginWindow { Owner = Window.GetWindow(this) };
            loginWin.ShowDialog();
            if (AuthState.Instance.IsAuthenticated) PrepareStep1();
        }

        /// <summary>
        /// Clears the matched licenses, keys and bot picker so nothing from an earlier license
        /// stays visible.
        /// </summary>
        private void ResetFullLicensePanel()
        {
            _matchedLicensesForProduct.Clear();
            _resolvedInstallationVideoUrl = null;
            // Setting ItemsSource to null can raise SelectionChanged, so the guard flag is set
            // around the reset to keep ApplySelectedFullLicense from running on it.
            _suppressLicenseComboEvent = true;
            Step1_LicenseCombo.ItemsSource = null;
            Step1_LicenseComboPanel.Visibility = Visibility.Collapsed;
            Step1_LicenseDetailsCard.Visibility = Visibility.Collapsed;
            Step1_LicenseFetchHint.Visibility = Visibility.Collapsed;
            Step1_LicenseLoadingText.Visibility = Visibility.Collapsed;
            // Bot selector: cleared on reset.
            Step1_BotsSection.Visibility = Visibility.Collapsed;
            Step1_BotSelectPanel.Children.Clear();
            _keyBotChecks.Clear();
            // Manual key entry is revealed on reset, so a user without a listed license sees it right away.
            Step1_ManualKeysSection.Visibility = Visibility.Visible;
            Step1_ManualKeysToggle.Visibility = Visibility.Collapsed;
            AccessIdBox.Text = "";
            AccessKeyBox.Text = "";
            Step1_NextBtn.IsEnabled = true;
            _suppressLicenseComboEvent = false;
        }

        private async Task LoadFullLicensesAsync()
        {
            // Only the true real license path: keyed to the selected mode and the visible panel.
            if (_selectedModeId != "full" || Step1_FullPanel.Visibility != Visibility.Visible) return;

            var s = AuthState.Instance;

            // Not signed in — show the empty state rather than a permanent "unavailable".
            if (!s.IsAuthenticated || string.IsNullOrWhiteSpace(s.AccessToken))
            {
                // A signed-out user sees the buy empty state, with manual key entry still open
                // from the reset.
                ShowBuyEmptyState();
                return;
            }

            Step1_LicenseLoadingText.Visibility = Visibility.Visible;
            // Next is disabled during the fetch so the user can't submit keys that are about to be
            // overwritten.
            Step1_NextBtn.IsEnabled = false;

            try
            {
                // ConfigureAwait(false) lets the code after the await run off the UI thread, which
                // is why every UI change below goes through Dispatcher.InvokeAsync.
                using var api = new RalsaVex.Desktop.Services.UserLicensesApi();
                IReadOnlyList<RalsaVex.Desktop.Services.UserLicenseDto> all =
                    await api.FetchLicensesAsync(s.AccessToken!).ConfigureAwait(false);

                // Only licenses that match this product and allow real accounts are offered.
                var matched = all.Where(l => LicenseMatchesProduct(l, _product))
                                 .Where(l => l.AllowReal)
                                 .ToList();

                await Dispatcher.InvokeAsync(() =>
                {
                    // Stale completion: the user may have switched mode while the fetch was in flight. Only the
                    // live real-license path may mutate this panel.
                    if (_selectedModeId != "full" || Step1_FullPanel.Visibility != Visibility.Visible)
                        return;

                    // The list is replaced, not appended to, so repeated loads never produce
                    // duplicates.
                    _matchedLicensesForProduct.Clear();
                    _matchedLicensesForProduct.AddRange(matched);

                    Step1_LicenseLoadingText.Visibility = Visibility.Collapsed;
                    Step1_NextBtn.IsEnabled = true;

                    if (matched.Count == 0)
                    {
                        Step1_LicenseComboPanel.Visibility = Visibility.Collapsed;
                        ShowBuyEmptyState();
                        return;
                    }

                    Step1_LicenseFetchHint.Visibility = Visibility.Collapsed;

                    // ActivationShown is sent once while _activationShownTracked stays set, even
                    // if the list loads again.
                    if (!_activationShownTracked)
                    {
                        _activationShownTracked = true;
                        RalsaVex.Desktop.Services.TelemetryServiceV2.Instance.Track(
                            new RalsaVex.Desktop.Services.Telemetry.TelemetryEvents.Install.ActivationShown(_product.Id, true, true));
                    }

                    Step1_LicenseComboPanel.Visibility = Visibility.Visible;
                    // Setting ItemsSource and SelectedIndex raises SelectionChanged. The flag
                    // keeps that handler quiet, and the first license is applied explicitly once
                    // instead.
                    _suppressLicenseComboEvent = true;
                    Step1_LicenseCombo.DisplayMemberPath = "DisplayLabel";
                    Step1_LicenseCombo.ItemsSource = matched;
                    Step1_LicenseCombo.SelectedIndex = 0;
                    ApplySelectedFullLicense(matched[0]);
                    _suppressLicenseComboEvent = false;
                });
            }
            catch (Exception ex)
            {
                // The catch covers both the fetch and the UI update above. Next is enabled again
                // so that manual entry can still continue after a failure.
                await Dispatcher.InvokeAsync(() =>
                {
                    if (_selectedModeId != "full" || Step1_FullPanel.Visibility != Visibility.Visible)
                        return;
                    Step1_LicenseLoadingText.Visibility = Visibility.Collapsed;
                    Step1_NextBtn.IsEnabled = true;
                    Step1_LicenseFetchHint.Text =
                        "Could not load licenses (" + ex.Message + "). Enter your Access ID and Key manually.";
                    Step1_LicenseFetchHint.Visibility = Visibility.Visible;
                });
            }
        }

        // Slug / API-name rules (universal, trimmed, legacy "-ai") live in LicenseProductMatch.
        private static bool LicenseMatchesProduct(UserLicenseDto lic, Product product)
            => LicenseProductMatch.Matches(lic, product.Id);

        private void Step1_LicenseCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips changes made by code while the list is filled or reset.
            if (_suppressLicenseComboEvent) return;
            if (Step1_LicenseCombo.SelectedItem is UserLicenseDto lic)
                ApplySelectedFullLicense(lic);
        }

        private void ApplySelectedFullLicense(UserLicenseDto lic)
        {
            // The selected license fills the key boxes that Next reads; a null key becomes an
            // empty string, which Next then rejects.
            AccessIdBox.Text  = lic.AccessId  ?? "";
            AccessKeyBox.Text = lic.AccessKey ?? "";
            // A blank video URL is stored as null; otherwise the trimmed value is kept.
            _resolvedInstallationVideoUrl = string.IsNullOrWhiteSpace(lic.InstallationVideoUrl)
                ? null : lic.InstallationVideoUrl.Trim();

            // A universal license gets its own badge; otherwise the type label is shown in upper
            // case.
            Step1_LicBadgeText.Text = lic.IsUniversal
                ? "★ UNIVERSAL — ALL BOTS"
                : lic.TypeLabel.ToUpperInvariant() + " LICENSE";
            // Falls back to the product name, or to empty text, when the license has no tier
            // label.
            Step1_LicTierText.Text = string.IsNullOrWhiteSpace(lic.TierLabel)
                ? (lic.ProductName ?? "") : lic.TierLabel;
            Step1_LicDetailSlots.Text     = lic.SlotsLabel;
            Step1_LicDetailAvailable.Text = lic.SlotsAvailable.ToString();
            // The available-slot count is green above zero and red at zero or below.
            Step1_LicDetailAvailable.Foreground = lic.SlotsAvailable > 0
                ? (System.Windows.Media.Brush)FindResource("SuccessBrush")
                : (System.Windows.Media.Brush)FindResource("DangerBrush");
            Step1_LicDetailExpires.Text         = FormatExpiresAt(lic.ExpiresAt);
            Step1_LicenseDetailsCard.Visibility = Visibility.Visible;

            // A chosen license fills the keys; manual entry moves behind the toggle.
            Step1_ManualKeysSection.Visibility = Visibility.Collapsed;
            Step1_ManualKeysToggle.Visibility  = Visibility.Visible;
            // Fire-and-forget; PopulateKeyBotSelectorAsync ignores the result if a different
            // license has been selected by the time it finishes.
            _ = PopulateKeyBotSelectorAsync(lic);
        }

        private void Step1_ManualKeysToggle_Click(object sender, RoutedEventArgs e)
        {
            // Each click flips the section's visibility and relabels the toggle to match.
            bool show = Step1_ManualKeysSection.Visibility != Visibility.Visible;
            Step1_ManualKeysSection.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            Step1_ManualKeysToggle.Content = show ? "Hide keys ▴" : "Enter keys manually ▸";
        }

        // ── Multi-bot selection for keys + demos ─────

        private async Task PopulateKeyBotSelectorAsync(UserLicenseDto lic)
        {
            // The multi-pick only applies to the real-license path.
            if (_selectedModeId != "full")
            {
                // Off the "full" leaf the picker is hidden and left unfilled.
                Step1_BotsSection.Visibility = Visibility.Collapsed;
                return;
            }
            try
            {
                // The manifest is loaded once and cached for the page. A load failure ends the
                // call quietly, leaving the picker as it was.
                _cachedManifest ??= await new RalsaVex.Desktop.Services.ManifestClient()
                    .LoadAsync(System.Threading.CancellationToken.None);
            }
            catch { return; }

            // Stale completion — only run while still on the license path AND the selected license is still the
            // one this request was fired for.
            if (_currentStep != WizardStep.KeyEntry || _selectedModeId != "full") return;
            // Reference equality ties the result to the exact license object this call was started
            // for; selecting another license makes an older call stop here.
            if (Step1_LicenseCombo.SelectedItem is UserLicenseDto selected && !ReferenceEquals(selected, lic)) return;

            // A fresh request: always reset first so the picker never stays stale.
            _keyBotChecks.Clear();
            Step1_BotSelectPanel.Children.Clear();
            // Bots are kept only if they also have a "full" mode with a non-empty package URL, so
            // every row can really be installed on the key path.
            var covered = TradingBotsCoveredBy(lic)
                .Where(p => InstallWizardPage.FindModeFor(p, "full")?.PackageUrl is { Length: > 0 })
                .ToList();
            // With one or no covered bots there is nothing extra to pick, so the section stays
            // hidden.
            if (covered.Count <= 1) { Step1_BotsSection.Visibility = Visibility.Collapsed; return; }
            AddBotSelectorRows(Step1_BotSelectPanel, _keyBotChecks, covered);
            Step1_BotsSection.Visibility = Visibility.Visible;
            // The count and universal flag are sent as an anonymous object under a string event
            // name.
            RalsaVex.Desktop.Services.TelemetryServiceV2.Instance.Track(
                "install.key_covers_shown", new { _product.Id, covered.Count, lic.IsUniversal });
        }

        private async Task PopulateDemoBotSelectorAsync()
        {
            // Hidden first, so a failed manifest load or a single demo bot leaves no stale picker
            // showing.
            Step1_DemoBotsSection.Visibility = Visibility.Collapsed;
            try
            {
                _cachedManifest ??= await new RalsaVex.Desktop.Services.ManifestClient()
                    .LoadAsync(System.Threading.CancellationToken.None);
            }
            catch { return; }

            // Stale completion: only while still on a demo leaf of the key step.
            if (_currentStep != WizardStep.KeyEntry || _selectedModeId is not ("demo" or "demo-ib")) return;
            _demoBotChecks.Clear();
            Step1_DemoBotSelectPanel.Children.Clear();
            // The trading bots with a demo package; a demo key is issued for the account, not per bot.
            var demoBots = _cachedManifest.Products
                .Where(p => !IsIndicatorProduct(p)
                         && !string.Equals(p.Id, "easy-fortress", StringComparison.OrdinalIgnoreCase)
                         && !string.IsNullOrWhiteSpace(p.LicenseFileName)
                         && FindModeFor(p, "demo")?.PackageUrl is { Length: > 0 })
                .ToList();
            // At most one demo bot means the section stays hidden from the reset above.
            if (demoBots.Count <= 1) return;
            AddBotSelectorRows(Step1_DemoBotSelectPanel, _demoBotChecks, demoBots);
            Step1_DemoBotsSection.Visibility = Visibility.Visible;
        }

        private void AddBotSelectorRows(Panel panel, List<CheckBox> checks, IReadOnlyList<Product> products)
        {
            foreach (var p in products)
            {
                // The wizard's own product is always installed: its row stays ticked and locked.
                bool primary = string.Equals(p.Id, _product.Id, StringComparison.OrdinalIgnoreCase);
                // The Product is kept in Tag, and Step1_Next_Click reads it back when it builds
                // the install plan.
                var cb = new CheckBox
                {
                    Content = p.Name,
                    Tag = p,
                    IsChecked = primary,
                    IsEnabled = !primary,
                    FontSize = 13.0,
                    Margin = new Thickness(0, 2, 0, 2),
                };
                // Each checkbox goes into both the caller's list, which Next reads, and the
                // visible panel.
                checks.Add(cb);
                panel.Children.Add(cb);
            }
        }

        /// <summary>
        /// Strategy-tester leaf: the account's demo keys (a universal demo key first) are used for
        /// the licence file; without any, the tester build is installed without one.
        /// </summary>
        private async Task LoadTesterLicensesAsync()
        {
            // Next stays disabled until the lookup finishes or gives up.
            Step1_NextBtn.IsEnabled = false;
            UserLicenseDto? keys = null;
            var auth = AuthState.Instance;
            try
            {
                if (auth.IsAuthenticated && !string.IsNullOrWhiteSpace(auth.AccessToken))
                {
                    using var api = new UserLicensesApi();
                    // OrderByDescending on a bool puts true first, so a universal demo key is
                    // picked ahead of a product-specific one. A signed-out user or a fetch failure
                    // leaves keys null.
                    keys = (await api.FetchLicensesAsync(auth.AccessToken!))
                        .Where(l => l.AllowDemo && LicenseMatchesProduct(l, _product))
                        .OrderByDescending(l => l.IsUniversalDemo)
                        .FirstOrDefault();
                }
            }
            catch { }

            // Stale completion: the person may have left the tester leaf meanwhile.
            if (_currentStep != WizardStep.KeyEntry || _selectedModeId != "tester") return;
            // Without keys, both key fields become empty strings.
            _accessId = keys?.AccessId.Trim() ?? "";
            _accessKey = keys?.AccessKey.Trim() ?? "";
            // Only found keys make the tester install need a license file.
            _needsLicense = keys != null;
            Step1_TesterPanel.Children.Clear();
            Step1_TesterPanel.Children.Add(LayoutText(keys != null
                ? "Demo keys from your account: " + keys.DisplayLabel
                : "No demo keys on your account: the tester build is installed without a licence file."));
            // Next is enabled again on the non-stale path; a stale return above leaves it for the
            // next Step 1 setup to reset.
            Step1_NextBtn.IsEnabled = true;
        }

        private void Step1_Back_Click(object sender, RoutedEventArgs e)
        {
            // A demo leaf picked on the demo step returns there; a preset demo kind and the
            // full path return to the platform step.
            GoToStep(_entryChoice == "demo" && _demoSubChoice == "" ? WizardStep.DemoChoice : WizardStep.Platform);
        }

        /// <summary>
        /// Each leaf sets _accessId and _accessKey its own way and may pick a bot list; a failed
        /// check returns without leaving the step.
        /// </summary>
        private async void Step1_Next_Click(object sender, RoutedEventArgs e)
        {
            Step1_Error.Visibility = Visibility.Collapsed;
            List<CheckBox> bots = new();
            switch (_selectedModeId)
            {
                case "live-ib":
                    // Until the partner request is approved, Next sends the account number.
                    if (_liveIbState != LiveIbUiState.Approved)
                    {
                        await SubmitLiveIbRequestAsync();
                        return;
                    }
                    _accessId = _liveIbAccessId.Trim();
                    _accessKey = _liveIbAccessKey.Trim();
                    break;
                case "demo" or "demo-ib":
                    // A false result from provisioning (not signed in, a bad account number, an
                    // API error or a stale leaf) keeps the user on this step.
                    if (!await ProvisionDemoKeysAsync()) return;
                    bots = _demoBotChecks;
                    break;
                case "full":
                    _accessId = AccessIdBox.Text.Trim();
                    _accessKey = AccessKeyBox.Text.Trim();
                    // Both keys must be non-empty after trimming.
                    if (_accessId == "" || _accessKey == "")
                    {
                        Step1_Error.Text = "Enter your Access ID and Access Key.";
                        Step1_Error.Visibility = Visibility.Visible;
                        return;
                    }
                    // The bots ticked under a listed licence belong to it; keys typed for another
                    // licence install this product alone.
                    if (Step1_LicenseCombo.SelectedItem is UserLicenseDto lic && EnteredKeysMatch(lic))
                        bots = _keyBotChecks;
                    break;
            }

            // The wizard's product leads the plan; the other ticked bots follow it.
            _installPlan.Clear();
            // The primary checkbox is always ticked, so the product can appear twice. With ticked
            // rows [A, C] for product A, Prepend gives [A, A, C], and DistinctBy, comparing ids
            // case-insensitively, keeps the first A: [A, C].
            _installPlan.AddRange(bots.Where(c => c.IsChecked == true).Select(c => (Product)c.Tag)
                .Prepend(_product).DistinctBy(p => p.Id, StringComparer.OrdinalIgnoreCase));
            // A product without portable parameters skips the install-type step and goes straight
            // to terminals.
            GoToStep(_product.PortableParams == null ? WizardStep.Terminals : WizardStep.InstallType);
        }

        /// <summary>Demo leaves: the broker demo account number is exchanged for demo keys.</summary>
        private async Task<bool> ProvisionDemoKeysAsync()
        {
            var auth = AuthState.Instance;
            if (!auth.IsAuthenticated || string.IsNullOrWhiteSpace(auth.AccessToken))
            {
                // Shows the sign-in link again, since key provisioning needs a signed-in account.
                Step1_DemoIbSignInLink.Visibility = Visibility.Visible;
                Step1_Error.Text = "Please sign in to receive your demo keys.";
                Step1_Error.Visibility = Visibility.Visible;
                return false;
            }
            // A null result means the account number did not normalize, and the user is asked for
            // digits only.
            string? login = LiveIbLogic.NormalizeAccountLogin(BrokerAccountBox.Text);
            if (login == null)
            {
                Step1_Error.Text = "Enter your demo account number using digits only.";
                Step1_Error.Visibility = Visibility.Visible;
                return false;
            }

            // The finally block enables Next again whether the request succeeds or fails.
            Step1_NextBtn.IsEnabled = false;
            try
            {
                using var api = new DemoKeyApi();
                var keys = await api.ProvisionDemoKeyAsync(auth.AccessToken!, login);
                _accessId = keys.AccessId.Trim();
                _accessKey = keys.AccessKey.Trim();
                // The expiry is kept for the keys panel below.
                _demoKeyExpiresAt = keys.ExpiresAt;
            }
            catch (Exception ex)
            {
                Step1_Error.Text = "Could not get demo keys: " + ex.Message;
                Step1_Error.Visibility = Visibility.Visible;
                return false;
            }
            finally { Step1_NextBtn.IsEnabled = true; }

            // The issued keys are shown before the stale check, so they stay visible even if the
            // result is not used.
            Step1_DemoAccessId.Text = "Access ID: " + _accessId;
            Step1_DemoAccessKey.Text = "Access key: " + _accessKey;
            Step1_DemoExpires.Text = "Expires: " + FormatExpiresAt(_demoKeyExpiresAt);
            Step1_DemoKeysInfo.Visibility = Visibility.Visible;
            RalsaVex.Desktop.Services.TelemetryServiceV2.Instance.Track(
                new RalsaVex.Desktop.Services.Telemetry.TelemetryEvents.Install.DemoLicenseObtained(_product.Id));
            // Stale completion: the person may have left the demo leaf while the keys were issued.
            return _currentStep == WizardStep.KeyEntry && _selectedModeId is ("demo" or "demo-ib");
        }

        // ── Guide, broker and storefront links ──────────────────────────────

        private static void OpenUrl(string url)
        {
            // No browser or no handler: nothing opens, and the wizard stays where it is.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        private void OpenDemoTestGuide_Click(object sender, MouseButtonEventArgs e) => OpenUrl(UrlConfig.DemoTestPageUrl);
        /// <summary>
        /// Reuses the Step1C handler to open the demo account page.
        /// </summary>
        private void OpenDemoBroker_Click(object sender, RoutedEventArgs e) => Step1C_OpenDemoAccount_Click(sender, e);
        private void OpenFreeIbGuide_Click(object sender, MouseButtonEventArgs e) => OpenUrl(UrlConfig.FreePageUrl);
        private void OpenLiveIbPartner_Click(object sender, RoutedEventArgs e) => OpenUrl(UrlConfig.NddLiveBrokerUrl);

        private void Step1_ViewPackagesWeb_Click(object sender, RoutedEventArgs e)
        {
            // Fire-and-forget. A blank buy slug falls back to the product id for the marketplace
            // link.
            _ = CheckoutLauncher.OpenMarketplaceSignedInAsync(
                string.IsNullOrWhiteSpace(_buyApiSlug) ? _product.Id : _buyApiSlug);
        }
    }
}
