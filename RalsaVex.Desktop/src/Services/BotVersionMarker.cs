using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Stateless helpers that keep a ".version" marker file beside each installed expert, so the
/// version on display can be checked against what is actually on disk.
/// </summary>
public static class BotVersionMarker
{
    /// <summary>
    /// VerifiedOnDisk is true only when Version came from the marker file and not from a recorded
    /// value.
    /// </summary>
    public readonly record struct DisplayVersion(string? Version, bool VerifiedOnDisk);

    private const string CanonicalExpertFolder = @"Experts\EASY Bots";

    public static string? ExpertRelPath(string? explicitExpertPath, string productName) =>
        ExpertRelPath(explicitExpertPath, productName, null);

    /// <summary>
    /// Expert path relative to MQL5/. An unsafe path is REFUSED; tester robot-modes resolve
    /// into the MT5-native subfolder <c>Strategy Tester</c>.
    /// </summary>
    public static string ExpertRelPath(string? explicitExpertPath, string productName, string? modeId)
    {
        // With no explicit path, a product "Foo" resolves to Experts\EASY Bots\Foo.ex5.
        string path = string.IsNullOrWhiteSpace(explicitExpertPath)
            ? CanonicalExpertFolder + "\\" + productName + ".ex5"
            : explicitExpertPath!;

        if (!RalsaVex.UpdateContract.ManifestPathPolicy.IsSafeExpertPath(path))
        {
            throw new InvalidDataException("Product expert path is unsafe.");
        }

        // The tester subfolder is inserted after the first safety check and the result is checked
        // again, because the combined path is a new string that the first check never saw.
        if (IsTesterMode(modeId))
        {
            string dir = Path.GetDirectoryName(path) ?? "";
            string fileName = Path.GetFileName(path);
            // For example, Experts\EASY Bots\Foo.ex5 becomes Experts\EASY Bots\Strategy
            // Tester\Foo.ex5.
            path = Path.Combine(dir, TesterSubfolder, fileName);
            if (!RalsaVex.UpdateContract.ManifestPathPolicy.IsSafeExpertPath(path))
            {
                throw new InvalidDataException("Product tester expert path is unsafe.");
            }
        }

        return path;
    }

    public static string? ReadInstalledBotVersion(string? dataDir, string? expertPath, string productName, string? modeId = null)
    {
        // Every failure, including an unsafe path, a missing marker or an IO error, yields null
        // instead of an exception, so callers can treat it as "unknown".
        try
        {
            string rel = ExpertRelPath(expertPath, productName, modeId);
            // The marker name is the full expert file name plus ".version", for example
            // Foo.ex5.version.
            string v = File.ReadAllText(SafeDestinationPath.ResolveExistingFile(dataDir, Path.Combine("MQL5", rel) + ".version")).Trim();
            if (!string.IsNullOrWhiteSpace(v)) return v;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Two-level variant: local truth (marker) -> else RECORDED version (value) -> else unknown.
    /// </summary>
    public static DisplayVersion ResolveForDisplay(string? installDir, string? expertPath, string productName,
        string? recordedVersion, bool present)
    {
        // A product that is not present never shows a version, even when a recorded one exists.
        if (!present) return new DisplayVersion(null, false);
        // The marker is read without a mode id, so only the non-tester location is consulted here.
        string? onDisk = ReadInstalledBotVersion(installDir, expertPath, productName);
        if (!string.IsNullOrWhiteSpace(onDisk)) return new DisplayVersion(onDisk, true);
        if (!string.IsNullOrWhiteSpace(recordedVersion)) return new DisplayVersion(recordedVersion, false);
        return new DisplayVersion(null, false);
    }

    public static void VerifyAndStampBotVersion(string? dataDir, string? expertPath, string productName, string version, string? modeId = null)
    {
        string rel = ExpertRelPath(expertPath, productName, modeId);
        // This resolves the expert itself so the call throws when the .ex5 is not on disk, and no
        // marker is then written for a file that is absent.
        SafeDestinationPath.ResolveExistingFile(dataDir, Path.Combine("MQL5", rel));
        // A null version is written as an empty marker, which ReadInstalledBotVersion later
        // reports as null.
        File.WriteAllText(SafeDestinationPath.PrepareFile(dataDir, Path.Combine("MQL5", rel) + ".version"), version ?? string.Empty);
    }

    /// <summary>
    /// Removes copies of the product's expert found anywhere under MQL5/Experts/ other than
    /// <c>MQL5/Experts/EASY Bots/</c> and its <c>Strategy Tester</c> subfolder (with their
    /// .version markers), and rewrites chart profiles that reference the product's file to
    /// <c>Experts\EASY Bots\&lt;Product&gt;.ex5</c>. Idempotent — safe on every launch.
    /// </summary>
    public static int MigrateLegacyExpertLayout(string dataDir, string productName)
    {
        // Counts both deleted stray copies and rewritten chart files, so the result is a number of
        // changes made, not a number of files moved.
        int changes = 0;
        string experts = Path.Combine(dataDir, "MQL5", "Experts");
        string fileName = productName + ".ex5";
        string canonicalDir = Path.Combine(dataDir, "MQL5", CanonicalExpertFolder);
        string testerDir = Path.Combine(canonicalDir, TesterSubfolder);

        try
        {
            if (Directory.Exists(experts))
            {
                foreach (string stray in Directory.EnumerateFiles(experts, fileName, SearchOption.AllDirectories))
                {
                    // Both sides are normalised with GetFullPath and a trimmed trailing backslash,
                    // so relative segments and separator differences do not make a correctly
                    // placed copy look stray.
                    string dir = Path.GetFullPath(Path.GetDirectoryName(stray) ?? "").TrimEnd('\\');
                    // Keep any correctly-placed copy (canonical or tester subfolder).
                    if (string.Equals(dir, Path.GetFullPath(canonicalDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(dir, Path.GetFullPath(testerDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) continue;
                    // Clearing attributes first lets File.Delete remove a read-only copy.
                    try { File.SetAttributes(stray, FileAttributes.Normal); } catch { }
                    try { File.Delete(stray); changes++; } catch { }
                    // The marker is deleted even when the expert delete failed, so a leftover
                    // expert can lose its marker.
                    try { string stale = stray + ".version"; if (File.Exists(stale)) File.Delete(stale); } catch { }
                }
            }
        }
        catch { }

        // Chart profiles are rewritten in a separate try, so a failure while deleting strays never
        // stops the rewrite.
        try
        {
            string charts = Path.Combine(dataDir, "MQL5", "Profiles", "Charts");
            if (Directory.Exists(charts))
            {
                string wantedBackslash = @"Experts\EASY Bots\" + fileName;
                foreach (string chart in Directory.EnumerateFiles(charts, "*.chr", SearchOption.AllDirectories))
                {
                    try
                    {
                        string text = File.ReadAllText(chart);
                        // This cheap substring test skips charts that never mention the file
                        // before any regex work is done.
                        if (text.IndexOf(fileName, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        // Rewrite whatever Expert= path points at this product's file(s) to the
                        // canonical location. Replaces any prefix (EASY Bots\ or a
                        // EASY Bots\Strategy Tester\ path) through to the file name.
                        string expertPathRegex = @"Experts\\[^\r\n=]*?" + Regex.Escape(fileName);
                        string rewritten = Regex.Replace(text, expertPathRegex, wantedBackslash, RegexOptions.IgnoreCase);
                        // Files are written only when the text actually changed, which keeps
                        // repeat runs from touching charts that are already canonical.
                        if (!string.Equals(rewritten, text, StringComparison.Ordinal))
                        {
                            // MT5 chart profiles are UTF-16 LE.
                            File.WriteAllText(chart, rewritten, Encoding.Unicode);
                            changes++;
                        }
                    }
                    catch { }
                }
            }
        }
        catch { }

        return changes;
    }

    internal static bool IsTesterMode(string? modeId)
    {
        // "Backtester" and any other id containing "tester".
        return !string.IsNullOrWhiteSpace(modeId) &&
               modeId!.Contains("tester", StringComparison.OrdinalIgnoreCase);
    }

    internal const string TesterSubfolder = "Strategy Tester";
}
