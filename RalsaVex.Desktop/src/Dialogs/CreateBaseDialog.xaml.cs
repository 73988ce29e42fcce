/*
 * Lets the user pick an MT5 installation and turn it into a saved portable base. On construction
 * it asks the discovery service for terminal instances, finds each one's install folder through
 * the origin.txt in its data directory, and merges instances that share a folder into one list
 * entry with a server preview. Choosing an entry or browsing to a folder both lead to
 * BuildBaseAsync. That method builds the base with progress shown, asks for server names when none
 * were found, saves the base and closes with DialogResult true.
 */
using RalsaVex.Desktop.Models;
using RalsaVex.Desktop.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Threading.Tasks;

namespace RalsaVex.Desktop.Dialogs
{
    public partial class CreateBaseDialog : Window
    {
        /// <summary>
        /// Assigned only after a successful build and save, so callers should read it only when the
        /// dialog returned true.
        /// </summary>
        public PortableBase CreatedBase { get; private set; } = null!;

        private readonly Mt5DiscoveryService _discovery = new();
        private readonly PortableBaseBuilder _builder = new();
        private readonly PortableBaseRegistry _registry = new();

        private List<TerminalItem> _items = new();

        public CreateBaseDialog()
        {
            InitializeComponent();
            LoadTerminals();
        }

        private void LoadTerminals()
        {
            var terminals = _discovery.FindTerminals();

            // Instances whose install folder resolves to "" are dropped, and the rest are grouped
            // case-insensitively, so data directories pointing at C:\MT5 and c:\mt5 become one
            // entry.
            var groups = terminals
                .Select(t => new { Terminal = t, InstallDir = ResolveInstallDir(t) })
                .Where(x => !string.IsNullOrEmpty(x.InstallDir))
                .GroupBy(x => x.InstallDir, System.StringComparer.OrdinalIgnoreCase);

            _items = groups.Select(g =>
            {
                var first = g.First();
                // Every data directory of the group is kept, deduplicated case-insensitively, so
                // the preview and the later build see all of them.
                var dataDirs = g
                    .Select(x => x.Terminal.DataDirectory)
                    .Distinct(System.StringComparer.OrdinalIgnoreCase)
                    .ToList();
                var servers = PortableBaseBuilder.PreviewServers(first.InstallDir, dataDirs);
                var folderName = Path.GetFileName(first.InstallDir);

                // The summary reads e.g. "Servers (2): A, B" or "Servers (0): no servers
                // detected".
                return new TerminalItem
                {
                    DisplayName = folderName,
                    SourcePath = first.InstallDir,
                    ServersSummary = $"Servers ({servers.Count}): {(servers.Count > 0 ? string.Join(", ", servers) : "no servers detected")}",
                    DataDirectories = dataDirs,
                    InstallDir = first.InstallDir,
                };
            }).ToList();

            if (_items.Count == 0)
            {
                TerminalList.Visibility = Visibility.Collapsed;
                NoTerminalsText.Visibility = Visibility.Visible;
            }
            else
            {
                TerminalList.ItemsSource = _items;
            }
        }

        private void TerminalList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Select can be used only while an entry is selected.
            SelectBtn.IsEnabled = TerminalList.SelectedItem != null;
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFolderDialog
            {
                Title = "Select MT5 installation folder (containing terminal64.exe)"
            };

            if (dlg.ShowDialog(this) != true) return;

            var folder = dlg.FolderName;
            // terminal.exe is also accepted, though the message names only terminal64.exe.
            if (!File.Exists(Path.Combine(folder, "terminal64.exe")) &&
                !File.Exists(Path.Combine(folder, "terminal.exe")))
            {
                MessageBox.Show("The selected folder does not contain terminal64.exe.\nPlease select a valid MT5 installation folder.",
                    "Invalid Folder", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var displayName = Path.GetFileName(folder);
            // A browsed folder gets at most one data directory, and a null result passes an empty
            // list to the build.
            var dataDir = PortableBaseBuilder.FindDataDirectory(folder);
            var dataDirs = dataDir != null ? [dataDir] : new List<string>();
            BuildBaseAsync(folder, displayName, dataDirs);
        }

        private void Select_Click(object sender, RoutedEventArgs e)
        {
            if (TerminalList.SelectedItem is not TerminalItem item) return;
            BuildBaseAsync(item.InstallDir, item.DisplayName, item.DataDirectories);
        }

        private async Task BuildBaseAsync(string installDir, string displayName, IReadOnlyList<string> dataDirs)
        {
            // Buttons are disabled while the overlay is shown so no second build starts; they are
            // re-enabled only on failure, because success closes the window.
            SelectBtn.IsEnabled = false;
            CancelBtn.IsEnabled = false;
            ProgressOverlay.Visibility = Visibility.Visible;

            try
            {
                var progress = new Progress<string>(msg => Dispatcher.Invoke(() => ProgressText.Text = msg));
                var baseResult = await _builder.BuildAsync(installDir, displayName, dataDirs, progress, CancellationToken.None);

                // With no servers found, the overlay is hidden and the user is asked for names;
                // cancelling or entering nothing keeps the empty list, and the base is still
                // saved.
                if (baseResult.Servers.Count == 0)
                {
                    ProgressOverlay.Visibility = Visibility.Collapsed;
                    var servers = PromptForServerNames(displayName);
                    if (servers != null && servers.Count > 0)
                        baseResult.Servers = servers;
                }

                _registry.Save(baseResult);
                CreatedBase = baseResult;
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                ProgressOverlay.Visibility = Visibility.Collapsed;
                SelectBtn.IsEnabled = true;
                CancelBtn.IsEnabled = true;
                // Any exception from the build, prompt or save leaves the dialog open with its
                // buttons restored for a retry or cancel.
                MessageBox.Show($"Failed to create base:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns null if the prompt is cancelled or blank; otherwise trimmed comma-separated
        /// names without empties or case-insensitive duplicates, e.g. "A-Demo, a-demo,, B" gives
        /// ["A-Demo", "B"].
        /// </summary>
        private static List<string>? PromptForServerNames(string terminalName)
        {
            var hint = $"Could not auto-detect servers for \"{terminalName}\".\n\n" +
                       "Please enter your broker's server name(s), separated by commas.\n" +
                       "(You can find them in your MT5 → File → Login → Server dropdown)\n\n" +
                       "Example: Tickmill-Demo, Tickmill-Live";

            var dlg = new InputDialog("Enter Server Names", hint, "");
            if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.InputText))
            {
                return dlg.InputText
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Where(s => s.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            return null;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Uses the first line of origin.txt: a directory holding terminal64.exe or terminal.exe is
        /// returned as is, and an existing file path yields its folder. A missing file, blank line,
        /// other path or any exception gives "", which LoadTerminals treats as unresolved.
        /// </summary>
        private static string ResolveInstallDir(Mt5TerminalInstance terminal)
        {
            try
            {
                var origin = Path.Combine(terminal.DataDirectory, "origin.txt");
                if (!File.Exists(origin)) return "";
                var path = File.ReadLines(origin).FirstOrDefault()?.Trim() ?? "";
                if (string.IsNullOrEmpty(path)) return "";
                if (Directory.Exists(path))
                {
                    if (File.Exists(Path.Combine(path, "terminal64.exe")) ||
                        File.Exists(Path.Combine(path, "terminal.exe")))
                        return path;
                }
                if (File.Exists(path))
                {
                    var dir = Path.GetDirectoryName(path);
                    if (dir != null) return dir;
                }
            }
            catch { }
            return "";
        }

        public class TerminalItem
        {
            public string DisplayName { get; set; } = "";
            public string SourcePath { get; set; } = "";
            public string ServersSummary { get; set; } = "";
            public List<string> DataDirectories { get; set; } = new();
            public string InstallDir { get; set; } = "";
        }
    }
}
