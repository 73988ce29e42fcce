using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Microsoft.Web.WebView2.Core;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// WebView2 runtime detection + auto-install. Availability is checked lazily
/// and cached; if the runtime is missing it can be installed silently via
/// Microsoft's Evergreen bootstrapper.
/// </summary>
public static class WebView2Helper
{
    /// <summary>
    /// Null means not yet checked; once set, the result is reused until Recheck runs or the cache
    /// is reset.
    /// </summary>
    private static bool? _isAvailable;

    /// <summary>True if the runtime is installed and CoreWebView2 initialization will not fail.</summary>
    public static bool IsAvailable
    {
        get
        {
            if (_isAvailable.HasValue) return _isAvailable.Value;
            Recheck();
            // Recheck always assigns a value, in both its try and catch paths, so the
            // null-forgiving read is sound.
            return _isAvailable!.Value;
        }
    }

    public static string WebView2DownloadUrl =>
        "https://go.microsoft.com/fwlink/p/?LinkId=2124703"; // Evergreen bootstrapper

    public static void Recheck()
    {
        try
        {
            // An exception or an empty version string both mean no usable runtime is installed.
            var ver = CoreWebView2Environment.GetAvailableBrowserVersionString();
            _isAvailable = !string.IsNullOrEmpty(ver);
        }
        catch
        {
            _isAvailable = false;
        }
    }

    /// <summary>
    /// Returns true if WebView2 is available — downloading and silently
    /// installing the runtime first if it isn't.
    ///
    /// <para>Bootstrapper command: <c>MicrosoftEdgeWebview2Setup.exe /silent /install</c>.
    /// The install is given at most three minutes before the process is killed.</para>
    /// </summary>
    public static async Task<bool> EnsureInstalledAsync(IProgress<string>? status = null, CancellationToken ct = default)
    {
        if (IsAvailable) return true;

        // A fixed file name in a shared temp folder means concurrent calls would write to the same
        // bootstrapper file.
        var tempDir = Path.Combine(Path.GetTempPath(), "RalsaVex");
        Directory.CreateDirectory(tempDir);
        var bootstrapperPath = Path.Combine(tempDir, "MicrosoftEdgeWebview2Setup.exe");

        try
        {
            status?.Report("Downloading WebView2 Runtime...");

            using var http = AppHttpClient.Create(TimeSpan.FromMinutes(5));
            // Reading headers first lets the body stream straight to disk instead of being
            // buffered in memory.
            using var resp = await http.GetAsync(WebView2DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();

            await using (var src = await resp.Content.ReadAsStreamAsync(ct))
            await using (var dst = new FileStream(bootstrapperPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                await src.CopyToAsync(dst, ct);
            }

            status?.Report("Installing WebView2 Runtime...");
            // /silent + /install = no UI + perform install. Microsoft's
            // bootstrapper handles the per-user vs machine vs admin
            // logic internally — we just kick it off and wait.
            var psi = new ProcessStartInfo
            {
                FileName = bootstrapperPath,
                Arguments = "/silent /install",
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // Process.Start can return null when no new process is started; in that case the
            // method skips waiting and goes on to the recheck.
            using var proc = Process.Start(psi);
            if (proc is not null)
            {
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
                // Either user cancellation or the three-minute timeout kills the installer; Kill
                // failures are ignored.
                try { await proc.WaitForExitAsync(linked.Token); }
                catch (OperationCanceledException) { try { proc.Kill(); } catch { } }
            }

            status?.Report("Finalizing...");
        }
        catch (Exception ex)
        {
            AppLogger.Instance.Info($"WebView2 auto-install failed: {ex.Message}");
            // Fall through to the recheck below — installer might have
            // succeeded despite an exception.
        }
        finally
        {
            // The bootstrapper is removed whatever the outcome; if the killed process still holds
            // the file, the delete error is ignored.
            try { File.Delete(bootstrapperPath); } catch { }
        }

        // Recheck — best signal of whether the install actually
        // succeeded regardless of how the bootstrapper exited.
        _isAvailable = null;
        // The cache must be cleared first, or IsAvailable would return the stale false from before
        // the install.
        Recheck();
        return IsAvailable;
    }
}
