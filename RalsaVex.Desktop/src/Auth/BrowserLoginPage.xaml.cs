/*
 * Runs a browser-based pairing sign-in. On load it asks the pairing service for a code, a login
 * URL and a poll token, then shows the code, the URL and a QR image. It opens the default browser
 * and polls the session status until the session reaches a final outcome. The token source in _cts
 * is shared by load, Retry and Back, and Retry cancels the old token before it starts a new
 * session. _isFinalState stops the poll loop, and a DispatcherTimer counts _secondsRemaining down
 * on its own. Unloading cancels the session, stops the timer and swaps in a fresh service
 * instance.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using RalsaVex.Desktop.Services;
using RalsaVex.Desktop.Services.Telemetry;
using QRCoder;

namespace RalsaVex.Desktop.Auth;

/// <summary>
/// Sign-in surface: pair in the system browser (website login or Google) and wait for it to finish.
/// </summary>
public partial class BrowserLoginPage : Page
{
    /// <summary>
    /// Chooses Website or Google; it changes the subtitle, the URL that gets opened and the
    /// telemetry label.
    /// </summary>
    private readonly BrowserSignIn _mode;
    /// <summary>
    /// Cancelling this token ends the current Task.Delay or StatusAsync call with
    /// OperationCanceledException, which StartSessionAsync swallows.
    /// </summary>
    private CancellationTokenSource _cts;
    private System.Windows.Threading.DispatcherTimer _countdown;
    /// <summary>
    /// Set from the start response, lowered by each timer tick, and reset by pending status replies
    /// that carry a positive ExpiresIn.
    /// </summary>
    private int _secondsRemaining;
    /// <summary>
    /// Set by ShowFatal or by a successful consumed status; the poll loop checks it before each
    /// iteration.
    /// </summary>
    private bool _isFinalState;

    /// <summary>
    /// Defaults to website sign-in.
    /// </summary>
    public BrowserLoginPage() : this(BrowserSignIn.Website) { }

    public BrowserLoginPage(BrowserSignIn mode)
    {
        InitializeComponent();
        _mode = mode;
        if (mode == BrowserSignIn.Google)
        {
            TitleText.Text = "Continue with Google";
            SubtitleText.Text = "Your browser opens the RalsaVex sign-in page. Choose Google there, then confirm that the site shows this code:";
        }
        else
            SubtitleText.Text = "Your browser opens RalsaVex. Sign in there, or create an account, then confirm that the site shows this code:";
    }

    /// <summary>
    /// Replaced with a new instance after Dispose on unload, so a later Page_Loaded does not use a
    /// disposed service.
    /// </summary>
    private DesktopPairingService _svc = new();
    private string _pairingCode = "";
    private string _loginUrl = "";
    private string _openUrl = "";
    /// <summary>
    /// Sent with every StatusAsync call to identify this pairing session.
    /// </summary>
    private string _pollToken = "";
    private async void Page_Loaded(object sender, RoutedEventArgs e)
    {
        _cts = new CancellationTokenSource();
        // The expander for choosing a browser is hidden when no installed browsers are detected.
        BrowserList.ItemsSource = BrowserLauncher.Detect();
        if (BrowserList.Items.Count == 0)
            ChooseBrowserExpander.Visibility = Visibility.Collapsed;

        await StartSessionAsync(_cts.Token);
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        // Cancels first so the pending poll stops before the service it uses is disposed.
        _cts?.Cancel();
        _countdown?.Stop();
        _svc.Dispose();
        _svc = new();
    }

    private async Task StartSessionAsync(CancellationToken ct)
    {
        // Clears any error and the Retry button left over from an earlier attempt, because Retry
        // calls this method again.
        ErrorText.Visibility = Visibility.Collapsed;
        RetryBtn.Visibility = Visibility.Collapsed;
        _isFinalState = false;

        StatusText.Text = "Preparing pairing session...";
        CountdownText.Text = "";

        try
        {
            var version = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
            var locale = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            var fingerprint = DesktopPairingService.ComputeMachineFingerprint();

            var start = await _svc.StartAsync(version, fingerprint, locale, ct);
            _pairingCode = start.PairingCode ?? "";
            _loginUrl = start.LoginUrl ?? "";
            _pollToken = start.PollToken ?? "";
            // A missing or non-positive expiry falls back to 600 seconds, so the countdown starts
            // at 10:00.
            _secondsRemaining = start.ExpiresIn > 0 ? start.ExpiresIn : 600;

            // In Google mode the login URL is wrapped by GoogleSignInUrl only when
            // BrowserLauncher.IsAllowed accepts it. Otherwise, and in Website mode, the raw login
            // URL is opened and shown as-is.
            _openUrl = _mode == BrowserSignIn.Google && BrowserLauncher.IsAllowed(_loginUrl)
                ? SignInFlow.GoogleSignInUrl(UrlConfig.WebBaseUrl, _loginUrl)
                : _loginUrl;

            // Shows a dash placeholder when the server returned no code.
            CodeText.Text = _pairingCode.Length > 0 ? _pairingCode : "––––-––––";
            UrlBox.Text = _openUrl;
            RenderQr(_openUrl);

            TelemetryServiceV2.Instance.Track(new TelemetryEvents.Auth.BrowserPairingStarted(_mode == BrowserSignIn.Google ? "google" : "website"));
            TelemetryServiceV2.Instance.Track(new TelemetryEvents.Auth.QrShown());

            StatusText.Text = "Waiting for confirmation in your browser…";
            StartCountdown();

            // The label changes because the browser is opened automatically on the next line.
            OpenDefaultText.Text = "Open the browser again";
            // A failed launch is only a transient error. Polling still goes ahead, so the user can
            // copy the URL, scan the QR code or pick another browser.
            try
            {
                BrowserLauncher.OpenDefault(_openUrl);
                TelemetryServiceV2.Instance.Track(new TelemetryEvents.Auth.BrowserOpenedDefault());
            }
            catch (Exception ex)
            {
                ShowTransientError("Could not open the browser: " + ex.Message + ". Click \"Open the browser again\" or copy the address below.");
            }

            // Polling runs inside this try block, so any exception the loop does not handle lands
            // in the catch blocks below.
            await PollUntilDoneAsync(ct);
        }
        catch (OperationCanceledException)
        {
        }
        catch (PairingApiException ex)
        {
            // The status code becomes part of the telemetry label, for example pairing_api_500.
            TelemetryServiceV2.Instance.Track(new TelemetryEvents.Auth.BrowserPairingNetworkError($"pairing_api_{ex.StatusCode}"));
            ShowFatal(ex.Detail ?? ex.Message);
        }
        catch (Exception ex)
        {
            TelemetryServiceV2.Instance.Track(new TelemetryEvents.Auth.BrowserPairingNetworkError(ex.GetType().Name));
            ShowFatal("Could not start pairing session: " + ex.Message);
        }
    }

    private async Task PollUntilDoneAsync(CancellationToken ct)
    {
        // Zero means the default 2000 ms wait; a positive value replaces it for the next wait.
        var backoffMs = 0;

        while (!ct.IsCancellationRequested && !_isFinalState)
        {
            // The wait comes before the request, so the first status check happens about 2 seconds
            // after the session starts.
            await Task.Delay(backoffMs > 0 ? backoffMs : 2000, ct);

            PairingStatus status;
            try
            {
                status = await _svc.StatusAsync(_pollToken, ct);
                // Any successful reply resets the delay to the default.
                backoffMs = 0;
            }
            catch (PairingApiException ex) when (ex.StatusCode == 429)
            {
                // A 429 reply leaves the UI unchanged. Backoff429Ms derives the next delay from
                // the current one, and the loop tries again.
                backoffMs = DesktopPairingService.Backoff429Ms(backoffMs);
                continue;
            }
            catch (PairingApiException ex) when (ex.StatusCode == 404)
            {
                // A 404 means the server no longer knows the poll token, so the user has to start
                // over.
                ShowFatal("Pairing session not found. Tap Try again to start over.");
                break;
            }
            catch (PairingApiException ex)
            {
                ShowFatal(ex.Detail ?? ex.Message);
                break;
            }

            switch (status.Status)
            {
                case "consumed":
                    // A consumed session that carries tokens signs the user in. Without tokens,
                    // the code was already used, so it is treated as fatal.
                    if (status.Tokens is not null)
                    {
                        StatusText.Text = "Signed in! Returning to the installer…";
                        StopCountdown();
                        // Marks the session final and stops the countdown before the await. The
                        // method then returns, ending polling.
                        _isFinalState = true;
                        TelemetryServiceV2.Instance.Track(new TelemetryEvents.Auth.BrowserPairingConsumed());
                        await AuthState.Instance.LoginAsync(status.Tokens.ToAuthTokens(), ct);
                        return;
                    }
                    else
                    {
                        ShowFatal("This code was already used. Tap Try again to get a fresh one.");
                        return;
                    }

                case "rejected":
                    TelemetryServiceV2.Instance.Track(new TelemetryEvents.Auth.BrowserPairingRejected());
                    ShowFatal("Sign-in was rejected in your browser. Tap Try again if you'd like another code.");
                    return;

                case "expired":
                    TelemetryServiceV2.Instance.Track(new TelemetryEvents.Auth.BrowserPairingExpired());
                    ShowFatal("This pairing code expired. Tap Try again for a fresh one.");
                    return;

                case "approved":
                    StatusText.Text = "Approved! Finishing sign-in…";
                    // Shortens the next wait to 500 ms so the following status check comes sooner.
                    backoffMs = 500;
                    break;

                default:
                    // Any other status keeps polling and resyncs the countdown with the server's
                    // remaining time when that value is positive.
                    if (status.ExpiresIn > 0)
                        _secondsRemaining = status.ExpiresIn;
                    break;
            }
        }
    }

    private void StartCountdown()
    {
        // Stops any existing timer so that a retry never leaves two timers decrementing the same
        // counter.
        StopCountdown();
        UpdateCountdownText();
        _countdown = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _countdown.Tick += (_, _) =>
        {
            // When the count reaches zero, the timer stops and shows "Code expired." Polling
            // continues until the server reports expired.
            _secondsRemaining--;
            if (_secondsRemaining <= 0)
            {
                _countdown.Stop();
                CountdownText.Text = "Code expired.";
                return;
            }
            UpdateCountdownText();
        };
        _countdown.Start();
    }

    private void StopCountdown()
    {
        _countdown?.Stop();
        _countdown = null;
    }

    private void UpdateCountdownText()
    {
        // Formats the time as m:ss, so 600 gives 10:00 and 65 gives 1:05.
        var minutes = _secondsRemaining / 60;
        var seconds = _secondsRemaining % 60;
        CountdownText.Text = $"Expires in {minutes}:{seconds:D2}";
    }

    private void RenderQr(string url)
    {
        // An empty URL leaves the QR area blank rather than encoding nothing.
        if (string.IsNullOrWhiteSpace(url))
        {
            QrImage.Source = null;
            return;
        }

        try
        {
            using var generator = new QRCodeGenerator();
            // Uses error correction level Q. GetGraphic draws 6 pixels per module with a quiet
            // zone border.
            using var data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);
            var pngBytes = new PngByteQRCode(data).GetGraphic(6, drawQuietZones: true);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = new System.IO.MemoryStream(pngBytes);
            // OnLoad decodes the whole stream during EndInit, and Freeze makes the image read-only
            // and usable across threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            QrImage.Source = bitmap;
        }
        catch
        {
            // Any encoding or decoding failure leaves the image empty, while the code and URL text
            // stay visible.
            QrImage.Source = null;
        }
    }

    private void CopyCode_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_pairingCode)) return;
        // Clipboard failures are ignored, and the copy event is tracked even when setting the
        // clipboard failed.
        try { Clipboard.SetText(_pairingCode); } catch { }
        TelemetryServiceV2.Instance.Track(new TelemetryEvents.Auth.CodeCopied());
    }

    private void CopyUrl_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_openUrl)) return;
        try { Clipboard.SetText(_openUrl); } catch { }
        TelemetryServiceV2.Instance.Track(new TelemetryEvents.Auth.UrlCopied());
    }

    private void OpenDefault_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_openUrl)) return;
        // The event is tracked before the launch attempt, so failed launches are counted as well.
        TelemetryServiceV2.Instance.Track(new TelemetryEvents.Auth.BrowserOpenedDefault());
        try
        {
            BrowserLauncher.OpenDefault(_openUrl);
        }
        catch (Exception ex)
        {
            ShowTransientError("Could not open browser: " + ex.Message);
        }
    }

    private void OpenWithBrowser_Click(object sender, RoutedEventArgs e)
    {
        // The click is ignored unless the sender is a Button whose Tag holds an InstalledBrowser.
        if (sender is not Button btn || btn.Tag is not InstalledBrowser browser) return;
        if (string.IsNullOrWhiteSpace(_openUrl)) return;

        TelemetryServiceV2.Instance.Track(new TelemetryEvents.Auth.BrowserOpenedSpecific(browser.Id));
        try
        {
            BrowserLauncher.OpenWith(browser, _openUrl);
        }
        catch (Exception ex)
        {
            ShowTransientError($"Could not launch {browser.DisplayName}: {ex.Message}");
        }
    }

    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        // Cancels the running session before replacing the token source, so the old poll loop
        // exits quietly.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        await StartSessionAsync(_cts.Token);
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        _cts?.Cancel();
        // Cancels polling, then navigates to WelcomePage with a null argument if a
        // NavigationService is present.
        NavigationService?.Navigate(new WelcomePage(null));
    }

    private void ShowFatal(string message)
    {
        // Setting the flag ends the poll loop on its next check, and the Retry button offers a new
        // session.
        _isFinalState = true;
        StopCountdown();
        StatusText.Text = "Sign-in did not complete.";
        CountdownText.Text = "";
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
        RetryBtn.Visibility = Visibility.Visible;
    }

    private void ShowTransientError(string message)
    {
        // Shows the message only; the status text, countdown and polling are left as they are, and
        // Retry stays hidden.
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
