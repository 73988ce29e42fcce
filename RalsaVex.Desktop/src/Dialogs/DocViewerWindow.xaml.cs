/*
 * Shows a documentation URL in an embedded WebView2 browser and falls back to the default browser
 * when the WebView2 runtime is unavailable. The constructor defers setup to InitAsync on Loaded.
 * InitAsync creates the core with a cache folder under local app data, applies settings and hooks
 * NavigationCompleted once, then navigates. The completion handler and ShowError switch between
 * the loading and error overlays, and Retry reruns InitAsync against the same core.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Windows;
using RalsaVex.Desktop.Services;

namespace RalsaVex.Desktop.Dialogs;

public partial class DocViewerWindow : Window
{
    /// <summary>
    /// Without WebView2 no window opens; the URL is handed to the shell, and a failure to launch it
    /// is ignored.
    /// </summary>
    public static void OpenOrFallback(string title, string url, Window? owner = null)
    {
        if (WebView2Helper.IsAvailable)
        {
            var dlg = new DocViewerWindow(title, url) { Owner = owner };
            dlg.ShowDialog();
            return;
        }
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { }
    }

    private readonly string _url;
    /// <summary>
    /// Guards the one-time settings and handler hookup so a retry does not attach
    /// NavigationCompleted twice.
    /// </summary>
    private bool _coreReady;

    public DocViewerWindow(string title, string url)
    {
        InitializeComponent();
        TitleText.Text = title;
        _url = url;

        Loaded += async (_, _) => await InitAsync();

        // The WebView is disposed on close, and any exception from disposal is swallowed.
        Closed += (_, _) =>
        {
            try { DocWebView.Dispose(); } catch { }
        };
    }

    private async System.Threading.Tasks.Task InitAsync()
    {
        // The Retry button is swapped for an install button, since retrying cannot help without
        // the runtime.
        if (!WebView2Helper.IsAvailable)
        {
            ShowError("WebView2 Runtime is not installed on this computer.\nYou can open this page in your default browser, or install WebView2 Runtime to view it here.");
            RetryBtn.Visibility = Visibility.Collapsed;
            InstallWv2Btn.Visibility = Visibility.Visible;
            return;
        }

        try
        {
            LoadingOverlay.Visibility = Visibility.Visible;
            ErrorOverlay.Visibility = Visibility.Collapsed;

            // The environment is created only while no core exists, so a retry after a successful
            // init reuses the existing core.
            if (DocWebView.CoreWebView2 == null)
            {
                var env = await CoreWebView2Environment.CreateAsync(
                    null,
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalsaVex", "WebView2Cache"),
                    null);

                await DocWebView.EnsureCoreWebView2Async(env);
            }

            if (!_coreReady)
            {
                DocWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                DocWebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                DocWebView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                DocWebView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
                _coreReady = true;
            }

            DocWebView.CoreWebView2.Navigate(_url);
        }
        catch (Exception ex)
        {
            ShowError("Failed to initialize: " + ex.Message);
        }
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        Dispatcher.Invoke(() =>
        {
            int status = 0;
            // Reading the status code may throw, in which case status stays 0 and only IsSuccess
            // decides the outcome.
            try { status = e.HttpStatusCode; } catch { }

            // A failed navigation reports its WebErrorStatus; a successful one with status 400 or
            // more still counts as an error, and 404 gets its own message.
            if (!e.IsSuccess)
            {
                ShowError($"Page failed to load (status {e.WebErrorStatus}).");
                return;
            }
            if (status >= 400)
            {
                ShowError(status == 404
                    ? "This page isn't available yet. The product guide hasn't been published."
                    : $"The server returned HTTP {status}. Try again later or open this page in your browser.");
                return;
            }
            LoadingOverlay.Visibility = Visibility.Collapsed;
            ErrorOverlay.Visibility = Visibility.Collapsed;
        });
    }

    private void ShowError(string message)
    {
        LoadingOverlay.Visibility = Visibility.Collapsed;
        ErrorText.Text = message;
        ErrorOverlay.Visibility = Visibility.Visible;
    }

    private void OpenInBrowser_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_url)
            {
                UseShellExecute = true
            });
        }
        catch { }
        // The viewer closes even if the browser could not be launched.
        Close();
    }

    private void InstallWebView2_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(WebView2Helper.WebView2DownloadUrl)
                {
                    UseShellExecute = true
                });
        }
        catch { }
    }

    private void Retry_Click(object sender, RoutedEventArgs e)
    {
        // Not awaited; InitAsync catches its own exceptions and shows them in the error overlay.
        _ = InitAsync();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
