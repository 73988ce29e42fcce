/*
 * Shows the web community page inside a WebView2 control and tries to sign the user in
 * automatically first. Page_Loaded runs its setup once per page instance, guarded by _initialized.
 * When the WebView2 runtime is unavailable or initialisation fails, a placeholder is shown, and
 * its download button opens the runtime download link in the browser.
 */
using System.Windows;
using System.Windows.Controls;
using RalsaVex.Desktop.Services;
using Microsoft.Web.WebView2.Core;

namespace RalsaVex.Desktop.Views
{
    public partial class CommunityPage : Page
    {
        /// <summary>
        /// WPF can raise Loaded again whenever the page re-enters the visual tree. The flag, set
        /// before any await, keeps the control from being initialised and navigated a second time.
        /// </summary>
        private bool _initialized = false;

        public CommunityPage()
        {
            InitializeComponent();
        }

        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (_initialized)
                return;

            _initialized = true;

            // Check if WebView2 is available
            if (!WebView2Helper.IsAvailable)
            {
                Placeholder.Visibility = Visibility.Visible;
                return;
            }

            try
            {
                LoadingText.Visibility = Visibility.Visible;
                WebView.Visibility = Visibility.Visible;

                // Initialize WebView2
                await WebView.EnsureCoreWebView2Async();

                // Build final URL: prefer auto-login through /sso/auto-login so the
                // customer doesn't see a login screen inside the embed.
                var targetUrl = UrlConfig.WebBaseUrl + "/community";
                // If the token request throws or returns an empty token, targetUrl stays as the
                // plain community address, so the page still loads without auto-login.
                try
                {
                    var browserToken = await BrowserAuthHelper.RequestBrowserTokenAsync();
                    if (!string.IsNullOrEmpty(browserToken))
                    {
                        targetUrl = BrowserAuthHelper.BuildAutoLoginUrl(browserToken, "/community");
                    }
                }
                catch { /* fall back to direct return URL */ }

                // Source is set only after EnsureCoreWebView2Async has completed, so navigation
                // runs on the initialised core.
                WebView.Source = new System.Uri(targetUrl);
                LoadingText.Visibility = Visibility.Collapsed;
            }
            catch (System.Exception ex)
            {
                LoadingText.Visibility = Visibility.Collapsed;
                
                // WebView2 failed to load - show placeholder
                System.Diagnostics.Debug.WriteLine($"[CommunityPage] WebView2 error: {ex.Message}");
                Placeholder.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Any failure to launch the browser is swallowed, and the placeholder stays visible.
        /// </summary>
        private void Download_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = WebView2Helper.WebView2DownloadUrl,
                    UseShellExecute = true
                });
            }
            catch
            {
                // Silent fail - user can manually visit URL
            }
        }
    }
}
