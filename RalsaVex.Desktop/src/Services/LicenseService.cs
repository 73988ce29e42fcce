using System.IO;
using RalsaVex.UpdateContract;

namespace RalsaVex.Desktop.Services;

/// <summary>Context for the install wizards. A wizard fixes the keys it chose and then lets the user
/// edit the licence name, and one install writes several product names, so the clobber guard cannot
/// read one id's access id from the filename and leave that choice out of the decision. The wizard
/// marks exactly the names the user confirmed for replacement; this record exposes that to the
/// policy and nothing else.</summary>
public sealed class LicenseWriteContext
{
    /// <summary>The licences this write judges against, in caller order (saved list first). Null is the
    /// explicit "no fresh list this session" case, which reproduces rc6 behaviour exactly.</summary>
    public required IReadOnlyCollection<LicenseKeyFacts>? Licenses { get; init; }

    /// <summary>
    /// Names the user confirmed for replacement, compared case-insensitively to match Windows
    /// filenames.
    /// </summary>
    public HashSet<string> ReplaceConfirmed { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Lokal imza veya Supabase verify-token YOK —
/// "CLIENTTEN CIKAR builti kontrolu, zorunlu key listesi, local license key
/// dolulugu, platform kontrolu, Common Files lisans dosyalari var mi kontrolu".</summary>
public sealed class LicenseService
{
    /// <summary>Kurulum sihirbazinin her satirda kullandigi baglam; ornek/kit training akislarinda bos kalir.</summary>
    public static LicenseWriteContext? Context { get; set; }

    /// <summary>MT5 Common Files yolu. RoaLicenseDestination.ts ile AYNI olmali:
    /// %APPDATA%\MetaQuotes\Terminal\Common\Files (Common Data). LOCALAPPDATA DEGIL.</summary>
    public string CommonFilesDir { get; }

    public LicenseService()
    {
        string appData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MetaQuotes", "Terminal");
        // Resolves under the roaming application-data folder, giving the terminal's shared
        // Common\Files folder.
        CommonFilesDir = Path.Combine(appData, "Common", "Files");
    }

    /// <summary>Writes to another Common Files folder.</summary>
    internal LicenseService(string commonFilesDir)
    {
        CommonFilesDir = commonFilesDir;
    }

    /// <summary>Whether a safely named licence file exists in Common Files.</summary>
    public bool LicenseFileExists(string licenseFileName)
    {
        // An unsafe name reads as absent rather than throwing.
        if (!ManifestPathPolicy.IsSafeLicenseFileName(licenseFileName))
            return false;
        if (!Directory.Exists(CommonFilesDir))
            return false;
        try
        {
            // Throws FileNotFoundException when the file is missing, which turns into false here.
            SafeDestinationPath.ResolveExistingFile(CommonFilesDir, licenseFileName);
            return true;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
    }

    /// <summary>Reads the AIAccessID line. Non-UTF8 bytes, directories, invalid filename characters and
    /// broken links all become a plain "no license" state instead of leaking exceptions into the
    /// wizard.</summary>
    public string? ReadAccessId(string licenseFileName)
    {
        if (!LicenseFileExists(licenseFileName)) return null;
        try
        {
            foreach (var line in File.ReadAllLines(
                         SafeDestinationPath.ResolveExistingFile(CommonFilesDir, licenseFileName)))
                if (line.StartsWith("AIAccessID:", StringComparison.Ordinal))
                {
                    // Only the first AIAccessID line counts; an empty value reads as no licence.
                    var t = line["AIAccessID:".Length..].Trim();
                    return t.Length == 0 ? null : t;
                }
        }
        catch (Exception)
        {
            // Unreadable is treated as absent.
        }
        return null;
    }

    /// <summary>Writes the licence file once the shared policy allows it. A replacement the policy asks
    /// about is written only when the wizard confirmed that name in <see cref="Context"/>.</summary>
    public LicenseWriteDecision WriteLicenseFile(string targetFileName,
        string accountId, string licenseKey, string? reason = null, string? resolvedFileName = null)
    {
        // A resolved name replaces the bot's own licence file name; null keeps the bot's name.
        var licenseFileName = resolvedFileName ?? targetFileName;
        if (!ManifestPathPolicy.IsSafeLicenseFileName(licenseFileName))
            throw new InvalidDataException("License filename is unsafe.");

        var ctx = Context;
        var current = ReadAccessId(licenseFileName);
        // With no context the policy receives a null list, the session case with no fresh licence
        // list.
        var decision = LicenseFilePolicy.Decide(accountId, licenseKey, current, ctx?.Licenses);
        // A replacement the policy would ask about goes ahead only when the wizard confirmed this
        // exact filename.
        if (decision == LicenseWriteDecision.AskBeforeReplacing
            && ctx != null && ctx.ReplaceConfirmed.Contains(licenseFileName))
            decision = LicenseWriteDecision.Write;

        var note = reason != null ? $" ({reason})"
            : ctx?.Licenses == null ? " (no licence list for this session: written without the policy check, as before rc6)" : "";
        AppLogger.Instance.Info(
            $"LicenseFile {licenseFileName}: {decision}; file {LicenseFilePolicy.Tail(current)}, " +
            $"new {LicenseFilePolicy.Tail(accountId)}{note}");
        // The decision is logged before this return, so skipped writes are visible too; only key
        // tails are logged.
        if (decision != LicenseWriteDecision.Write) return decision;

        var destination = SafeDestinationPath.PrepareFile(CommonFilesDir, licenseFileName);
        string payload = $"AIAccessID:{accountId}{Environment.NewLine}" +
                         $"AIAccessKey:{licenseKey}{Environment.NewLine}";

        // Never publish a partially written licence: write a unique temporary sibling first, then
        // move it into place.
        var temporary = SafeDestinationPath.PrepareFile(CommonFilesDir,
            licenseFileName + ".verified-" + Guid.NewGuid().ToString("N"));
        try
        {
            // CreateNew fails instead of overwriting if the unique temporary name already exists.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false)))
            {
                writer.Write(payload);
                writer.Flush();
                // Flushes to disk before the move, so the file moved into place holds the full
                // payload.
                stream.Flush(flushToDisk: true);
            }
            // The destination is checked again right before the temporary replaces it.
            SafeDestinationPath.PrepareFile(CommonFilesDir, licenseFileName);
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary is gone; this removes it only when the write
            // or move failed.
            try { File.Delete(temporary); } catch { }
        }
        return decision;
    }
}
