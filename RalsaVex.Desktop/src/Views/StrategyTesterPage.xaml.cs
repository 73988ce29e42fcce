/*
 * Runs a strategy-tester download page with three sections, each built from a catalogue: FX AI
 * data archives, a crypto archive pool that appears only after a licence check passes, and preset
 * set files installed into an MT5 terminal found on the machine. Each section follows the same
 * path: reset its controls, stop with a message if the user is not authenticated, fetch the
 * catalogue from its service, then build checkbox rows whose Tag holds the catalogue entry so the
 * download or install handler can read the selection back. Downloads and installs run one item at
 * a time, show each failure in a message box and go on, then rebuild the list. An auto-download
 * toggle saves its state in settings and asks for consent before it turns on, and the page listens
 * to the shared auto-download service only between Loaded and Unloaded.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RalsaVex.Desktop.Dialogs;
using RalsaVex.Desktop.Services;
using RalsaVex.Desktop.Services.Telemetry;

namespace RalsaVex.Desktop.Views;

public partial class StrategyTesterPage : Page
{
    /// <summary>
    /// The AI and crypto services expose the same calls (TargetDir, GetAvailableArchivesAsync,
    /// DownloadAndInstallArchiveAsync) but are asked for different catalogues; all four services
    /// are created per page instance.
    /// </summary>
    private readonly IAiArchiveService _aiSvc = new FxAiArchiveService();
    private readonly AiDataApiService _cryptoSvc = new AiDataApiService(AiDataGroup.Crypto);
    private readonly SetFilesApiService _setSvc = new SetFilesApiService();
    private readonly Mt5DiscoveryService _discovery = new();

    // SCALP FX
    private List<AiDataArchive> _archives = new();
    // SCALP CRYPTO (separate catalogue, sent to crypto-licensed users only)
    private List<AiDataArchive> _cryptoArchives = new();
    /// <summary>
    /// Latest set catalogue, replaced by every LoadSetsAsync call and read by BuildBotGroups to
    /// build the rows.
    /// </summary>
    private List<SetCatalogEntry> _sets = new();
    /// <summary>
    /// Registries of every generated row checkbox, cleared before each rebuild; each checkbox's Tag
    /// holds its AiDataArchive or SetCatalogEntry, which the download and install handlers cast
    /// back when collecting the checked rows.
    /// </summary>
    private readonly List<CheckBox> _archiveCheckBoxes = new();
    private readonly List<CheckBox> _cryptoCheckBoxes = new();
    private readonly List<CheckBox> _setCheckBoxes = new();
    /// <summary>
    /// Terminals found by the last LoadTerminals call; it starts as an empty array so it is never
    /// null before discovery runs.
    /// </summary>
    private IReadOnlyList<Mt5TerminalInstance> _terminals = Array.Empty<Mt5TerminalInstance>();
    /// <summary>
    /// True while the page itself writes AutoDownloadToggle.IsChecked, so
    /// AutoDownloadToggle_Changed returns early instead of treating the write as a user action with
    /// a consent prompt, settings save and sync request.
    /// </summary>
    private bool _suppressAutoToggleEvent;

    // Case-insensitive map from catalogue expert name to product-page id.
    private static readonly Dictionary<string, string> ExpertToProductId = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Scalperology AI"]  = "scalperology-ai",
        ["Breakopedia AI"]   = "breakopedia-ai",
        ["Trendopedia AI"]   = "trendopedia-ai"
    };

    /// <summary>
    /// Static brushes are shared by every row that any instance of this page builds, instead of
    /// each row allocating its own.
    /// </summary>
    private static readonly Brush MutedBrush_Static = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8));
    private static readonly Brush SubHeaderBg = new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9));
    private static readonly Brush GreenBrush = new SolidColorBrush(Color.FromRgb(0x22, 0xC5, 0x5E));
    private static readonly Brush OrangeBrush = new SolidColorBrush(Color.FromRgb(0xF9, 0x73, 0x16));

    public StrategyTesterPage() => InitializeComponent();

    /// <summary>
    /// The status line is drawn twice: first before any archive list exists, so it has no "Data up
    /// to" part, then again once the FX list has loaded and UpdateAutoDownloadStatus can find the
    /// newest installed date. The settings read at the start decide whether a background sync is
    /// requested.
    /// </summary>
    private async void Page_Loaded(object sender, RoutedEventArgs e)
    {
        TelemetryServiceV2.Instance.Track(new TelemetryEvents.StrategyTester.PageShown());

        // AI Data section
        AiTargetPathText.Text = _aiSvc.TargetDir;

        // Auto-download settings. Updating the toggle programmatically must not re-trigger
        // its Changed handler, hence the suppress flag.
        var settings = StrategyTesterSettings.Load();
        _suppressAutoToggleEvent = true;
        AutoDownloadToggle.IsChecked = settings.AutoDownloadEnabled;
        _suppressAutoToggleEvent = false;
        UpdateAutoDownloadStatus(settings);

        // Live updates while the page is open (a scheduled-check download just finished).
        AutoDownloadService.Instance.SyncCompleted += OnAutoSyncCompleted;

        // Both archive loaders catch their own fetch errors and return, so a failed or empty
        // catalogue never stops the set-file section below from loading.
        await LoadAiArchivesAsync();
        await LoadCryptoArchivesAsync();

        // Refresh the status line now that the archive list is loaded (data-up-to date).
        UpdateAutoDownloadStatus(StrategyTesterSettings.Load());

        // Background check when auto-download is enabled.
        if (settings.AutoDownloadEnabled)
            AutoDownloadService.Instance.RequestSync("page_open", true);

        // Set Files section
        await LoadSetsAsync();
        // Terminal discovery runs whether or not the set catalogue loaded, so the combo box is
        // filled even while the set list shows an error.
        LoadTerminals();
    }

    /// <summary>
    /// Page_Loaded adds this handler each time the page loads, and removing it here keeps the two
    /// balanced, so the singleton service does not keep refreshing a page that is no longer shown.
    /// </summary>
    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        AutoDownloadService.Instance.SyncCompleted -= OnAutoSyncCompleted;
    }

    /// <summary>
    /// Dispatcher.Invoke runs the refresh on the page's UI thread, whatever thread raised the
    /// event; it reloads both archive lists and then redraws the status line so the "Data up to"
    /// date reflects the newly installed files.
    /// </summary>
    private void OnAutoSyncCompleted(int newCount, long bytes)
    {
        Dispatcher.Invoke(async () =>
        {
            await LoadAiArchivesAsync();
            await LoadCryptoArchivesAsync();
            UpdateAutoDownloadStatus(StrategyTesterSettings.Load());
        });
    }

    // ── Guide ──────────────────────────────────────────────────────

    private void StrategyTesterGuide_Click(object sender, MouseButtonEventArgs e)
    {
        // This page-level guide link always opens the scalperology-ai strategy-tester guide;
        // per-expert guide links are built by BuildBotGroups.
        TelemetryServiceV2.Instance.Track(new TelemetryEvents.StrategyTester.GuideOpened("scalperology-ai", "strategy-tester"));
        var url = UrlConfig.ProductGuideUrl("scalperology-ai", "strategy-tester");
        DocViewerWindow.OpenOrFallback("Strategy Tester Guide", url, Window.GetWindow(this)!);
    }

    // ── AI Data section ──────────────────────────────────────────

    private static void OpenFolderInExplorer(string path)
    {
        // The folder is created first so a target folder that does not exist yet still opens
        // (empty) instead of failing; any exception from creating it or from the shell launch is
        // swallowed, so on failure the button simply does nothing.
        try
        {
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            // UseShellExecute lets the shell open a directory path, which Process.Start could not
            // run as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch { /* ignore */ }
    }

    private void AiOpenFolder_Click(object sender, RoutedEventArgs e)
        => OpenFolderInExplorer(_aiSvc.TargetDir);

    /// <summary>
    /// Every AI-section control and the checkbox registry are reset before anything else, so rows
    /// from an earlier load never stay visible or selectable; each early exit (not logged in, fetch
    /// error, empty list) leaves the retry button visible.
    /// </summary>
    private async Task LoadAiArchivesAsync()
    {
        AiLoadingText.Text = "Loading available archives...";
        AiLoadingText.Visibility = Visibility.Visible;
        AiRetryBtn.Visibility = Visibility.Collapsed;
        AiArchiveListPanel.Children.Clear();
        AiSelectActions.Visibility = Visibility.Collapsed;
        AiDownloadBtn.Visibility = Visibility.Collapsed;
        _archiveCheckBoxes.Clear();

        var auth = AuthState.Instance;
        // Both the authenticated flag and a non-blank access token are required before the service
        // is called.
        if (!auth.IsAuthenticated || string.IsNullOrWhiteSpace(auth.AccessToken))
        {
            AiLoadingText.Text = "Please log in to access AI model data.";
            AiRetryBtn.Visibility = Visibility.Visible;
            return;
        }

        try
        {
            _archives = await _aiSvc.GetAvailableArchivesAsync();
        }
        catch (Exception ex)
        {
            // Only the exception's type name goes to telemetry, while the user sees the full
            // message text.
            TelemetryServiceV2.Instance.Track(new TelemetryEvents.StrategyTester.ArchivesLoadFailed(ex.GetType().Name));
            AiLoadingText.Text = "Failed to load AI data list: " + ex.Message;
            AiRetryBtn.Visibility = Visibility.Visible;
            return;
        }

        // The loading text is hidden here and shown again, with new wording, only when the
        // catalogue comes back empty.
        AiLoadingText.Visibility = Visibility.Collapsed;
        if (_archives.Count == 0)
        {
            AiLoadingText.Text = "No AI model data available.";
            AiLoadingText.Visibility = Visibility.Visible;
            AiRetryBtn.Visibility = Visibility.Visible;
            return;
        }

        // Integer division truncates to whole mebibytes: a total of 5,500,000 bytes reports 5, and
        // anything under 1,048,576 bytes reports 0.
        var totalMB = _archives.Sum(a => a.SizeBytes) / (1024 * 1024);
        TelemetryServiceV2.Instance.Track(new TelemetryEvents.StrategyTester.ArchivesLoaded(_archives.Count, totalMB));

        BuildMonthGroups(_archives, AiArchiveListPanel, _archiveCheckBoxes);
        AiSelectActions.Visibility = Visibility.Visible;
        AiDownloadBtn.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Renders the archives as one Expander per calendar month, newest month first, each with a
    /// month checkbox above its per-file checkboxes. Every file checkbox is also appended to
    /// checkBoxRegistry, which the caller reads to find the selection, and onSelectionChanged runs
    /// after each change to a file checkbox once the rows are built.
    /// </summary>
    private void BuildMonthGroups(List<AiDataArchive> sourceArchives, Panel listPanel,
                                   List<CheckBox> checkBoxRegistry, Action? onSelectionChanged = null)
    {
        // Archives whose Date string does not parse are dropped here and get no checkbox, so they
        // cannot be selected or downloaded from this page; the group key is the first day of the
        // archive's month, so every date in a month lands in the same group.
        var monthGroups = sourceArchives
            .Select(a => (Archive: a, Date: DateTime.TryParse(a.Date, out var parsed) ? parsed : (DateTime?)null))
            .Where(x => x.Date.HasValue)
            .GroupBy(x => new DateTime(x.Date!.Value.Year, x.Date!.Value.Month, 1))
            .OrderByDescending(g => g.Key)
            .ToList();

        bool firstOpen = true;
        foreach (var monthGroup in monthGroups)
        {
            // Within a month, files are ordered by the raw Date string in descending order, not by
            // the parsed value.
            var monthArchives = monthGroup.Select(x => x.Archive).OrderByDescending(a => a.Date).ToList();
            var monthSize = monthArchives.Sum(a => a.SizeBytes);
            int installedCount = monthArchives.Count(a => a.IsInstalled);
            int totalCount = monthArchives.Count;
            // allInstalled only picks the summary colour; an all-installed month still gets its
            // rows, but none of them start checked.
            bool allInstalled = installedCount == totalCount;

            // InvariantCulture keeps the month name in English whatever the user's regional
            // settings are.
            string monthName = monthGroup.Key.ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
            // Totals of 1 GiB or more show one decimal in GB, smaller ones whole MB: 1,610,612,736
            // bytes shows "1.5 GB" and 524,288,000 bytes shows "500 MB".
            string sizeLabel = monthSize >= 1024 * 1024 * 1024 ? $"{monthSize / (1024.0 * 1024 * 1024):F1} GB" : $"{monthSize / (1024.0 * 1024):F0} MB";

            // ── Month checkbox — only this is checked/selected when user clicks it ──
            var monthCb = new CheckBox
            {
                IsThreeState = false,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };

            // Header: [checkbox label] [size | installed status]
            var headerGrid = new Grid { VerticalAlignment = VerticalAlignment.Center };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });

            var headerText = new TextBlock
            {
                Text = monthName,
                FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("DarkBrush"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(headerText, 0);
            headerGrid.Children.Add(headerText);

            var sizeText = new TextBlock
            {
                Text = $"{totalCount} files  ·  {sizeLabel}  ·  {installedCount}/{totalCount} installed",
                FontSize = 11,
                Foreground = allInstalled ? GreenBrush : MutedBrush_Static,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };
            Grid.SetColumn(sizeText, 2);
            headerGrid.Children.Add(sizeText);

            // Inline layout: month checkbox on the left, expander header content on the right
            var headerPanel = new StackPanel { Orientation = Orientation.Horizontal };
            // The month checkbox sits inside the Expander header next to the title grid, so
            // selection and expansion are separate controls.
            headerPanel.Children.Add(monthCb);
            headerPanel.Children.Add(headerGrid);

            // ── Inner day checkboxes ──
            var monthCheckBoxes = new List<CheckBox>();
            var childrenPanel = new StackPanel { Margin = new Thickness(4, 4, 0, 0) };

            foreach (var archive in monthArchives)
            {
                var cb = new CheckBox
                {
                    Tag = archive,
                    Margin = new Thickness(0, 1, 0, 1),
                    IsChecked = !archive.IsInstalled // pre-select non-installed; installed files default OFF
                };

                var grid = new Grid();
                // Fixed 110 and 80 pixel columns keep the date and size aligned across every row
                // in every month, and the status text takes the remaining width.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var dateBlock = new TextBlock { Text = archive.Date, FontSize = 12, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(dateBlock, 0);
                grid.Children.Add(dateBlock);

                var sizeBlock = new TextBlock { Text = archive.SizeDisplay, FontSize = 11, Foreground = MutedBrush_Static, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(sizeBlock, 1);
                grid.Children.Add(sizeBlock);

                var statusBlock = new TextBlock
                {
                    Text = archive.IsInstalled ? "✓ Installed" : "○ Not installed",
                    FontSize = 11,
                    Foreground = archive.IsInstalled ? GreenBrush : OrangeBrush,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(statusBlock, 2);
                grid.Children.Add(statusBlock);

                cb.Content = grid;
                monthCheckBoxes.Add(cb);
                // The same checkbox goes into the month-local list, which the month checkbox
                // reads, and into the caller's registry, which Select All and the download
                // handlers read.
                checkBoxRegistry.Add(cb);
                childrenPanel.Children.Add(cb);
            }

            // ── Expander ──
            var expander = new Expander
            {
                Header = headerPanel,
                Content = childrenPanel,
                IsExpanded = firstOpen && !allInstalled,
                Margin = new Thickness(0, 0, 0, 4),
                Padding = new Thickness(0)
            };

            // Traced through the three assignments, the first group always ends expanded (the
            // initializer gives true unless all its files are installed, and the else branch then
            // sets true), and every later group ends collapsed because firstOpen is already false
            // in the initializer.
            if (allInstalled && !firstOpen)
                expander.IsExpanded = false; // collapsed by default when all installed
            // The first month is always expanded
            else if (firstOpen)
                expander.IsExpanded = true;

            // ── Wire monthCb behaviour ──
            // Sync the parent checkbox to reflect children AFTER the initial pre-selection above
            // (expanding the month is decoupled from selection, so init must explicitly mirror
            // the pre-checked children, otherwise the parent stays unchecked and "Download
            // Selected" silently ignores that month).
            SyncMonthCheckBox(monthCb, monthCheckBoxes);

            // Checking/unchecking the month checkbox selects/deselects all files (does NOT affect expansion)
            monthCb.Checked += (_, _) =>
            {
                // These handlers are attached after the initial sync, so that sync never spreads
                // into the children. Trace of a user checking a month with three unchecked files:
                // the first child turns the month to null through SyncMonthCheckBox, the second
                // keeps it null, and the third sets it back to true, which raises Checked again;
                // that second pass finds every child already true and changes nothing.
                if (monthCb.IsChecked == true)
                    foreach (var child in monthCheckBoxes) child.IsChecked = true;
            };
            // Unchecking mirrors the Checked trace: the month passes through null while the
            // children are cleared and ends on false when the last child clears.
            monthCb.Unchecked += (_, _) =>
            {
                // False only — null never assigned so indeterminate doesn't flicker
                if (monthCb.IsChecked == false)
                    foreach (var child in monthCheckBoxes) child.IsChecked = false;
            };

            // Sync month checkbox state when individual children change (two-way sync, no expander side-effects)
            foreach (var cb in monthCheckBoxes)
            {
                // The callback fires once per child that changes, so checking a month of N files
                // calls it N times, and the last call sees the final selection.
                cb.Checked += (_, _) => { SyncMonthCheckBox(monthCb, monthCheckBoxes); onSelectionChanged?.Invoke(); };
                cb.Unchecked += (_, _) => { SyncMonthCheckBox(monthCb, monthCheckBoxes); onSelectionChanged?.Invoke(); };
            }

            listPanel.Children.Add(expander);
            firstOpen = false;
        }
    }

    /// <summary>
    /// Maps child state to the month box: none checked gives false, all checked gives true,
    /// anything else gives null (indeterminate), so 2 of 5 shows null; an empty list gives false
    /// because the zero test runs first.
    /// </summary>
    private static void SyncMonthCheckBox(CheckBox monthCb, List<CheckBox> children)
    {
        int checkedCount = children.Count(c => c.IsChecked == true);
        if (checkedCount == 0) monthCb.IsChecked = false;
        else if (checkedCount == children.Count) monthCb.IsChecked = true;
        else monthCb.IsChecked = null;
    }

    /// <summary>
    /// Retry reruns the whole loader, including the login check, so logging in and retrying fills
    /// the list.
    /// </summary>
    private async void AiRetry_Click(object sender, RoutedEventArgs e)
        => await LoadAiArchivesAsync();

    /// <summary>
    /// Setting each box raises its Checked handler, so the month boxes resync through the same path
    /// as a user click.
    /// </summary>
    private void AiSelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var cb in _archiveCheckBoxes) cb.IsChecked = true;
    }

    private void AiDeselectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var cb in _archiveCheckBoxes) cb.IsChecked = false;
    }

    /// <summary>
    /// Downloads the checked archives one after another through a single Progress reporter; a
    /// failure on one archive shows a warning and the loop moves on to the next. Afterwards the
    /// list is rebuilt from the service, so the rows show what the service now reports as
    /// installed.
    /// </summary>
    private async void AiDownload_Click(object sender, RoutedEventArgs e)
    {
        var selected = _archiveCheckBoxes
            .Where(cb => cb.IsChecked == true)
            .Select(cb => (AiDataArchive)cb.Tag!)
            .ToList();

        if (selected.Count == 0)
        {
            MessageBox.Show("Please select at least one archive.", "No selection", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Uses the same truncating whole-MB count as the load telemetry.
        var totalMB = selected.Sum(a => a.SizeBytes) / (1024 * 1024);
        TelemetryServiceV2.Instance.Track(new TelemetryEvents.StrategyTester.ArchiveDownloadStarted(selected.Count, totalMB));
        AiDownloadBtn.IsEnabled = false;
        AiProgressBar.Visibility = Visibility.Visible;
        AiProgressText.Visibility = Visibility.Visible;

        // Progress<T> posts its callback to the synchronization context captured when it is
        // created, here the UI thread, so it can update controls directly. A null Percent empties
        // the bar, a rate of 2,621,440 bytes per second shows "2.5 MB/s", and the ETA is shown
        // only when Eta has a value.
        var progress = new Progress<DownloadProgress>(p =>
        {
            AiProgressBar.Value = p.Percent ?? 0;
            var mbps = p.BytesPerSecond / (1024.0 * 1024);
            var eta = p.Eta is { } e ? $" — ETA {e:mm\\:ss}" : "";
            AiProgressText.Text = $"{p.Percent:F0}% — {mbps:F1} MB/s{eta}";
        });

        int done = 0;
        foreach (var archive in selected)
        {
            done++;
            // This per-archive label stays until the first progress report for the archive
            // replaces it with percent and speed.
            AiProgressText.Text = $"Downloading {done}/{selected.Count}: {archive.Name}...";
            // The bar is reset so the previous archive's final percentage does not carry over to
            // the next one.
            AiProgressBar.Value = 0;
            try
            {
                // CancellationToken.None means a started download cannot be cancelled from this
                // page.
                await _aiSvc.DownloadAndInstallArchiveAsync(archive, progress, CancellationToken.None);
                archive.IsInstalled = true;
                TelemetryServiceV2.Instance.Track(new TelemetryEvents.StrategyTester.ArchiveDownloaded(archive.Name, archive.SizeBytes / (1024 * 1024)));
            }
            catch (Exception ex)
            {
                TelemetryServiceV2.Instance.Track(new TelemetryEvents.StrategyTester.ArchiveDownloadFailed(archive.Name, ex.GetType().Name));
                MessageBox.Show($"Failed to download {archive.Name}: {ex.Message}", "Download error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        AiProgressBar.Visibility = Visibility.Collapsed;
        AiProgressText.Text = $"Completed — {done} archive(s) installed.";
        AiDownloadBtn.IsEnabled = true;

        // The reload replaces _archives and rebuilds every row, so checkbox states return to the
        // defaults: files not installed are checked, installed ones unchecked.
        await LoadAiArchivesAsync();
    }

    // ── SCALP CRYPTO section (separate pool, crypto-licensed users only) ──

    private void CryptoOpenFolder_Click(object sender, RoutedEventArgs e)
        => OpenFolderInExplorer(_cryptoSvc.TargetDir);

    /// <summary>
    /// Unlike the FX loader, this one hides the whole crypto section first and reveals it only
    /// after authentication, the licence check, a non-empty catalogue and pruning all succeed;
    /// every failure, including any exception, returns quietly with the section still hidden and no
    /// retry button.
    /// </summary>
    private async Task LoadCryptoArchivesAsync()
    {
        CryptoSection.Visibility = Visibility.Collapsed; // hidden until licence check passes
        CryptoArchiveListPanel.Children.Clear();
        CryptoSelectActions.Visibility = Visibility.Collapsed;
        CryptoDownloadBtn.Visibility = Visibility.Collapsed;
        _cryptoCheckBoxes.Clear();
        // A fresh empty list means no code reads the previous catalogue if this load stops early.
        _cryptoArchives = new List<AiDataArchive>();

        // Gate: only users whose plan unlocks SCALP CRYPTO see this section at all.
        var auth = AuthState.Instance;
        if (!auth.IsAuthenticated || string.IsNullOrWhiteSpace(auth.AccessToken))
            return;
        try
        {
            if (!await CryptoDataGate.HasCryptoLicenseAsync()) return;
            // Load the catalogue, then prune installed-file records no longer in it.
            _cryptoArchives = await _cryptoSvc.GetAvailableArchivesAsync();
            if (_cryptoArchives.Count == 0) return;

            // Pruning runs only for a non-empty catalogue, because the count check returns first.
            _cryptoSvc.PruneArchivesMissingFromIndex(_cryptoArchives);
        }
        catch (Exception) { return; }

        // The target path is filled in only on success, just before the section becomes visible.
        CryptoTargetPathText.Text = _cryptoSvc.TargetDir;
        BuildMonthGroups(_cryptoArchives, CryptoArchiveListPanel, _cryptoCheckBoxes,
            onSelectionChanged: UpdateCryptoSelectedSize);
        // This explicit call is needed because the rows' pre-selection happens before their change
        // handlers are attached, so no callback has run yet.
        UpdateCryptoSelectedSize();
        CryptoSelectActions.Visibility = Visibility.Visible;
        CryptoDownloadBtn.Visibility = Visibility.Visible;
        CryptoSection.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Turns the checked crypto rows back into archives through their Tag; used both by the size
    /// label and by the download handler.
    /// </summary>
    private List<AiDataArchive> SelectedCryptoArchives() => _cryptoCheckBoxes
        .Where(cb => cb.IsChecked == true)
        .Select(cb => (AiDataArchive)cb.Tag!)
        .ToList();

    /// <summary>
    /// Example: three checked files totalling 2,147,483,648 bytes show "Selected: 3 file(s) · 2.0
    /// GB", and one file of 314,572,800 bytes shows "Selected: 1 file(s) · 300 MB".
    /// </summary>
    private void UpdateCryptoSelectedSize()
    {
        var sel = SelectedCryptoArchives();
        if (sel.Count == 0)
        {
            CryptoSelectedSizeText.Text = "Nothing selected";
            return;
        }
        long bytes = sel.Sum(a => a.SizeBytes);
        // The 1024L literal makes the threshold a long, the same type as bytes.
        var label = bytes >= 1024L * 1024 * 1024
            ? $"{bytes / (1024.0 * 1024 * 1024):F1} GB"
            : $"{bytes / (1024.0 * 1024):F0} MB";
        CryptoSelectedSizeText.Text = $"Selected: {sel.Count} file(s) · {label}";
    }

    private void CryptoSelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var cb in _cryptoCheckBoxes) cb.IsChecked = true;
    }

    private void CryptoDeselectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var cb in _cryptoCheckBoxes) cb.IsChecked = false;
    }

    /// <summary>
    /// Follows the same steps as AiDownload_Click, except that it sends no telemetry and first
    /// shows the total size of the selection.
    /// </summary>
    private async void CryptoDownload_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedCryptoArchives();
        if (selected.Count == 0)
        {
            MessageBox.Show("Please select at least one archive.", "No selection", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Truncated whole mebibytes, e.g. 1,500,000,000 bytes shows 1430 MB.
        long totalMB = selected.Sum(a => a.SizeBytes) / (1024 * 1024);
        CryptoDownloadBtn.IsEnabled = false;
        CryptoProgressBar.Visibility = Visibility.Visible;
        CryptoProgressText.Visibility = Visibility.Visible;
        // The per-archive label in the loop below replaces this total as soon as the first
        // download starts.
        CryptoProgressText.Text = $"Downloading {selected.Count} archive(s) — {totalMB} MB total…";

        var progress = new Progress<DownloadProgress>(p =>
        {
            CryptoProgressBar.Value = p.Percent ?? 0;
            var mbps = p.BytesPerSecond / (1024.0 * 1024);
            var eta = p.Eta is { } e ? $" — ETA {e:mm\\:ss}" : "";
            CryptoProgressText.Text = $"{p.Percent:F0}% — {mbps:F1} MB/s{eta}";
        });

        int done = 0;
        foreach (var archive in selected)
        {
            done++;
            CryptoProgressText.Text = $"Downloading {done}/{selected.Count}: {archive.Name}...";
            CryptoProgressBar.Value = 0;
            try
            {
                await _cryptoSvc.DownloadAndInstallArchiveAsync(archive, progress, CancellationToken.None);
                archive.IsInstalled = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Failed to download {archive.Name}: {ex.Message}",
                    "Download error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        CryptoProgressBar.Visibility = Visibility.Collapsed;
        CryptoProgressText.Text = $"Completed — {done} archive(s) installed.";
        CryptoDownloadBtn.IsEnabled = true;
        // The reload reruns the licence check, so if it no longer passes, the section hides after
        // the download.
        await LoadCryptoArchivesAsync();
    }

    // ── Auto-download ─────────────────────────────────────────────

    private void AutoDownloadToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressAutoToggleEvent) return;

        // The handler reads the final state rather than the event type, so one handler serves both
        // checking and unchecking.
        var enabled = AutoDownloadToggle.IsChecked == true;
        if (enabled)
        {
            // Explicit consent gate: never enable auto-download without an affirmative
            // confirmation stating the number and size of files that would be downloaded.
            var pending = _archives.Where(a => !a.IsInstalled).ToList();
            // Pending counts come from the FX list (_archives) only, not the crypto pool; if the
            // FX list has not loaded or failed to load, the dialog is shown with zero files and
            // zero bytes. If the user declines, the toggle goes back to off under the suppress
            // flag, so this handler does not run again for the revert and nothing is saved.
            if (!AutoDownloadConsent.Confirm(Window.GetWindow(this), pending.Count, pending.Sum(a => a.SizeBytes)))
            {
                _suppressAutoToggleEvent = true;
                AutoDownloadToggle.IsChecked = false;
                _suppressAutoToggleEvent = false;
                return;
            }
        }

        // Settings are read again from storage rather than reusing a copy, so only the enabled
        // flag changes and values such as LastCheckUtc stay as they were last saved.
        var settings = StrategyTesterSettings.Load();
        settings.AutoDownloadEnabled = enabled;
        settings.Save();
        TelemetryServiceV2.Instance.Track(new TelemetryEvents.StrategyTester.AutoDownloadToggled(settings.AutoDownloadEnabled));

        UpdateAutoDownloadStatus(settings);

        // This runs after UpdateAutoDownloadStatus, so the "Checking" text replaces the status
        // just drawn until OnAutoSyncCompleted redraws it; turning the toggle off only saves the
        // setting and redraws.
        if (enabled)
        {
            AutoDownloadStatus.Text = "Checking for new data…";
            AutoDownloadService.Instance.RequestSync("toggle_on", true);
        }
    }

    /// <summary>
    /// Builds the status line from two parts: an optional "Data up to" date taken from the
    /// installed FX archives, and either the age of the last check or a note that no check has run
    /// yet.
    /// </summary>
    private void UpdateAutoDownloadStatus(StrategyTesterSettings settings)
    {
        if (!settings.AutoDownloadEnabled)
        {
            AutoDownloadStatus.Text = "Auto-download disabled";
            return;
        }

        // "Data up to" = newest installed date in the current archive list.
        var latest = _archives
            .Where(a => a.IsInstalled && !string.IsNullOrWhiteSpace(a.Date))
            .Select(a => a.Date)
            .OrderByDescending(d => d, StringComparer.Ordinal)
            .FirstOrDefault() ?? "";
        // latest is the ordinally greatest Date among installed archives with a date; that matches
        // the newest date only when dates are written with fixed-width fields, year first. It is
        // empty before the list loads or when nothing is installed, and then the "Data up to"
        // prefix is left out.
        var dataUpTo = latest.Length > 0 ? $"Data up to {latest}  ·  " : "";

        if (settings.LastCheckUtc is { } last)
        {
            // Examples: 40 seconds ago shows "checked just now", 25 minutes shows "checked 25 min
            // ago", and 150 minutes shows "checked 2.5 h ago"; longer gaps stay in hours, so two
            // days shows "checked 48.0 h ago".
            var ago = DateTime.UtcNow - last;
            var label = ago.TotalMinutes < 1 ? "checked just now"
                      : ago.TotalHours < 1 ? $"checked {ago.TotalMinutes:F0} min ago"
                      : $"checked {ago.TotalHours:F1} h ago";
            AutoDownloadStatus.Text = dataUpTo + label;
        }
        else
        {
            // LastCheckUtc is null until a first check has been recorded in settings.
            AutoDownloadStatus.Text = dataUpTo + "enabled — will check shortly";
        }
    }

    // ── Set Files section ─────────────────────────────────────────

    private async Task LoadSetsAsync()
    {
        // Same reset, login gate, fetch and build steps as the FX loader; it also clears and hides
        // the result panel from an earlier install and keeps the terminal picker and install
        // button hidden until a non-empty catalogue is shown.
        SetsLoadingText.Text = "Loading available set files...";
        SetsLoadingText.Visibility = Visibility.Visible;
        SetsRetryBtn.Visibility = Visibility.Collapsed;
        SetsListPanel.Children.Clear();
        SetsTerminalPanel.Visibility = Visibility.Collapsed;
        SetsInstallBtn.Visibility = Visibility.Collapsed;
        SetsResultPanel.Visibility = Visibility.Collapsed;
        SetsResultPanel.Children.Clear();
        _setCheckBoxes.Clear();

        var auth = AuthState.Instance;
        if (!auth.IsAuthenticated || string.IsNullOrWhiteSpace(auth.AccessToken))
        {
            SetsLoadingText.Text = "Please log in to access set files.";
            SetsRetryBtn.Visibility = Visibility.Visible;
            return;
        }

        try
        {
            _sets = await _setSvc.BrowseSetsAsync();
        }
        catch (Exception ex)
        {
            SetsLoadingText.Text = "Failed to load set files: " + ex.Message;
            SetsRetryBtn.Visibility = Visibility.Visible;
            return;
        }

        SetsLoadingText.Visibility = Visibility.Collapsed;
        if (_sets.Count == 0)
        {
            SetsLoadingText.Text = "No set files available.";
            SetsLoadingText.Visibility = Visibility.Visible;
            SetsRetryBtn.Visibility = Visibility.Visible;
            return;
        }

        TelemetryServiceV2.Instance.Track(new TelemetryEvents.StrategyTester.SetsLoaded(_sets.Count));
        BuildBotGroups();
        SetsTerminalPanel.Visibility = Visibility.Visible;
        SetsInstallBtn.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Builds one card per expert name in alphabetical order; inside each card there is a
    /// sub-header per SetType (upper-cased) and one checkbox row per set, ordered by DisplaySymbol.
    /// Every row starts checked, so pressing Install without changes installs the whole catalogue
    /// into the chosen terminal.
    /// </summary>
    private void BuildBotGroups()
    {
        foreach (var botGroup in _sets.GroupBy(s => s.ExpertName).OrderBy(g => g.Key))
        {
            var expertName = botGroup.Key;

            // Each card gets its own background brush, unlike the shared static brushes used for
            // text.
            var botBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xF8, 0xFA, 0xFC)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 0, 0, 12)
            };

            var botPanel = new StackPanel();

            // Bot header with guide link
            var botHeaderPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 8)
            };
            botHeaderPanel.Children.Add(new TextBlock
            {
                Text = expertName,
                FontSize = 14, FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("DarkBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            });

            // The expert name travels in the button's Tag; both guide handlers look it up in
            // ExpertToProductId and do nothing for a name that is not in the map.
            var botGuideBtn = new Button
            {
                Content = "Strategy Tester Guide",
                Style = (Style)FindResource("LinkBtn"),
                FontSize = 11,
                Tag = expertName,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            botGuideBtn.Click += BotStrategyTesterGuide_Click;
            botHeaderPanel.Children.Add(botGuideBtn);

            var presetsGuideBtn = new Button
            {
                Content = "Presets Guide",
                Style = (Style)FindResource("LinkBtn"),
                FontSize = 11,
                Tag = expertName,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 16, 0)
            };
            presetsGuideBtn.Click += BotGuide_Click;
            botHeaderPanel.Children.Add(presetsGuideBtn);

            // Select/Deselect buttons for this bot's sets
            var groupCheckBoxes = new List<CheckBox>();
            // The select and deselect lambdas capture groupCheckBoxes, which is filled later in
            // this loop, so these buttons act only on this expert's rows, while _setCheckBoxes
            // collects the rows of every expert for install.
            var selectBtn = new Button
            {
                Content = "Select All",
                Style = (Style)FindResource("LinkBtn"),
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            var deselectBtn = new Button
            {
                Content = "Deselect All",
                Style = (Style)FindResource("LinkBtn"),
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            selectBtn.Click += (_, _) => { foreach (var cb in groupCheckBoxes) cb.IsChecked = true; };
            deselectBtn.Click += (_, _) => { foreach (var cb in groupCheckBoxes) cb.IsChecked = false; };
            botHeaderPanel.Children.Add(selectBtn);
            botHeaderPanel.Children.Add(deselectBtn);

            botPanel.Children.Add(botHeaderPanel);

            // Sets by type within this bot
            foreach (var typeGroup in botGroup.GroupBy(s => s.SetType).OrderBy(g => g.Key))
            {
                var typeLabel = new Border
                {
                    Background = SubHeaderBg,
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(8, 3, 8, 3),
                    Margin = new Thickness(0, 6, 0, 4)
                };
                // ToUpperInvariant gives the same header text whatever the current culture is.
                typeLabel.Child = new TextBlock
                {
                    Text = typeGroup.Key.ToUpperInvariant(),
                    FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = MutedBrush_Static,
                    VerticalAlignment = VerticalAlignment.Center
                };
                botPanel.Children.Add(typeLabel);

                foreach (var set in typeGroup.OrderBy(s => s.DisplaySymbol))
                {
                    var cb = new CheckBox
                    {
                        Tag = set,
                        IsChecked = true,
                        Margin = new Thickness(0, 1, 0, 1)
                    };

                    var grid = new Grid();
                    // Columns are symbol, version, profit factor, drawdown and trades; a missing
                    // metric leaves its cell empty while the fixed widths keep the other columns
                    // aligned.
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    var symbolBlock = new TextBlock { Text = set.DisplaySymbol, FontSize = 12, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center };
                    Grid.SetColumn(symbolBlock, 0);
                    grid.Children.Add(symbolBlock);

                    var verBlock = new TextBlock { Text = $"v{set.Version}", FontSize = 11, Foreground = MutedBrush_Static, VerticalAlignment = VerticalAlignment.Center };
                    Grid.SetColumn(verBlock, 1);
                    grid.Children.Add(verBlock);

                    if (set.BacktestProfitFactor.HasValue)
                    {
                        // Two decimals for the profit factor, e.g. 1.456 shows "PF 1.46"; drawdown
                        // below uses one decimal, so 12.34 shows "DD 12.3%".
                        var pfBlock = new TextBlock { Text = $"PF {set.BacktestProfitFactor:F2}", FontSize = 11, Foreground = MutedBrush_Static, VerticalAlignment = VerticalAlignment.Center };
                        Grid.SetColumn(pfBlock, 2);
                        grid.Children.Add(pfBlock);
                    }

                    if (set.BacktestMaxDrawdownPct.HasValue)
                    {
                        var ddBlock = new TextBlock { Text = $"DD {set.BacktestMaxDrawdownPct:F1}%", FontSize = 11, Foreground = MutedBrush_Static, VerticalAlignment = VerticalAlignment.Center };
                        Grid.SetColumn(ddBlock, 3);
                        grid.Children.Add(ddBlock);
                    }

                    if (set.BacktestTotalTrades.HasValue)
                    {
                        var tradesBlock = new TextBlock { Text = $"{set.BacktestTotalTrades} trades", FontSize = 11, Foreground = MutedBrush_Static, VerticalAlignment = VerticalAlignment.Center };
                        Grid.SetColumn(tradesBlock, 4);
                        grid.Children.Add(tradesBlock);
                    }

                    cb.Content = grid;
                    groupCheckBoxes.Add(cb);
                    _setCheckBoxes.Add(cb);
                    botPanel.Children.Add(cb);
                }
            }

            botBorder.Child = botPanel;
            SetsListPanel.Children.Add(botBorder);
        }
    }

    /// <summary>
    /// Opens the strategy-tester guide for the expert whose name is in the clicked button's Tag,
    /// returning quietly for a non-string Tag or an unmapped name.
    /// </summary>
    private void BotStrategyTesterGuide_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string expertName }) return;
        if (!ExpertToProductId.TryGetValue(expertName, out var productId)) return;
        var url = UrlConfig.ProductGuideUrl(productId, "strategy-tester");
        DocViewerWindow.OpenOrFallback(expertName + " — Strategy Tester Guide", url, Window.GetWindow(this)!);
    }

    /// <summary>
    /// Opens the "presets" guide page for the expert in the button's Tag, with the same quiet
    /// return for unknown names.
    /// </summary>
    private void BotGuide_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string expertName }) return;
        if (!ExpertToProductId.TryGetValue(expertName, out var productId)) return;
        var url = UrlConfig.ProductGuideUrl(productId, "presets");
        DocViewerWindow.OpenOrFallback(expertName + " — Presets Guide", url, Window.GetWindow(this)!);
    }

    /// <summary>
    /// Each combo item carries its Mt5TerminalInstance in Tag and the first one is selected
    /// automatically; when no terminal is found the combo stays empty and SetsInstall_Click stops
    /// at its terminal check.
    /// </summary>
    private void LoadTerminals()
    {
        _terminals = _discovery.FindTerminals();
        SetsTerminalCombo.Items.Clear();
        foreach (var t in _terminals)
        {
            SetsTerminalCombo.Items.Add(new ComboBoxItem
            {
                Content = t.DisplayName,
                Tag = t
            });
        }
        if (SetsTerminalCombo.Items.Count > 0)
            SetsTerminalCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// Retry reloads only the catalogue; terminals found at page load are kept.
    /// </summary>
    private async void SetsRetry_Click(object sender, RoutedEventArgs e)
        => await LoadSetsAsync();

    /// <summary>
    /// Collects the checked sets, requires a terminal in the combo, then for each set downloads it
    /// to a local file and installs it into that one terminal, collecting the returned paths. A
    /// failed set shows a warning and the loop continues with the next.
    /// </summary>
    private async void SetsInstall_Click(object sender, RoutedEventArgs e)
    {
        var selected = _setCheckBoxes
            .Where(cb => cb.IsChecked == true)
            .Select(cb => (SetCatalogEntry)cb.Tag!)
            .ToList();

        if (selected.Count == 0)
        {
            MessageBox.Show("Please select at least one set file.", "No selection", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (SetsTerminalCombo.SelectedItem is not ComboBoxItem { Tag: Mt5TerminalInstance terminal })
        {
            MessageBox.Show("Please select a terminal.", "No terminal", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        SetsInstallBtn.IsEnabled = false;
        SetsProgressText.Visibility = Visibility.Visible;
        SetsResultPanel.Visibility = Visibility.Collapsed;
        SetsResultPanel.Children.Clear();

        var allPaths = new List<string>();
        int done = 0;
        foreach (var set in selected)
        {
            done++;
            SetsProgressText.Text = $"Downloading {done}/{selected.Count}: {set.SetType} {set.DisplaySymbol}...";
            try
            {
                var (localPath, zipFilename) = await _setSvc.DownloadSetFileAsync(set.Id);
                // The collection expression passes only the selected terminal, even though the
                // call accepts a collection.
                var paths = _setSvc.InstallSetToTerminals(localPath, zipFilename, set.ExpertName, [terminal]);
                allPaths.AddRange(paths);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed: {set.SetType} {set.DisplaySymbol}: {ex.Message}",
                                "Install error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        SetsProgressText.Visibility = Visibility.Collapsed;
        SetsInstallBtn.IsEnabled = true;

        // The result panel appears only if at least one path came back; if every set failed, it
        // stays hidden and empty.
        if (allPaths.Count > 0)
            BuildInstallResult(allPaths, terminal);
    }

    /// <summary>
    /// Groups the installed paths by their folder and adds one row per folder showing an expert
    /// name, the file count, an Open Folder link and a shortened path.
    /// </summary>
    private void BuildInstallResult(List<string> paths, Mt5TerminalInstance terminal)
    {
        SetsResultPanel.Children.Clear();

        SetsResultPanel.Children.Add(new TextBlock
        {
            Text = $"✓ Installed {paths.Count} set file(s) successfully",
            FontSize = 13,
            FontWeight = FontWeights.Medium,
            Foreground = (Brush)FindResource("SuccessBrush"),
            Margin = new Thickness(0, 0, 0, 10)
        });

        // Group by bot folder
        var groups = paths.GroupBy(p => Path.GetDirectoryName(p) ?? "").OrderBy(g => g.Key);
        // Paths whose GetDirectoryName result is null fall into a single group keyed by the empty
        // string.
        foreach (var folderGroup in groups)
        {
            var folder = folderGroup.Key;
            var count = folderGroup.Count();

            // Show relative path instead of absolute
            var relativeFolderIdx = folder.IndexOf("MQL5\\Presets", StringComparison.OrdinalIgnoreCase);
            // For a folder ending in "MQL5\Presets\SomeBot", only "MQL5\Presets\SomeBot" is shown;
            // the search is case-insensitive but uses backslashes, so a folder without that
            // segment shows its full path.
            var relativeFolder = relativeFolderIdx >= 0 ? folder[relativeFolderIdx..] : folder;

            // Find bot display name from folder name
            var botKey = Path.GetFileName(folder);
            // Takes the first dictionary key that contains the folder's last segment, ignoring
            // case; when none matches, FirstOrDefault returns a default pair whose Key is null, so
            // ?? falls back to the folder name itself.
            var botName = ExpertToProductId.FirstOrDefault(kv => kv.Key.Contains(botKey, StringComparison.OrdinalIgnoreCase)).Key ?? botKey;

            var itemPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };

            var topRow = new StackPanel { Orientation = Orientation.Horizontal };
            topRow.Children.Add(new TextBlock
            {
                Text = $"{botName} — {count} file(s)",
                FontSize = 12, FontWeight = FontWeights.Medium,
                Foreground = (Brush)FindResource("DarkBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            });

            var openBtn = new Button
            {
                Content = "Open Folder",
                Style = (Style)FindResource("LinkBtn"),
                FontSize = 11,
                Tag = folder,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The lambda captures this group's folder, so each Open Folder link opens its own
            // folder.
            openBtn.Click += (_, _) => OpenFolderInExplorer(folder);
            topRow.Children.Add(openBtn);

            itemPanel.Children.Add(topRow);
            itemPanel.Children.Add(new TextBlock
            {
                Text = relativeFolder, FontSize = 11,
                Foreground = MutedBrush_Static,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            });

            SetsResultPanel.Children.Add(itemPanel);
        }

        SetsResultPanel.Visibility = Visibility.Visible;
    }
}
