/*
 * Startup update dialog: each detected update becomes a bindable ProductUpdateRow, and the Update
 * All click runs one pass over those rows. The pass refreshes the account, loads the manifest and
 * stops early for admins whose admin builds can't be verified. For each product it then runs the
 * classic update and then the portable update, folding both outcomes into one terminal row status
 * and one telemetry event. A single cancellation source, triggered by Cancel or by closing the
 * window, is shared by every awaited call. SetMode keeps the visible button group in step with the
 * run's phase.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Controls;
using RalsaVex.Desktop.Services.Telemetry;
using RalsaVex.Desktop.Models;
using RalsaVex.Desktop.Services;

namespace RalsaVex.Desktop.Dialogs
{
    /// <summary>
    /// Startup update dialog, in the spirit of the Windows Update prompt:
    /// a simple confirmation of the installed products that have updates,
    /// then a one-click sequential background update with a minimal status.
    /// </summary>
    public partial class UpdateNotificationWindow : Window
    {
        /// <summary>
        /// Besides the visible button group, the mode is read by the title-bar close handler to
        /// refuse closing while Updating.
        /// </summary>
        private enum DialogMode { Idle, Updating, Done }

        private readonly ObservableCollection<ProductUpdateRow> _rows;
        /// <summary>
        /// Never replaced, so once cancelled the token stays cancelled for the rest of this
        /// window's life.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        private readonly ProductQuickUpdateService _quickUpdate = new();
        private readonly ManifestClient _manifestClient = new();
        private DialogMode _mode;

        public UpdateNotificationWindow(IReadOnlyList<DetectedProductUpdate> updates)
        {
            InitializeComponent();
            // Row order follows the detected updates and is also the order in which products are
            // updated.
            _rows = new ObservableCollection<ProductUpdateRow>(
                updates.Select(u => new ProductUpdateRow(u)));
            UpdatesList.ItemsSource = _rows;
            SetMode(DialogMode.Idle);
        }

        private async void UpdateAll_Click(object sender, RoutedEventArgs e)
        {
            // Checked before SetMode, so the dialog stays Idle and the user can retry after
            // confirming.
            if (AuthState.Instance.RequiresEmailVerification)
            {
                SummaryText.Text = "Confirm your email first.";
                return;
            }

            TelemetryServiceV2.Instance.Track(new TelemetryEvents.Update.UpdateAllStarted(_rows.Count));
            SetMode(DialogMode.Updating);

            // Refresh failures are swallowed; the run proceeds with whatever AuthState already
            // held, which the IsAdmin checks below then read.
            try { await AuthState.Instance.RefreshMeAsync(_cts.Token); } catch { }

            Manifest manifest;
            // A failed load ends the run in Done with every row still showing its initial Waiting
            // status.
            try { manifest = await _manifestClient.LoadAsync(_cts.Token); }
            catch (Exception ex)
            {
                AppLogger.Instance.Error(ex, "[update-all] manifest load failed");
                SummaryText.Text = "Failed to load update manifest. Try again later.";
                SetMode(DialogMode.Done);
                return;
            }

            // Fail closed: the user TRIED to get admin entitlement but
            // the entitlement backend is unreachable AND every on-disk cache is
            // public. Installing would replace admin builds with public ones
            // (clobbering a working admin bot). A user with no keys never asked
            // for artifacts they can't use, so their safe-public path proceeds.
            if (AuthState.Instance.IsAdmin && manifest.AdminArtifactState == AdminArtifactState.Unavailable)
            {
                AppLogger.Instance.Warn("[update-all] aborted: admin artifacts unavailable (cached manifest)");
                SummaryText.Text =
                    "Admin builds could not be verified — working from a cached manifest. Updating now would install " +
                    "the public build over your admin one. Reconnect and try again.";
                SetMode(DialogMode.Done);
                return;
            }

            // Non-admins pass null, so neither update call receives the admin bot list.
            var adminBots = AuthState.Instance.IsAdmin ? manifest.AdminBots : null;

            int success = 0;
            // Products are updated one at a time; each row's classic and portable calls finish
            // before the next row starts.
            foreach (var row in _rows)
            {
                // Catches a cancel that landed between products; the row is marked without calling
                // any update service.
                if (_cts.IsCancellationRequested) { row.MarkCancelled(); continue; }

                var currentProduct = manifest.Products.SingleOrDefault(p =>
                    string.Equals(p.Id, row.Update.ProductId, StringComparison.OrdinalIgnoreCase));

                if (currentProduct == null)
                {
                    // Must NOT be "Updated": the Done summary counts Updated rows,
                    // and a product no manifest contains cannot be up to date.
                    row.MarkFailed("Product is no longer offered by the verified update manifest.");
                    continue;
                }

                row.MarkStarted();

                // Missing versions are sent to telemetry as empty strings.
                var fromVer = row.Update.InstalledVersion ?? "";
                var toVer = row.Update.AvailableVersion ?? "";
                TelemetryServiceV2.Instance.Track(new TelemetryEvents.Update.ProductStarted(row.Update.ProductId ?? "", fromVer, toVer));

                // Both Progress instances are created on the UI thread, so their callbacks run
                // there and can set row properties bound to the list; a report without a percent
                // leaves the bar where it was.
                var progress = new Progress<DownloadProgress>(p =>
                {
                    if (p.Percent != null) row.Percent = p.Percent.Value;
                });
                var status = new Progress<InstallStatus>(s => row.Status = s.Message);

                // Set by either branch, so one verified classic install or one updated portable
                // instance is enough for success.
                bool anySuccess = false;
                ClassicUpdateOutcome classic = ClassicUpdateOutcome.Nothing;
                try
                {
                    classic = await _quickUpdate.QuickUpdateAsync(
                        currentProduct, adminBots, status, progress, _cts.Token);
                    if (classic.AnyVerified) anySuccess = true;
                }
                catch (OperationCanceledException)
                {
                    row.MarkCancelled();
                    // Leaving the loop here leaves later rows at whatever status they had, and the
                    // run goes straight to the summary.
                    break;
                }
                catch (InvalidOperationException)
                {
                    // "no installed instances" → go to the portable branch.
                }
                catch (Exception ex) when (PackageInstallService.IsFileLockedException(ex))
                {
                    // MT5 still held the binary after the EXE-scoped kill. User can't
                    // resolve this by retrying blind — name the cause.
                    row.MarkSkipped(ExceptionDisplay.ForUser(ex));
                    TelemetryServiceV2.Instance.Track(new TelemetryEvents.Update.ProductFailed(row.Update.ProductId ?? "",
                        TelemetryEvents.Update.FailureReason.Mt5Lock, "classic", fromVer, toVer, ExceptionDisplay.TypeName(ex), ExceptionDisplay.Detail(ex, 300)));
                    AppLogger.Instance.Warn($"[update-all] {row.Update.ProductId} classic: file lock survived auto-kill");
                }
                catch (Exception ex)
                {
                    row.MarkFailed("Failed: " + ExceptionDisplay.ForUser(ex));
                    TelemetryServiceV2.Instance.Track(new TelemetryEvents.Update.ProductFailed(row.Update.ProductId ?? "",
                        TelemetryEvents.Update.FailureReason.Other, "classic", fromVer, toVer, ExceptionDisplay.TypeName(ex), ExceptionDisplay.Detail(ex, 300)));
                    AppLogger.Instance.Error(ex, $"[update-all] {row.Update.ProductId} classic failed");
                }

                // Runs even when the classic branch threw, except for cancellation; Nothing keeps
                // every counter at zero if this call throws.
                PortableUpdateOutcome portable = PortableUpdateOutcome.Nothing;
                try
                {
                    portable = await _quickUpdate.QuickUpdatePortableAsync(
                        currentProduct, adminBots, status, progress, _cts.Token);
                    if (portable.AnyUpdated) anySuccess = true;
                }
                catch (OperationCanceledException)
                {
                    row.MarkCancelled();
                    break;
                }
                catch (Exception ex)
                {
                    AppLogger.Instance.Error(ex, $"[update-all] {row.Update.ProductId} portable failed");
                    // If classic already verified something, a portable exception is only logged
                    // and the row can still end as Updated.
                    if (!anySuccess)
                    {
                        row.MarkFailed("Failed: " + ExceptionDisplay.ForUser(ex));
                        TelemetryServiceV2.Instance.Track(new TelemetryEvents.Update.ProductFailed(row.Update.ProductId ?? "",
                            TelemetryEvents.Update.FailureReason.Other, "portable", fromVer, toVer, ExceptionDisplay.TypeName(ex), ExceptionDisplay.Detail(ex, 300)));
                    }
                }

                // Portable-only files the manifest no longer lists are an honest
                // "nothing to install" — but only when classic was also not an
                // outcome; otherwise their "unavailable" note would overwrite a
                // real classic skip/failure reason.
                if (portable.AnyUnavailable && !anySuccess
                    && row.Kind != StatusKind.Failed && row.Kind != StatusKind.Skipped && row.Kind != StatusKind.Cancelled
                    && !portable.AnyFailed && !classic.AnyFailed)
                {
                    row.MarkSkipped(
                        $"{portable.Unavailable} portable installation(s) are no longer on disk — " +
                        "open Portable Installations to reinstall or remove them.");
                }

                // A partial failure turns the row Skipped even when anySuccess is true, which
                // keeps it out of the Updated block below and out of the success count. Example:
                // portable Attempted 3, Updated 2, Failed 1 and no classic failures gives "Updated
                // 2 of 3 MT5 instances — retry with MT5 closed…".
                if (portable.AnyFailed || classic.AnyFailed)
                {
                    // An earlier Skipped reason, such as the file-lock note, is overwritten here,
                    // while Failed and Cancelled keep theirs.
                    if (row.Kind != StatusKind.Failed && row.Kind != StatusKind.Cancelled)
                    {
                        string reason;
                        if (classic.AnyFailed && portable.AnyFailed)
                            reason = $"Updated {portable.Updated} of {portable.Attempted} portable instance(s); " +
                                     $"{classic.Failed} installed terminal(s) deployed but could not be " +
                                     "confirmed. The log records why.";
                        else if (classic.AnyFailed)
                            reason = $"Deployed, but the installed version could not be confirmed on " +
                                     $"{classic.Failed} of {classic.Attempted} terminal(s) — the log " +
                                     "records why.";
                        else
                            reason = $"Updated {portable.Updated} of {portable.Attempted} MT5 instances — " +
                                     "retry with MT5 closed; the log records why.";
                        row.MarkSkipped(reason);

                        // Classic and portable failures both map to PartialBoth, classic alone to
                        // ClassicUnverified and portable alone to PortablePartial.
                        var failBranch = classic.AnyFailed
                            ? (portable.AnyFailed ? TelemetryEvents.Update.FailureReason.PartialBoth : TelemetryEvents.Update.FailureReason.ClassicUnverified)
                            : TelemetryEvents.Update.FailureReason.PortablePartial;
                        TelemetryServiceV2.Instance.Track(new TelemetryEvents.Update.ProductFailed(row.Update.ProductId ?? "",
                            failBranch, "verify", fromVer, toVer, null, null));
                        AppLogger.Instance.Warn(
                            $"[update-all] {row.Update.ProductId}: classic {classic.Failed}/{classic.Attempted} " +
                            $"and portable {portable.Failed}/{portable.Attempted} instance(s) failed");
                    }
                }

                // Only a row that had some success and reached no terminal kind is counted, and
                // the count feeds the summary and completion event.
                if (anySuccess && row.Kind != StatusKind.Failed && row.Kind != StatusKind.Skipped && row.Kind != StatusKind.Cancelled)
                {
                    row.MarkUpdated();
                    // The Updated text is replaced so the user still learns about portable
                    // installs that were skipped because they are gone from disk.
                    if (portable.AnyUnavailable)
                        row.Status = $"Updated — {portable.Unavailable} portable installation(s) " +
                            "are no longer on disk and were left alone.";
                    TelemetryServiceV2.Instance.Track(new TelemetryEvents.Update.ProductSucceeded(row.Update.ProductId ?? "",
                        fromVer, toVer,
                        classic.Attempted, classic.Verified, classic.Failed,
                        portable.Attempted, portable.Updated, portable.Failed));
                    success++;
                }
            }

            TelemetryServiceV2.Instance.Track(new TelemetryEvents.Update.UpdateAllCompleted(success, _rows.Count));
            // The denominator includes rows that failed, were skipped, were cancelled or were
            // never reached.
            SummaryText.Text = $"{success} of {_rows.Count} updated";
            SetMode(DialogMode.Done);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Counts rows that have not reached a terminal kind, which includes rows still waiting
            // at Pending.
            var inProgress = _rows.Count(r => r.Kind is StatusKind.Pending or StatusKind.Downloading or StatusKind.Installing);
            TelemetryServiceV2.Instance.Track(new TelemetryEvents.Update.UpdateAllCancelled(inProgress));
            // Only signals: the loop notices at its next check or when an awaited service call
            // observes the token.
            _cts.Cancel();
        }

        private void Later_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window shown with ShowDialog; Later reports false and
            // the Done-phase Close reports true.
            DialogResult = false;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void TitleBarClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing mid-run is refused so the window isn't torn down under a running loop; the
            // user must cancel first.
            if (_mode == DialogMode.Updating)
            {
                SummaryText.Text = "Click Cancel to stop updates.";
                return;
            }
            DialogResult = false;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Cancels any run still in flight once the window is gone, whichever path closed it.
            _cts.Cancel();
            base.OnClosed(e);
        }

        /// <summary>
        /// Exactly one of the three button groups is visible for any mode.
        /// </summary>
        private void SetMode(DialogMode mode)
        {
            _mode = mode;
            IdleButtons.Visibility = mode == DialogMode.Idle ? Visibility.Visible : Visibility.Collapsed;
            UpdatingButtons.Visibility = mode == DialogMode.Updating ? Visibility.Visible : Visibility.Collapsed;
            DoneButtons.Visibility = mode == DialogMode.Done ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// One row of the update confirmation dialog: product name with the
    /// current and target versions, plus a per-product status that the
    /// background updater fills in live.
    /// </summary>
    public sealed class ProductUpdateRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared by all rows; freezing them in the static constructor makes them unmodifiable and
        /// usable from any thread.
        /// </summary>
        private static readonly Brush MutedBrush = new SolidColorBrush(Color.FromRgb(148, 163, 184));
        private static readonly Brush AccentBrush = new SolidColorBrush(Color.FromRgb(59, 130, 246));
        private static readonly Brush SuccessBrush = new SolidColorBrush(Color.FromRgb(34, 197, 94));
        private static readonly Brush WarningBrush = new SolidColorBrush(Color.FromRgb(245, 158, 11));
        private static readonly Brush DangerBrush = new SolidColorBrush(Color.FromRgb(239, 68, 68));

        static ProductUpdateRow()
        {
            MutedBrush.Freeze();
            AccentBrush.Freeze();
            SuccessBrush.Freeze();
            WarningBrush.Freeze();
            DangerBrush.Freeze();
        }

        /// <summary>
        /// The text stays until MarkStarted or a terminal Mark call replaces it, so rows never
        /// reached keep it.
        /// </summary>
        private string _status = "Waiting…";
        private double _percent;
        private StatusKind _kind;

        public DetectedProductUpdate Update { get; }
        public string ProductName => Update.ProductName;
        public string From => Update.InstalledVersion;
        public string To => Update.AvailableVersion;

        public string Status
        {
            get => _status;
            // Notifies only on a real change, so repeated identical progress reports cause no
            // binding refresh.
            set { if (_status != value) { _status = value; OnPropertyChanged(); } }
        }

        public double Percent
        {
            get => _percent;
            set { if (_percent != value) { _percent = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// ShowProgress and StatusBrush are computed from _kind and raise no events of their own,
        /// so this setter raises them too.
        /// </summary>
        public StatusKind Kind
        {
            get => _kind;
            set
            {
                if (_kind == value) return;
                _kind = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowProgress));
                OnPropertyChanged(nameof(StatusBrush));
            }
        }

        public bool ShowProgress => _kind is StatusKind.Downloading or StatusKind.Installing;

        /// <summary>
        /// Skipped and Cancelled share the warning color; every kind not listed, such as Pending,
        /// falls back to muted.
        /// </summary>
        public Brush StatusBrush => _kind switch
        {
            StatusKind.Updated => SuccessBrush,
            StatusKind.Failed => DangerBrush,
            StatusKind.Skipped => WarningBrush,
            StatusKind.Cancelled => WarningBrush,
            StatusKind.Downloading or StatusKind.Installing => AccentBrush,
            _ => MutedBrush,
        };

        public ProductUpdateRow(DetectedProductUpdate update)
        {
            Update = update;
        }

        public void MarkStarted()
        {
            // Percent is reset so a reused row starts its bar at zero.
            Status = "Downloading…";
            Percent = 0;
            Kind = StatusKind.Downloading;
        }

        public void MarkUpdated()
        {
            Status = "Updated";
            // Percent goes to 100 even though ShowProgress is false for Updated, leaving the
            // stored value consistent with the outcome.
            Percent = 100;
            Kind = StatusKind.Updated;
        }

        public void MarkSkipped(string reason)
        {
            // Skipped and Failed leave Percent wherever the last progress report put it.
            Status = reason;
            Kind = StatusKind.Skipped;
        }

        public void MarkFailed(string reason)
        {
            Status = reason;
            Kind = StatusKind.Failed;
        }

        public void MarkCancelled()
        {
            Status = "Cancelled";
            Kind = StatusKind.Cancelled;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name when no name is passed.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
