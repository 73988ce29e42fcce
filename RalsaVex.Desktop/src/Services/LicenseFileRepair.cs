/*
 * For a signed-in account, fetches the account's licences and the product manifest, then checks
 * each product whose licence file has no handled marker. LicenseFilePolicy.RepairTarget picks a
 * target licence from the file's current access id, the facts of every licence, the facts of the
 * licences matching this product and whether a real or full install exists. The chosen key is
 * written through LicenseService.WriteLicenseFile, and the marker is set only when that returns
 * Write. A failed fetch ends the pass, while a failed write is logged and the loop goes on.
 */
using System.IO;
using RalsaVex.Desktop.Models;

namespace RalsaVex.Desktop.Services;

/// <summary>Session-time repair of licence files that hold a demo key while the account owns a paid
/// one. Each licence file is repaired once (a marker file records it), and the paid key is written
/// only through the licence-file policy.</summary>
public static class LicenseFileRepair
{
    /// <summary>Handled-marker for one licence file.</summary>
    public static string MarkerPath(string licenseFileName) =>
        Path.Combine(AppPaths.LocalAppRoot, "license-repair", licenseFileName + ".done");

    /// <summary>
    /// The file holds a round-trip UTC timestamp, but RunAsync tests only whether the marker
    /// exists.
    /// </summary>
    public static void MarkHandled(string licenseFileName)
    {
        try
        {
            var marker = MarkerPath(licenseFileName);
            Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
            File.WriteAllText(marker, DateTime.UtcNow.ToString("o"));
        }
        catch (Exception)
        {
            // best effort: worst case the next session does one cheap extra pass
        }
    }

    public static async Task RunAsync(CancellationToken ct = default)
    {
        var auth = AuthState.Instance;
        // With no session or token nothing runs and no marker is written, so a later signed-in
        // session still gets its pass.
        if (!auth.IsAuthenticated || string.IsNullOrWhiteSpace(auth.AccessToken)) return;

        IReadOnlyList<UserLicenseDto> all;
        Manifest manifest;
        try
        {
            using var api = new UserLicensesApi();
            all = await api.FetchLicensesAsync(auth.AccessToken, ct);
            manifest = await new ManifestClient().LoadAsync(ct);
        }
        catch (Exception ex)
        {
            // healing is best-effort; never disturb the library view over a failed backup read
            AppLogger.Instance.Info($"LicenseFileRepair: skipped ({ex.GetType().Name})");
            // No product has been touched and no marker written, so the next session retries every
            // product.
            return;
        }

        var now = DateTimeOffset.UtcNow;
        // Every fact is built with the same `now`, so all products are judged at one instant.
        var facts = all.Select(l => LicenseKeyFacts.From(l, now)).ToList();
        var licenseService = new LicenseService();
        var registry = new ProductInstallRegistry();
        var portables = new PortableInstanceRegistry().GetAll();

        foreach (var product in manifest.Products)
        {
            var lfn = product.LicenseFileName;
            if (string.IsNullOrWhiteSpace(lfn) || File.Exists(MarkerPath(lfn))) continue;

            // A product counts as entitled when an installed mode is "real" or "full", or when any
            // portable instance runs a bot with this product id (case-insensitive) in one of those
            // modes.
            var hasEntitlement = registry.GetInstallsForProduct(product.Id).Any(m => m.ModeId is "real" or "full")
                || portables.Any(i => i.EffectiveBots.Any(b =>
                    string.Equals(b.ProductId, product.Id, StringComparison.OrdinalIgnoreCase) && b.ModeId is "real" or "full"));

            var fileAi = licenseService.ReadAccessId(lfn);
            var owned = all.Where(l => LicenseProductMatch.Matches(l, product.Id))
                           .Select(l => LicenseKeyFacts.From(l, now)).ToList();
            var target = LicenseFilePolicy.RepairTarget(fileAi, facts, owned, hasEntitlement);
            if (target == null) continue;

            // The key is looked up on the raw licence whose trimmed access id matches the
            // target's, ignoring case; a blank key skips the product with no marker, so it is
            // retried next session.
            var lic = all.FirstOrDefault(l => string.Equals(l.AccessId?.Trim(), target.AccessId.Trim(), StringComparison.OrdinalIgnoreCase));
            if (lic is null || string.IsNullOrWhiteSpace(lic.AccessKey)) continue;

            try
            {
                var why = $"self-repair: file held demo key {LicenseFilePolicy.Tail(fileAi)}, " +
                          $"restoring the paid key {LicenseFilePolicy.Tail(lic.AccessId)} for {product.Id}";
                // Any decision other than Write, such as an unconfirmed replacement, leaves no
                // marker.
                if (licenseService.WriteLicenseFile(lfn, lic.AccessId, lic.AccessKey, why) != LicenseWriteDecision.Write)
                    continue;
                MarkHandled(lfn);
                AppLogger.Instance.Info($"LicenseFileRepair: {lfn} restored paid key {LicenseFilePolicy.Tail(lic.AccessId)} " +
                                        $"(was demo key {LicenseFilePolicy.Tail(fileAi)})");
            }
            catch (Exception ex)
            {
                // Only the exception type is logged, and the remaining products are still
                // processed.
                AppLogger.Instance.Warn($"LicenseFileRepair: {lfn} not repaired ({ex.GetType().Name})");
            }
        }
    }
}
