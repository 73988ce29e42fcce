/*
 * Drives the Step 1C card of the install wizard, where the user configures a portable install. It
 * fills the broker-server, portable-base and server combos, builds licence-gated currency-pair
 * checkboxes, and offers extra bots, EASY Fortress and add-on indicators. PopulateMultiBotSection
 * creates the bot and indicator checkboxes and wires each one to Step1C_BotSelectionChanged. Every
 * tick or untick runs UpdateBotCount, which recounts the bots, enforces the three-bot limit and
 * redraws the plan strip from BuildBotList. BuildBotList reads shared page state such as _product,
 * _selectedModeId, _accessId, _selectedSymbols, _portableParams and the checkbox lists, and turns
 * it into BotConfig entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using RalsaVex.Desktop.Dialogs;
using RalsaVex.Desktop.Models;
using RalsaVex.Desktop.Services;

namespace RalsaVex.Desktop.Views
{
    public partial class InstallWizardPage : Page
    {
        // ================================================================
        // Step 1C
        // ================================================================

        private async System.Threading.Tasks.Task LoadBrokerServersAsync(string slug)
        {
            // The combo is cleared before the fetch. If the fetch throws, the empty catch leaves
            // the combo empty, or holding only the servers added before the failure.
            Step1C_BrokerServerCombo.Items.Clear();
            try
            {
                // The using declaration disposes the API client when the method finishes, after
                // the awaited fetch.
                using var api = new BrokerProfilesApi();
                var servers = await api.FetchServersAsync(slug);
                foreach (var s in servers)
                    Step1C_BrokerServerCombo.Items.Add(s);
                if (Step1C_BrokerServerCombo.Items.Count > 0)
                    Step1C_BrokerServerCombo.SelectedIndex = 0;
            }
            catch { }
        }

        private void PopulateBaseCombo()
        {
            // The first item is always the built-in base, and its Tag is null.
            // Step1C_BaseCombo_Changed relies on that null to tell it apart from user bases.
            Step1C_BaseCombo.Items.Clear();
            Step1C_BaseCombo.Items.Add(new ComboBoxItem { Content = "NDD (built-in)", Tag = null });

            var bases = new PortableBaseRegistry().GetAll();
            foreach (var b in bases)
            {
                // A registered base whose zip file is missing on disk is skipped, so the combo
                // never offers a base that cannot be extracted.
                if (!System.IO.File.Exists(b.ZipPath)) continue;
                Step1C_BaseCombo.Items.Add(new ComboBoxItem { Content = b.DisplayName, Tag = b });
            }

            Step1C_BaseCombo.SelectedIndex = 0;
            // This repeats the file-existence test, so hasUserBases is true exactly when at least
            // one user base was added to the combo.
            var hasUserBases = bases.Any(b => System.IO.File.Exists(b.ZipPath));

            Step1C_BaseHint.Visibility = System.Windows.Visibility.Collapsed;
            // The create-base card is shown only when no usable user base exists. Once a base is
            // created, PopulateBaseCombo runs again and hides it.
            Step1C_CreateBaseCard.Visibility = hasUserBases ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

            // Items.Count == 2 means the built-in entry plus exactly one user base. That single
            // base is preselected. With two or more user bases, the built-in entry stays selected.
            if (hasUserBases && Step1C_BaseCombo.Items.Count == 2)
                Step1C_BaseCombo.SelectedIndex = 1;
        }

        private void Step1C_CreateBase_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new CreateBaseDialog();
                dialog.Owner = Window.GetWindow(this);
                // The combo is rebuilt only when the dialog returns true, so a cancelled dialog
                // leaves the current selection untouched.
                if (dialog.ShowDialog() == true) PopulateBaseCombo();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Step1C_BaseCombo_Changed(object sender, SelectionChangedEventArgs e)
        {
            // The server combo can still be null if the selection event fires while the page's
            // XAML is loading. This check avoids a null dereference in that case.
            if (Step1C_ServerCombo == null) return;

            Step1C_ServerCombo.Items.Clear();

            var item = Step1C_BaseCombo.SelectedItem as ComboBoxItem;
            var pb = item?.Tag as PortableBase;

            // A null PortableBase means either the built-in item (Tag null) or no selection. Both
            // cases fall back to the single built-in server name.
            if (pb == null)
            {
                Step1C_ServerCombo.Items.Add("NoDealingDesk-Server");
                Step1C_ServerCombo.SelectedIndex = 0;
                return;
            }

            foreach (var srv in pb.Servers)
                Step1C_ServerCombo.Items.Add(srv);

            // SelectedIndex is set only when the base lists servers. Otherwise the combo stays
            // empty with nothing selected.
            if (pb.Servers.Count > 0)
                Step1C_ServerCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Licence that loaded the symbol/lot catalog for this install (live account via IB, demo key, or cloud key).
        /// </summary>
        private UserLicenseDto? ResolveActiveLicense()
        {
            if (_selectedModeId == "live-ib" && _liveIbLicense != null)
            {
                // Only use the IB licence if it matches the account number we looked up — guards against
                // stale state if the user went back and changed their account number.
                if (string.Equals(_liveIbLicense.AccessId?.Trim(), _accessId?.Trim(), StringComparison.OrdinalIgnoreCase))
                    return _liveIbLicense;
            }
            // This is reached for modes other than live-ib, when no IB licence was looked up, or
            // when the IB licence's AccessId no longer matches _accessId. The licence is then
            // chosen from _matchedLicensesForProduct by access id.
            return PortableModePolicy.LicenseForCloudSets(
                _selectedModeId, _matchedLicensesForProduct, l => l.AccessId, _accessId);
        }

        /// <summary>Whether a cloud-set name (best/better/good) is unlocked by this licence. Null licence = allow all.</summary>
        private static bool IsCloudSetAllowed(UserLicenseDto? lic, string setName)
        {
            if (lic == null) return true;
            // The licence's best-set flag and its allowed-set list are passed to the gate together
            // with the requested set name.
            return CloudSetLicenseGate.IsAllowed(lic.CloudSetBestEnabled, lic.AllowedCloudSets, setName);
        }

        /// <summary>
        /// Builds the currency-pair checkboxes (the first Step-1C card). Pairs allowed by the licence are
        /// ticked; other pairs of the product are shown locked and disabled. Licences that don't allow all
        /// pairs also get a note listing their allowed pairs.
        /// </summary>
        private void PopulateSymbolCheckboxes()
        {
            Step1C_SymbolsPanel.Children.Clear();
            _symbolCheckBoxes.Clear();

            var active = ResolveActiveLicense(); // may be null — then every pair is allowed

            // The note is added only for a restricting licence. Unknown allowed-symbol lists print
            // as an empty list rather than throwing.
            if (active != null && !active.AllowsAllSymbols)
            {
                Step1C_SymbolsPanel.Children.Add(new TextBlock
                {
                    Text = $"Your licence ({active.TierLabel ?? active.TypeLabel}) includes: " +
                            string.Join(", ", active.AllowedSymbols ?? new List<string>()),
                    FontSize = 10.0,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = (Brush)FindResource("TextMutedBrush"),
                    Margin = new Thickness(0, 0, 0, 6),
                });
            }

            var symbols = _product.DefaultSymbols ?? new List<string>();

            foreach (var sym in symbols)
            {
                bool allowed = active == null || active.AllowsSymbol(sym); // null active == full access
                // Locked pairs are unticked and disabled, so Step1C_SelectAllSymbols skips them.
                // Tag holds the bare symbol, so any reader of the checkbox gets the pair name
                // without the lock suffix.
                var cb = new CheckBox
                {
                    Content = allowed ? sym : $"{sym}   🔒",
                    IsChecked = allowed,
                    IsEnabled = allowed,
                    Opacity = allowed ? 1.0 : 0.5,
                    FontSize = 13.0,
                    Margin = new Thickness(0, 2, 0, 2),
                    Tag = sym,
                    ToolTip = allowed ? null : "Not in your licence — upgrade your plan to add this pair",
                };
                _symbolCheckBoxes.Add(cb);
                Step1C_SymbolsPanel.Children.Add(cb);
            }
        }

        private void Step1C_SelectAllSymbols(object sender, RoutedEventArgs e)
        {
            foreach (var cb in _symbolCheckBoxes)
                if (cb.IsEnabled) cb.IsChecked = true; // never tick locked (out-of-licence) pairs
        }

        private void Step1C_DeselectAllSymbols(object sender, RoutedEventArgs e)
        {
            // Locked boxes are included here. They are already unticked, so clearing them changes
            // nothing.
            foreach (var cb in _symbolCheckBoxes)
                cb.IsChecked = false;
        }

        private Product? FindFortressProduct()
        {
            var manifest = _cachedManifest;
            if (manifest == null) return null;
            // Fortress is found by its fixed product id. The result is null until a manifest has
            // been cached.
            return manifest.Products.FirstOrDefault(p =>
                string.Equals(p.Id, "easy-fortress", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Find the manifest product that matches a licence in the user's account.</summary>
        private Product? MatchManifestProduct(UserLicenseDto lic)
        {
            if (_cachedManifest == null) return null;
            // A product matches on either the licence's slug or its product name. An empty slug or
            // name is never compared, and the first matching product wins.
            return _cachedManifest.Products.FirstOrDefault(p =>
                (!string.IsNullOrEmpty(lic.ProductSlug) && string.Equals(p.Id, lic.ProductSlug, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(lic.ProductName) && string.Equals(p.Name, lic.ProductName, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// The body is wrapped in a catch-all because an exception in an async void method would
        /// otherwise reach the dispatcher. Any failure leaves the section partly built.
        /// </summary>
        private async void PopulateMultiBotSection()
        {
            try
            {
                // Both panels and their backing lists are reset together, so repeated calls do not
                // duplicate checkboxes or leave stale entries in _extraBotChecks.
                Step1C_ExtraBotsPanel.Children.Clear();
                _extraBotChecks.Clear();

                // The manifest is loaded here when not yet cached, because FindFortressProduct and
                // the indicator query below both read _cachedManifest.
                if (_cachedManifest == null)
                    _cachedManifest = await new ManifestClient().LoadAsync(System.Threading.CancellationToken.None);

                // ── Offer EASY Fortress unless it is the primary bot. ──
                var fortress = FindFortressProduct();
                // Fortress is offered only when the manifest has it and it is not the bot being
                // installed as primary.
                bool offerFortress = fortress != null
                    && !string.Equals(fortress.Id, _product.Id, StringComparison.OrdinalIgnoreCase);
                // Demo-type installs show Fortress unticked.
                bool skipFortressOnLicenceStep =
                    _selectedModeId == "demo" ||
                    _selectedModeId == "demo-ib";

                Step1C_FortressCheck.Visibility = offerFortress
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;
                // Fortress starts ticked only when offered and the mode is neither demo nor
                // demo-ib.
                Step1C_FortressCheck.IsChecked = offerFortress && !skipFortressOnLicenceStep;
                if (offerFortress && !string.IsNullOrWhiteSpace(fortress!.PortableNote))
                    Step1C_FortressCheck.Content =
                        $"EASY Fortress — {fortress.PortableNote}";

                // ── Optional add-on indicators (no licence needed), ticked by default ────────────
                Step1C_IndicatorsPanel.Children.Clear();
                _indicatorChecks.Clear();
                // An indicator qualifies when it auto-installs with bots, passes
                // IsIndicatorProduct, is not the primary product, and has at least one mode with a
                // package URL.
                foreach (var nova in _cachedManifest!.Products
                    .Where(p => p.AutoInstallWithBots
                        && IsIndicatorProduct(p)
                        && !string.Equals(p.Id, _product.Id, StringComparison.OrdinalIgnoreCase)
                        && p.Modes.Any(m => !string.IsNullOrWhiteSpace(m.PackageUrl))))
                {
                    var cb = new CheckBox
                    {
                        Content = $"{nova.Name} — free on-chart stats widget",
                        Tag = nova,
                        IsChecked = true,          // recommended
                        FontSize = 13.0,
                        Margin = new Thickness(0, 2, 0, 2),
                    };
                    // Indicator boxes share the bot handler so the plan strip refreshes. They are
                    // not counted in SelectedBotCount, so they never use up one of the three
                    // slots.
                    cb.Checked += Step1C_BotSelectionChanged;
                    cb.Unchecked += Step1C_BotSelectionChanged;
                    _indicatorChecks.Add(cb);
                    Step1C_IndicatorsPanel.Children.Add(cb);
                }

                // ── Offer the planned bots and other licensed bots not already shown ──
                // Fetch user licenses when signed in
                try
                {
                    var auth = AuthState.Instance;
                    // When the user is not signed in, or the fetch fails, _allUserLicenses keeps
                    // whatever it held before.
                    if (auth.IsAuthenticated)
                    {
                        using var licApi = new UserLicensesApi();
                        var licenses = await licApi.FetchLicensesAsync(auth.AccessToken,
                            System.Threading.CancellationToken.None);
                        _allUserLicenses = licenses.ToList();
                    }
                }
                catch { }

                // listedKeys removes duplicates of the same product under the same access id.
                // seenProducts collects plan ids so the licence loop below does not offer a
                // product the plan already holds.
                var listedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var seenProducts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                var activeLicense = ActiveLicenseOrSynthetic();
                // Skip(1) drops the first plan entry.
                foreach (var step in EffectivePlan().Skip(1))   // planned extras
                {
                    // The id is recorded before the PortableParams check. A plan step without
                    // portable params is therefore not listed here, and it is still kept out of
                    // the licence list.
                    seenProducts.Add(step.Id);
                    if (step.PortableParams == null) continue;
                    if (offerFortress && string.Equals(step.Id, fortress!.Id, StringComparison.OrdinalIgnoreCase)) continue;
                    // Every plan step is paired with the same active licence, so the key differs
                    // only by product id here.
                    var dedupKey = $"{step.Id}|{activeLicense.AccessId}";
                    if (!listedKeys.Add(dedupKey)) continue;
                    var cb = new CheckBox
                    {
                        Content = $"{step.Name} — selected on the key step",
                        Tag = new ExtraBot(step, activeLicense),
                        FontSize = 13.0,
                        Margin = new Thickness(0, 2, 0, 2),
                    };
                    cb.Checked += Step1C_BotSelectionChanged;
                    cb.Unchecked += Step1C_BotSelectionChanged;
                    _extraBotChecks.Add(cb);
                    Step1C_ExtraBotsPanel.Children.Add(cb);
                    // The tick is set after the box joins _extraBotChecks and after its handlers
                    // are attached, so each tick runs UpdateBotCount. For example, with the
                    // primary and Fortress ticked (count 2), the first planned extra is ticked (3
                    // < 3 is false afterwards), and later ones stay unticked.
                    cb.IsChecked = SelectedBotCount() < 3; // tick until we hit 3; rest unticked
                }

                // Products from other licences are added unticked. The user opts in to these
                // explicitly.
                foreach (var lic in _allUserLicenses)
                {
                    var prod = MatchManifestProduct(lic);
                    // Licences are skipped when their product is unknown to the manifest or has no
                    // portable params, or when the product is the primary, the offered Fortress,
                    // or a plan step.
                    if (prod == null || prod.PortableParams == null) continue;
                    if (string.Equals(prod.Id, _product.Id, StringComparison.OrdinalIgnoreCase)) continue;
                    if (offerFortress && string.Equals(prod.Id, fortress!.Id, StringComparison.OrdinalIgnoreCase)) continue;
                    if (seenProducts.Contains(prod.Id)) continue;   // already in the plan — no need to list it again
                    var dedupKey = $"{prod.Id}|{lic.AccessId}";
                    if (!listedKeys.Add(dedupKey)) continue;
                    var cb = new CheckBox
                    {
                        Content = $"{prod.Name} — {lic.AccessId}",
                        Tag = new ExtraBot(prod, lic),
                        FontSize = 13.0,
                        Margin = new Thickness(0, 2, 0, 2),
                    };
                    cb.Checked += Step1C_BotSelectionChanged;
                    cb.Unchecked += Step1C_BotSelectionChanged;
                    _extraBotChecks.Add(cb);
                    Step1C_ExtraBotsPanel.Children.Add(cb);
                }

                // The extra-bots label is hidden when neither the plan nor the licences produced a
                // checkbox.
                Step1C_ExtraBotsLabel.Visibility = _extraBotChecks.Count > 0
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;

                // The final call sets the count note and disables the remaining boxes if the
                // defaults already reached three.
                UpdateBotCount();
            }
            catch { }
        }

        private int SelectedBotCount()
        {
            // The primary bot always counts as one. Fortress counts only while visible and ticked,
            // and indicators are never counted.
            int count = 1; // primary bot
            if (Step1C_FortressCheck.Visibility == System.Windows.Visibility.Visible &&
                Step1C_FortressCheck.IsChecked == true) count++;
            count += _extraBotChecks.Count(c => c.IsChecked == true);
            return count;
        }

        private void UpdateBotCount()
        {
            int count = SelectedBotCount();
            Step1C_BotCountNote.Text = $"{count} / 3 bots on this account";
            // At the limit, unticked boxes are disabled, while ticked ones stay enabled so they
            // can be unticked. For example, with a count of 3, a ticked extra stays clickable and
            // an unticked one is greyed out until something is freed.
            bool atLimit = count >= 3;
            foreach (var cb in _extraBotChecks)
                cb.IsEnabled = cb.IsChecked == true || !atLimit;
            if (Step1C_FortressCheck.Visibility == System.Windows.Visibility.Visible)
                Step1C_FortressCheck.IsEnabled = Step1C_FortressCheck.IsChecked == true || !atLimit;
            // Every selection change ends here, so the chip strip always reflects the current
            // BuildBotList result.
            RefreshStep1CPlanStrip();
        }

        /// <summary>
        /// Refreshes the planned-bot chip list on the Step 1C card.
        /// </summary>
        private void RefreshStep1CPlanStrip()
        {
            try
            {
                // BuildBotList can throw, for example inside RequireModeFor. The catch below then
                // leaves the strip as it was.
                var names = BuildBotList().Select(b => b.ProductName).ToList();
                RenderPlanChips(Step1C_PlanStrip, Step1C_PlanChips, names);
            }
            catch
            {
                // Non-fatal: the card still works without the preview strip.
            }
        }

        private void Step1C_BotSelectionChanged(object sender, RoutedEventArgs e) => UpdateBotCount();

        private PortableEaParams MakeSecondaryBotParams()
        {
            // Secondary bots start from Clone() of the primary's params, or from defaults when
            // none exist. Money-management override is turned off and the symbol suffix is
            // emptied.
            var p = _portableParams?.Clone() ?? new PortableEaParams();
            p.MmOverride = false;        // ignore lots/risk
            p.SymbolSuffix = "";         // secondary bots use raw symbol names
            return p;
        }

        private List<BotConfig> BuildBotList()
        {
            // The primary bot's mode comes from the user's selected mode, and its symbols come
            // from _selectedSymbols as picked on this card.
            var primaryMode = RequireModeFor(_product, _selectedModeId);

            var bots = new List<BotConfig>
            {
                new BotConfig
                {
                    // The primary entry uses the access id and key entered in the wizard, and it
                    // is always first in the list.
                    ProductId = _product.Id,
                    ProductName = _product.Name,
                    BotVersion = primaryMode.Version,
                    ExpertPath = _product.ExpertPath ?? "",
                    LicenseFileName = _product.LicenseFileName,
                    AccessId = _accessId,
                    AccessKey = _accessKey,
                    ModeId = primaryMode.Id,
                    NonTrading = _product.NonTrading,
                    Symbols = new List<string>(_selectedSymbols),
                    EaParams = _portableParams ?? new PortableEaParams(),
                }
            };

            // ── Add EASY Fortress if checked ──
            if (FindFortressProduct() is { } fortress
                && Step1C_FortressCheck.Visibility == System.Windows.Visibility.Visible
                && Step1C_FortressCheck.IsChecked == true)
            {
                // Fortress always uses the "full" mode and carries no licence. It falls back to
                // AUDNZD when the product lists no default symbols, and it is always added as
                // non-trading.
                var fortressMode = RequireModeFor(fortress, "full");
                bots.Add(new BotConfig
                {
                    ProductId = fortress.Id,
                    ProductName = fortress.Name,
                    BotVersion = fortressMode.Version,
                    ExpertPath = fortress.ExpertPath ?? "",
                    LicenseFileName = fortress.LicenseFileName,
                    AccessId = "",           // no licence for Fortress
                    AccessKey = "",
                    ModeId = fortressMode.Id,
                    NonTrading = true,
                    Symbols = new List<string>(fortress.DefaultSymbols ?? new List<string> { "AUDNZD" }),
                    EaParams = MakeSecondaryBotParams(),
                });
            }

            foreach (var cb in _extraBotChecks)
            {
                // This caps trading entries at three across the primary, Fortress and extras.
                // Further ticked extras are ignored in checkbox order.
                if (bots.Count >= 3) break;
                if (cb.IsChecked != true) continue;
                // Boxes whose Tag is not an ExtraBot are skipped, so only boxes built in
                // PopulateMultiBotSection contribute.
                if (cb.Tag is not ExtraBot extra) continue;
                var licensedSyms = (extra.Product.DefaultSymbols ?? new List<string>())
                    .Where(extra.License.AllowsSymbol).ToList();
                // When the licence allows none of the product's default symbols, the first default
                // symbol is still used. For example, defaults [EURUSD, GBPUSD] with neither
                // allowed give [EURUSD]. A product without defaults gets an empty list.
                if (licensedSyms.Count == 0 && extra.Product.DefaultSymbols != null && extra.Product.DefaultSymbols.Count > 0)
                    licensedSyms.Add(extra.Product.DefaultSymbols[0]);
                // An extra bot installs in "full" mode only when its licence allows real accounts,
                // and in "demo" otherwise.
                var opt = RequireModeFor(extra.Product,
                    extra.License.AllowReal ? "full" : "demo");
                bots.Add(new BotConfig
                {
                    ProductId = extra.Product.Id,
                    ProductName = extra.Product.Name,
                    BotVersion = opt.Version,
                    ExpertPath = extra.Product.ExpertPath ?? "",
                    LicenseFileName = extra.Product.LicenseFileName,
                    AccessId = extra.License.AccessId,
                    AccessKey = extra.License.AccessKey,
                    ModeId = opt.Id,
                    NonTrading = extra.Product.NonTrading,
                    Symbols = licensedSyms,
                    EaParams = MakeSecondaryBotParams(),
                });
            }

            // Indicators are appended after the cap, so they never count toward the three. For
            // example, three bots plus one ticked indicator yield four entries.
            var finalBotList = bots.Take(3).ToList();

            // Ticked optional indicators are added as non-trading, unlicensed entries.
            foreach (var cb in _indicatorChecks)
            {
                if (cb.IsChecked != true) continue;
                // Only boxes tagged with a Product become indicator entries. They get the "full"
                // mode, empty licence fields and default params.
                if (cb.Tag is not Product nova) continue;
                var novaMode = RequireModeFor(nova, "full");
                finalBotList.Add(new BotConfig
                {
                    ProductId = nova.Id,
                    ProductName = nova.Name,
                    BotVersion = novaMode.Version,
                    ExpertPath = nova.ExpertPath ?? "",
                    LicenseFileName = "",      // no licence
                    AccessId = "",
                    AccessKey = "",
                    ModeId = novaMode.Id,
                    NonTrading = true,
                    IsIndicator = true,
                    TemplateName = "",         // no .set template
                    Symbols = new List<string>(),
                    EaParams = new PortableEaParams(),
                });
            }

            return finalBotList;
        }

        private void Step1C_MmCombo_Changed(object sender, SelectionChangedEventArgs e)
        {
            var item = Step1C_MmCombo.SelectedItem as ComboBoxItem;
            // A null item, such as during a clear or before the combo is filled, leaves the labels
            // unchanged.
            if (item == null) return;
            // Tag "0" is the fixed-lot money-management choice. In that mode the risk field is
            // labelled unused.
            bool isFixedLot = item.Tag?.ToString() == "0";
            Step1C_LotLabel.Text = isFixedLot ? "Lot Size" : "Lot Size";
            Step1C_RiskLabel.Text = isFixedLot ? "Risk % (unused)" : "Risk %";
        }

        private void Step1C_MmSource_Changed(object sender, RoutedEventArgs e)
        {
            // The hint is null if the radio event fires while the XAML is still loading. The text
            // then depends only on whether the own-sizing radio is checked.
            if (Step1C_MmHint == null) return;
            Step1C_MmHint.Text = Step1C_MmOwnRadio.IsChecked == true
                ? "Your lot / risk will be preserved even when cloud sets update the strategy."
                : "Cloud sets manage position sizing automatically for this account.";
        }

        private void Step1C_Back_Click(object sender, RoutedEventArgs e)
        {
            GoToStep(WizardStep.InstallType);
        }

        private void Step1C_OpenDemoAccount_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute hands the URL to the shell so it opens in the default browser.
                // Any launch failure is swallowed.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    UrlConfig.NddDemoBrokerUrl) { UseShellExecute = true });
            }
            catch { }
        }
    }
}
