using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RalsaVex.Desktop.Models;
using RalsaVex.Desktop.Services.Telemetry;

namespace RalsaVex.Desktop.Services
{
    public sealed class DetectedProductUpdate
    {
        public Product? Product { get; set; }
        public string ProductId { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string InstalledVersion { get; set; } = "";
        public string AvailableVersion { get; set; } = "";
    }

    public sealed class BackgroundUpdateChecker : IDisposable
    {
        static readonly TimeSpan FirstCheckDelay = TimeSpan.FromMinutes(2);
        static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(10);

        readonly ManifestClient _manifestClient = new();
        readonly ProductInstallRegistry _registry = new();
        readonly Mt5DiscoveryService _mt5 = new();
        // A record whose MT5 terminal is missing for the FIRST time is only remembered here;
        // the second consecutive sweep without that terminal removes the record.
        readonly HashSet<string> _missingSeen = new(StringComparer.OrdinalIgnoreCase);
        System.Threading.Timer? _timer;
        bool _disposed;
        bool _pruneSkippedReported;
        bool _notificationShown;

        /// <summary>Продукты с появившейся новой версией.</summary>
        public event Action<IReadOnlyList<DetectedProductUpdate>>? UpdatesFound;

        public void Start()
        {
            // Start replaces _timer without disposing it, so calling Start twice leaves the
            // earlier timer running.
            _timer = new System.Threading.Timer(OnTimerTick, null, FirstCheckDelay, CheckInterval);
        }

        private async void OnTimerTick(object? state)
        {
            try
            {
                // After one notification, checks stop until ResetNotification is called.
                if (_notificationShown) return;

                var updates = await CheckForUpdatesAsync();
                if (updates.Count > 0)
                {
                    _notificationShown = true;
                    // UpdatesFound is raised on the UI thread; when Application.Current is null
                    // the event is dropped but the flag stays set.
                    Application.Current?.Dispatcher.Invoke(() => UpdatesFound?.Invoke(updates));
                }
            }
            catch (Exception ex)
            {
                AppLogger.Instance.Error(ex, "[update-check] background tick failed");
            }
        }

        private async Task<IReadOnlyList<DetectedProductUpdate>> CheckForUpdatesAsync()
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var manifest = await _manifestClient.LoadAsync(cts.Token);
            var updates = new List<DetectedProductUpdate>();

            IReadOnlyList<Mt5TerminalInstance> terminals;
            // A discovery failure is treated as finding no terminals, which also turns pruning off
            // for this sweep.
            try { terminals = _mt5.FindTerminals(); }
            catch (Exception ex)
            {
                AppLogger.Instance.Warn("[update-check] terminal discovery failed: " + ex.Message);
                terminals = Array.Empty<Mt5TerminalInstance>();
            }

            // Terminals with a blank hash are ignored; with duplicate hashes, compared
            // case-insensitively, the first one wins.
            var terminalByHash = terminals
                .Where(t => !string.IsNullOrWhiteSpace(t.Hash))
                .GroupBy(t => t.Hash!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Prune ONLY when discovery returned a non-empty result: an empty result is more likely a
            // discovery blip than every terminal uninstalling at once.
            var mayPrune = terminalByHash.Count > 0;
            if (!mayPrune && !_pruneSkippedReported)
            {
                // Telemetry: reported once per run.
                _pruneSkippedReported = true;
                TelemetryServiceV2.Instance.Track(
                    new TelemetryEvents.Update.PruneSkipped("discovery_empty", 0));
            }

            // Prune MT5 records whose terminal is gone, BEFORE computing updates — otherwise a
            // record for a terminal that has vanished keeps re-adding its old product to the
            // update list even though no runnable install exists for it.
            PruneOrphanedClassicRecords(manifest, terminalByHash, mayPrune);

            // Evaluate classic and portable installs; products without a behind mode are skipped.
            var portableRegistry = new PortableInstanceRegistry();
            foreach (var product in manifest.Products)
            {
                var s = ProductUpdatePolicy.Evaluate(
                    product, terminals, _registry, portableRegistry,
                    ClassicPresenceMode.RequireDiscovered).FirstBehind;
                // Products with no version behind the manifest produce no entry.
                if (s?.Mode == null) continue;
                updates.Add(new DetectedProductUpdate
                {
                    ProductId = product.Id,
                    ProductName = product.Name,
                    InstalledVersion = s.EffectiveVersion ?? "?",
                    AvailableVersion = s.Mode.Version,
                    Product = product,
                });
            }

            return updates;
        }

        /// <summary>
        /// Removes MT5 install records whose recorded terminal no longer exists, so a stale record
        /// cannot keep a product in the update list. The record is deleted only after it has been
        /// missing on TWO consecutive sweeps: one missed sweep is usually a transient discovery blip
        /// and must not erase a legitimate install.
        /// </summary>
        private void PruneOrphanedClassicRecords(
            Models.Manifest manifest,
            IReadOnlyDictionary<string, Mt5TerminalInstance> terminalByHash,
            bool mayPrune)
        {
            foreach (var product in manifest.Products)
            {
                foreach (var install in _registry.GetInstallsForProduct(product.Id))
                {
                    // Records whose mode the manifest no longer resolves are neither pruned nor
                    // tracked.
                    if (TryResolveMode(product, install.ModeId) is null) continue;
                    var key = product.Id + "|" + install.TerminalHash;

                    // A null hash is looked up as an empty string, which never matches, so such a
                    // record counts as missing.
                    if (terminalByHash.ContainsKey(install.TerminalHash ?? ""))
                    {
                        _missingSeen.Remove(key);
                        continue;
                    }

                    // While discovery is empty, the missing-seen marks are kept as they are,
                    // neither advanced nor cleared.
                    if (!mayPrune) continue;
                    // The first miss only records the key; the second consecutive miss goes on to
                    // remove the record.
                    if (_missingSeen.Add(key)) continue;

                    _missingSeen.Remove(key);
                    // If removal fails the key is already cleared, so the two-sweep count starts
                    // over.
                    if (!_registry.RemoveInstall(product.Id, install.TerminalHash)) continue;

                    var hashShort = (install.TerminalHash ?? "");
                    // Only the first 8 characters of the hash are logged.
                    if (hashShort.Length > 8) hashShort = hashShort[..8];
                    AppLogger.Instance.Info(
                        $"[update-check] pruned orphaned install record for {product.Id}: " +
                        $"terminal {hashShort} missing on two checks");
                    TelemetryServiceV2.Instance.Track(new TelemetryEvents.Update.RegistryPruned(
                        product.Id, hashShort, "terminal_missing", terminalByHash.Count));
                }
            }
        }

        /// <summary>Мод записи реестра — null, если манифест его больше не разрешает.</summary>
        private static ProductMode? TryResolveMode(Models.Product product, string? modeId)
        {
            try
            {
                return ManifestPackageResolver.ResolveRequired(
                    product,
                    ManifestPackageResolver.NormalizeLegacyModeId(modeId));
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }

        /// <summary>Сбрасывает состояние показа (после установки обновлений — следующая проверка покажет заново).</summary>
        public void ResetNotification()
        {
            _notificationShown = false;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _timer?.Dispose();
        }
    }
}
