using System;
using System.Diagnostics;
using System.IO;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Finds and stops the terminal of a portable installation, matched by the full path of its
/// executable, so terminals of other installations are left alone.
/// </summary>
public static class ProcessPathHelper
{
    public static bool IsPortableTerminalRunning(string installDir)
    {
        var exe = TerminalExe(installDir);
        if (exe is null) return false;
        foreach (var proc in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
        {
            try
            {
                if (IsSameExe(proc, exe)) return true;
            }
            catch { }
            finally { proc.Dispose(); }
        }
        return false;
    }

    /// <summary>Closes the installation's terminal (force-killed after 3 s); false when none was running.</summary>
    public static bool StopPortableTerminal(string installDir)
    {
        var exe = TerminalExe(installDir);
        if (exe is null) return false;
        bool stopped = false;
        foreach (var proc in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
        {
            try
            {
                if (!IsSameExe(proc, exe)) continue;
                proc.CloseMainWindow();
                if (!proc.WaitForExit(3000)) proc.Kill();
                stopped = true;
            }
            catch { }
            finally { proc.Dispose(); }
        }
        return stopped;
    }

    private static string? TerminalExe(string installDir)
        => string.IsNullOrWhiteSpace(installDir)
            ? null
            : Path.GetFullPath(Path.Combine(installDir, PortableInstallHealth.TerminalExecutableName));

    // Access errors on MainModule (elevated or other-session processes) surface as exceptions and
    // count as no match.
    private static bool IsSameExe(Process proc, string exe)
        => string.Equals(proc.MainModule?.FileName, exe, StringComparison.OrdinalIgnoreCase);
}
