/*
 * Shows a dialog that loads a portable instance's EA parameters into combo boxes and text boxes,
 * checks the user's edits, and hands the result to PortableInstallService.UpdateEaParams after the
 * user agrees to an MT5 restart. The constructor fills the controls from the instance's current
 * values. It then starts background work that does not block the dialog: a licence lookup that can
 * lock Cloud SET profiles and, for admins only, a broker company load. Choosing a company loads
 * that company's servers, using the server remembered in _preselectedServer. Save reads every
 * control back, looks the product up in the manifest, runs the update off the UI thread and closes
 * with DialogResult true. Failures are shown in ErrorText instead of being thrown.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RalsaVex.Desktop.Models;
using RalsaVex.Desktop.Services;

namespace RalsaVex.Desktop.Dialogs;

/// <summary>
/// Modal dialog for editing portable EA parameters (cloudSetType, depth, lot, risk)
/// and relaunching MT5. Admins also see broker profile, account type + screenshots overrides.
/// </summary>
public partial class EditPortableParamsDialog : Window
{
    /// <summary>
    /// Supplies the values shown in the form and the ProductId used for the licence and manifest
    /// lookups; Save edits a Clone of its EaParams rather than the instance's own object.
    /// </summary>
    private readonly PortableInstance _instance;
    /// <summary>
    /// Set by LoadBrokerCompaniesAsync before its await and read by each later server load, so any
    /// company whose list contains this server (case-insensitive) gets it preselected.
    /// </summary>
    private string _preselectedServer = "";

    // Cloud-set execution profiles and their engine values.
    private static readonly (string Label, int Value)[] CloudSetItems =
    {
        ("Best",         6),
        ("Active",       1),
        ("Balanced",     2),
        ("Conservative", 3),
        ("Precision",    4),
        ("Protected",    5),
    };

    // Analysis depth.
    private static readonly (string Label, int Value)[] DepthItems =
    {
        ("Best",     0),
        ("Quick",    1),
        ("Standard", 2),
        ("Deep",     3),
    };

    /// <summary>
    /// Money-management modes; the int in each pair is stored directly in EaParams.MmMode.
    /// </summary>
    private static readonly (string Label, int Value)[] MmModeItems =
    {
        ("FixedLot",  0),
        ("FixedRisk", 1),
        ("Margin %",  2),
        ("Optimized", 3),
    };

    public EditPortableParamsDialog(PortableInstance instance)
    {
        _instance = instance;
        InitializeComponent();

        // Builds the window heading from the product name and broker login.
        InstanceTitle.Text = $"{instance.ProductName}  •  {instance.BrokerLogin}";

        // An unknown stored value falls back to index 0. For example, CloudSetType 4 selects
        // "Precision", but 9 selects "Best".
        PopulateCombo(CloudSetCombo, CloudSetItems, instance.EaParams.CloudSetType);
        // Fetched after the current value is seeded; a failure never blocks
        // editing the parameters.
        _ = ApplyCloudSetLicenseAsync();
        PopulateCombo(DepthCombo, DepthItems, instance.EaParams.CloudDepth);
        PopulateCombo(MmModeCombo, MmModeItems, instance.EaParams.MmMode);

        MmOverrideCheck.IsChecked = instance.EaParams.MmOverride;
        LotBox.Text = instance.EaParams.Lot.ToString("F2",
            System.Globalization.CultureInfo.InvariantCulture);
        // With the override off, the product default is shown instead of the stored risk; Save
        // writes whatever RiskBox holds, so that default becomes RiskPercent on save.
        var dispRisk = instance.EaParams.MmOverride
            ? instance.EaParams.RiskPercent
            : ProductMmDefaults.DefaultRiskPercent(instance.ProductId);
        RiskBox.Text = dispRisk.ToString("F1",
            System.Globalization.CultureInfo.InvariantCulture);
        // Run once here so the hint matches the initial checkbox state.
        UpdateMmHint();

        // Admin-only: show advanced connection panel and prefill all overrides.
        if (AuthState.Instance.IsAdmin)
        {
            AdminSection.Visibility = Visibility.Visible;

            // Screenshot overrides
            ScreenshotsEnableCheck.IsChecked    = instance.EaParams.ScreenshotsEnable;
            // The mode is an int but the combo's tags are strings, so it is compared as text.
            SelectComboByTag(ScreenshotsModeCombo, instance.EaParams.ScreenshotsMode.ToString());

            // Account type
            SelectComboByTag(AccountTypeCombo, instance.EaParams.AccountTypeOverride);

            // Broker profile (async load)
            _ = LoadBrokerCompaniesAsync(
                instance.EaParams.AccountCompanyOverride,
                instance.EaParams.AccountServerOverride);
        }
    }

    /// <summary>
    /// Rebuilds the items with boxed int tags for ComboValue to read back. If two items share
    /// currentValue, the later one is selected; if none matches, the first is selected.
    /// </summary>
    private static void PopulateCombo(ComboBox combo,
        (string Label, int Value)[] items, int currentValue)
    {
        combo.Items.Clear();
        var selIdx = 0;
        for (var i = 0; i < items.Length; i++)
        {
            combo.Items.Add(new ComboBoxItem { Content = items[i].Label, Tag = items[i].Value });
            if (items[i].Value == currentValue) selIdx = i;
        }
        combo.SelectedIndex = selIdx;
    }

    /// <summary>
    /// Reads the int tag set by PopulateCombo, returning fallback when nothing is selected or the
    /// tag is not an int.
    /// </summary>
    private static int ComboValue(ComboBox combo, int fallback) =>
        combo.SelectedItem is ComboBoxItem ci && ci.Tag is int v ? v : fallback;

    /// <summary>
    /// Checks run in order: licence lock, number parsing, range limits, then confirmation. Nothing
    /// is changed before the user answers Yes.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;

        // Refuse to save a Cloud SET the licence doesn't include. ApplyCloudSetLicenseAsync
        // locks non-entitled profiles, but a not-yet-received response could still leave one
        // selected — block it authoritatively at Save.
        if (CloudSetCombo.SelectedItem is ComboBoxItem csi && !csi.IsEnabled)
        {
            ShowError("This Cloud SET profile is not included in your licence.");
            return;
        }

        // Both numbers must parse even with the override off, because both are written into the
        // new parameters either way.
        var mmOverride = MmOverrideCheck.IsChecked == true;

        if (!double.TryParse(LotBox.Text.Trim(),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var lot))
        { ShowError("Lot must be a valid number (use a dot as decimal separator)."); return; }

        if (!double.TryParse(RiskBox.Text.Trim(),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var risk))
        { ShowError("Risk must be a valid number (use a dot as decimal separator)."); return; }

        // Limits apply only with the override on: lot must be from 0.01 to 100 inclusive, and risk
        // must be above 0 and at most 10. So 0.01 and 10 pass, while 0 and 10.5 fail.
        if (mmOverride && (lot < 0.01 || lot > 100)) { ShowError("Lot size must be between 0.01 and 100."); return; }
        if (mmOverride && (risk <= 0 || risk > 10))  { ShowError("Risk % must be greater than 0 and at most 10."); return; }

        var confirm = MessageBox.Show(
            "MT5 will be restarted to apply the new parameters.\n\nContinue?",
            "Confirm Restart",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes) return;

        // Fields not set below keep the instance's current values.
        var newParams = _instance.EaParams.Clone();
        // The fallbacks 6, 0 and 1 apply only when the combo has no int-tagged selection; they
        // match Best, Best and FixedRisk in the tables above.
        newParams.CloudSetType = ComboValue(CloudSetCombo, 6);
        newParams.CloudDepth   = ComboValue(DepthCombo, 0);
        newParams.MmMode       = ComboValue(MmModeCombo, 1);
        newParams.Lot          = lot;
        newParams.RiskPercent  = risk;
        newParams.MmOverride   = mmOverride;

        // Admin connection fields — only update if Admin section was visible
        if (AuthState.Instance.IsAdmin)
        {
            // The "(none)" entry has a null tag, so selecting it keeps the stored company and
            // server. A company with no selected server saves an empty server string.
            if (BrokerCompanyCombo.SelectedItem is ComboBoxItem companyItem &&
                companyItem.Tag is BrokerCompanyItem company)
            {
                newParams.AccountCompanyOverride = company.DisplayName;
                newParams.AccountServerOverride  = BrokerServerCombo.SelectedItem as string ?? "";
            }

            // An unmatched or untagged account type leaves AccountTypeOverride as it was.
            if (AccountTypeCombo.SelectedItem is ComboBoxItem accountTypeItem &&
                accountTypeItem.Tag is string accountType)
            {
                newParams.AccountTypeOverride = accountType;
            }

            // Every admin save marks screenshots as overridden, even if the two screenshot
            // controls were not touched.
            newParams.ScreenshotsOverride = true;
            newParams.ScreenshotsEnable   = ScreenshotsEnableCheck.IsChecked == true;
            newParams.ScreenshotsMode     = ComboTagInt(ScreenshotsModeCombo, 1);
        }

        // Disabling both buttons prevents a second save or a cancel while the manifest fetch and
        // update are running.
        SaveBtn.IsEnabled      = false;
        CancelBtn.IsEnabled    = false;
        ProgressOverlay.Visibility = Visibility.Visible;

        try
        {
            var client   = new ManifestClient();
            // The fetch cannot be cancelled. The product is matched by Id ignoring case.
            var manifest = await client.LoadAsync(System.Threading.CancellationToken.None);
            var product  = manifest.Products.Find(p =>
                string.Equals(p.Id, _instance.ProductId, StringComparison.OrdinalIgnoreCase));
            // The buttons must be re-enabled here, because this return skips the catch block.
            if (product is null)
            {
                HideProgress();
                ShowError("Product not found in manifest.");
                return;
            }

            // Runs on the thread pool so the dialog stays responsive during the update.
            await Task.Run(() =>
                RalsaVex.Desktop.Services.PortableInstallService.UpdateEaParams(
                    _instance, product, newParams, null));

            // Tells the caller that the parameters were applied.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // Any exception from the manifest fetch or the update brings the form back so the user
            // can retry.
            HideProgress();
            ShowError("Failed: " + ex.Message);
        }
    }

    // Applies the signed-in user's Cloud SET licence: disables the profiles they don't own,
    // using the shared CloudSetLicenseGate. No sign-in / fetch failure ⇒ everything stays selectable.
    private async Task ApplyCloudSetLicenseAsync()
    {
        // Without a signed-in token, no licence can be fetched, so nothing is locked.
        var auth = AuthState.Instance;
        if (!auth.IsAuthenticated || string.IsNullOrWhiteSpace(auth.AccessToken)) return;

        // Gate on THIS instance's own product so one licensed bot doesn't unlock Cloud SETs for the
        // user's other instances. Falls back to the first bot if the productId doesn't match.
        var bots = _instance.EffectiveBots;
        // Example: for an instance with ProductId "x" whose bots are [y, X], bot X is used; if no
        // bot matches, y is used.
        var bot = bots.FirstOrDefault(b => string.Equals(b.ProductId, _instance.ProductId, StringComparison.OrdinalIgnoreCase))
                  ?? bots.FirstOrDefault();
        if (bot is null || string.IsNullOrWhiteSpace(bot.AccessId)) return;   // no licensed bot → don't lock

        UserLicenseDto? lic;
        try
        {
            using var api = new UserLicensesApi();
            var licenses = await api.FetchLicensesAsync(auth.AccessToken!);
            // A null result means no licence record matches this bot's AccessId.
            lic = CloudSetLicenseGate.FindByAccessId(licenses, l => l.AccessId, bot.AccessId);
        }
        catch
        {
            return;   // recoverable — Cloud SET stays fully selectable rather than mis-locking a paid user
        }

        if (lic is null) return;   // no licence record for this bot → don't lock anything

        // Sends the control changes through the dialog's Dispatcher so they run on the UI thread.
        Action changeCloudSet = () => LockCloudSets(lic);
        await Dispatcher.InvokeAsync(changeCloudSet);
    }

    // Marks non-entitled Cloud SET profiles unselectable and moves selection off a locked one.
    private void LockCloudSets(UserLicenseDto lic)
    {
        // firstEntitled stays -1 if no profile is allowed. The selection then stays on a locked
        // item, and Save refuses it.
        int firstEntitled = -1;
        var lockedSelected = false;
        // Relies on the combo items being in the same order as CloudSetItems, as PopulateCombo
        // added them. The bound on both counts guards against a mismatch.
        for (var i = 0; i < CloudSetCombo.Items.Count && i < CloudSetItems.Length; i++)
        {
            if (CloudSetCombo.Items[i] is not ComboBoxItem item) continue;
            var name = CloudSetItems[i].Label;
            // The check uses the label from the table, not Content, so the lock mark added below
            // never affects it.
            var allowed = CloudSetLicenseGate.IsAllowed(lic.CloudSetBestEnabled, lic.AllowedCloudSets, name);
            item.Content = allowed ? name : name + "   🔒";
            item.IsEnabled = allowed;
            item.ToolTip = allowed ? null : "Not in your licence — upgrade your plan";
            if (allowed && firstEntitled < 0) firstEntitled = i;
            if (!allowed && CloudSetCombo.SelectedIndex == i) lockedSelected = true;
        }

        // Example: if "Best" (index 0) is selected and locked while "Active" is allowed, the
        // selection moves to index 1 and the hint names both profiles.
        if (lockedSelected && firstEntitled >= 0)
        {
            // Read before SelectedIndex changes, otherwise this would give the new profile's name.
            var lockedName = CloudSetItems[CloudSetCombo.SelectedIndex].Label;
            CloudSetCombo.SelectedIndex = firstEntitled;
            // Surface why the selection changed.
            CloudSetHintText.Text = $"\"{lockedName}\" is not included in your licence — \"{CloudSetItems[firstEntitled].Label}\" is selected instead.";
            CloudSetHintText.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Undoes the busy state set before the manifest fetch.
    /// </summary>
    private void HideProgress()
    {
        ProgressOverlay.Visibility = Visibility.Collapsed;
        SaveBtn.IsEnabled          = true;
        CancelBtn.IsEnabled        = true;
    }

    /// <summary>
    /// Refreshes the hint text whenever the override checkbox changes.
    /// </summary>
    private void MmOverrideCheck_Changed(object sender, RoutedEventArgs e) => UpdateMmHint();

    private void UpdateMmHint()
    {
        if (MmHintText is null) return;   // called before InitializeComponent finishes
        // Only the hint text changes; the lot and risk boxes stay editable whatever the checkbox
        // state.
        MmHintText.Text = MmOverrideCheck.IsChecked == true
            ? "Your lot / risk will be preserved even when cloud sets update the strategy."
            : "Cloud sets manage position sizing automatically for this account.";
    }

    private void ShowError(string msg)
    {
        // Each call replaces the previous message; Save hides it again at the start.
        ErrorText.Text       = msg;
        ErrorText.Visibility = Visibility.Visible;
    }

    // ── Broker profile helpers ─────────────────────────────────────────────

    private async Task LoadBrokerCompaniesAsync(string currentCompany, string currentServer)
    {
        // Stored before any await, so a server load started by an early selection change already
        // sees it.
        _preselectedServer              = currentServer;
        BrokerLoadError.Visibility      = Visibility.Collapsed;
        BrokerCompanyCombo.Items.Clear();

        // Always index 0, so a missing or failed company list still leaves a valid "no change"
        // choice.
        BrokerCompanyCombo.Items.Add(new ComboBoxItem { Content = "(none)", Tag = null });

        try
        {
            using var api       = new BrokerProfilesApi();
            var       companies = await api.FetchCompaniesAsync();

            var selIdx = 0;
            for (var i = 0; i < companies.Count; i++)
            {
                BrokerCompanyCombo.Items.Add(new ComboBoxItem
                {
                    Content = companies[i].DisplayName,
                    Tag     = companies[i],
                });
                // The match is made on display name, ignoring case. If companies[2] matches, index
                // 3 is selected; with no match, "(none)" stays selected.
                if (string.Equals(companies[i].DisplayName,
                        currentCompany, StringComparison.OrdinalIgnoreCase))
                    selIdx = i + 1; // +1 for the "(none)" entry
            }

            // This selection change reaches BrokerCompanyCombo_Changed, which loads servers for
            // the preselected company.
            BrokerCompanyCombo.SelectedIndex = selIdx;
        }
        catch
        {
            // Only "(none)" remains, so an admin save keeps the stored company and server
            // overrides.
            BrokerLoadError.Text             = "Could not load broker list.";
            BrokerLoadError.Visibility       = Visibility.Visible;
            BrokerCompanyCombo.SelectedIndex = 0;
        }
    }

    private void BrokerCompanyCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Cleared first so a server from the previous company cannot be saved with the new one.
        // For "(none)" the list stays empty.
        BrokerServerCombo.Items.Clear();
        if (BrokerCompanyCombo.SelectedItem is ComboBoxItem ci &&
            ci.Tag is BrokerCompanyItem company)
        {
            _ = LoadBrokerServersAsync(company.Slug);
        }
    }

    private async Task LoadBrokerServersAsync(string slug)
    {
        BrokerServerCombo.Items.Clear();
        try
        {
            using var api     = new BrokerProfilesApi();
            var       servers = await api.FetchServersAsync(slug);

            // With no match, the first server is chosen; an empty list leaves nothing selected.
            var selIdx = 0;
            for (var i = 0; i < servers.Count; i++)
            {
                BrokerServerCombo.Items.Add(servers[i]);
                if (string.Equals(servers[i], _preselectedServer, StringComparison.OrdinalIgnoreCase))
                    selIdx = i;
            }

            if (BrokerServerCombo.Items.Count > 0)
                BrokerServerCombo.SelectedIndex = selIdx;
        }
        catch { }
    }

    /// <summary>
    /// Matches string tags ignoring case and falls back to the first item, which also happens when
    /// tag is null.
    /// </summary>
    private static void SelectComboByTag(ComboBox combo, string tag)
    {
        for (var i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is ComboBoxItem ci && ci.Tag is string t &&
                string.Equals(t, tag, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedIndex = i;
                return;
            }
        }
        if (combo.Items.Count > 0) combo.SelectedIndex = 0;
    }

    /// <summary>
    /// Parses string tags, returning fallback when there is no selection, the tag is not a string,
    /// or the tag is not a valid int.
    /// </summary>
    private static int ComboTagInt(ComboBox combo, int fallback)
    {
        if (combo.SelectedItem is ComboBoxItem ci &&
            ci.Tag is string ts && int.TryParse(ts, out var v)) return v;
        return fallback;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Tells the caller that nothing was applied.
        DialogResult = false;
        Close();
    }
}
