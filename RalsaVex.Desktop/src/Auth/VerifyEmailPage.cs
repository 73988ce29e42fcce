/*
 * Gate page that asks a signed-in user to confirm their email with a six-digit code. On first load
 * it requests a code with the current access token and starts a 60-second resend cooldown. The
 * text box strips non-digits and enables Verify only at exactly six digits. A successful check
 * refreshes AuthState and closes the host window with true, while Sign out logs out and closes it
 * with false. A one-second DispatcherTimer counts down _resendRemainingSec and re-enables Resend
 * at zero, and server error codes are turned into user messages.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RalsaVex.Desktop.Services;
using RalsaVex.Desktop.Services.Telemetry;

namespace RalsaVex.Desktop.Auth
{
    public partial class VerifyEmailPage : Page
    {
        private readonly string _email;
        /// <summary>
        /// Ticks once per second on the UI thread and runs only during a cooldown.
        /// </summary>
        private readonly DispatcherTimer _resendCountdown;
        /// <summary>
        /// Seconds left before Resend is allowed. Resend_Click refuses to act while this is above
        /// zero.
        /// </summary>
        private int _resendRemainingSec;
        /// <summary>
        /// Guards the automatic request so a repeated Loaded event does not send a second email.
        /// </summary>
        private bool _autoRequestSent;
        private const int ResendCooldownSec = 60;

        public VerifyEmailPage(string email)
        {
            InitializeComponent();
            // A null email becomes "", so the label, messages and the verify call never receive
            // null.
            _email = email ?? "";
            EmailRun.Text = _email;
            HintText.Text = "The code expires after 24 hours. Check your spam folder if you don't see it.";

            _resendCountdown = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _resendCountdown.Tick += ResendCountdown_Tick;

            TelemetryServiceV2.Instance.Track(new TelemetryEvents.Auth.EmailVerifyGateShown());

            // Auto-send verification email when gate loads.
            Loaded += async (_, _) =>
            {
                if (_autoRequestSent) return;
                _autoRequestSent = true;
                try
                {
                    // Uses the signed-in user's access token, unlike the anonymous AuthService
                    // used on the welcome page.
                    using var svc = new AuthService(AuthState.Instance.AccessToken);
                    await svc.RequestEmailVerificationAsync();
                    TelemetryServiceV2.Instance.Track(new TelemetryEvents.Auth.EmailVerifyCodeRequested());
                    StartResendCountdown(ResendCooldownSec);
                    ShowStatus("Code sent to " + _email + ".");
                }
                catch (AuthApiException ex) when (ex.StatusCode == 429)
                {
                    // Throttled server-side — user still has a valid recent code.
                    StartResendCountdown(ResendCooldownSec);
                }
                catch (AuthApiException ex)
                {
                    // The server's Detail is shown when present, otherwise the exception message.
                    ShowError(ex.Detail ?? ex.Message);
                }
                catch { /* keep gate usable; user can tap Resend */ }

                // Runs after every outcome, so the user can type a code even when the request
                // failed.
                CodeBox.Focus();
            };
        }

        private void CodeBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var text = CodeBox.Text ?? "";
            // Pasting "12 34-56" gives "123456". Writing it back raises TextChanged again, but
            // then digits equals text, so there is no loop.
            var digits = new string(text.Where(char.IsDigit).ToArray());
            if (digits != text)
            {
                CodeBox.Text = digits;
                CodeBox.CaretIndex = digits.Length;
            }
            // ClearError below also hides a stale error as soon as the user edits the code.
            VerifyBtn.IsEnabled = digits.Length == 6;
            ClearError();
        }

        private async void Verify_Click(object sender, RoutedEventArgs e)
        {
            var code = (CodeBox.Text ?? "").Trim();
            if (code.Length != 6) return;

            // Disabled during the request to block double submission. It is re-enabled only on
            // failure, because success closes the window.
            VerifyBtn.IsEnabled = false;
            ClearError();
            try
            {
                using var svc = new AuthService(AuthState.Instance.AccessToken);
                await svc.VerifyEmailCodeAsync(_email, code);
                // AuthState is reloaded before the host closes, so whatever runs next sees the
                // updated account.
                await AuthState.Instance.RefreshMeAsync();
                TelemetryServiceV2.Instance.Track(new TelemetryEvents.Auth.EmailVerifySuccess());
                CloseHost(true);
            }
            catch (AuthApiException ex)
            {
                // With no Detail the reason falls back to the status, e.g. "http_500".
                TelemetryServiceV2.Instance.Track(new TelemetryEvents.Auth.EmailVerifyFailed(ex.Detail ?? $"http_{ex.StatusCode}"));
                ShowError(MapErrorDetail(ex));
                VerifyBtn.IsEnabled = true;
            }
            catch (Exception ex)
            {
                ShowError("Connection error: " + ex.Message);
                VerifyBtn.IsEnabled = true;
            }
        }

        private async void Resend_Click(object sender, RoutedEventArgs e)
        {
            if (_resendRemainingSec > 0) return;
            ResendBtn.IsEnabled = false;
            ClearError();
            try
            {
                using var svc = new AuthService(AuthState.Instance.AccessToken);
                await svc.RequestEmailVerificationAsync();
                TelemetryServiceV2.Instance.Track(new TelemetryEvents.Auth.EmailVerifyCodeResent());
                ShowStatus("New code sent.");
                StartResendCountdown(ResendCooldownSec);
            }
            catch (AuthApiException ex) when (ex.StatusCode == 429)
            {
                ShowStatus("Please wait before requesting another code.");
                StartResendCountdown(ResendCooldownSec);
            }
            catch (AuthApiException ex)
            {
                ShowError(ex.Detail ?? ex.Message);
                // Re-enabled here only because these paths start no countdown. Success and 429
                // leave it to the timer.
                ResendBtn.IsEnabled = true;
            }
            catch (Exception ex)
            {
                ShowError("Connection error: " + ex.Message);
                ResendBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Always resets to the full count and disables Resend, even if a countdown is already
        /// running.
        /// </summary>
        private void StartResendCountdown(int seconds)
        {
            _resendRemainingSec = seconds;
            ResendBtn.IsEnabled = false;
            ResendBtn.Content = $"Resend in {_resendRemainingSec}s";
            _resendCountdown.Start();
        }

        private void ResendCountdown_Tick(object? sender, EventArgs e)
        {
            // Starting at 60, ticks 1 to 59 show "Resend in 59s" down to "Resend in 1s". Tick 60
            // reaches 0, stops the timer and restores "Resend code".
            _resendRemainingSec--;
            if (_resendRemainingSec <= 0)
            {
                _resendCountdown.Stop();
                ResendBtn.Content = "Resend code";
                ResendBtn.IsEnabled = true;
            }
            else
            {
                ResendBtn.Content = $"Resend in {_resendRemainingSec}s";
            }
        }

        private async void SignOut_Click(object sender, RoutedEventArgs e)
        {
            TelemetryServiceV2.Instance.Track(new TelemetryEvents.Auth.EmailGateSignedOut());
            // The timer is stopped before logout so it does not keep ticking on a page that is
            // closing.
            _resendCountdown.Stop();
            await AuthState.Instance.LogoutAsync();
            CloseHost(false);
        }

        /// <summary>
        /// On a LoginWindow, setting DialogResult closes it and returns the result to its
        /// ShowDialog caller. If it was not shown as a dialog, WPF throws InvalidOperationException
        /// and the catch closes it directly. Other windows are simply closed.
        /// </summary>
        private void CloseHost(bool? result)
        {
            var window = Window.GetWindow(this);
            if (window == null) return;
            try
            {
                if (window is LoginWindow)
                {
                    window.DialogResult = result;
                }
                else
                {
                    window.Close();
                }
            }
            catch (System.InvalidOperationException)
            {
                window.Close();
            }
        }

        /// <summary>
        /// Known Detail codes come first. Otherwise status 400 and 410 are mapped, and anything
        /// else shows Detail, or ex.Message when Detail is empty. Example: Detail "E_X" with status
        /// 410 gives the expired-code message, and no Detail with status 500 gives ex.Message.
        /// </summary>
        private static string MapErrorDetail(AuthApiException ex)
        {
            var detail = ex.Detail ?? "";
            return detail switch
            {
                "E_EMAIL_VERIFY_EXPIRED" => "This code has expired. Tap Resend to request a new one.",
                "E_TOO_MANY_ATTEMPTS" => "Too many wrong attempts. Request a fresh code.",
                "E_INVALID_CODE" => "Wrong code. Double-check the email and try again.",
                "E_VERIFY_RESEND_TOO_SOON" => "Please wait a minute before requesting another code.",
                "E_NO_REAL_EMAIL" => "Your account has no email on file. Contact support.",
                _ => ex.StatusCode switch
                {
                    400 => "Wrong code. Double-check the email and try again.",
                    410 => "This code has expired. Tap Resend to request a new one.",
                    _ => detail.Length > 0 ? detail : ex.Message,
                },
            };
        }

        /// <summary>
        /// Error and status lines are mutually exclusive: showing one hides the other.
        /// </summary>
        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
            StatusText.Visibility = Visibility.Collapsed;
        }

        private void ShowStatus(string message)
        {
            StatusText.Text = message;
            StatusText.Visibility = Visibility.Visible;
            ErrorText.Visibility = Visibility.Collapsed;
        }

        private void ClearError()
        {
            // Leaves StatusText as it is and hides only the error.
            ErrorText.Visibility = Visibility.Collapsed;
        }
    }
}
