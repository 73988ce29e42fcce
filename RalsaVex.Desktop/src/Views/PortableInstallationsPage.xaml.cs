/*
 * Builds a WPF page with two tabs: one for portable MetaTrader installations and one for saved MT5
 * base ZIPs, each drawn as a stack of cards created in code rather than XAML. Each rebuild reads
 * both registries and probes the disk and running processes, so card state is current only as of
 * the last RefreshList or RefreshBases call, and every action handler calls one of these after
 * acting. Card buttons carry their PortableInstance or PortableBase in Tag, and the click handlers
 * recover it from the sender. Reinstall and Copy to account share one path:
 * TryResolveBaseForRebuild picks the source base, PortableAccountDialog collects credentials, and
 * RunInstallAsync loads the manifest and runs the multi-bot install.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalsaVex.Desktop.Dialogs;
using RalsaVex.Desktop.Models;
using RalsaVex.Desktop.Services;

namespace RalsaVex.Desktop.Views
{
    public partial class PortableInstallationsPage : System.Windows.Controls.Page
    {
        /// <summary>
        /// Installation entries drive the installations tab, and base cards and base deletion also
        /// use them to count which installations point at a base.
        /// </summary>
        private readonly PortableInstanceRegistry _registry = new();
        /// <summary>
        /// Saved MT5 bases, read for the bases tab and for choosing what a Reinstall or Copy
        /// rebuilds from.
        /// </summary>
        private readonly PortableBaseRegistry _baseRegistry = new();

        public PortableInstallationsPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each time the page loads it lands on the installations tab and rebuilds it from the
        /// registry, so returning to the page re-probes every installation.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            SwitchToInstallations();
        }

        private void TabInstallations_Click(object sender, RoutedEventArgs e)
        {
            SwitchToInstallations();
        }

        private void TabBases_Click(object sender, RoutedEventArgs e)
        {
            SwitchToBases();
        }

        /// <summary>
        /// Shows the installations panel, hides the bases panel, restyles both tab buttons and
        /// rebuilds the list, so every tab switch refreshes health and running status.
        /// </summary>
        private void SwitchToInstallations()
        {
            InstancesPanel.Visibility = Visibility.Visible;
            BasesPanel.Visibility = Visibility.Collapsed;
            ApplyTabStyle(TabInstallationsBtn, true);
            ApplyTabStyle(TabBasesBtn, false);
            RefreshList();
        }

        /// <summary>
        /// Mirror of SwitchToInstallations for the bases tab; it rebuilds the base cards, which
        /// rechecks each ZIP on disk and recounts its users.
        /// </summary>
        private void SwitchToBases()
        {
            InstancesPanel.Visibility = Visibility.Collapsed;
            BasesPanel.Visibility = Visibility.Visible;
            ApplyTabStyle(TabInstallationsBtn, false);
            ApplyTabStyle(TabBasesBtn, true);
            RefreshBases();
        }

        /// <summary>
        /// Both states keep a 1-unit border, so switching tabs changes only colours, not button
        /// size. FindResource throws if a brush key is absent from the resource tree.
        /// </summary>
        private void ApplyTabStyle(System.Windows.Controls.Button btn, bool active)
        {
            if (active)
            {
                btn.Background = (Brush)FindResource("PrimaryBrush");
                btn.Foreground = Brushes.White;
                btn.BorderBrush = (Brush)FindResource("PrimaryBrush");
                btn.BorderThickness = new Thickness(1);
            }
            else
            {
                btn.Background = Brushes.Transparent;
                btn.Foreground = (Brush)FindResource("TextMutedBrush");
                btn.BorderBrush = (Brush)FindResource("BorderBrush");
                btn.BorderThickness = new Thickness(1);
            }
        }

        /// <summary>
        /// Discards every existing card and builds a new one per registry entry; no card is updated
        /// in place, so a card's state is fixed until the next call.
        /// </summary>
        private void RefreshList()
        {
            InstanceList.Children.Clear();
            var all = _registry.GetAll();
            // With no entries, only the empty-state panel shows and the cleared list stays empty.
            if (all.Count == 0)
            {
                EmptyState.Visibility = Visibility.Visible;
                return;
            }
            EmptyState.Visibility = Visibility.Collapsed;

            foreach (var inst in all)
            {
                InstanceList.Children.Add(BuildInstanceCard(inst));
            }
        }

        /// <summary>
        /// Builds one installation card. It probes install health and process state once, and these
        /// two values decide the status colour and text, the diagnostic line, which buttons appear
        /// and whether Launch becomes Stop.
        /// </summary>
        private Border BuildInstanceCard(PortableInstance inst)
        {
            var health    = PortableInstallHealth.Probe(inst);
            bool installPresent = health == PortableInstallPresence.Present;
            // Running is checked only when the install is present, so a missing or damaged install
            // always shows as not running.
            bool running = installPresent && PortableInstanceRegistry.IsRunning(inst);
            // Status dot: danger brush when the install is absent, success brush when running,
            // otherwise a fixed literal colour.
            var statusDot = new Border
            {
                Width = 8, Height = 8, CornerRadius = new CornerRadius(4),
                Background = !installPresent       ? (Brush)FindResource("DangerBrush")
                           : running               ? (Brush)FindResource("SuccessBrush")
                           : new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            };

            // Any non-Present health other than Missing is reported as "Damaged"; a present
            // install shows Running or Stopped.
            var statusText = new System.Windows.Controls.TextBlock
            {
                Text = !installPresent
                    ? (health == PortableInstallPresence.Missing ? "Files missing" : "Damaged")
                    : (running ? "Running" : "Stopped"),
                FontSize = 12,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = !installPresent       ? (Brush)FindResource("DangerBrush")
                           : running               ? (Brush)FindResource("SuccessBrush")
                           : (Brush)FindResource("TextMutedBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            };

            var statusRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            statusRow.Children.Add(statusDot);
            statusRow.Children.Add(statusText);

            // Title joins product name and broker login with a bullet separator.
            var titleText = new System.Windows.Controls.TextBlock
            {
                Text = inst.ProductName + "  •  " + inst.BrokerLogin,
                FontSize = 15,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = (Brush)FindResource("DarkBrush"),
                Margin = new Thickness(0, 0, 0, 2),
            };

            var metaText = new System.Windows.Controls.TextBlock
            {
                Text = $"Mode: {inst.Mode}  •  Server: {inst.BrokerServer}",
                FontSize = 12,
                Foreground = (Brush)FindResource("TextMutedBrush"),
            };

            // Bots list with per-bot version when recorded.
            var botsPanel = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
            // The card lists EffectiveBots, while the diagnostic messages and the Reinstall and
            // Copy guards test Bots.Count.
            foreach (var b in inst.EffectiveBots)
            {
                // The protector tail applies only to non-indicator bots. Example: a non-trading
                // bot "X" on EURUSD and GBPUSD renders as "• X  (protector — no trades): EURUSD,
                // GBPUSD".
                string tail = b.NonTrading ? "  (protector — no trades)" : "";
                string line = b.IsIndicator
                    ? $"• {b.ProductName}  (indicator widget — activate via chart Templates)"
                    : $"• {b.ProductName}{tail}: {string.Join(", ", b.Symbols)}";

                var botLine = new System.Windows.Controls.TextBlock
                {
                    FontSize = 11,
                    Foreground = (Brush)FindResource("TextMutedBrush"),
                    TextWrapping = TextWrapping.Wrap,
                };
                botLine.Inlines.Add(new System.Windows.Documents.Run(line));

                // Prefer the version read off the file just installed (works for
                // every broker); the recorded value is only a fallback for when
                // the file isn't in sight.
                var resolved = BotVersionMarker.ResolveForDisplay(
                    inst.InstallDir, b.ExpertPath, b.ProductName, b.BotVersion, installPresent);
                var verStr = resolved.Version;
                // A version run is appended only when the resolver yields one; otherwise the line
                // shows no version at all.
                if (verStr != null)
                {
                    var verRun = new System.Windows.Documents.Run("   v" + verStr);
                    // The tooltip sits on the whole bot line and marks a version that came from
                    // the recorded value rather than from the file.
                    if (!resolved.VerifiedOnDisk)
                        botLine.ToolTip = "Recorded at install time; not verified against the file on disk.";
                    botLine.Inlines.Add(verRun);
                }

                botsPanel.Children.Add(botLine);
            }

            // The diagnostic line is chosen either from install health (absent installs) or from
            // the on-disk setup result (present installs).
            string? diagText;
            DiagKind diagKind;
            if (!installPresent)
            {
                // Four messages: files missing or MetaTrader missing, each split by whether Bots
                // were recorded. Entries with zero Bots point to the Dashboard, which matches the
                // zero-bot guard in ReinstallInstance_Click and CopyInstance_Click.
                diagText = health == PortableInstallPresence.Missing
                    ? (inst.Bots.Count > 0
                        ? "Files are gone — this installation is no longer on disk. " +
                          "Reinstall rebuilds it from the saved settings, or Remove deletes the entry."
                        : "Files are gone — this installation is no longer on disk, and it " +
                          "predates multi-bot support, so it cannot be rebuilt here. Reinstall it " +
                          "from the Dashboard.")
                    : (inst.Bots.Count > 0
                        ? "Installation is damaged — MetaTrader is missing from this folder. " +
                          "Reinstall rebuilds it from the saved settings."
                        : "Installation is damaged — MetaTrader is missing from this folder, " +
                          "and this entry predates multi-bot support. Reinstall it from the Dashboard.");
                diagKind = DiagKind.Error;
            }
            else
            {
                (diagText, diagKind) = ReadSetupDiagnostic(inst.InstallDir);
            }
            // The colour follows the kind, with Pending falling through to the muted brush; the
            // line collapses when its text is empty.
            var diagLine = new System.Windows.Controls.TextBlock
            {
                Text = diagText,
                FontSize = 11,
                Foreground = (Brush)FindResource(
                    diagKind == DiagKind.Error   ? "DangerBrush"
                  : diagKind == DiagKind.Warning ? "WarningBrush"
                  : diagKind == DiagKind.Ok      ? "SuccessBrush"
                  :                                "TextMutedBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
                Visibility = string.IsNullOrEmpty(diagText) ? Visibility.Collapsed : Visibility.Visible,
            };

            // Shared CloudSetup parameter summary — applies to all products.
            string cloudSetName  = CloudSetLabel(inst.EaParams.CloudSetType);
            // Known codes get names and any other code shows as its number, via Label.
            string cloudDepthName = DepthLabel(inst.EaParams.CloudDepth);
            // Without MmOverride, the per-installation lot and risk are not shown, only that the
            // Cloud Set default applies.
            string mmSummary = inst.EaParams.MmOverride
                ? $"MM: {MmLabel(inst.EaParams.MmMode)}  •  Lot: {inst.EaParams.Lot:F2}  •  Risk: {inst.EaParams.RiskPercent:F1}%"
                : "MM: Cloud Set default";

            var paramSummary = new System.Windows.Controls.TextBlock
            {
                Text = $"CloudSet: {cloudSetName}  •  Depth: {cloudDepthName}  •  {mmSummary}",
                FontSize = 11,
                Foreground = (Brush)FindResource("TextMutedBrush"),
                Margin = new Thickness(0, 2, 0, 0),
            };

            // Action buttons
            var headerRow = new System.Windows.Controls.DockPanel
            {
                Margin = new Thickness(0, 0, 0, 8),
            };
            // Dock statusRow to the right FIRST so WPF reserves its natural-size
            // rectangle before the title claims space — otherwise title steals
            // width and the status row gets clipped at the card edge.
            System.Windows.Controls.DockPanel.SetDock(statusRow, System.Windows.Controls.Dock.Right);
            // The status row is added before the title so that, docked Right, it is measured
            // first; the title then fills the remaining width.
            headerRow.Children.Add(statusRow);
            headerRow.Children.Add(titleText);

            var launchBtn = new System.Windows.Controls.Button
            {
                Content = running ? "Stop" : "Launch",
                Style = (System.Windows.Style)FindResource(running ? "DangerBtn" : "PrimaryBtn"),
                FontSize = 12,
                Padding = new Thickness(14, 6, 14, 6),
                Tag = inst,
                Margin = new Thickness(0, 0, 8, 0),
            };
            // The handler is fixed when the card is built; the handlers rebuild the list
            // afterwards, so the button flips between Launch and Stop on the next card.
            launchBtn.Click += running ? StopInstance_Click : LaunchInstance_Click;

            var restartBtn = new System.Windows.Controls.Button
            {
                Content = "Restart",
                Style = (System.Windows.Style)FindResource("SecondaryBtn"),
                FontSize = 12,
                Padding = new Thickness(14, 6, 14, 6),
                Tag = inst,
                Margin = new Thickness(0, 0, 8, 0),
            };
            restartBtn.Click += RestartInstance_Click;

            var editBtn = new System.Windows.Controls.Button
            {
                Content = "Edit Params",
                Style = (System.Windows.Style)FindResource("SecondaryBtn"),
                FontSize = 12,
                Padding = new Thickness(14, 6, 14, 6),
                Tag = inst,
                Margin = new Thickness(0, 0, 8, 0),
            };
            editBtn.Click += EditParams_Click;

            var reinstallBtn = new System.Windows.Controls.Button
            {
                Content = "Reinstall",
                Style = (System.Windows.Style)FindResource("SecondaryBtn"),
                FontSize = 12,
                Padding = new Thickness(14, 6, 14, 6),
                Tag = inst,
                Margin = new Thickness(0, 0, 8, 8),
                ToolTip = "Reinstall this account from scratch (resets all bots to their saved settings).",
            };
            reinstallBtn.Click += ReinstallInstance_Click;

            var copyBtn = new System.Windows.Controls.Button
            {
                Content = "Copy to account",
                Style = (System.Windows.Style)FindResource("SecondaryBtn"),
                FontSize = 12,
                Padding = new Thickness(14, 6, 14, 6),
                Tag = inst,
                Margin = new Thickness(0, 0, 8, 8),
                ToolTip = "Install the same bots and settings onto a different trading account.",
            };
            copyBtn.Click += CopyInstance_Click;

            var openFolderBtn = new System.Windows.Controls.Button
            {
                Content = "Open folder",
                Style = (System.Windows.Style)FindResource("SecondaryBtn"),
                FontSize = 12,
                Padding = new Thickness(14, 6, 14, 6),
                Tag = inst,
                Margin = new Thickness(0, 0, 8, 8),
            };
            openFolderBtn.Click += OpenFolder_Click;

            var removeBtn = new System.Windows.Controls.Button
            {
                Content = "Remove",
                Style = (System.Windows.Style)FindResource("DangerBtn"),
                FontSize = 12,
                Padding = new Thickness(14, 6, 14, 6),
                Tag = inst,
                Margin = new Thickness(0, 0, 0, 8),
            };
            removeBtn.Click += RemoveInstance_Click;

            // These overrides replace the margins set in the initializers so that all seven
            // buttons share a bottom gap of 8 when the WrapPanel wraps them onto several rows.
            launchBtn.Margin   = new Thickness(0, 0, 8, 8);
            restartBtn.Margin  = new Thickness(0, 0, 8, 8);
            editBtn.Margin     = new Thickness(0, 0, 8, 8);

            var actions = new System.Windows.Controls.WrapPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 10, 0, 0),
            };
            if (installPresent)
            {
                // A terminal can only be launched or stopped if it is there.
                foreach (var b in new[] { launchBtn, restartBtn, editBtn, reinstallBtn, copyBtn, openFolderBtn, removeBtn })
                    actions.Children.Add(b);
            }
            else
            {
                // No terminal to act on, but the user can still rebuild it or
                // forget the entry.
                reinstallBtn.Margin = new Thickness(0, 0, 8, 8);
                // An absent install offers only Reinstall and Remove; Launch, Restart, Edit, Copy
                // and Open folder are left off the card.
                actions.Children.Add(reinstallBtn);
                actions.Children.Add(removeBtn);
            }

            var outer = new StackPanel();
            outer.Children.Add(headerRow);
            outer.Children.Add(metaText);
            outer.Children.Add(botsPanel);
            outer.Children.Add(diagLine);
            outer.Children.Add(paramSummary);
            outer.Children.Add(actions);

            // Same card frame as base cards: white, rounded, bordered, 12 units of space below.
            return new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(20, 16, 20, 16),
                Margin = new Thickness(0, 0, 0, 12),
                BorderBrush = (Brush)FindResource("BorderBrush"),
                BorderThickness = new Thickness(1),
                Child = outer,
            };
        }

        /// <summary>
        /// Clears and rebuilds all base cards; each card rechecks its ZIP on disk and recounts its
        /// users from the installation registry.
        /// </summary>
        private void RefreshBases()
        {
            BasesList.Children.Clear();
            var all = _baseRegistry.GetAll();
            if (all.Count == 0)
            {
                BasesEmptyState.Visibility = Visibility.Visible;
                return;
            }
            BasesEmptyState.Visibility = Visibility.Collapsed;

            foreach (var portableBase in all)
                BasesList.Children.Add(BuildBaseCard(portableBase));
        }

        /// <summary>
        /// Builds one base card. Whether the ZIP exists decides between showing the creation date
        /// and a danger-coloured "ZIP missing" line.
        /// </summary>
        private Border BuildBaseCard(PortableBase entry)
        {
            bool zipExists = File.Exists(entry.ZipPath);

            var titleText = new System.Windows.Controls.TextBlock
            {
                Text = entry.DisplayName,
                FontSize = 15,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = (Brush)FindResource("DarkBrush"),
                Margin = new Thickness(0, 0, 0, 2),
            };

            var sourceText = new System.Windows.Controls.TextBlock
            {
                Text = "Source: " + entry.SourceInstallDir,
                FontSize = 12,
                Foreground = (Brush)FindResource("TextMutedBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };

            // With no servers the count still prints, as "Servers (0): (no servers detected …)".
            var serverLine = entry.Servers.Count > 0
                ? string.Join(", ", entry.Servers)
                : "(no servers detected — you can type manually during install)";
            var serversText = new System.Windows.Controls.TextBlock
            {
                Text = $"Servers ({entry.Servers.Count}): {serverLine}",
                FontSize = 11,
                Foreground = (Brush)FindResource("TextMutedBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
            };

            var metaText = new System.Windows.Controls.TextBlock
            {
                Text = zipExists
                    ? "Created: " + FormatDate(entry.CreatedAt)
                    : "ZIP missing — please recreate",
                FontSize = 11,
                Foreground = zipExists
                    ? (Brush)FindResource("TextMutedBrush")
                    : (Brush)FindResource("DangerBrush"),
                Margin = new Thickness(0, 2, 0, 0),
            };

            // Counts only installations that recorded this base's Id; entries with an unknown base
            // are not counted here, though DeleteBase_Click warns about them.
            var usage = _registry.GetByBase(entry.Id);
            var usageText = new System.Windows.Controls.TextBlock
            {
                Text = usage.Count switch
                {
                    0 => "Not used by any installation",
                    1 => "Used by 1 installation",
                    _ => $"Used by {usage.Count} installations",
                },
                FontSize = 11,
                Foreground = (Brush)FindResource("TextMutedBrush"),
                Margin = new Thickness(0, 2, 0, 0),
            };

            // Tag carries the PortableBase so DeleteBase_Click can recover it from the sender.
            var deleteBtn = new System.Windows.Controls.Button
            {
                Content = "Delete",
                Style = (System.Windows.Style)FindResource("DangerBtn"),
                FontSize = 12,
                Padding = new Thickness(14, 6, 14, 6),
                Tag = entry,
                Margin = new Thickness(0, 10, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            };
            deleteBtn.Click += DeleteBase_Click;

            var panel = new StackPanel();
            panel.Children.Add(titleText);
            panel.Children.Add(sourceText);
            panel.Children.Add(serversText);
            panel.Children.Add(metaText);
            panel.Children.Add(usageText);
            panel.Children.Add(deleteBtn);

            return new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(20, 16, 20, 16),
                Margin = new Thickness(0, 0, 0, 12),
                BorderBrush = (Brush)FindResource("BorderBrush"),
                BorderThickness = new Thickness(1),
                Child = panel,
            };
        }

        /// <summary>
        /// Opens the base-creation dialog owned by this page's window and rebuilds base cards only
        /// when the dialog returns true; any exception is shown in an error box.
        /// </summary>
        private void CreateBase_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new CreateBaseDialog { Owner = Window.GetWindow(this) };
                if (dlg.ShowDialog() == true)
                    RefreshBases();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error: " + ex.Message, "Create Base Error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Deleting a base in use takes two confirmations in turn: a usage warning that defaults to
        /// No, then the generic delete confirmation. An unused base gets only the second.
        /// </summary>
        private void DeleteBase_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button btn) return;
            if (btn.Tag is not PortableBase entry) return;

            // Unknown-base installations (built before installations recorded their base) might have come
            // from this base — warn rather than silently offering to break them.
            var users = _registry.GetByBase(entry.Id);
            // Collects every installation without a recorded base, whatever base it came from, so
            // while any such entry exists, every base deletion shows the warning.
            var unknown = _registry.GetAll().Where(i => !i.BaseKnown).ToList();
            if (users.Count > 0 || unknown.Count > 0)
            {
                var msg = "";
                if (users.Count > 0)
                {
                    var names = string.Join("\n", users.Select(u => "  • " + u.ProductName + " — " + u.BrokerLogin));
                    // Example: two users produce "2 installation(s) were built from "Base":"
                    // followed by one bullet line per user with product and login.
                    msg += $"{users.Count} installation(s) were built from \"{entry.DisplayName}\":\n\n{names}\n\n";
                }
                if (unknown.Count > 0)
                {
                    msg += $"{unknown.Count} older installation(s) do not record which base they " +
                           "came from — any of them may have come from this one.\n\n";
                }
                msg += "Deleting this base means Reinstall and Copy to account can no longer " +
                       "rebuild them from it — the installations themselves keep running.\n\nDelete it anyway?";
                if (System.Windows.MessageBox.Show(msg, "Base may be in use",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Warning,
                        System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes)
                    return;
            }

            var result = System.Windows.MessageBox.Show(
                $"Delete MT5 base \"{entry.DisplayName}\"?\n\nThe base ZIP file will be removed.",
                "Confirm Delete", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);
            if (result != System.Windows.MessageBoxResult.Yes) return;

            // The ZIP is removed only if present, and an exception from File.Delete does not stop
            // the registry entry from being removed afterwards.
            if (File.Exists(entry.ZipPath))
            {
                try { File.Delete(entry.ZipPath); } catch { }
            }
            _baseRegistry.Remove(entry.Id);
            RefreshBases();
        }

        /// <summary>
        /// Launches the terminal for the card's installation; on failure it shows the message, and
        /// either way it rebuilds the list so status and button reflect the result.
        /// </summary>
        private void LaunchInstance_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button btn) return;
            if (btn.Tag is not PortableInstance inst) return;
            try { PortableInstallService.LaunchPortable(inst); }
            catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "Launch Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
            RefreshList();
        }

        /// <summary>
        /// Stops the terminal and rebuilds the list, so the card's button returns to Launch once
        /// the process is no longer detected.
        /// </summary>
        private void StopInstance_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button btn) return;
            if (btn.Tag is not PortableInstance inst) return;
            PortableInstallService.StopPortable(inst);
            RefreshList();
        }

        /// <summary>
        /// Stop, wait, launch. As an async void event handler it returns to the UI thread after the
        /// await, so the page stays responsive during the wait.
        /// </summary>
        private async void RestartInstance_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button btn) return;
            if (btn.Tag is not PortableInstance inst) return;
            PortableInstallService.StopPortable(inst);
            // A 1.5-second gap between stop and launch, the same wait RemoveInstance_Click uses
            // for MT5 to release its files.
            await System.Threading.Tasks.Task.Delay(1500);
            try { PortableInstallService.LaunchPortable(inst); }
            catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "Restart Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
            RefreshList();
        }

        /// <summary>
        /// Opens the parameter editor for this installation and rebuilds the list only when the
        /// dialog returns true, so cancelling leaves the cards untouched.
        /// </summary>
        private void EditParams_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button btn) return;
            if (btn.Tag is not PortableInstance inst) return;

            try
            {
                var dlg = new EditPortableParamsDialog(inst) { Owner = Window.GetWindow(this) };
                if (dlg.ShowDialog() == true)
                    RefreshList();
            }
            catch (Exception ex)
            {
                // The error box shows the exception type, message and stack trace, unlike the
                // other handlers, which show only the message.
                System.Windows.MessageBox.Show(
                    $"{ex.GetType().Name}: {ex.Message}\n\n{ex.StackTrace}",
                    "Edit Params Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Removes an installation entry, deleting its folder first when one exists. The registry
        /// entry is dropped only once the folder is gone or the user agrees to leave it on disk.
        /// </summary>
        private async void RemoveInstance_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button btn) return;
            if (btn.Tag is not PortableInstance inst) return;

            // No directory = the files are already gone, which is exactly when the
            // user needs this to work. Deleting the folder would be a lie.
            bool filesGone = !Directory.Exists(inst.InstallDir);

            // The wording depends on filesGone: either only saved settings and licence keys are
            // forgotten, or the whole folder including the terminal is deleted.
            var result = System.Windows.MessageBox.Show(
                filesGone
                    ? $"Remove the installation for account {inst.BrokerLogin}?\n\n" +
                      "Its files are already gone from disk; this deletes the saved settings " +
                      "and licence keys for this account."
                    : $"Remove the installation for account {inst.BrokerLogin}?\n\n" +
                      "This deletes the whole folder, including the terminal.",
                "Remove installation",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);
            if (result != System.Windows.MessageBoxResult.Yes) return;

            if (!filesGone)
            {
                // Stop, wait 1.5 s, then recheck; if the process is still seen, the handler stops
                // before touching any file or the registry.
                PortableInstallService.StopPortable(inst);
                await System.Threading.Tasks.Task.Delay(1500);          // wait for MT5 to release its files
                if (PortableInstanceRegistry.IsRunning(inst))
                {
                    System.Windows.MessageBox.Show(
                        "MetaTrader 5 is still running for this account and holds its files open.\n\n" +
                        "Close that terminal and press Remove again. Nothing has been changed.",
                        "Remove installation", System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                    return;
                }
                // IsRunning returns false when the path cannot be resolved, and that is
                // "unknown", not "stopped" — so confirm the folder is really gone before
                // the entry can be forgotten. Otherwise a terminal that is live but
                // unscannable loses its list entry while its folder keeps running, and
                // the account quietly stops being managed.
                if (!PortableInstallService.TryDeletePortableTree(inst.InstallDir))
                {
                    AppLogger.Instance.Error(
                        new IOException("portable tree survived delete: " + inst.InstallDir),
                        "[portable] Remove could not delete " + inst.Id);
                    var keep = System.Windows.MessageBox.Show(
                        "The installation folder could not be deleted:\n" + inst.InstallDir +
                        "\n\nThe entry was kept so you can try again.\n\n" +
                        "Remove the entry anyway? The folder will stay on disk and this app " +
                        "will no longer manage it.",
                        "Remove installation", System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Warning,
                        System.Windows.MessageBoxResult.No);
                    // Declining keeps the entry and just rebuilds the list; choosing Yes falls
                    // through to forgetting the entry while the folder stays on disk.
                    if (keep != System.Windows.MessageBoxResult.Yes)
                    {
                        RefreshList();
                        return;
                    }
                }
            }

            // Reached when the files were already gone, the tree was deleted, or the user chose to
            // forget an undeletable folder.
            _registry.Remove(inst.Id);
            RefreshList();
        }

        /// <summary>
        /// Rebuilds an installation in place under the same login and server: the saved bots must
        /// exist, the base is resolved, and only the trader password is asked for.
        /// </summary>
        private async void ReinstallInstance_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button btn) return;
            if (btn.Tag is not PortableInstance inst) return;

            // Entries with no recorded Bots have nothing to rebuild from, so the handler stops
            // here with an information box.
            if (inst.Bots.Count == 0)
            {
                System.Windows.MessageBox.Show(
                    "This installation predates multi-bot support, so its bots/keys aren't stored for an automatic reinstall.\n\n" +
                    "Please reinstall it from the Dashboard instead.",
                    "Reinstall", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            // A false result means the user cancelled or no base could be picked, and nothing
            // further happens.
            if (!TryResolveBaseForRebuild(inst, "Reinstall", out var rebuildBase)) return;

            // lockLoginServer is true, so the dialog only collects the password; login and server
            // are passed unchanged to the install.
            var dlg = new PortableAccountDialog(
                title: "Reinstall from scratch",
                subtitle: "Re-runs this installation clean and resets every bot to its saved settings. Enter the account's trader password to continue.",
                login: inst.BrokerLogin,
                server: inst.BrokerServer,
                lockLoginServer: true)
            { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;

            // The success flag is ignored here; RunInstallAsync already reports the outcome and
            // rebuilds the list.
            await RunInstallAsync(inst, inst.BrokerLogin, dlg.TraderPassword, inst.BrokerServer, rebuildBase, "Reinstall");
        }

        /// <summary>
        /// Installs the same bots onto another account, with the same zero-bot guard and base
        /// resolution as Reinstall but with editable login and server.
        /// </summary>
        private async void CopyInstance_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button btn) return;
            if (btn.Tag is not PortableInstance inst) return;

            if (inst.Bots.Count == 0)
            {
                System.Windows.MessageBox.Show(
                    "This installation predates multi-bot support and can't be copied automatically.\n\n" +
                    "Please reinstall it from the Dashboard instead.",
                    "Copy to account", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            if (!TryResolveBaseForRebuild(inst, "Copy to account", out var copyBase)) return;

            var dlg = new PortableAccountDialog(
                title: "Copy to another account",
                subtitle: "Installs the same bots and settings onto a different trading account. The licence keys are reused (subject to your key's account limit).",
                login: "",
                server: inst.BrokerServer,
                lockLoginServer: false)
            { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;

            // Login and server are compared case-insensitively and both must match to be refused;
            // the same login on a different server is accepted as a new target.
            if (string.Equals(dlg.AccountLogin, inst.BrokerLogin, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(dlg.BrokerServer, inst.BrokerServer, StringComparison.OrdinalIgnoreCase))
            {
                System.Windows.MessageBox.Show(
                    "The target account matches the source. Choose a different account.",
                    "Copy to account", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // The clone of the source's bots is installed under the new credentials; the source
            // entry itself is not rebuilt.
            var created = await RunInstallAsync(inst, dlg.AccountLogin, dlg.TraderPassword, dlg.BrokerServer, copyBase, "Copy");

            // Once the copy succeeded, record the base the user picked on this
            // installation if it had none recorded yet.
            if (created && !inst.BaseKnown && copyBase != null)
            {
                // If the user chose the built-in terminal, copyBase is null, the entry stays
                // unknown, and the next Reinstall or Copy asks about its base again.
                inst.BaseId = copyBase.Id;
                inst.BaseDisplayName = copyBase.DisplayName;
                inst.BaseKnown = true;
                // Saves the updated source entry so the recorded base persists to the next
                // session.
                _registry.Save(inst);
            }
        }

        /// <summary>
        /// Opens Explorer on the install folder, quoting the path so spaces survive; a missing
        /// folder gets an information box instead.
        /// </summary>
        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button btn) return;
            if (btn.Tag is not PortableInstance inst) return;
            try
            {
                if (Directory.Exists(inst.InstallDir))
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{inst.InstallDir}\"")
                    {
                        UseShellExecute = true,
                    });
                else
                    System.Windows.MessageBox.Show("Install folder no longer exists.", "Open folder", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "Open folder", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
        }

        /// <summary>
        /// Shared install routine for Reinstall and Copy. It returns true only after
        /// InstallMultiAsync completes; every exit path, success, refusal or exception, shows a
        /// message and rebuilds the list.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> RunInstallAsync(PortableInstance source,
            string login, string password, string server, PortableBase? customBase, string verb)
        {
            try
            {
                // The manifest is loaded fresh for each run with no cancellation, so a slow load
                // keeps this await pending until it finishes or throws.
                var manifest = await new ManifestClient().LoadAsync(CancellationToken.None);

                var goldenInfo = manifest.GoldenMt5;
                // The golden package is required only when no custom base was chosen; goldenInfo
                // is still passed to the install when a custom base is used.
                if (customBase == null)
                {
                    if (goldenInfo == null || string.IsNullOrWhiteSpace(goldenInfo.Url))
                    {
                        System.Windows.MessageBox.Show(
                            "Golden MT5 package is not configured. Please contact support.",
                            verb, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        RefreshList();
                        return false;
                    }
                }

                // Same guard as the account-creation flow: an admin build the session
                // could not verify right now must not be silently swapped for the public
                // one. The user reconnects, re-resolves all bots, and tries again.
                if (AuthState.Instance.IsAdmin &&
                    manifest.AdminArtifactState == AdminArtifactState.Unavailable)
                {
                    System.Windows.MessageBox.Show(
                        "Your admin build list could not be verified — the app is working from a cached manifest.\n\n" +
                        "Continuing would install the PUBLIC build over your admin one and stamp it " +
                        "as current, with nothing to tell you afterwards. Reconnect and try again.",
                        verb, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    RefreshList();
                    return false;
                }

                // Admin bot definitions are passed only for admin sessions and null otherwise.
                var adminBots = AuthState.Instance.IsAdmin ? manifest.AdminBots : null;
                // The install receives a deep copy, so any change it makes to the bot list cannot
                // reach the source entry's recorded bots.
                var bots = CloneBots(source.Bots);

                var installService = new PortableInstallService();
                // The two nulls fill optional parameters of InstallMultiAsync; source.Mode carries
                // over from the installation being copied or rebuilt.
                await installService.InstallMultiAsync(
                    source.Mode, login, password, server, bots, manifest, goldenInfo, customBase, adminBots,
                    null, null, CancellationToken.None);

                System.Windows.MessageBox.Show($"{verb} completed.", verb,
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                RefreshList();
                return true;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(verb + " failed: " + ex.Message, verb,
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                RefreshList();
                return false;
            }
        }

        // ── Reinstall/copy must know which MT5 base an installation came
        // from, or a custom-base installation gets rebuilt from the wrong thing ──

        /// <summary>
        /// Decides what an installation is rebuilt from. Reinstall and Copy-to-account
        /// extract *inside* the destination folder, so falling back to the built-in
        /// NDD terminal would unpack the WRONG broker's Common/ and config/ into a
        /// portable that is already running — and that terminal's servers /
        /// trade-allowed flags stop working the moment its broker config is overwritten.
        ///
        /// Returns false when the user cancelled and nothing should happen.
        /// </summary>
        private bool TryResolveBaseForRebuild(PortableInstance inst, string verb, out PortableBase? customBase)
        {
            // Three outcomes: true with null means the built-in terminal, true with a base means
            // that base, and false means abort.
            customBase = null;

            // Recorded, and it really was the built-in terminal.
            if (inst.BaseKnown && string.IsNullOrWhiteSpace(inst.BaseId))
                return true;

            // ── Recorded: prefer the exact base, and verify it still exists ──
            if (inst.BaseKnown)
            {
                // A recorded base counts only if it is still in the registry and its ZIP path is
                // non-blank and exists on disk.
                var recorded = _baseRegistry.Get(inst.BaseId);
                if (recorded != null && !string.IsNullOrWhiteSpace(recorded.ZipPath) && File.Exists(recorded.ZipPath))
                {
                    customBase = recorded;
                    return true;
                }

                // The base it came from is gone. Do NOT silently substitute.
                var label = inst.BaseDisplayName ?? inst.BaseId;
                // Yes opens the picker, No returns true with no base (built-in terminal), and
                // Cancel aborts; closing the box with the window button also returns Cancel.
                var choice = System.Windows.MessageBox.Show(
                    $"This installation was built from your custom MT5 base \"{label}\", " +
                    "which is no longer available.\n\n" +
                    "Yes — pick another base you have saved.\n" +
                    "No — rebuild from the built-in NDD terminal instead " +
                    "(your broker's servers and licence file will NOT be there).\n" +
                    "Cancel — do nothing.",
                    verb, System.Windows.MessageBoxButton.YesNoCancel,
                    System.Windows.MessageBoxImage.Warning);

                if (choice == System.Windows.MessageBoxResult.Cancel) return false;
                if (choice == System.Windows.MessageBoxResult.No) return true;

                // If the picker is cancelled or finds no bases, this returns false and the whole
                // operation stops rather than falling back to the built-in terminal.
                return TryPickBase(verb, out customBase);
            }

            // ── Not recorded (made before installations recorded their base) — ask, and let them own a mistake ──
            var answer = System.Windows.MessageBox.Show(
                "This installation was made before the app recorded which MT5 base it was built from.\n\n" +
                "Yes — pick the saved base it came from.\n" +
                "No — rebuild from the built-in NDD terminal. If this account runs on another " +
                "broker, its servers and licence file will NOT be there.\n" +
                "Cancel — do nothing.",
                verb, System.Windows.MessageBoxButton.YesNoCancel,
                System.Windows.MessageBoxImage.Question);

            // Same three-way mapping as for a missing recorded base: Cancel aborts, No means
            // built-in, Yes goes to the picker.
            if (answer == System.Windows.MessageBoxResult.Cancel) return false;
            if (answer == System.Windows.MessageBoxResult.No) return true;

            return TryPickBase(verb, out customBase);
        }

        /// <summary>
        /// Offers only bases whose ZIP is still on disk. It returns false when none qualify or the
        /// picker is cancelled without a selection.
        /// </summary>
        private bool TryPickBase(string verb, out PortableBase? picked)
        {
            picked = null;
            var bases = _baseRegistry.GetAll()
                .Where(b => !string.IsNullOrWhiteSpace(b.ZipPath) && File.Exists(b.ZipPath))
                .ToList();

            if (bases.Count == 0)
            {
                System.Windows.MessageBox.Show(
                    "There are no saved MT5 bases with their files still on disk.\n\n" +
                    "Create one on the MT5 Bases tab from a terminal that already has your broker, " +
                    "then try again.",
                    verb, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return false;
            }

            var dlg = new BasePickerDialog(bases) { Owner = Window.GetWindow(this) };
            // Both a non-true dialog result and a null selection count as cancellation.
            if (dlg.ShowDialog() != true || dlg.SelectedBase == null) return false;

            picked = dlg.SelectedBase;
            return true;
        }

        /// <summary>Deep-copies the recorded bots so mutating target params can't affect the source.</summary>
        private static List<BotConfig> CloneBots(IReadOnlyList<BotConfig> src)
        {
            // The JSON round trip copies only what System.Text.Json serializes, which by default
            // is public properties; a null result becomes an empty list.
            var json = JsonSerializer.Serialize(src);
            return JsonSerializer.Deserialize<List<BotConfig>>(json) ?? new List<BotConfig>();
        }

        // The states the setup check can report.
        private enum DiagKind { Pending, Ok, Warning, Error }

        /// <summary>
        /// Turns the setup state in an install folder into a card line and severity. Provisioning
        /// is checked first, then MQL5/Files/cloud_result.json is read; the result always carries
        /// text.
        /// </summary>
        private static (string? Text, DiagKind Kind) ReadSetupDiagnostic(string installDir)
        {
            // An unprovisioned service is an Error even if an older result file exists, because
            // that file is never read in this case.
            if (!CloudSetupServiceProvisioner.IsProvisioned(installDir))
            {
                return ("Chart setup service missing or outdated — no charts will open. " +
                        "Restart the app to repair it automatically.", DiagKind.Error);
            }

            try
            {
                var resultPath = Path.Combine(installDir, "MQL5", "Files", "cloud_result.json");
                // A missing result file is not an error: the state is Pending until the terminal
                // writes it.
                if (!File.Exists(resultPath))
                    return ("Setup pending — charts open on first MT5 launch", DiagKind.Pending);

                using var doc = JsonDocument.Parse(File.ReadAllText(resultPath));
                // A missing or non-integer "opened" counts as 0, which leads to the Error branch
                // below.
                var opened = doc.RootElement.TryGetProperty("opened", out var openedEl) && openedEl.TryGetInt32(out var openedCount) ? openedCount : 0;
                var missing = new List<string>();
                // Null and empty array entries are skipped; a non-string element makes GetString
                // throw, which lands in the catch as "corrupt".
                if (doc.RootElement.TryGetProperty("missing", out var missingEl) && missingEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var m in missingEl.EnumerateArray())
                    {
                        var s = m.GetString();
                        if (!string.IsNullOrEmpty(s)) missing.Add(s);
                    }
                }

                // Example: missing ["EURUSD", "XAUUSD"] gives "  •  Missing: EURUSD, XAUUSD"; an
                // empty list adds nothing.
                var missingText = missing.Count > 0 ? "  •  Missing: " + string.Join(", ", missing) : string.Empty;

                // With no charts opened there is nothing set up at all.
                if (opened < 1)
                    return ("No charts running — nothing was set up" + missingText, DiagKind.Error);

                // Example: opened 3 with one missing symbol gives "Charts running: 3  •  Missing:
                // EURUSD" as a Warning; with none missing it is Ok.
                return ($"Charts running: {opened}{missingText}", missing.Count > 0 ? DiagKind.Warning : DiagKind.Ok);
            }
            catch
            {
                // Any exception here, including a failed file read or invalid JSON, is reported as
                // the same corrupt-file Warning.
                return ("Setup status unreadable — cloud_result.json is corrupt", DiagKind.Warning);
            }
        }

        // Generic single-integer label maps — every caller wants the plain
        // number back, just with a nicer name for the known codes. One helper
        // instead of three copies of the same switch.
        private static string Label(int v, params (int Value, string Name)[] map)
        {
            // The first matching pair wins and an unmatched code falls back to its decimal text:
            // with the depth map, 2 gives "Standard" and 7 gives "7".
            foreach (var (value, name) in map)
                if (v == value) return name;
            return v.ToString();
        }

        /// <summary>
        /// Seven named CloudSet codes, 0 through 6; any other value prints as its number.
        /// </summary>
        private static string CloudSetLabel(int v) => Label(v,
            (0, "Off"), (1, "Active"), (2, "Balanced"), (3, "Conservative"),
            (4, "Precision"), (5, "Protected"), (6, "Best"));

        private static string DepthLabel(int v) => Label(v,
            (0, "Best"), (1, "Quick"), (2, "Standard"), (3, "Deep"));

        private static string MmLabel(int v) => Label(v,
            (0, "FixedLot"), (1, "FixedRisk"), (2, "Margin%"), (3, "Optimized"));

        /// <summary>
        /// Empty or null shows a dash, and text that does not parse as a date is shown unchanged.
        /// </summary>
        private static string FormatDate(string? iso)
        {
            if (string.IsNullOrEmpty(iso)) return "—";
            if (!DateTime.TryParse(iso, out var d)) return iso;
            // A parsed value is converted to local time and shown as, for example, "2024-01-05
            // 14:30" in that format.
            return d.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        }
    }
}
