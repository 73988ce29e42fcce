using RalsaVex.Desktop.Services.Telemetry;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Owns the hands-free self-update loop: a first check shortly after start,
/// then a periodic one, with at most one completed staging attempt per
/// session. No attended prompt ever appears.
/// </summary>
public sealed class SelfUpdateScheduler : IDisposable
{
    public static SelfUpdateScheduler Instance { get; } = new();

    private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
    // Upper bound on a single staging attempt.
    private static readonly TimeSpan AttemptBudget = TimeSpan.FromMinutes(45);

    private Timer? _timer;
    /// <summary>
    /// Read and changed only through Interlocked, so a tick that fires during a long download
    /// returns at once instead of overlapping.
    /// </summary>
    private int _running;          // 0/1 — a slow download must not stack ticks
    private bool _attemptedThisSession;
    private bool _disposed;

    private SelfUpdateScheduler() { }

    public void Start()
    {
        if (_disposed || _timer is not null) return;
        _timer = new Timer(OnTick, null, FirstCheckDelay, CheckInterval);
        AppLogger.Instance.Info("[self-update] scheduler started.");
    }

    private async void OnTick(object? _)
    {
        if (_disposed) return;
        // Skip while a previous tick is still running.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return;
        try
        {
            // One staging attempt per session.
            if (_attemptedThisSession) return;

            var migration = App.BootstrapperMigration;
            if (migration is not null)
            {
                // Waits for any bootstrapper migration so staging never races it. A migration
                // fault is swallowed and staging continues.
                try { await migration; }
                catch { }
            }

            // Cancels the staging attempt after 45 minutes. The timer keeps running, so a
            // cancelled attempt is retried on a later tick.
            using var cts = new CancellationTokenSource(AttemptBudget);
            var check = await new SelfUpdateStagingService()
                .TryStageAsync(cts.Token);

            // Only a download attempt ends checking for the session. Waits and skips allow another
            // try six hours later.
            if (check.Decision == SelfUpdateDecision.WillDownload)
                _attemptedThisSession = true;

            TelemetryServiceV2.Instance.Track(new TelemetryEvents.SelfUpdate.Check(
                check.Decision.ToString(),
                check.OfferedVersion,
                VersionInfo.GetAppVersionString(),
                NetworkCostProbe.LastState,
                check.SizeBytes > 0 ? (int)(check.SizeBytes / (1024 * 1024)) : 0,
                check.FailureReason));

            if (check.Decision == SelfUpdateDecision.WillDownload && check.FailureReason is null)
                TelemetryServiceV2.Instance.Track(new TelemetryEvents.SelfUpdate.Staged(
                    check.OfferedVersion,
                    (int)(check.SizeBytes / (1024 * 1024)),
                    (int)check.Elapsed.TotalSeconds));
        }
        catch (Exception ex)
        {
            AppLogger.Instance.Error(ex, "[self-update] scheduler tick failed");
        }
        finally
        {
            Interlocked.Exchange(ref _running, 0);
        }
    }

    public void Dispose()
    {
        // Setting the flag first makes an already queued tick return. A tick that is already
        // running is not cancelled.
        _disposed = true;
        _timer?.Dispose();
        _timer = null;
    }
}
