/*
 * Runs the desktop app's startup and shutdown. On launch it logs, warms up the zip stack and
 * tracks a launch event, then tries to apply a staged self-update before any UI exists. If the new
 * build is relaunched, this process shuts down. Otherwise it loads the saved session, runs
 * marker-guarded repairs and migrations and may show an email-verification gate, then opens the
 * main window and starts the bootstrapper migration in the background. While no window is open,
 * ShutdownMode is switched to explicit shutdown and then restored. OnExit flushes telemetry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using RalsaVex.Desktop.Auth;
using RalsaVex.Desktop.Dialogs;
using RalsaVex.Desktop.Models;
using RalsaVex.Desktop.Services;
using RalsaVex.Desktop.Services.Telemetry;
using RalsaVex.Desktop.Views;
using TelemetryEvents = RalsaVex.Desktop.Services.Telemetry.TelemetryEvents;

namespace RalsaVex.Desktop
{
    public partial class App : Application
    {
        /// <summary>
        /// Set from App_Startup just after the main window is shown, so it stays null if startup
        /// ended early through a relaunch or an error. Other code in the assembly can await it.
        /// </summary>
        internal static Task? BootstrapperMigration { get; private set; }

        /// <summary>
        /// Applies a staged self-update before any UI is shown. Returns true when the
        /// new build was relaunched and this process is shutting down.
        /// </summary>
        private static async Task<bool> TryApplyStagedSelfUpdateAsync()
        {
            // The recovery and purge run on every launch, before the canonical and staged checks,
            // so they also run in processes that go no further.
            var service = new SelfUpdateApplyService();
            service.RecoverCanonicalIfMissing();
            service.PurgeDisplacedImages();
            bool isCanonical = SelfUpdateStagingService.IsCanonicalProcess();
            bool hasStaged = File.Exists(AppPaths.SelfUpdateStagedInstallerPath);
            TelemetryServiceV2.Instance.Track(new TelemetryEvents.SelfUpdate.LaunchContext(isCanonical, hasStaged));
            // Only the canonical process with a staged installer on disk goes on to apply; every
            // other launch returns false right after the context event is tracked.
            if (!isCanonical || !hasStaged)
                return false;

            // No window is open yet, so keep the app alive until we decide.
            var previousMode = Application.Current.ShutdownMode;
            // Every path that returns false restores the previous mode through RestoreAndContinue;
            // the relaunch path instead calls Shutdown itself.
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // The same token goes to the apply and to the progress window, so the window can
            // cancel the apply, and a cancelled token also stops the window from being revealed.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            // Both locals are captured by the timer callback; decided is set as soon as an outcome
            // or exception is known, so a timer that fires late opens no window.
            SelfUpdateApplyWindow? window = null;
            bool decided = false;
            // Show the progress window only when the apply takes longer than 400 ms.
            var reveal = new Timer(_ =>
            {
                // The one-shot timer (period Timeout.Infinite) fires on a thread-pool thread, so
                // the window is created through the UI dispatcher.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (window == null && !decided && !cts.IsCancellationRequested)
                    {
                        window = new SelfUpdateApplyWindow(cts);
                        window.Show();
                    }
                });
            }, null, 400, Timeout.Infinite);

            SelfUpdateApplyOutcome outcome;
            try
            {
                // Awaited on the UI context, so the code after it can touch the window and
                // Application.Current directly.
                outcome = await service.TryApplyAsync(cts.Token);
            }
            catch (Exception ex)
            {
                AppLogger.Instance.Error(ex, "[self-update] apply threw; starting the old build");
                decided = true;
                // An apply that throws is treated like a failed update: the old build keeps
                // starting.
                return RestoreAndContinue(reveal, window, previousMode);
            }
            decided = true;
            // Disposing here cancels a reveal that has not fired yet, for example when the apply
            // finished within 400 ms.
            reveal.Dispose();

            switch (outcome.Result)
            {
                case SelfUpdateApplyResult.Applied:
                    TelemetryServiceV2.Instance.Track(new TelemetryEvents.SelfUpdate.Applied(
                        outcome.FromVersion, outcome.ToVersion, outcome.Direction.ToString(),
                        (int)outcome.Elapsed.TotalMilliseconds));
                    // Only a successful relaunch ends this process; if Process.Start fails,
                    // control breaks out and the old build continues through RestoreAndContinue.
                    if (RelaunchCanonical(outcome.ToVersion))
                    {
                        window?.Close();
                        FlushTelemetryWithBudget();
                        Application.Current.Shutdown();
                        return true;
                    }
                    break;
                case SelfUpdateApplyResult.RolledBack:
                    TelemetryServiceV2.Instance.Track(new TelemetryEvents.SelfUpdate.ApplyFailed(
                        outcome.FromVersion, outcome.ToVersion, outcome.Reason, true));
                    break;
                case SelfUpdateApplyResult.RollbackFailed:
                    TelemetryServiceV2.Instance.Track(new TelemetryEvents.SelfUpdate.ApplyFailed(
                        outcome.FromVersion, outcome.ToVersion, outcome.Reason, false));
                    AppLogger.Instance.Error(new InvalidOperationException(outcome.Reason ?? "rollback_failed"),
                        "[self-update] rollback failed; the canonical image may be missing");
                    break;
                case SelfUpdateApplyResult.Discarded:
                    TelemetryServiceV2.Instance.Track(new TelemetryEvents.SelfUpdate.StagedDiscarded(outcome.Reason));
                    break;
                case SelfUpdateApplyResult.NothingToDo:
                    // NothingToDo is reported with the same discarded event as Discarded, told
                    // apart only by the reason.
                    TelemetryServiceV2.Instance.Track(new TelemetryEvents.SelfUpdate.StagedDiscarded(outcome.Reason));
                    break;
            }
            // Reached for every outcome except a successful relaunch, so the method returns false.
            return RestoreAndContinue(reveal, window, previousMode);
        }

        /// <summary>
        /// Disposing telemetry flushes it on a worker thread, and the wait is capped at 5 s so a
        /// slow flush can't hold up the relaunch; any exception is swallowed.
        /// </summary>
        private static void FlushTelemetryWithBudget()
        {
            try
            {
                if (!Task.Run(() => TelemetryServiceV2.Instance.Dispose()).Wait(TimeSpan.FromSeconds(5)))
                    AppLogger.Instance.Warn("[self-update] telemetry flush timed out; relaunching anyway");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The timer is disposed before the window is closed so that a pending reveal can't open a
        /// window after the close. Each step is best-effort, and it always returns false so callers
        /// can return its result directly.
        /// </summary>
        private static bool RestoreAndContinue(Timer reveal, Window? window, ShutdownMode previousMode)
        {
            try { reveal.Dispose(); } catch { }
            try { window?.Close(); } catch { }
            Application.Current.ShutdownMode = previousMode;
            return false;
        }

        /// <summary>
        /// The canonical installer path is started through the shell; on failure the error is
        /// logged and the target version is tracked.
        /// </summary>
        private static bool RelaunchCanonical(string toVersion)
        {
            try
            {
                Process.Start(new ProcessStartInfo(AppPaths.CanonicalInstallerExecutablePath) { UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Instance.Error(ex, "[self-update] relaunch failed");
                TelemetryServiceV2.Instance.Track(new TelemetryEvents.SelfUpdate.RelaunchFailed(toVersion));
                return false;
            }
        }

        /// <summary>
        /// Round-trips a one-byte entry through an in-memory zip archive. leaveOpen is true so the
        /// buffer can be rewound and read back, and reading Entries.Count makes the reader parse
        /// the archive. A failure is only logged as a warning and startup goes on.
        /// </summary>
        private static void WarmUpPackageExtractionStack()
        {
            try
            {
                using var buffer = new MemoryStream();
                using (var writer = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                {
                    using var entry = writer.CreateEntry("warmup", CompressionLevel.Fastest).Open();
                    entry.WriteByte(0);
                }
                buffer.Position = 0;
                using var reader = new ZipArchive(buffer, ZipArchiveMode.Read, true);
                _ = reader.Entries.Count;
            }
            catch (Exception ex)
            {
                AppLogger.Instance.Warn("Package extraction stack unavailable at startup: "
                    + ExceptionDisplay.TypeName(ex) + ": " + ExceptionDisplay.Detail(ex, 200));
            }
        }

        /// <summary>
        /// async void event handler: the outer catch is the only thing that sees failures from the
        /// awaited steps, and it shows the error and ends the app. The self-update check comes
        /// before the session and migrations so that a relaunch skips them.
        /// </summary>
        private async void App_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                AppLogger.Instance.Info("App starting...");
                WarmUpPackageExtractionStack();

                // Ensure the telemetry singleton exists before the launch event.
                _ = TelemetryServiceV2.Instance;
                TelemetryServiceV2.Instance.Track(new TelemetryEvents.App.Startup());

                // A staged build is applied here, before the UI.
                if (await TryApplyStagedSelfUpdateAsync())
                    return;

                // Load the persisted session.
                try { await AuthState.Instance.InitAsync(); } catch { }

                // Each of these steps has its own catch, so one failing repair doesn't stop the
                // ones after it.
                try { await RunApiHostMigrationIfNeededAsync(); }
                catch (Exception ex) { AppLogger.Instance.Error(ex, "ApiHostMigration outer failure (ignored)"); }

                try { RepairChartSetupServiceIfNeeded(); }
                catch (Exception ex) { AppLogger.Instance.Error(ex, "ChartSetupServiceRepair outer failure (ignored)"); }

                try { EnableNewsServiceIfNeeded(); }
                catch (Exception ex) { AppLogger.Instance.Error(ex, "EnableNewsService outer failure (ignored)"); }

                // One-time repairs (silent if nothing to do) — off the UI thread.
                _ = Task.Run(async () =>
                {
                    // Started with Task.Run and never awaited, so startup doesn't wait for it, and
                    // its errors reach only the log.
                    try { await LicenseFileRepair.RunAsync(); }
                    catch (Exception ex) { AppLogger.Instance.Error(ex, "LicenseFileRepair failure (ignored)"); }
                });

                // A signed-in user who has not confirmed their email sees the
                // verify view before the main window.
                if (AuthState.Instance.RequiresEmailVerification)
                {
                    // The gate is the only window so far: closing it must not end the app.
                    var previousMode = ShutdownMode;
                    ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    try
                    {
                        var login = new LoginWindow();
                        // A missing email is passed as an empty string.
                        login.NavigateToVerify(AuthState.Instance.Email ?? "");
                        // ShowDialog blocks until the gate closes, and the main window below is
                        // shown whatever the result.
                        login.ShowDialog();
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Instance.Error(ex, "Email-verification gate failed at startup");
                    }
                    finally { ShutdownMode = previousMode; }
                }

                new MainWindow().Show();
                // Started without awaiting, so the main window is usable while it runs; the task
                // is kept in BootstrapperMigration.
                BootstrapperMigration = RunBootstrapperMigrationAsync();

                if (!WebView2Helper.IsAvailable)
                {
                    AppLogger.Instance.Info("WebView2 not found, starting silent background install...");
                    // The install task is not awaited here.
                    WebView2Helper.EnsureInstalledAsync(null, default);
                }
            }
            catch (Exception ex)
            {
                // Shows both the message and the full exception text before ending the app.
                MessageBox.Show($"Failed to start: {ex.Message}\n\n{ex}", "RalsaVex Desktop",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
            }
        }

        private static async Task RunBootstrapperMigrationAsync()
        {
            try
            {
                // Cap the whole migration at 30 min so a stalled download
                // can't pin a background thread forever.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(30));
                var svc = new BootstrapperMigrationService();
                // Cancellation after the 30-minute cap surfaces as an exception and lands in the
                // catch below.
                var migration = await svc.EnsureInstalledAsync(cts.Token);
                AppLogger.Instance.Info(
                    $"BootstrapperMigration: v{migration.Version}; " +
                    $"launcherUpdated={migration.LauncherUpdated}; shortcut updated.");
            }
            catch (Exception ex)
            {
                // Non-fatal — we'll retry on the next launch.
                AppLogger.Instance.Error(ex, "BootstrapperMigration failed; will retry next launch");
            }
        }

        /// <summary>
        /// The marker is written after the repair even when no installations exist or none needed
        /// repair, so the repair runs once per machine. If the repair throws, no marker is written,
        /// the caller logs the failure, and it runs again on the next launch.
        /// </summary>
        private static void RepairChartSetupServiceIfNeeded()
        {
            Directory.CreateDirectory(AppPaths.LocalAppRoot);
            var marker = Path.Combine(AppPaths.LocalAppRoot, ".cloudsetup_repaired_v293");
            if (File.Exists(marker))
                return;
            var instances = new PortableInstanceRegistry().GetAll();
            // The repair call is skipped when the registry is empty.
            int repaired = instances.Count == 0 ? 0 : PortableInstallService.RepairChartSetupService(instances);
            File.WriteAllText(marker, DateTime.UtcNow.ToString("o"));
            if (repaired > 0)
                AppLogger.Instance.Info($"ChartSetupServiceRepair: restored the service in {repaired} installation(s)");
        }

        /// <summary>
        /// Has no marker, so it runs on every launch; it logs and tracks only when at least one
        /// installation was fixed or failed.
        /// </summary>
        private static void EnableNewsServiceIfNeeded()
        {
            var instances = new PortableInstanceRegistry().GetAll();
            if (instances.Count == 0)
                return;
            var result = PortableInstallService.EnableNewsService(instances);
            if (result.Fixed > 0 || result.Failed > 0)
            {
                AppLogger.Instance.Info($"EnableNewsService: fixed {result.Fixed}, failed {result.Failed}, " +
                    $"waiting for a terminal restart {result.PendingRestart}");
                TelemetryServiceV2.Instance.Track(new TelemetryEvents.App.NewsServiceFixed(
                    result.Fixed, result.Failed, result.PendingRestart));
            }
        }

        /// <summary>
        /// v2.4.1: one-shot migration that fixes older portable installations.
        /// Runs at most once per machine (guarded by a marker file); first run
        /// writes the marker even when no portables exist so subsequent
        /// launches no-op.
        ///
        /// Migration steps per portable installation:
        ///   1. Load manifest (for current host_product code)
        ///   2. MigrateApiHostModeIfNeeded — detect, patch, restart
        /// </summary>
        private static async Task RunApiHostMigrationIfNeededAsync()
        {
            Directory.CreateDirectory(AppPaths.LocalAppRoot);
            var marker = Path.Combine(AppPaths.LocalAppRoot, ".api_host_migrated_v241");
            if (File.Exists(marker))
                return;
            var registry = new PortableInstanceRegistry();
            var instances = registry.GetAll();
            if (instances.Count == 0)
            {
                // With no portables, the marker is written at once so later launches return early.
                File.WriteAllText(marker, DateTime.UtcNow.ToString("o"));
                return;
            }

            Manifest? manifest = null;
            try
            {
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
                // Loading the manifest is capped at 20 s; a timeout or error returns before the
                // marker is written.
                manifest = await new ManifestClient().LoadAsync(cts.Token);
            }
            catch (Exception ex)
            {
                AppLogger.Instance.Warn("ApiHostMigration: manifest unavailable, will retry next launch.");
                AppLogger.Instance.Error(ex, "ApiHostMigration manifest load failed");
                return; // don't write marker — try again next launch
            }

            // A null or empty product list also leaves the marker unwritten, so the migration is
            // tried again next launch.
            if (manifest?.Products == null || manifest.Products.Count == 0)
            {
                AppLogger.Instance.Warn("ApiHostMigration: empty product list, will retry next launch.");
                return;
            }

            // Pairs each instance with its manifest product by case-insensitive id, so ProductId
            // "abc" matches Id "ABC". Instances whose product isn't in the manifest are dropped
            // and never migrated, even though the marker is still written.
            var pairs = instances
                .Select(i => (Inst: i, Product: manifest.Products.Find(
                    p => string.Equals(p.Id, i.ProductId, StringComparison.OrdinalIgnoreCase))))
                .Where(p => p.Product != null)
                .ToList();

            // Runs on the thread pool so the UI thread stays free while installations are patched;
            // the result is the number of installations changed.
            var fixedCount = await Task.Run(() => PortableInstallService.MigrateApiHostModeIfNeeded(pairs));
            // If the marker write fails, it is only logged, and the whole migration runs again on
            // the next launch.
            try { File.WriteAllText(marker, DateTime.UtcNow.ToString("o")); }
            catch (Exception ex) { AppLogger.Instance.Error(ex, "ApiHostMigration: failed to write marker"); }
            if (fixedCount > 0)
            {
                AppLogger.Instance.Info($"ApiHostMigration: fixed {fixedCount} portable installation(s).");
                // The user is told only when something changed, with singular or plural wording
                // based on the count.
                MessageBox.Show(
                    fixedCount == 1
                        ? "1 portable installation was updated to use the External Server (v2.4.1 fix).\n\nIf MT5 was running, it has been restarted automatically."
                        : $"{fixedCount} portable installations were updated to use the External Server (v2.4.1 fix).\n\nIf MT5 was running, those instances have been restarted automatically.",
                    "RalsaVex — Authorization Server fixed",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Flush the telemetry buffer before process teardown.
            try { TelemetryServiceV2.Instance.Track(new TelemetryEvents.App.Shutdown()); } catch { }
            // The shutdown event is tracked before Dispose so it is included in the final flush.
            // On the relaunch path, telemetry was already disposed by FlushTelemetryWithBudget,
            // and both calls here are wrapped so OnExit still reaches the base.
            try { TelemetryServiceV2.Instance.Dispose(); } catch { }
            base.OnExit(e);
        }
    }
}
