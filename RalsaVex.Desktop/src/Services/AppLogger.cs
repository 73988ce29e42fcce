/*
 * Writes timestamped, leveled lines to one log file per process, kept under the installer's local
 * data folder. The single Instance is built on first use. Its constructor creates the folder,
 * names the file after the startup time, deletes old .log files and then writes the startup lines.
 * Every Write optionally hides URLs and then appends under a static lock. Any logging failure is
 * swallowed.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace RalsaVex.Desktop.Services;

public sealed class AppLogger
{
    /// <summary>
    /// Static lock serialises appends from any thread so lines never interleave. Declared before
    /// <see cref="Instance"/> so it exists when the constructor writes its first lines.
    /// </summary>
    private static readonly object _lock = new();

    public static AppLogger Instance { get; } = new();

    public string LogsRoot { get; }
    public string CurrentLogPath { get; }

    public bool RedactUrls { get; set; } = true;
    public int RetentionDays { get; set; } = 30;

    private AppLogger()
    {
        // Store logs under %LOCALAPPDATA%\RalsaVex\Installer\Logs
        LogsRoot = Path.Combine(AppPaths.LocalAppRoot, "Logs");
        Directory.CreateDirectory(LogsRoot);

        // Names have one-second resolution, so two processes started in the same second append to
        // the same file, and the static lock orders lines only within one process.
        var fileName = $"{DateTime.Now:yyyyMMdd_HHmmss}.log";
        CurrentLogPath = Path.Combine(LogsRoot, fileName);

        // Runs before the current file exists, so the new log is never deleted here; it uses the
        // initializer value of 30, and setting RetentionDays later does not trigger another
        // cleanup.
        TryCleanupOldLogs();

        Info("Logger started.");
        Info($"App version: {VersionInfo.GetAppVersionString()}");
    }

    public void Info(string message) => Write("INFO", message);
    public void Warn(string message) => Write("WARN", message);
    public void Error(string message) => Write("ERROR", message);

    public void Error(Exception ex, string message = "Exception")
    {
        // The message line and the stack-trace line are two separate Write calls, so a line from
        // another thread may land between them.
        Write("ERROR", $"{message}: {ex.GetType().Name}: {ex.Message}");
        Write("ERROR", ex.StackTrace ?? "(no stacktrace)");
    }

    private void Write(string level, string message)
    {
        try
        {
            if (RedactUrls) message = Redact(message);

            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
            lock (_lock)
            {
                File.AppendAllText(CurrentLogPath, line, new UTF8Encoding(false));
            }
        }
        catch
        {
            // Never crash app due to logging failures.
        }
    }

    private static string Redact(string input)
    {
        // Hide all http(s) URLs to avoid leaking infrastructure addresses
        return Regex.Replace(input, @"https?:\/\/\S+", "<hidden>", RegexOptions.IgnoreCase);
    }

    private void TryCleanupOldLogs()
    {
        try
        {
            if (RetentionDays <= 0) return;

            // With RetentionDays = 30, only files whose creation time is more than 30 days before
            // startup are deleted; one failing file does not stop the rest.
            var cutoff = DateTime.Now.AddDays(-RetentionDays);
            foreach (var file in Directory.EnumerateFiles(LogsRoot, "*.log", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    var created = File.GetCreationTime(file);
                    if (created < cutoff)
                        File.Delete(file);
                }
                catch
                {
                    // ignore per-file errors
                }
            }
        }
        catch
        {
            // ignore
        }
    }
}
