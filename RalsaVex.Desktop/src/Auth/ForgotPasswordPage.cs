/*
 * Requests a password-reset email. A non-empty address is sent to AuthService.ForgotPasswordAsync,
 * and the page then shows either a success message worded the same for registered and unknown
 * addresses, or the error.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RalsaVex.Desktop.Services;

namespace RalsaVex.Desktop.Auth;

/// <summary>Step 1 of the reset flow: enter the email, the server emails a link.</summary>
public partial class ForgotPasswordPage : Page
{
    public ForgotPasswordPage()
    {
        InitializeComponent();
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        // Both messages are cleared so a repeat attempt never shows a stale result.
        ErrorText.Visibility = Visibility.Collapsed;
        SuccessText.Visibility = Visibility.Collapsed;
        string email = EmailBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(email))
        {
            ShowError("Please enter your email address.");
            return;
        }

        // Disabled during the request to prevent duplicate sends.
        SendBtn.IsEnabled = false;
        try
        {
            using var svc = new AuthService();
            await svc.ForgotPasswordAsync(email);
            SuccessText.Text =
                "If this address is registered, a reset link is on its way. Nothing after 5 minutes? Double-check the address or contact support.";
            SuccessText.Visibility = Visibility.Visible;
        }
        catch (AuthApiException ex)
        {
            // API errors prefer the Detail text and fall back to the exception message.
            ShowError(ex.Detail ?? ex.Message);
        }
        catch (Exception ex)
        {
            // Other failures show the raw exception message behind a connection prefix.
            ShowError("Connection error: " + ex.Message);
        }
        finally
        {
            // Guard: an exception can unwind after the Frame has navigated away.
            if (IsLoaded) SendBtn.IsEnabled = true;
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e)
        => NavigationService?.Navigate(new EmailLoginPage());

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
