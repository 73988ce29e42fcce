/*
 * Handles the emailed six-digit code step of sign-in. The code box normalizes input through
 * SignInFlow.ExtractCode and submits automatically once six characters are present, and Enter and
 * the Continue button lead into the same VerifyAsync. A one-second DispatcherTimer, started on
 * load and stopped on unload or on a successful check, drives a 30-second resend cooldown and
 * reveals the other sign-in options at 60 seconds. _verifying keeps one verification in flight,
 * and _lastTried stops a rejected code from being resubmitted automatically. On success the host
 * LoginWindow receives the method and new-account flag before AuthState takes the tokens.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using RalsaVex.Desktop.Services;
using RalsaVex.Desktop.Services.Telemetry;

namespace RalsaVex.Desktop.Auth
{
    /// <summary>
    /// Step 1.5 of email sign-in: the 6-digit code was emailed — enter it to
    /// create or open the account. After 60 seconds the alternative sign-in
    /// options appear.
    /// </summary>
    public partial class EmailCodePage : Page
    {
        private readonly string _email;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Seconds left before Resend is allowed; at 0 or below the button is enabled.
        /// </summary>
        private int _resendInSec;
        /// <summary>
        /// Counts every tick the timer has run and is independent of the resend countdown, so
        /// restarting that countdown does not delay the other-ways reveal.
        /// </summary>
        private int _elapsedSec;
        private bool _verifying;
        /// <summary>
        /// The last code sent for checking. It is kept after a server rejection so the text handler
        /// won't resubmit it, and cleared after a network failure or a resend so the same digits
        /// can be tried again.
        /// </summary>
        private string _lastTried = "";

        public EmailCodePage(string email)
        {
            InitializeComponent();
            _email = email;
            EmailRun.Text = email;

            // The timer ticks on the dispatcher thread, so Timer_Tick can update controls
            // directly.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += Timer_Tick;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The countdown is set before the timer starts, so the button first reads 30 s and the
            // first tick brings it to 29.
            StartResendCountdown();
            _timer.Start();
            CodeBox.Focus();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e) => _timer.Stop();

        private void Timer_Tick(object? sender, EventArgs e)
        {
            _elapsedSec++;
            if (_resendInSec > 0)
            {
                _resendInSec--;
                UpdateResendButton();
            }
            // _elapsedSec only increases, so this equality holds on the 60th tick alone and the
            // panel is revealed a single time.
            if (_elapsedSec == 60)
                ShowOtherWays();
        }

        private void CodeBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // When the box holds more than ExtractCode returns, the text is replaced by that
            // result. The assignment raises TextChanged again, and the enable and submit work
            // happens on that second pass, where text and normalized value match.
            string normalized = SignInFlow.ExtractCode(CodeBox.Text ?? "");
            if (normalized != (CodeBox.Text ?? ""))
            {
                // Re-enters this handler with the extracted value.
                CodeBox.Text = normalized;
                // Puts the caret after the last character so further typing appends.
                CodeBox.CaretIndex = normalized.Length;
                return;
            }

            ErrorText.Visibility = Visibility.Collapsed;
            // Continue stays disabled while a check runs; the finally block in VerifyAsync sets it
            // again afterwards.
            ContinueBtn.IsEnabled = normalized.Length == 6 && !_verifying;

            // Submit as soon as the full code is in.
            if (normalized.Length == 6 && normalized != _lastTried)
                _ = VerifyAsync(normalized);
        }

        private void CodeBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            // Marks Enter as handled, then reuses the button path, which submits only a full
            // six-character code.
            e.Handled = true;
            Continue_Click(sender, e);
        }

        private void Continue_Click(object sender, RoutedEventArgs e)
        {
            string code = SignInFlow.ExtractCode(CodeBox.Text);
            if (code.Length == 6)
                _ = VerifyAsync(code);
        }

        private async Task VerifyAsync(string code)
        {
            // Auto-submit, Enter and the button can all reach this while a request is pending; the
            // flag lets only the first through.
            if (_verifying) return;
            _verifying = true;
            _lastTried = code;
            ContinueBtn.IsEnabled = false;
            ContinueBtn.Content = "Checking…";
            ErrorText.Visibility = Visibility.Collapsed;
            try
            {
                using var svc = new AuthService();
                var tokens = await svc.VerifyEmailLoginCodeAsync(_email, code, SignInFlow.AppLanguage());
                // Stopping the timer here keeps the countdown and the 60-second reveal from
                // changing the page while sign-in completes.
                _timer.Stop();
                if (Window.GetWindow(this) is LoginWindow window)
                {
                    // LoginWindow reads MethodLast and NewAccount when it records its signed-in
                    // telemetry event.
                    window.MethodLast = "email_code";
                    window.NewAccount = tokens.NewAccount;
                }
                ShowStatus(tokens.NewAccount ? "Your account is ready. Signing you in…" : "Signing you in…");
                await AuthState.Instance.LoginAsync(tokens);
            }
            catch (AuthApiException ex)
            {
                // After a server rejection _lastTried keeps the code, so the same digits won't
                // auto-submit again. The text is selected so the next keystroke replaces it.
                TelemetryServiceV2.Instance.Track(
                    new TelemetryEvents.Auth.LoginFailed(SignInFlow.CodeFailureReason(ex.StatusCode, ex.ErrorKey)));
                ShowError(SignInFlow.CodeError(ex.StatusCode, ex.ErrorKey));
                CodeBox.Focus();
                CodeBox.SelectAll();
            }
            catch (Exception)
            {
                // Any other failure is reported as a network problem. Clearing _lastTried lets the
                // same code auto-submit again after an edit.
                TelemetryServiceV2.Instance.Track(new TelemetryEvents.Auth.LoginFailed("network"));
                _lastTried = "";
                ShowError("Can't reach RalsaVex. Check your internet connection and try again.");
            }
            finally
            {
                _verifying = false;
                ContinueBtn.Content = "Continue";
                // Re-enables Continue only if the box still holds a full code, since the text may
                // have changed during the request.
                ContinueBtn.IsEnabled = SignInFlow.ExtractCode(CodeBox.Text).Length == 6;
            }
        }

        private async void Resend_Click(object sender, RoutedEventArgs e)
        {
            // Clicks during the cooldown are ignored, in addition to the button being disabled
            // then.
            if (_resendInSec > 0) return;
            ResendBtn.IsEnabled = false;
            ErrorText.Visibility = Visibility.Collapsed;
            try
            {
                using var svc = new AuthService();
                await svc.RequestEmailCodeAsync(_email, SignInFlow.AppLanguage());
                TelemetryServiceV2.Instance.Track(new TelemetryEvents.Auth.EmailCodeSent(true));
                // A new code makes the earlier attempt irrelevant, so the emptied box can
                // auto-submit any six digits.
                _lastTried = "";
                CodeBox.Clear();
                CodeBox.Focus();
                ShowStatus("New code sent. Use the code from the latest email.");
            }
            catch (Exception)
            {
                ShowError("Can't reach RalsaVex. Check your internet connection and try again.");
            }
            finally
            {
                // Runs after success and failure alike, so every attempt starts a fresh 30-second
                // wait and the button stays disabled until it ends.
                StartResendCountdown();
            }
        }

        private void StartResendCountdown()
        {
            _resendInSec = 30;
            UpdateResendButton();
        }

        private void UpdateResendButton()
        {
            // Example: with 12 seconds left the button is disabled and reads "Send a new code (12
            // s)"; at 0 it is enabled with the plain label.
            ResendBtn.IsEnabled = _resendInSec <= 0;
            ResendBtn.Content = _resendInSec > 0 ? $"Send a new code ({_resendInSec} s)" : "Send a new code";
        }

        private void ChangeEmail_Click(object sender, RoutedEventArgs e)
            => NavigationService?.Navigate(new WelcomePage(_email));

        private void NoEmail_Click(object sender, RoutedEventArgs e) => ShowOtherWays();

        private void ShowOtherWays()
        {
            // The No-email button only triggers this reveal, so it is hidden once the panel shows.
            OtherWaysPanel.Visibility = Visibility.Visible;
            NoEmailBtn.Visibility = Visibility.Collapsed;
        }

        private void Google_Click(object sender, RoutedEventArgs e)
        {
            NoteMethod("google");
            NavigationService?.Navigate(new BrowserLoginPage(BrowserSignIn.Google));
        }

        private void Telegram_Click(object sender, RoutedEventArgs e)
        {
            NoteMethod("telegram");
            NavigationService?.Navigate(new TelegramLoginPage());
        }

        private void Browser_Click(object sender, RoutedEventArgs e)
        {
            NoteMethod("browser");
            NavigationService?.Navigate(new BrowserLoginPage(BrowserSignIn.Website));
        }

        private void Password_Click(object sender, RoutedEventArgs e)
        {
            NoteMethod("password");
            NavigationService?.Navigate(new EmailLoginPage(_email));
        }

        private void NoteMethod(string method)
        {
            // Outside a LoginWindow host nothing is recorded.
            if (Window.GetWindow(this) is LoginWindow window)
                window.MethodLast = method;
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
            // ShowError and ShowStatus each hide the other, so at most one message line is
            // visible.
            StatusText.Visibility = Visibility.Collapsed;
        }

        private void ShowStatus(string message)
        {
            StatusText.Text = message;
            StatusText.Visibility = Visibility.Visible;
            ErrorText.Visibility = Visibility.Collapsed;
        }
    }
}
