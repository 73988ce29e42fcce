/*
 * Lists the detected terminals on the finish step with buttons that open or restart each one,
 * shows a strategy tester how-to, and downloads AI data archives, all inside the wizard page. It
 * also prepares the portable configuration step: broker server, cloud set, depth, money
 * management, risk and an admin-only broker lookup. Portable installs keyed by terminal hash are
 * launched and stopped through PortableInstallService. Every other terminal is launched only from
 * an executable that discovery matched exactly. Shared flags coordinate the async work with the
 * UI: _suppressAiAutoCheckEvent, _aiInstallRunning and _step1cRiskPrefilled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using RalsaVex.Desktop.Models;
using RalsaVex.Desktop.Services;
using RalsaVex.Desktop.Services.Telemetry;
using MessageBox = System.Windows.MessageBox;
using Page = System.Windows.Controls.Page;
using Panel = System.Windows.Controls.Panel;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using Image = System.Windows.Controls.Image;
using TextBox = System.Windows.Controls.TextBox;

namespace RalsaVex.Desktop.Views;

public partial class InstallWizardPage : Page
{
    /// <summary>
    /// Rebuilds the rows from scratch, using _installTerminals when it has entries and otherwise a
    /// fresh _discovery scan; with no terminals the panel is collapsed and no rows are added.
    /// </summary>
    private void BuildTerminalsList()
    {
        // Clearing first keeps repeated calls from stacking duplicate rows.
        Step4_TerminalsList.Children.Clear();
        IReadOnlyList<Mt5TerminalInstance> terminals = _installTerminals.Count > 0
            ? _installTerminals
            : _discovery.FindTerminals();
        if (terminals.Count == 0)
        {
            Step4_TerminalsPanel.Visibility = Visibility.Collapsed;
            return;
        }
        Step4_TerminalsPanel.Visibility = Visibility.Visible;

        foreach (Mt5TerminalInstance terminal in terminals)
        {
            // Each row is a rounded border around a three-column grid: the name takes the
            // remaining width (Star) and the two buttons take only what they need (Auto).
            Border row = new()
            {
                Background = new SolidColorBrush(Color.FromRgb(0xF8, 0xFA, 0xFC)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 6),
            };

            Grid grid = new();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Long names are cut with an ellipsis, so the star column never pushes the buttons out
            // of view.
            TextBlock label = new()
            {
                Text = terminal.DisplayName,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)FindResource("DarkBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);

            // Tag carries the terminal instance because one shared handler serves every row and
            // reads the clicked terminal back from it.
            Button openBtn = new()
            {
                Content = "Open MT5",
                Style = (Style)FindResource("SecondaryBtn"),
                FontSize = 11,
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(8, 0, 0, 0),
                Tag = terminal,
            };
            openBtn.Click += OpenMt5_Click;
            Grid.SetColumn(openBtn, 1);
            grid.Children.Add(openBtn);

            Button restartBtn = new()
            {
                Content = "Restart MT5",
                Style = (Style)FindResource("SecondaryBtn"),
                FontSize = 11,
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(6, 0, 0, 0),
                Tag = terminal,
            };
            restartBtn.Click += RestartMt5_Click;
            Grid.SetColumn(restartBtn, 2);
            grid.Children.Add(restartBtn);

            row.Child = grid;
            Step4_TerminalsList.Children.Add(row);
        }
    }

    /// <summary>
    /// Returns a path only when discovery reports an exact match for this terminal. A missing
    /// executable or a non-exact fallback shows a warning and returns null, so callers only check
    /// for null and stop instead of starting another installation's executable.
    /// </summary>
    private static string? ResolveExactTerminalExe(Mt5TerminalInstance terminal)
    {
        string? exe = Mt5DiscoveryService.ResolveTerminalExe(terminal, out bool exactMatch);
        if (exe is null)
        {
            MessageBox.Show("Could not find MetaTrader 5 executable.", "Error",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        if (!exactMatch)
        {
            MessageBox.Show(
                "This terminal's own executable was not found — its installation may have been moved or removed. "
                + "To avoid opening a different terminal, please start it manually.",
                "MetaTrader 5", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        return exe;
    }

    /// <summary>
    /// Portable targets launch through PortableInstallService; other terminals launch their exactly
    /// resolved executable. Launch errors appear in a message box rather than escaping the event
    /// handler.
    /// </summary>
    private void OpenMt5_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not Mt5TerminalInstance terminal)
        {
            return;
        }
        if (_portableTargets.TryGetValue(terminal.Hash, out PortableInstance? inst))
        {
            try
            {
                PortableInstallService.LaunchPortable(inst);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return;
        }

        string? exe = ResolveExactTerminalExe(terminal);
        if (exe is null)
        {
            return;
        }
        try
        {
            // UseShellExecute lets the shell start the executable as though it had been opened
            // from Explorer.
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The button stays disabled during the restart so a second click cannot overlap it, and each
    /// finally block re-enables it after success or failure.
    /// </summary>
    private async void RestartMt5_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not Mt5TerminalInstance terminal)
        {
            return;
        }

        // A per-terminal portable install (keyed by terminal hash) restarts via
        // PortableInstallService instead of path-based process matching.
        if (_portableTargets.TryGetValue(terminal.Hash, out PortableInstance? inst))
        {
            btn.IsEnabled = false;
            try
            {
                PortableInstallService.StopPortable(inst);
                // The 1.5 s pause between stop and launch gives the portable instance time to exit
                // before it starts again.
                await System.Threading.Tasks.Task.Delay(1500);
                PortableInstallService.LaunchPortable(inst);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btn.IsEnabled = true;
            }
            return;
        }

        // Non-portable terminals use the same exact-match resolution as Open, so a restart never
        // targets a guessed executable.
        string? exe = ResolveExactTerminalExe(terminal);
        if (exe is null)
        {
            return;
        }

        btn.IsEnabled = false;
        try
        {
            // GetProcessesByName expects the name without extension; for example, "C:\T\app.exe"
            // becomes "app", which can match many installs, hence the full-path check below.
            string processName = Path.GetFileNameWithoutExtension(exe);
            foreach (Process proc in Process.GetProcessesByName(processName))
            {
                try
                {
                    // Only touch processes actually running THIS installation's
                    // executable — never a different broker's terminal with the
                    // same file name.
                    if (string.Equals(proc.MainModule?.FileName, exe, StringComparison.OrdinalIgnoreCase))
                    {
                        // Asks the window to close first so the terminal can shut down normally,
                        // and kills the process only if it is still running after 3 s.
                        proc.CloseMainWindow();
                        if (!proc.WaitForExit(3000))
                        {
                            proc.Kill();
                        }
                    }
                }
                catch
                {
                    // Process may have already exited or be inaccessible — fine.
                }
                finally
                {
                    // Every Process returned by the lookup is disposed, including those skipped by
                    // the path check.
                    proc.Dispose();
                }
            }

            // The short pause before relaunch gives the closed processes time to exit before the
            // executable starts again.
            await System.Threading.Tasks.Task.Delay(500);
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            btn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Joins the steps with " · " and a final period. For example, pairs EURUSD and GBPUSD with no
    /// timeframes give "Open MT5 → … · symbol: EURUSD, GBPUSD.". It then resets the AI row to its
    /// initial state and syncs the checkbox with the saved setting.
    /// </summary>
    private void PrepareTesterChecklist()
    {
        string expertDisplay = GetTesterExpertDisplayPath();
        var steps = new List<string>
        {
            $"Open MT5 → View → Strategy Tester → choose “{expertDisplay}” as the Expert Advisor",
        };
        if (_product.TradingPairs is { Count: > 0 })
        {
            steps.Add($"symbol: {string.Join(", ", _product.TradingPairs)}");
        }
        if (_product.Timeframes is { Count: > 0 })
        {
            steps.Add($"timeframe: {string.Join(", ", _product.Timeframes)}");
        }
        Step4_TesterHowToText.Text = string.Join(" · ", steps) + ".";

        Step4_AiStepMark.Text = "1.";
        Step4_AiActionRow.Visibility = Visibility.Visible;
        Step4_AiProgressPanel.Visibility = Visibility.Collapsed;
        Step4_AiDoneText.Visibility = Visibility.Collapsed;
        Step4_AiErrorText.Visibility = Visibility.Collapsed;
        // The suppress flag brackets this programmatic IsChecked change so Step4_AiAuto_Changed
        // ignores it and neither asks for consent nor saves again.
        _suppressAiAutoCheckEvent = true;
        Step4_AiAutoCheck.IsChecked = StrategyTesterSettings.Load().AutoDownloadEnabled;
        _suppressAiAutoCheckEvent = false;
        // Fire-and-forget; it may later switch the mark to ✓ if data is already on disk.
        _ = UpdateAiChecklistStateAsync();
    }

    /// <summary>
    /// Turning the option on requires consent. A refusal reverts the checkbox under the suppress
    /// flag so the revert does not re-enter this handler. Accepted changes are saved and tracked,
    /// and enabling also forces an immediate sync.
    /// </summary>
    private void Step4_AiAuto_Changed(object? sender, RoutedEventArgs e)
    {
        if (_suppressAiAutoCheckEvent)
        {
            return;
        }

        bool enabled = Step4_AiAutoCheck.IsChecked == true;
        if (enabled && !AutoDownloadConsent.Confirm(Window.GetWindow(this)))
        {
            _suppressAiAutoCheckEvent = true;
            Step4_AiAutoCheck.IsChecked = false;
            _suppressAiAutoCheckEvent = false;
            return;
        }

        var settings = StrategyTesterSettings.Load();
        settings.AutoDownloadEnabled = enabled;
        settings.Save();
        TelemetryServiceV2.Instance.Track(new TelemetryEvents.StrategyTester.AutoDownloadToggled(enabled));

        if (enabled)
        {
            AutoDownloadService.Instance.RequestSync("wizard_enable", force: true);
        }
    }

    /// <summary>
    /// The tester path of the selected product, relative to the Experts folder
    /// (e.g. "EASY Bots\EASY_GBP_AUD_M15"), with the "Strategy Tester" subfolder
    /// added when the selected mode is a tester mode.
    /// </summary>
    private string GetTesterExpertDisplayPath()
    {
        // The file name is ExpertPath without its extension, or the product name when ExpertPath
        // is blank.
        string fileName = !string.IsNullOrWhiteSpace(_product.ExpertPath)
            ? Path.GetFileNameWithoutExtension(_product.ExpertPath)
            : _product.Name;
        // Only the directory part of ExpertPath is used here. An empty or missing ExpertPath
        // leaves it empty, so it falls through to the "EASY Bots" default below.
        // Relative to the Experts folder (never an absolute path).
        string baseFolder = string.IsNullOrWhiteSpace(_product.ExpertPath)
            ? ""
            : Path.GetDirectoryName(_product.ExpertPath) ?? "";
        // Strips a leading "Experts\" (8 characters) so the result is relative: "Experts\Foo\Bar"
        // becomes "Foo\Bar", and a bare "Experts" becomes empty and takes the default.
        if (baseFolder.StartsWith("Experts\\", StringComparison.OrdinalIgnoreCase))
        {
            baseFolder = baseFolder[8..];
        }
        else if (baseFolder.Equals("Experts", StringComparison.OrdinalIgnoreCase))
        {
            baseFolder = "";
        }
        if (string.IsNullOrEmpty(baseFolder))
        {
            baseFolder = "EASY Bots";
        }

        // A null _selectedMode makes the comparison null rather than true, so no tester subfolder
        // is added.
        if (_selectedMode?.Id.Contains("tester", StringComparison.OrdinalIgnoreCase) == true)
        {
            baseFolder = Path.Combine(baseFolder, "Strategy Tester");
        }

        // For example, ExpertPath "Experts\A\B.ex5" in a mode whose id contains "tester" yields
        // "A\Strategy Tester\B".
        return Path.Combine(baseFolder, fileName);
    }

    /// <summary>Cryptology products use the Crypto endpoint; every other product stays on Fx.</summary>
    private IAiArchiveService CreateAiDataService()
    {
        // The null-conditional chain treats a missing product or id as non-crypto.
        bool cryptocurrency = _product?.Id?.StartsWith("cryptology", StringComparison.OrdinalIgnoreCase) == true;
        Services.AiDataGroup group = cryptocurrency
            ? Services.AiDataGroup.Crypto
            : Services.AiDataGroup.Fx;
        return new AiDataApiService(group);
    }

    /// <summary>
    /// Checks off the UI thread whether the AI data folder exists and has any entry; any exception
    /// counts as not installed.
    /// </summary>
    private async System.Threading.Tasks.Task UpdateAiChecklistStateAsync()
    {
        bool installed = await System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                string targetDir = CreateAiDataService().TargetDir;
                return Directory.Exists(targetDir) && Directory.EnumerateFileSystemEntries(targetDir).Any();
            }
            catch
            {
                return false;
            }
        });
        // The result is applied only if the wizard is still on Finish and no download is running,
        // because the await may resume after either has changed.
        if (!installed || _currentStep != WizardStep.Finish || _aiInstallRunning)
        {
            return;
        }
        Step4_AiStepMark.Text = "✓";
        Step4_AiDoneText.Text = "✅ AI data is already installed on this computer.";
        Step4_AiDoneText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// _aiInstallRunning blocks re-entry. An unsigned user gets a modal login, and if still not
    /// signed in afterwards an error shows and nothing starts.
    /// </summary>
    private async void Step4_AiDownload_Click(object? sender, RoutedEventArgs e)
    {
        if (_aiInstallRunning)
        {
            return;
        }

        if (!AuthState.Instance.IsAuthenticated)
        {
            new RalsaVex.Desktop.Auth.LoginWindow { Owner = Window.GetWindow(this) }.ShowDialog();
            if (!AuthState.Instance.IsAuthenticated)
            {
                Step4_AiErrorText.Text = "Sign in to download AI data.";
                Step4_AiErrorText.Visibility = Visibility.Visible;
                return;
            }
        }

        // The UI switches to its in-progress state before the first await, so the disabled button
        // and the flag already cover the whole download.
        _aiInstallRunning = true;
        Step4_AiDownloadBtn.IsEnabled = false;
        Step4_AiErrorText.Visibility = Visibility.Collapsed;
        Step4_AiDoneText.Visibility = Visibility.Collapsed;
        Step4_AiProgressPanel.Visibility = Visibility.Visible;
        Step4_AiProgressBar.Value = 0;
        Step4_AiProgressText.Text = "Loading archive list…";

        try
        {
            IAiArchiveService api = CreateAiDataService();
            List<AiDataArchive> archives = await api.GetAvailableArchivesAsync();
            if (archives.Count == 0)
            {
                // An empty list is thrown as an error so it reaches the catch block and its
                // message is shown.
                throw new InvalidOperationException("No AI data archives are available yet. Please try again later.");
            }
            // Only archives not yet installed are downloaded; if none are pending, the step is
            // marked done at once using the full list.
            List<AiDataArchive> pending = archives.Where(a => !a.IsInstalled).ToList();
            if (pending.Count == 0)
            {
                Step4_AiProgressPanel.Visibility = Visibility.Collapsed;
                MarkAiChecklistDone(archives);
                return;
            }

            // Integer division gives whole MiB: 2,621,440 bytes in total gives 2,621,440 /
            // 1,048,576 = 2.
            long pendingMb = pending.Sum(a => a.SizeBytes) / (1024 * 1024);
            TelemetryServiceV2.Instance.Track(new TelemetryEvents.StrategyTester.ArchiveDownloadStarted(pending.Count, pendingMb));
            for (int i = 0; i < pending.Count; i++)
            {
                AiDataArchive archive = pending[i];
                // idx is copied per iteration so each progress callback shows its own archive
                // number.
                int idx = i + 1;
                Step4_AiProgressBar.Value = 0;
                Step4_AiProgressText.Text = $"Archive {idx}/{pending.Count} ({archive.SizeDisplay})…";

                // A Progress<T> created on the UI thread posts callbacks back to that thread, so
                // the lambda may update controls; reports without a percentage are ignored.
                var progress = new Progress<DownloadProgress>(p =>
                {
                    if (p.Percent is double pct)
                    {
                        Step4_AiProgressBar.Value = pct;
                        Step4_AiProgressText.Text = $"Archive {idx}/{pending.Count} ({archive.SizeDisplay}) — {pct:F0}%";
                    }
                });

                // Archives download one at a time; an exception ends the loop, later archives are
                // not attempted, and control passes to the catch block.
                await api.DownloadAndInstallArchiveAsync(archive, progress, System.Threading.CancellationToken.None);
                TelemetryServiceV2.Instance.Track(new TelemetryEvents.StrategyTester.ArchiveDownloaded(archive.Name, archive.SizeBytes / (1024 * 1024)));
            }

            Step4_AiProgressPanel.Visibility = Visibility.Collapsed;
            MarkAiChecklistDone(archives);
        }
        catch (Exception ex)
        {
            // Telemetry records only the exception type name, tagged with the wizard-finish
            // source.
            TelemetryServiceV2.Instance.Track(new TelemetryEvents.StrategyTester.ArchiveDownloadFailed("wizard_finish", ex.GetType().Name));
            Step4_AiProgressPanel.Visibility = Visibility.Collapsed;
            Step4_AiErrorText.Text = "Download failed: " + ex.Message;
            Step4_AiErrorText.Visibility = Visibility.Visible;
        }
        finally
        {
            // The finally block releases the guard and the button on every path, including the
            // early return when nothing is pending.
            _aiInstallRunning = false;
            Step4_AiDownloadBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Dates are sorted ordinally, so first and last span earliest to latest when they use a
    /// sortable format such as yyyy-MM-dd; the count includes archives without dates.
    /// </summary>
    private void MarkAiChecklistDone(IReadOnlyList<AiDataArchive> archives)
    {
        Step4_AiStepMark.Text = "✓";
        var dates = archives.Select(a => a.Date).Where(d => !string.IsNullOrWhiteSpace(d)).OrderBy(d => d, StringComparer.Ordinal).ToList();
        Step4_AiDoneText.Text = dates.Count > 0
            ? $"✅ AI data installed — {archives.Count} archive(s), {dates.First()} → {dates.Last()}."
            : "✅ AI data installed.";
        Step4_AiDoneText.Visibility = Visibility.Visible;
    }

    private void Step4_StrategyTesterGuide_Click(object? sender, RoutedEventArgs e)
    {
        string url = UrlConfig.ProductGuideUrl(_product.Id, "strategy-tester");
        Dialogs.DocViewerWindow.OpenOrFallback("Strategy Tester Guide", url, Window.GetWindow(this));
    }

    private void Step4_ChooseMonths_Click(object? sender, RoutedEventArgs e)
    {
        // Navigation happens only when the page is hosted in MainWindow; otherwise the click does
        // nothing.
        if (Window.GetWindow(this) is MainWindow main)
        {
            main.NavigateTo("StrategyTester");
        }
    }

    private void Step4_OpenPortableInstalls_Click(object? sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow main)
        {
            // Navigation happens only when the page is hosted in MainWindow; otherwise the click
            // does nothing.
            main.NavigateTo("Portable");
        }
    }

    // -- Step 1b: mode chooser ---------------------------------------------

    private void ClassicChoice_Click(object? sender, MouseButtonEventArgs e)
    {
        // The classic path clears the portable flag before moving on; the portable choice below
        // does not set it here.
        _isPortableMode = false;
        GoToStep(WizardStep.Terminals);
    }

    private void PortableChoice_Click(object? sender, MouseButtonEventArgs e)
    {
        GoToStep(WizardStep.PortableConfig);
    }

    private void Step1B_Back_Click(object? sender, RoutedEventArgs e)
    {
        GoToStep(WizardStep.KeyEntry);
    }

    /// <summary>
    /// Shapes the portable configuration step around _selectedModeId. Custom-base modes get the
    /// base section, partner-server modes get a preset server, and demo modes get the demo hint. It
    /// then fills the cloud set and depth lists from the product manifest and applies defaults. The
    /// symbol, multi-bot and admin sections are filled last.
    /// </summary>
    private void PreparePortableConfig()
    {
        bool hasBaseSection = PortableModePolicy.UsesCustomBase(_selectedModeId);
        bool isDemo = _selectedModeId == "demo" || _selectedModeId == "demo-ib";
        Step1C_BaseSection.Visibility = hasBaseSection ? Visibility.Visible : Visibility.Collapsed;
        Step1C_DemoAccountHint.Visibility = isDemo ? Visibility.Visible : Visibility.Collapsed;
        if (hasBaseSection)
        {
            PopulateBaseCombo();
        }
        else if (PortableModePolicy.UsesPartnerServer(_selectedModeId))
        {
            // The fixed NoDealingDesk server is preselected; the account number
            // is pre-filled from Step 1's box.
            Step1C_ServerCombo.Items.Clear();
            Step1C_ServerCombo.Items.Add("NoDealingDesk-Server");
            Step1C_ServerCombo.SelectedIndex = 0;
            // The live-ib mode takes its account from LiveIbAccountBox; other partner modes take
            // it from BrokerAccountBox.
            Step1C_BrokerLoginBox.Text = string.Equals(_selectedModeId, "live-ib", StringComparison.OrdinalIgnoreCase)
                ? LiveIbAccountBox.Text.Trim()
                : BrokerAccountBox.Text.Trim();
        }

        // Without a manifest, the cloud set and depth combos keep whatever items they already
        // held.
        PortableParamsManifest? manifest = _product.PortableParams;
        if (manifest is not null)
        {
            // Cloud set gating: options outside the active licence are shown locked.
            UserLicenseDto? gateLicense = ResolveActiveLicense();
            Step1C_CloudSetCombo.Items.Clear();
            int firstAllowedIndex = -1;
            for (int i = 0; i < manifest.CloudSetOptions.Count; i++)
            {
                // When the value list is missing or shorter, a value falls back to its position:
                // options [a, b, c] with values [10, 20] give tags 10, 20, 2.
                int value = manifest.CloudSetValues is not null && i < manifest.CloudSetValues.Count
                    ? manifest.CloudSetValues[i]
                    : i;
                string label = manifest.CloudSetOptions[i];
                bool allowed = IsCloudSetAllowed(gateLicense, label);
                Step1C_CloudSetCombo.Items.Add(new ComboBoxItem
                {
                    Content = allowed ? label : label + "   🔒",
                    Tag = value,
                    IsEnabled = allowed,
                    ToolTip = allowed ? null : "Not in your licence — upgrade your plan",
                });
                if (allowed && firstAllowedIndex < 0)
                {
                    firstAllowedIndex = i;
                }
            }
            // The manifest default is kept only if it is in range and enabled; otherwise the first
            // allowed option is used, or index 0 when none is allowed.
            int preferredIndex = manifest.DefaultCloudSet;
            if (preferredIndex >= Step1C_CloudSetCombo.Items.Count
                || Step1C_CloudSetCombo.Items[preferredIndex] is not ComboBoxItem pre
                || pre.IsEnabled != true)
            {
                preferredIndex = firstAllowedIndex >= 0 ? firstAllowedIndex : 0;
            }
            // With no options, the selection is left untouched.
            if (Step1C_CloudSetCombo.Items.Count > 0)
            {
                Step1C_CloudSetCombo.SelectedIndex = preferredIndex;
            }

            Step1C_DepthCombo.Items.Clear();
            for (int i = 0; i < manifest.DepthOptions.Count; i++)
            {
                int value = manifest.DepthValues is not null && i < manifest.DepthValues.Count ? manifest.DepthValues[i] : i;
                Step1C_DepthCombo.Items.Add(new ComboBoxItem { Content = manifest.DepthOptions[i], Tag = value });
            }
            // The default depth applies only when that index exists in the list.
            if (Step1C_DepthCombo.Items.Count > manifest.DefaultDepth)
            {
                Step1C_DepthCombo.SelectedIndex = manifest.DefaultDepth;
            }
        }
        // Index 1 is set only when nothing is selected, so a revisit keeps the user's choice.
        if (Step1C_MmCombo.SelectedIndex < 0)
        {
            Step1C_MmCombo.SelectedIndex = 1;
        }

        // The risk box is filled once per page instance, so edits survive revisits. "F1" with the
        // invariant culture turns 2 into "2.0" with a dot whatever the locale.
        if (!_step1cRiskPrefilled)
        {
            _step1cRiskPrefilled = true;
            Step1C_RiskBox.Text = ProductMmDefaults.DefaultRiskPercent(_product.Id).ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
        }

        PopulateSymbolCheckboxes();

        PopulateMultiBotSection();

        // Cross-broker compatibility lookup: admin-only.
        if (AuthState.Instance.IsAdmin)
        {
            Step1C_AdminSection.Visibility = Visibility.Visible;
            _ = LoadBrokerCompaniesAsync();
        }
        else
        {
            Step1C_AdminSection.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// "(none)" with a null tag always comes first, so index 0 means no override. On failure only
    /// "(none)" remains next to the error text, and either way the selection ends at index 0.
    /// </summary>
    private async System.Threading.Tasks.Task LoadBrokerCompaniesAsync()
    {
        Step1C_BrokerLoadError.Visibility = Visibility.Collapsed;
        Step1C_BrokerCompanyCombo.Items.Clear();
        Step1C_BrokerCompanyCombo.Items.Add(new ComboBoxItem { Content = "(none)", Tag = null });
        try
        {
            // The using declaration disposes the API client when the method exits, after the fetch
            // completes or fails.
            using var api = new BrokerProfilesApi();
            var companies = await api.FetchCompaniesAsync();
            foreach (var c in companies)
            {
                Step1C_BrokerCompanyCombo.Items.Add(new ComboBoxItem { Content = c.DisplayName, Tag = c });
            }
        }
        catch
        {
            Step1C_BrokerLoadError.Text = "Could not load broker list. You can proceed without overrides.";
            Step1C_BrokerLoadError.Visibility = Visibility.Visible;
        }
        Step1C_BrokerCompanyCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// The server list is cleared on every change and refilled only when the selected item carries
    /// a company, so "(none)" leaves it empty.
    /// </summary>
    private void Step1C_BrokerCompanyCombo_Changed(object? sender, SelectionChangedEventArgs e)
    {
        Step1C_BrokerServerCombo.Items.Clear();
        if (Step1C_BrokerCompanyCombo.SelectedItem is ComboBoxItem item && item.Tag is BrokerCompanyItem bc)
            _ = LoadBrokerServersAsync(bc.Slug);
    }
}
