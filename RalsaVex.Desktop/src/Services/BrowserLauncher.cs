using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace RalsaVex.Desktop.Services;

public sealed record InstalledBrowser(string Id, string DisplayName, string ExePath);

/// <summary>
/// Enumerates installed web browsers so the installer can let the user pick which one to use
/// to open the pairing URL. Sources:
///
///   1. <c>HKLM\SOFTWARE\Clients\StartMenuInternet\*</c> (and its WOW6432Node twin).
///   2. <c>HKCU\SOFTWARE\Clients\StartMenuInternet\*</c> (and its WOW6432Node twin).
///   3. Each entry's <c>shell\open\command</c> default value gives the exe path.
///
/// Returns at most one entry per distinct exe path. Unknown sub-keys are skipped.
/// </summary>
public static class BrowserLauncher
{
    /// <summary>
    /// Best-effort enumeration of installed browsers. <c>Id</c> is the registry key name up to
    /// its first hyphen. <c>DisplayName</c> is the key's default value, falling back to the key
    /// name when the registry entry is sparse.
    /// </summary>
    public static IReadOnlyList<InstalledBrowser> Detect()
    {
        // The comparison ignores case, so "C:\X\chrome.exe" and "c:\x\CHROME.EXE" count as one
        // browser.
        var seenExes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var results = new List<InstalledBrowser>();

        // Local-machine entries are scanned first, so for a shared exe their display name and id
        // win over the per-user entry.
        foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
        foreach (var clientsKeyPath in new[] { @"SOFTWARE\Clients\StartMenuInternet",
                                               @"SOFTWARE\WOW6432Node\Clients\StartMenuInternet" })
        {
            try
            {
                using RegistryKey? clients = hive.OpenSubKey(clientsKeyPath);
                // A hive without the key is skipped, and the other hives are still scanned.
                if (clients is null) continue;

                foreach (string subKeyName in clients.GetSubKeyNames())
                {
                    // Skip subkeys we don't know as browsers.
                    if (!IsKnownId(subKeyName)) continue;

                    try
                    {
                        using RegistryKey? subKey = clients.OpenSubKey(subKeyName);
                        if (subKey is null) continue;

                        // Default value mirrors the registered product's friendly name when present.
                        string? display = subKey.GetValue(null) as string ?? subKeyName;

                        string id = NormaliseId(subKeyName);

                        using RegistryKey? openCmd = subKey.OpenSubKey(@"shell\open\command");
                        string? raw = openCmd?.GetValue(null) as string;
                        string? exe = ParseExePath(raw);
                        // Entries whose command does not parse or whose exe is missing are
                        // dropped, so every result points at a file that exists.
                        if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe)) continue;
                        if (!seenExes.Add(exe)) continue; // dedupe by exe path across hives

                        results.Add(new InstalledBrowser(id, display, exe));
                    }
                    catch { /* keep going */ }
                }
            }
            catch { /* keep going */ }
        }

        return results;
    }

    /// <summary>
    /// Opens <paramref name="url"/> in the OS default browser via <c>ShellExecute</c>.
    /// </summary>
    public static void OpenDefault(string url)
    {
        // The allow-list is checked before launching, so only pairing and login URLs can reach the
        // shell.
        Validate(url);
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>
    /// Opens <paramref name="url"/> in the browser exe at <c>browser.ExePath</c>, passing the
    /// URL as a command-line argument.
    /// </summary>
    public static void OpenWith(InstalledBrowser browser, string url)
    {
        if (browser is null) throw new ArgumentNullException(nameof(browser));
        Validate(url);
        Process.Start(new ProcessStartInfo
        {
            FileName = browser.ExePath,
            UseShellExecute = false,
            CreateNoWindow = false,
            // ArgumentList escapes URL characters (#, %, &, ?, =).
            ArgumentList = { url },
        });
    }

    /// <summary>
    /// Accepted URLs: the installer connect page (optionally locale-prefixed) with a pairing
    /// code, and the Google login page whose next parameter leads to that connect page.
    /// </summary>
    public static bool IsAllowed(string? url) =>
        !string.IsNullOrWhiteSpace(url) &&
        (AllowedUrl.IsMatch(url!) || AllowedGoogleUrl.IsMatch(url!));

    private static readonly System.Text.RegularExpressions.Regex AllowedUrl = new(
        // app host + optional single locale segment + fixed installer/connect path +
        // 8-12 char pairing code.
        @"^https://app\.vendor\.example(?:/[a-z]{2,3}(?:-[A-Z]{2})?)?/installer/connect\?code=[A-Z2-9-]{8,12}$",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// The next value must stay percent-encoded exactly as written, so a decoded or differently
    /// escaped next does not match.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex AllowedGoogleUrl = new(
        @"^https://app\.vendor\.example/login\?method=google&next=(?:%2F[a-z]{2,3}(?:-[A-Z]{2})?)?%2Finstaller%2Fconnect%3Fcode%3D[A-Z2-9-]{8,12}$",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    // ---------------------------------------------------------------- helpers

    private static readonly HashSet<string> KnownBrowserIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "Chrome", "Google Chrome", "Firefox", "Mozilla Firefox", "IExplore", "Internet Explorer",
        "Microsoft Edge", "MSEdgeHTM", "Edge", "Brave", "Brave-Browser", "Opera", "OperaStable",
        "Yandex", "YandexBrowser", "Vivaldi"
    };

    private static bool IsKnownId(string registryKeyName)
    {
        foreach (string known in KnownBrowserIds)
        {
            // Prefix matching means a key such as "Firefox-308046B0AF4A39CB" is accepted through
            // "Firefox".
            if (registryKeyName.StartsWith(known, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Cuts a registry sub-key name at its first hyphen (e.g. Brave-Browser → Brave).
    /// </summary>
    private static string NormaliseId(string registryKeyName)
    {
        int hyphen = registryKeyName.IndexOf('-');
        // A leading hyphen, at index 0, leaves the name unchanged and never produces an empty id.
        return hyphen > 0 ? registryKeyName[..hyphen] : registryKeyName;
    }

    private static string? ParseExePath(string? rawCommand)
    {
        if (string.IsNullOrWhiteSpace(rawCommand)) return null;
        rawCommand = rawCommand.Trim();

        // Quoted: "C:\Path With Space\chrome.exe" [--args...]
        if (rawCommand.StartsWith('\"'))
        {
            int end = rawCommand.IndexOf('"', 1);
            // An empty quoted path ("") or a missing closing quote gives null.
            if (end > 1) return rawCommand[1..end];
            return null;
        }

        // Unquoted: C:\chrome.exe --args
        int space = rawCommand.IndexOf(' ');
        // An unquoted path that contains spaces is cut at the first space.
        return space > 0 ? rawCommand[..space] : rawCommand;
    }

    private static void Validate(string url)
    {
        if (!IsAllowed(url))
            throw new ArgumentException("E_PAIRING_URL_INVALID: " + url, nameof(url));
    }
}
