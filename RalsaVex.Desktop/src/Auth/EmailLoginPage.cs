/*
 * Signs in with email and password. After a non-empty check it calls AuthService.LoginAsync and
 * hands the tokens to AuthState. API errors are mapped both to a telemetry reason and to a
 * user-facing message. The caller may prefill the email, and the sign-in button's enabled state
 * serves as the in-flight guard.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalsaVex.Desktop.Services;
using RalsaVex.Desktop.Services.Telemetry;

namespace RalsaVex.Desktop.Auth;

/// <summary>Email + password sign-in.</summary>
public partial class EmailLoginPage : Page
{
    private readonly string _prefill;

    public EmailLoginPage(string? email = null)
    {
        InitializeComponent();
        // Null becomes empty so Page_Loaded can test its length.
        _prefill = email ?? "";
    }

    private void Page_Loaded(object? sender, RoutedEventArgs e)
    {
        // Text already in the box takes precedence over the prefill.
        if (EmailBox.Text.Length == 0 && _prefill.Length > 0)
            EmailBox.Text = _prefill;
        // Focus goes to the password when an email is already present.
        if (EmailBox.Text.Length > 0)
            PasswordBox.Focus();
        else
            EmailBox.Focus();
    }

    private void PasswordBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        SignIn_Click(sender!, e);
    }

    private async void SignIn_Click(object? sender, RoutedEventArgs e)
    {
        if (!SignInBtn.IsEnabled) return; // Enter key could re-fire while a request is in flight
        ErrorText.Visibility = Visibility.Collapsed;
        // The email is trimmed, but the password is used exactly as typed.
        string email = EmailBox.Text.Trim();
        string password = PasswordBox.Password;
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            ShowError("Please enter your email and password.");
            return;
        }

        // Set before the request so the window's later sign-in or close event reports the password
        // method.
        if (Window.GetWindow(this) is LoginWindow win) win.MethodLast = "password";
        SignInBtn.IsEnabled = false;
        try
        {
            using var svc = new AuthService();
            AuthTokens tokens = await svc.LoginAsync(email, password);
            await AuthState.Instance.LoginAsync(tokens);
        }
        catch (AuthApiException ex)
        {
            // The reason comes from ErrorKey alone. For example, E_INVALID_LOGIN gives
            // "invalid_login", while a 429 with any other key gives "other".
            string reason = ex.StatusCode switch
            {
                _ when ex.ErrorKey == "E_PASSWORD_NOT_SET" => "password_not_set",
                _ when ex.ErrorKey == "E_INVALID_LOGIN" => "invalid_login",
                _ => "other",
            };
            TelemetryServiceV2.Instance.Track(
                new TelemetryEvents.Auth.LoginFailed(reason));
            // The user-facing text, unlike the telemetry reason, does distinguish a 429 when the
            // key is neither known value.
            ShowError(FriendlyLoginError(ex));
        }
        catch (Exception)
        {
            TelemetryServiceV2.Instance.Track(
                new TelemetryEvents.Auth.LoginFailed("network"));
            ShowError("Can't reach RalsaVex. Check your internet connection and try again.");
        }
        finally
        {
            // Re-enabling here also lifts the Enter-key guard at the top of the method.
            SignInBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// E_PASSWORD_NOT_SET: the account has no password → point to the email-code sign-in;
    /// E_INVALID_LOGIN: wrong credentials; 429: too many tries.
    /// </summary>
    private static string FriendlyLoginError(AuthApiException ex) => ex.ErrorKey switch
    {
        "E_PASSWORD_NOT_SET" =>
            "This account has no password. Go back and continue with your email: we'll send you a code instead.",
        "E_INVALID_LOGIN" =>
            "Email or password is incorrect. You can also go back and sign in with a code sent to your email.",
        _ when ex.StatusCode == 429 => "Too many tries. Wait a few minutes, or go back and sign in with an email code.",
        _ => "Sign-in failed. Go back and continue with your email: we'll send you a code.",
    };

    private void ForgotPassword_Click(object sender, RoutedEventArgs e)
        => NavigationService?.Navigate(new ForgotPasswordPage());

    private void Back_Click(object sender, RoutedEventArgs e)
        => NavigationService?.Navigate(new WelcomePage(EmailBox.Text.Trim()));

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
