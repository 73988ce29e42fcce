/*
 * Runs a Telegram sign-in on a WPF page. On load it asks AuthService for a deep link and a poll
 * token, draws the link as a QR code, and then checks the login status every two seconds until it
 * succeeds, expires, fails or is cancelled. One CancellationTokenSource, created on load, is
 * shared with Unloaded and the Back button, and either of them can cancel it to stop the flow. The
 * deep link is kept so the Open Telegram button can launch it. UI writes check IsLoaded so work
 * that finishes after navigation leaves a detached page alone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RalsaVex.Desktop.Services;
using RalsaVex.Desktop.Services.Telemetry;
using QRCoder;

namespace RalsaVex.Desktop.Auth
{
    public partial class TelegramLoginPage : Page
    {
        public TelegramLoginPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Created on each load and cancelled by Page_Unloaded or Back_Click, which stops both the
        /// start request and the polling loop.
        /// </summary>
        private System.Threading.CancellationTokenSource? _cts;
        /// <summary>
        /// Stays null until the start call returns, so OpenTelegram_Click does nothing before the
        /// QR code exists.
        /// </summary>
        private string? _deepLink;

        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            _cts = new System.Threading.CancellationTokenSource();
            await StartTelegramFlowAsync(_cts.Token);
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            _cts?.Cancel();
        }

        private async System.Threading.Tasks.Task StartTelegramFlowAsync(System.Threading.CancellationToken ct)
        {
            try
            {
                if (IsLoaded) StatusText.Text = "Generating QR code...";
                if (IsLoaded) ErrorText.Visibility = Visibility.Collapsed;

                // The same service instance is passed to PollStatusAsync, and because the using
                // covers the awaited poll it is disposed only after polling ends.
                using var svc = new AuthService();
                var start = await svc.TelegramBotStartAsync(ct);
                _deepLink = start.DeepLink;

                // Generate QR code PNG
                var qrGen = new QRCodeGenerator();
                var data = qrGen.CreateQrCode(start.DeepLink, QRCodeGenerator.ECCLevel.M);
                // Renders 8 pixels per QR module.
                var png = new PngByteQRCode(data).GetGraphic(8);

                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.StreamSource = new MemoryStream(png);
                // OnLoad decodes the whole stream during EndInit, so the bitmap does not depend on
                // the MemoryStream later. Freeze makes it immutable.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();

                if (IsLoaded)
                {
                    QrImage.Source = bmp;
                    OpenTelegramBtn.IsEnabled = true;
                    StatusText.Text = "Waiting for confirmation...";
                }

                // Cancellation comes out of Task.Delay or the status call as
                // OperationCanceledException and is swallowed by the first catch.
                await PollStatusAsync(svc, start.PollToken, ct);
            }
            catch (System.OperationCanceledException)
            {
                // navigated away
            }
            catch (Exception ex)
            {
                if (IsLoaded) ShowError("Failed to start Telegram login: " + ex.Message);
            }
        }

        private async System.Threading.Tasks.Task PollStatusAsync(AuthService svc, string pollToken, System.Threading.CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                // The wait comes before each check, so the first status request goes out two
                // seconds after the QR code appears.
                await System.Threading.Tasks.Task.Delay(2000, ct);
                var result = await svc.TelegramBotStatusAsync(pollToken, ct);

                // Any status other than these keeps the loop running.
                if (result.Status == "success" && result.Tokens != null)
                {
                    if (IsLoaded) StatusText.Text = "Authenticated! Signing in...";
                    await AuthState.Instance.LoginAsync(result.Tokens, ct);
                    return;
                }

                if (result.Status == "expired" || result.Status == "error")
                {
                    // ShowError checks IsLoaded itself, so this call needs no guard.
                    ShowError(result.Message ?? "Telegram login expired. Please try again.");
                    return;
                }
            }
        }

        private void OpenTelegram_Click(object sender, RoutedEventArgs e)
        {
            if (_deepLink == null) return;
            try
            {
                // UseShellExecute hands the link to whatever handler the OS has registered for it.
                Process.Start(new ProcessStartInfo(_deepLink) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ShowError("Could not open Telegram: " + ex.Message);
            }
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            _cts?.Cancel();
            // Cancelling first ends polling before this page is replaced.
            NavigationService?.Navigate(new WelcomePage());
        }

        private void ShowError(string message)
        {
            if (!IsLoaded) return;
            StatusText.Text = "";
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
