/*
 * Finds terminal data folders on this machine and turns each into an Mt5TerminalInstance, sorted
 * newest first. FindTerminals first takes 32-character hex folders under TerminalsRoot. It then
 * hashes the path of each Program Files install that holds a terminal executable, and creates that
 * install's data folder if the hash was not already seen. origin.txt ties the two sides together:
 * discovery writes it, and display naming, portable filtering, NDD filtering and executable lookup
 * all read it back. Each call scans the disk again, so FindNddTerminals repeats the full scan and
 * its folder creation.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// A discovered MT5 terminal, identified by its data folder name under
/// %APPDATA%\MetaQuotes\Terminal.
/// </summary>
public sealed class Mt5TerminalInstance
{
    public string Hash { get; }
    public string DataDirectory { get; }
    public string DisplayName { get; }
    public DateTime? LastWriteUtc { get; }

    public Mt5TerminalInstance(string hash, string dataDirectory, string displayName)
    {
        Hash = hash;
        DataDirectory = dataDirectory;
        DisplayName = displayName;
        // The timestamp is read once here and used only for ordering in FindTerminals; an
        // exception leaves it null, which sorts last.
        try { LastWriteUtc = Directory.GetLastWriteTimeUtc(dataDirectory); } catch { LastWriteUtc = null; }
    }
}

/// <summary>
/// Finds MT5 terminals from the standard data root and from installs in the
/// Program Files folders.
/// </summary>
public sealed class Mt5DiscoveryService
{
    /// <summary>
    /// Every data folder path, including the ones created during discovery, is built under this
    /// root.
    /// </summary>
    public string TerminalsRoot { get; }

    public Mt5DiscoveryService()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        TerminalsRoot = Path.Combine(appData, "MetaQuotes", "Terminal");
    }

    /// <summary>Looks for data folders under another terminals root.</summary>
    internal Mt5DiscoveryService(string terminalsRoot)
    {
        TerminalsRoot = terminalsRoot;
    }

    /// <summary>
    /// Only checks the root. FindTerminals can still return installs when this is false, and its
    /// second phase creates the root as a side effect.
    /// </summary>
    public bool IsMt5EnvironmentPresent() => Directory.Exists(TerminalsRoot);

    public IReadOnlyList<Mt5TerminalInstance> FindTerminals()
    {
        var results = new List<Mt5TerminalInstance>();
        // Case-insensitive, so an uppercase computed hash matches a lowercase folder name found in
        // the first phase.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Phase 1: Standard MT5 terminal data directories (%APPDATA%\MetaQuotes\Terminal)
        if (Directory.Exists(TerminalsRoot))
        {
            foreach (var dir in Directory.EnumerateDirectories(TerminalsRoot))
            {
                var name = Path.GetFileName(dir);
                if (string.Equals(name, "Common", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Only 32-character hex names pass, the length of an MD5 hex digest, so any other
                // folder under the root is ignored.
                if (name.Length != 32 || !IsHex(name))
                    continue;
                if (IsPortableStub(dir))
                    continue;

                var display = BuildDisplayName(dir, name);
                results.Add(new Mt5TerminalInstance(name, dir, display));
                seen.Add(name);
            }
        }

        // Phase 2: Installs in Program Files. The data folder hash is computed from
        // the install path and the data folder is created if it does not exist yet.
        foreach (var installDir in ScanProgramFilesForMt5())
        {
            var hash = ComputeDataDirHash(installDir);
            // Skips installs whose data folder was already listed in the first phase.
            if (seen.Contains(hash))
                continue;

            var dataDir = EnsureDataDirectory(hash, installDir);
            if (dataDir == null)
                continue;

            var display = BuildDisplayName(dataDir, hash);
            results.Add(new Mt5TerminalInstance(hash, dataDir, display));
            seen.Add(hash);
        }

        // Newest data folder first, with entries that have no timestamp at the end; ties keep
        // discovery order because OrderByDescending is stable.
        return results.OrderByDescending(t => t.LastWriteUtc ?? DateTime.MinValue).ToList();
    }

    public IReadOnlyList<Mt5TerminalInstance> FindNddTerminals()
    {
        return FindTerminals().Where(t => IsNddTerminal(t)).ToList();
    }

    private static List<string> ScanProgramFilesForMt5()
    {
        var installs = new List<string>();
        var distinctRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A set, so the two roots become one scan when they resolve to the same path; a failed
        // lookup only drops that root.
        try { distinctRoots.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)); } catch { }
        try { distinctRoots.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)); } catch { }
        foreach (var root in distinctRoots)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                continue;
            try
            {
                // Only direct subfolders are checked; an error partway through stops that root but
                // keeps the installs already added.
                foreach (var sub in Directory.EnumerateDirectories(root))
                {
                    if (File.Exists(Path.Combine(sub, "terminal64.exe")) || File.Exists(Path.Combine(sub, "terminal.exe")))
                    {
                        installs.Add(sub);
                    }
                }
            }
            catch { }
        }
        return installs;
    }

    /// <summary>
    /// Computes the data-folder name for an install path: uppercase hex MD5 of the
    /// uppercased path (UTF-16), without a trailing separator.
    /// </summary>
    internal static string ComputeDataDirHash(string installPath)
    {
        // Example: C:\Apps\T\ and c:\apps\t both normalize to C:\APPS\T, so they yield the same
        // folder name.
        var normalized = installPath.TrimEnd('\\').ToUpperInvariant();
        var bytes = Encoding.Unicode.GetBytes(normalized);
        var hash = MD5.HashData(bytes);
        return Convert.ToHexString(hash).ToUpperInvariant();
    }

    private string? EnsureDataDirectory(string hash, string installPath)
    {
        try
        {
            var dataDir = Path.Combine(TerminalsRoot, hash);
            var experts = Path.Combine(dataDir, "MQL5", "Experts");
            // CreateDirectory makes the data folder and every missing parent, including the root,
            // and does nothing for folders that already exist.
            Directory.CreateDirectory(experts);
            var origin = Path.Combine(dataDir, "origin.txt");
            // An existing origin.txt is left as it is, so discovery never overwrites a recorded
            // path.
            if (!File.Exists(origin))
            {
                File.WriteAllText(origin, installPath, Encoding.UTF8);
            }
            return dataDir;
        }
        catch
        {
            // Any IO or permission failure returns null, and the caller leaves that install out.
            return null;
        }
    }

    internal static bool IsPortableStub(string terminalDir)
    {
        try
        {
            var portable = Path.Combine(terminalDir, "portable.txt");
            if (File.Exists(portable))
            {
                return true;
            }
            // A folder whose origin.txt points under the portable root belongs to a
            // portable install.
            var origin = Path.Combine(terminalDir, "origin.txt");
            if (File.Exists(origin))
            {
                var content = File.ReadLines(origin).FirstOrDefault()?.Trim();
                // Only the trimmed first line is compared, as a case-insensitive prefix.
                if (!string.IsNullOrWhiteSpace(content) && content.StartsWith(AppPaths.PortableRoot, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch { }
        // Read errors count as not portable, so the folder is still listed.
        return false;
    }

    private static string BuildDisplayName(string terminalDir, string hash)
    {
        var origin = Path.Combine(terminalDir, "origin.txt");
        string? originContent = null;
        try
        {
            if (File.Exists(origin))
            {
                originContent = File.ReadLines(origin).FirstOrDefault()?.Trim();
            }
        }
        catch { }

        // Both callers pass 32-character names, so the first eight characters always exist.
        var shortHash = hash[..8];

        if (!string.IsNullOrWhiteSpace(originContent))
        {
            try
            {
                // If it's a path, show basename for clean display.
                if (originContent.Contains(':') || originContent.StartsWith("\\\\"))
                {
                    var baseName = Path.GetFileName(originContent);
                    if (!string.IsNullOrWhiteSpace(baseName))
                    {
                        return baseName + " (" + shortHash + ")";
                    }
                }
            }
            catch { }
            // Text that is not a path, such as a label, is shown whole.
            return originContent + " (" + shortHash + ")";
        }
        return "MT5 Terminal (" + shortHash + ")";
    }

    private static bool IsNddTerminal(Mt5TerminalInstance t)
    {
        try
        {
            var origin = Path.Combine(t.DataDirectory, "origin.txt");
            if (!File.Exists(origin)) return false;
            var content = File.ReadAllText(origin);
            // Tests the whole file, not only its first line. Example: C:\Brokers\No Dealing Desk
            // matches the first test once spaces are removed, and C:\Apps\NDD MT5 matches the \ndd
            // test.
            return content.Replace(" ", "").Contains("nodealingdesk", StringComparison.OrdinalIgnoreCase)
                || content.Contains("no dealing desk", StringComparison.OrdinalIgnoreCase)
                || content.Contains("\\ndd", StringComparison.OrdinalIgnoreCase)
                || content.Contains(" ndd ", StringComparison.OrdinalIgnoreCase)
                || content.StartsWith("ndd", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Same lookup, for callers that don't need to know whether a fallback path was used.
    /// </summary>
    public static string? ResolveTerminalExe(Mt5TerminalInstance terminal) => ResolveTerminalExe(terminal, out _);

    /// <summary>
    /// Resolves a discovered terminal instance to its terminal{64}.exe. <paramref name="exact"/>
    /// is true when derived from origin.txt; false when falling back to default install paths.
    /// </summary>
    public static string? ResolveTerminalExe(Mt5TerminalInstance terminal, out bool exact)
    {
        exact = true;
        var origin = Path.Combine(terminal.DataDirectory, "origin.txt");
        if (File.Exists(origin))
        {
            try
            {
                var lines = File.ReadAllLines(origin);
                // Lines are tried in file order and the first executable found wins. For each line
                // it tries the line as a file, then as a folder holding an executable, then its
                // parent folder, preferring terminal64.exe over terminal.exe.
                foreach (var line in lines)
                {
                    var trimmed = line.Trim();
                    if (string.IsNullOrEmpty(trimmed)) continue;

                    if (File.Exists(trimmed)) return trimmed;

                    // If it's a directory, look for terminal exe inside it
                    if (Directory.Exists(trimmed))
                    {
                        var candidate64 = Path.Combine(trimmed, "terminal64.exe");
                        if (File.Exists(candidate64)) return candidate64;
                        var candidate32 = Path.Combine(trimmed, "terminal.exe");
                        if (File.Exists(candidate32)) return candidate32;
                    }

                    // If it's a deleted file or redirected path, look in the parent folder
                    var dir = Path.GetDirectoryName(trimmed);
                    if (dir != null)
                    {
                        var candidate64 = Path.Combine(dir, "terminal64.exe");
                        if (File.Exists(candidate64)) return candidate64;
                        var candidate32 = Path.Combine(dir, "terminal.exe");
                        if (File.Exists(candidate32)) return candidate32;
                    }
                }
            }
            catch { }
        }

        // Reached when origin.txt is missing, unreadable or points nowhere. These fixed paths are
        // not tied to this terminal, so any match is reported as inexact.
        exact = false;
        var candidates = new[]
        {
            @"C:\Program Files\MetaTrader 5\terminal64.exe",
            @"C:\Program Files (x86)\MetaTrader 5\terminal64.exe",
            @"C:\Program Files\NDD MT5\terminal64.exe"
        };
        foreach (var c in candidates)
        {
            if (File.Exists(c)) return c;
        }

        // Null means neither origin.txt nor any fixed path led to an existing executable.
        return null;
    }

    private static bool IsHex(string s)
    {
        foreach (var c in s)
        {
            // Accepts both letter cases, so folder names in either case pass.
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
                return false;
        }
        return true;
    }
}
