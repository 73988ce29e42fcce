/*
 * First sign-in page: it takes an email and requests a one-time code, or sends the user to the
 * Google, Telegram or website sign-in page. Each choice records its method name on the host
 * LoginWindow, when there is one. Continue checks the address, disables its own button during the
 * request and then goes to EmailCodePage. Failures are split into server errors (status 500 and
 * above), other API errors and network errors, each with its own message and telemetry reason. The
 * Skip button is shown only when the host LoginWindow reports FirstRun.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalsaVex.Desktop.Services;
using RalsaVex.Desktop.Services.Telemetry;

namespace RalsaVex.Desktop.Auth
{
    public partial class WelcomePage : Page
    {
        /// <summary>
        /// From the constructor. Used on load only when the box is empty, so text the user already
        /// typed is not overwritten if Loaded fires again.
        /// </summary>
        private readonly string _prefill;

        public WelcomePage(string? email = null)
        {
            InitializeComponent();
            _prefill = email ?? "";
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is LoginWindow lw && lw.FirstRun) SkipBtn.Visibility = Visibility.Visible;
            if (EmailBox.Text.Length == 0 && _prefill.Length > 0)
                EmailBox.Text = _prefill;
            EmailBox.Focus();
            // Puts the caret after any prefilled text so typing continues at the end.
            EmailBox.CaretIndex = EmailBox.Text.Length;
        }

        private void EmailBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            // Marks the key as handled, then reuses the click handler, passing the KeyEventArgs as
            // its RoutedEventArgs.
            e.Handled = true;
            Continue_Click(sender, e);
        }

        private void EmailBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Editing the email clears any stale "no account" error from a previous try.
            ErrorText.Visibility = Visibility.Collapsed;
        }

        private async void Continue_Click(object sender, RoutedEventArgs e)
        {
            if (!ContinueBtn.IsEnabled) return; // double-Enter re-entry
            var email = EmailBox.Text.Trim();
            if (email.Length == 0)
            {
                ShowError("Enter your email address.");
                return;
            }
            // An empty box and a malformed address get different messages, checked in that order.
            if (!SignInFlow.LooksLikeEmail(email))
            {
                ShowError("That doesn't look like an email address. Check it and try again.");
                return;
            }

            NoteMethod("email_code");
            ContinueBtn.IsEnabled = false;
            ContinueBtn.Content = "Sending code…";
            try
            {
                // No access token here, because the user is not signed in yet.
                using var svc = new AuthService();
                await svc.RequestEmailCodeAsync(email, SignInFlow.AppLanguage());
                TelemetryServiceV2.Instance.Track(new TelemetryEvents.Auth.EmailCodeSent(false));
                // NavigationService is null when the page is not hosted in a navigator, and then
                // nothing happens.
                NavigationService?.Navigate(new EmailCodePage(email));
            }
            catch (AuthApiException ex)
            {
                // The telemetry reason is "code_request_" plus whatever SignInFlow derives from
                // the status and ErrorKey.
                TelemetryServiceV2.Instance.Track(new TelemetryEvents.Auth.LoginFailed("code_request_" + SignInFlow.CodeFailureReason(ex.StatusCode, ex.ErrorKey)));
                ShowError(ex.StatusCode >= 500
                    ? "RalsaVex is not answering right now. Try again in a minute."
                    : "We couldn't send a code to this address. Check it and try again.");
            }
            catch (Exception)
            {
                TelemetryServiceV2.Instance.Track(new TelemetryEvents.Auth.LoginFailed("network"));
                ShowError("Can't reach RalsaVex. Check your internet connection and try again.");
            }
            finally
            {
                // Runs on success too, so the button is reset even after navigating to
                // EmailCodePage.
                ContinueBtn.IsEnabled = true;
                ContinueBtn.Content = "Continue";
            }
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

        private void Skip_Click(object sender, RoutedEventArgs e)
        {
            // Outside a LoginWindow this does nothing.
            if (Window.GetWindow(this) is LoginWindow lw) lw.Skip();
        }

        private void NoteMethod(string method)
        {
            // Stores the chosen sign-in method on the host window, so it is available to
            // LoginWindow after this page is gone.
            if (Window.GetWindow(this) is LoginWindow lw) lw.MethodLast = method;
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
