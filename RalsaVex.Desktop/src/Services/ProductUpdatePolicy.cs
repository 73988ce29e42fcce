using System;
using System.Collections.Generic;
using System.Linq;
using RalsaVex.Desktop.Models;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Outcome of <see cref="ProductUpdatePolicy.Evaluate"/>: every known install of a product
/// together with the newest version the manifest offers over its modes.
/// </summary>
public sealed record ProductUpdateVerdict(IReadOnlyList<ProductInstallStatus> Installs, string? AvailableVersion)
{
    public bool AnyInstalled => Installs.Count > 0;

    public bool AnyPresent => Installs.Any(i => i.Present);

    public bool NeedsUpdate => Installs.Any(i => i.IsBehind);

    public ProductInstallStatus? FirstBehind => Installs.FirstOrDefault(i => i.IsBehind);

    /// <summary>
    /// Counts absent rows of both kinds, including classic rows whose terminal simply was not
    /// discovered.
    /// </summary>
    public int UnavailableCount => Installs.Count(i => !i.Present);

    /// <summary>Highest effective version among the installs that are present.</summary>
    public string? InstalledMax => Installs
        .Where(i => i.Present && !string.IsNullOrWhiteSpace(i.EffectiveVersion))
        .Select(i => i.EffectiveVersion)
        .OrderByDescending(v => v, VersionOrderComparer.Instance)
        .FirstOrDefault();

    private sealed class VersionOrderComparer : IComparer<string?>
    {
        public static readonly VersionOrderComparer Instance = new();

        /// <summary>
        /// Null sorts as the empty string, so a missing version is ordered by the same rules as an
        /// empty one.
        /// </summary>
        public int Compare(string? x, string? y) => VersionHelper.Compare(x ?? "", y ?? "");
    }
}

/// <summary>
/// Compares what is installed (classic registry rows and portable instances) with the newest
/// manifest version over the product's modes (<see cref="ManifestPackageResolver.GetLatestModeVersion"/>).
/// Each installed row keeps its own recorded mode. Nothing is changed; installed versions are
/// read from the terminal data directory or the portable install directory.
/// </summary>
public static class ProductUpdatePolicy
{
    public static ProductUpdateVerdict Evaluate(
        Product product,
        IReadOnlyList<Mt5TerminalInstance> discoveredTerminals,
        ProductInstallRegistry classicRegistry,
        PortableInstanceRegistry portableRegistry,
        ClassicPresenceMode presenceMode)
    {
        var rows = new List<ProductInstallStatus>();
        // Terminals without a hash can never match a registry row, so they are dropped; duplicate
        // hashes keep the first terminal seen, compared without regard to case.
        var discoveredByHash = discoveredTerminals
            .Where(t => !string.IsNullOrWhiteSpace(t.Hash))
            .GroupBy(t => t.Hash, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var noLiveTerminals = discoveredByHash.Count == 0;

        foreach (var meta in classicRegistry.GetInstallsForProduct(product.Id))
        {
            var mode = TryResolveMode(product, meta.ModeId);
            string? installedVersion = null;
            bool present;
            // A null recorded hash looks up the empty string, which cannot be a key here, so such
            // a row always takes the not-discovered branch.
            if (discoveredByHash.TryGetValue(meta.TerminalHash ?? "", out var terminal))
            {
                // Discovered terminal: read the installed version from its data directory.
                present = true;
                installedVersion = BotVersionMarker.ReadInstalledBotVersion(
                    terminal.DataDirectory, product.ExpertPath, product.Name, meta.ModeId);
            }
            else
            {
                // A row whose terminal was not discovered counts as present only when discovery
                // found no terminal at all and the caller asked for that assumption; its installed
                // version then stays null.
                present = presenceMode == ClassicPresenceMode.AssumeWhenDiscoveryEmpty
                          && noLiveTerminals;
            }
            rows.Add(new ProductInstallStatus(ProductInstallKind.Classic, meta.TerminalHash ?? "",
                meta.ModeId, mode, present, installedVersion, meta.Version));
        }

        IReadOnlyList<PortableInstance> portables;
        try { portables = portableRegistry.GetByProduct(product.Id); }
        catch (Exception ex)
        {
            // A portable registry failure must not void the classic rows already gathered above.
            AppLogger.Instance.Warn($"[update-policy] portable scan failed for {product.Id} " +
                                    $"(classic results preserved): {ex.GetType().Name}: {ex.Message}");
            portables = Array.Empty<PortableInstance>();
        }
        foreach (var p in portables)
        {
            var bot = p.EffectiveBots.FirstOrDefault(b =>
                string.Equals(b.ProductId, product.Id, StringComparison.OrdinalIgnoreCase));
            // The bot entry's own mode wins when it is non-blank; otherwise the instance-wide mode
            // is used, so the row may report a mode the bot was not installed with.
            var modeId = !string.IsNullOrWhiteSpace(bot?.ModeId) ? bot!.ModeId! : p.Mode;
            var mode = TryResolveMode(product, modeId);
            var present = PortableInstallHealth.IsPresent(p);
            // Only a present install is read from disk; an absent portable keeps a null installed
            // version.
            var installedVersion = present
                ? BotVersionMarker.ReadInstalledBotVersion(p.InstallDir, product.ExpertPath, product.Name, modeId)
                : null;
            // The recorded version prefers the bot entry's value and falls back to the instance's.
            rows.Add(new ProductInstallStatus(ProductInstallKind.Portable, p.Id, modeId, mode,
                present, installedVersion, bot?.BotVersion ?? p.BotVersion));
        }

        var availableVersion = ManifestPackageResolver.GetLatestModeVersion(product);
        return new ProductUpdateVerdict(rows, availableVersion);
    }

    /// <summary>A recorded mode id that no longer resolves against the manifest leaves the
    /// row with a null Mode but keeps its evidence.</summary>
    private static ProductMode? TryResolveMode(Product product, string modeId)
    {
        // Legacy mode ids are normalized before lookup; only InvalidDataException becomes a null
        // mode, other exceptions still propagate.
        try { return ManifestPackageResolver.ResolveRequired(product, ManifestPackageResolver.NormalizeLegacyModeId(modeId)); }
        catch (System.IO.InvalidDataException) { return null; }
    }
}
