using RalsaVex.Desktop.Models;
using RalsaVex.Desktop.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Path = System.IO.Path;

namespace RalsaVex.Desktop.Views
{
    public partial class InstallWizardPage : Page
    {
        private bool EnteredKeysMatch(UserLicenseDto license)
        {
            // The access id match ignores case and the key match is exact; both sides are trimmed
            // on the license side only.
            return string.Equals(license.AccessId?.Trim(), _accessId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(license.AccessKey?.Trim(), _accessKey, StringComparison.Ordinal);
        }

        /// <summary>
        /// An extra robot to install, paired with the license it belongs to.
        /// </summary>
        private sealed record ExtraBot(Product Product, UserLicenseDto License);

        private enum LiveIbCheck
        {
            Initial,
            Auto,
            Manual
        }

        // ── Wizard steps ──
        private enum WizardStep
        {
            Entry,           // chooser: Installer vs AI data archives
            Platform,        // MetaTrader 5 / MetaTrader 4
            Mt4ComingSoon,   // MT4 holding page
            DemoChoice,      // demo vs real account
            KeyEntry,        // accountId + accessKey
            InstallType,     // bot-mode picker
            PortableConfig,  // broker / login / server (portable only)
            Terminals,       // terminal selection
            Installing,      // runs the install
            Finish           // done screen
        }

        /// <summary>
        /// A docs link, keyed by the product to open it on.
        /// </summary>
        private sealed record DocLink(string ProductId, string Name);

        #region Portable install-type step

        /// <summary>Install terminal-free Portable.</summary>
        private async Task RunPortableInstallAsync(IProgress<InstallStatus> statusProgress,
            IProgress<DownloadProgress> downloadProgress,
            CancellationToken ct)
        {
            try
            {
                TelemetryServiceV2.Instance.Track("install.portable_started",
                    new { productId = _product.Id });

                // When the customer has chosen their own install directory
                // (portable-base zips), resolve the selected base and pass it
                // through. Null = standard portable folder.
                PortableBase? customBase = null;
                if (PortableModePolicy.UsesCustomBase(_selectedModeId))
                {
                    customBase = (Step1C_BaseCombo.SelectedItem as ComboBoxItem)?.Tag as PortableBase;
                    // A base entry with no zip path is treated as no selection, so the standard
                    // golden package is used rather than installing from an empty path.
                    if (string.IsNullOrWhiteSpace(customBase?.ZipPath)) customBase = null; // safety
                }

                // Load the manifest to get the Golden MT5 URL (required)
                if (customBase == null && _cachedManifest == null)
                    _cachedManifest = await new ManifestClient().LoadAsync(ct);

                // With a custom base the golden package is never consulted; it stays null and the
                // service installs from the chosen zip instead.
                var golden = customBase == null
                    ? _cachedManifest.GoldenMt5
                    : null;

                // Only the standard path needs the golden URL, so a custom base bypasses this
                // check even when the manifest has no golden entry.
                if (customBase == null && (golden == null || string.IsNullOrWhiteSpace(golden.Url)))
                {
                    Step3_Error.Text = "Golden MT5 package is not configured. Please contact support.";
                    Step3_Error.Visibility = Visibility.Visible;
                    Step3_CancelBtn.IsEnabled = false;
                    return;
                }

                // Broker fields are optional: blank values fall back to neutral
                // defaults ("0"/"").
                string brokerLogin = Step1C_BrokerLoginBox.Text.Trim();
                string brokerServer = Step1C_ServerCombo.Text.Trim();
                // Login "0" stands for no broker account; an empty server is kept as is.
                if (string.IsNullOrEmpty(brokerLogin)) brokerLogin = "0";
                if (string.IsNullOrEmpty(brokerServer)) brokerServer = "";

                // Admin bot variants per product. Null for a normal customer;
                // the service then uses the default code.
                Dictionary<string, AdminBotInfo>? adminBots = null;
                // Admins get a fresh manifest load even if one is cached, so the admin build list
                // cannot come from a stale cached copy.
                if (AuthState.Instance.IsAdmin)
                {
                    // Re-read the manifest so the admin build list is current.
                    _cachedManifest = await new ManifestClient().LoadAsync(ct);

                    // Refuse before a byte is downloaded: the cached manifest may be
                    // the last-known-good snapshot, and stamping a public build as
                    // current is what this guard exists to prevent.
                    if (_cachedManifest.AdminArtifactState == AdminArtifactState.Unavailable)
                    {
                        MessageBox.Show(
                            "Your admin build list could not be verified — the app is working from a " +
                            "cached manifest.\n\nContinuing would install the PUBLIC build over your " +
                            "admin one and stamp it as current, with nothing to tell you afterwards. " +
                            "Reconnect and try again.",
                            "Admin build unavailable",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        // Returning here leaves nothing installed and the wizard on the installing
                        // step; no error text is set, since the message box is the only notice.
                        return;
                    }
                    adminBots = _cachedManifest.AdminBots;
                }

                // Admins already reloaded the manifest above and a custom base skips the first
                // load, so this is what guarantees a manifest before the plan and install run.
                if (_cachedManifest == null)
                    _cachedManifest = await new ManifestClient().LoadAsync(ct);

                // The plan is built once and reused for both the chips and the install, so the two
                // can never disagree.
                var plan = BuildBotList();

                // The chip strip renders from the plan the install is about to run,
                // so what the customer is shown and what lands on disk are one set.
                RenderPlanChips(Step3_PlanStrip, Step3_PlanChips, plan.Select(b => b.ProductName).ToList());

                _portableResult = await new PortableInstallService()
                    .InstallMultiAsync(_selectedModeId, brokerLogin, _brokerPassword,
                                       brokerServer, plan, _cachedManifest, golden,
                                       customBase, adminBots,
                                       statusProgress, downloadProgress, ct);

                TelemetryServiceV2.Instance.Track("install.portable_completed",
                    new { productId = _product.Id, modeId = _selectedModeId, botCount = plan.Count });
                // Set only after the service returns without throwing, so a cancelled or failed
                // run never reaches the finish step as completed.
                _installCompleted = true;
                // Portable installs expose no terminal instances to the finish step, so this is
                // set empty rather than left null.
                _installTerminals = Array.Empty<Mt5TerminalInstance>(); // Portable manages its own terminals
                GoToStep(WizardStep.Finish);
                return;
            }
            catch (OperationCanceledException)
            {
                Step3_StatusText.Text = "Installation cancelled.";
                Step3_CancelBtn.IsEnabled = false;
            }
            catch (Exception ex)
            {
                Step3_Error.Text = $"Portable installation failed: {ex.Message}";
                Step3_Error.Visibility = Visibility.Visible;
                Step3_CancelBtn.IsEnabled = false;
            }
        }

        #endregion
    }
}
