using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalsaVex.Desktop.Services.Telemetry;

namespace RalsaVex.Desktop.Services
{
    /// <summary>
    /// Background daily sync: while the app runs, new AI-data day files are
    /// downloaded. Checks every 30 min (first tick after 30 s); an explicit
    /// <see cref="RequestSync"/> with force bypasses the fetch gap.
    /// The forex archives are synced for every install, the crypto archives only
    /// with a confirmed crypto licence.
    /// </summary>
    public sealed class AutoDownloadService : IDisposable
    {
        public static AutoDownloadService Instance => _instance.Value;

        static readonly TimeSpan Interval = TimeSpan.FromMinutes(30);
        // MinFetchGap gates the manifest refetch.
        static readonly TimeSpan MinFetchGap = TimeSpan.FromMinutes(10);
        static readonly System.Lazy<AutoDownloadService> _instance =
            new System.Lazy<AutoDownloadService>(() => new AutoDownloadService());

        System.Threading.Timer? _timer;
        // DateTime.MinValue means no fetch has happened yet.
        System.DateTime _lastIndexFetchUtc = System.DateTime.MinValue;
        int _running; // 0 = idle, 1 = sync in progress (reentrancy guard)

        /// <summary>Fires (on a background thread) after a tick installed new AI-data days.</summary>
        public event Action<int /*days*/, long /*bytes*/> SyncCompleted;

        internal AutoDownloadService() { }

        /// <summary>Start the 30-minute background cadence (first tick after 30 s).</summary>
        public void Start()
        {
            _timer?.Dispose();
            _timer = new System.Threading.Timer(
                _ => RequestSync("timer"),
                null,
                TimeSpan.FromSeconds(30),
                Interval);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        public void Dispose() => Stop();

        /// <summary>
        /// Fire-and-forget sync request. force=true bypasses the 10-min fetch gap.
        /// </summary>
        public void RequestSync(string reason, bool force = false)
            => System.Threading.Tasks.Task.Run(() => RunSyncAsync(reason, force));

        internal async Task RunSyncAsync(string reason, bool force)
        {
            // Only one sync runs at a time; overlapping timer and manual requests are dropped, not
            // queued.
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return;
            try
            {
                var settings = StrategyTesterSettings.Load();
                if (!settings.AutoDownloadEnabled) return;

                var auth = AuthState.Instance;
                if (!auth.IsAuthenticated || string.IsNullOrWhiteSpace(auth.AccessToken)) return;
                // Example: a timer tick 5 minutes after the last fetch is skipped unless force is
                // set; MinValue lets the first request through.
                if (!force && System.DateTime.UtcNow - _lastIndexFetchUtc < MinFetchGap) return;
                // The stamp is set before the fetch, so a failed fetch still holds off the next
                // unforced attempt for 10 minutes.
                _lastIndexFetchUtc = System.DateTime.UtcNow;

                // Strategy Tester ships the Forex archive; the crypto archives are
                // synced by SyncCryptoGroupAsync below.
                IAiArchiveService svc = new AiDataApiService(AiDataGroup.Fx);
                var archives = await svc.GetAvailableArchivesAsync();
                var pending = archives.Where(a => !a.IsInstalled).ToList();

                int installed = 0;
                long downloadedBytes = 0;  // bytes actually fetched this tick
                foreach (var archive in pending)
                {
                    try
                    {
                        // Each archive is tried on its own; a failure is logged and the remaining
                        // days still download.
                        await svc.DownloadAndInstallArchiveAsync(archive, null, CancellationToken.None);
                        installed++;
                        downloadedBytes += archive.SizeBytes;
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Instance.Error($"AutoDownload failed for {archive.Name}: {ex.Message}");
                    }
                }

                var (cryptoInstalled, cryptoBytes) = await SyncCryptoGroupAsync();

                // LastCheckUtc is saved even when nothing was installed or a download failed.
                settings.LastCheckUtc = System.DateTime.UtcNow;
                settings.Save();

                // Telemetry covers only the forex count, while SyncCompleted reports forex and
                // crypto combined.
                if (installed > 0)
                    TelemetryServiceV2.Instance.Track(new TelemetryEvents.StrategyTester.AutoSync(
                        reason, installed, downloadedBytes / (1024 * 1024)));
                if (installed + cryptoInstalled > 0)
                    SyncCompleted?.Invoke(installed + cryptoInstalled, downloadedBytes + cryptoBytes);
            }
            catch (Exception ex)
            {
                AppLogger.Instance.Error($"AutoDownload tick error: {ex.Message}");
            }
            finally
            {
                Interlocked.Exchange(ref _running, 0);
            }
        }

        /// <summary>
        /// Crypto Group auto-sync. Runs only with a confirmed crypto licence. Days that
        /// left the server index are pruned first. Per-day install failures are logged but
        /// don't fail the whole tick, mirroring the forex archives loop above.
        /// </summary>
        private static async Task<(int Installed, long Bytes)> SyncCryptoGroupAsync()
        {
            var installed = 0;
            long bytes = 0;
            try
            {
                if (!await CryptoDataGate.HasCryptoLicenseAsync()) return (0, 0);
                AiDataApiService svc = new AiDataApiService(AiDataGroup.Crypto);
                var archives = await svc.GetAvailableArchivesAsync();
                // An empty index returns before pruning, so a failed or empty listing never
                // deletes installed days.
                if (archives.Count == 0) return (0, 0);
                var pruned = svc.PruneArchivesMissingFromIndex(archives);
                if (pruned > 0)
                    AppLogger.Instance.Info($"AutoDownload (crypto): pruned {pruned} day(s) that left the server window.");
                foreach (var archive in archives.Where(a => !a.IsInstalled))
                {
                    try
                    {
                        await svc.DownloadAndInstallArchiveAsync(archive, null, CancellationToken.None);
                        installed++;
                        bytes += archive.SizeBytes;
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Instance.Error($"AutoDownload (crypto) failed for {archive.Name}: {ex.Message}");
                    }
                }
                return (installed, bytes);
            }
            catch (Exception ex)
            {
                AppLogger.Instance.Error($"AutoDownload crypto sync error: {ex.Message}");
                // Counts gathered before the failure are still returned, so the caller reports
                // days that were actually installed.
                return (installed, bytes);
            }
        }
    }
}
