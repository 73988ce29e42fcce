/*
 * Collects an account login, trader password and broker server, and reads all three back trimmed
 * through the properties. When lockLoginServer is set, login and server become read-only, so only
 * the password can be edited. OK checks login, then password, then server. It shows the message
 * for the first empty field and keeps the dialog open. Setting DialogResult closes a dialog shown
 * with ShowDialog, so no Close call is needed.
 */
using System.Windows;
using RalsaVex.Desktop.Services;

namespace RalsaVex.Desktop.Dialogs;

public partial class PortableAccountDialog : Window
{
    public string AccountLogin => LoginBox.Text.Trim();
    public string TraderPassword => PasswordBox.Password.Trim();
    public string BrokerServer => ServerBox.Text.Trim();

    public PortableAccountDialog(string title, string subtitle, string login, string server, bool lockLoginServer)
    {
        InitializeComponent();
        Title = title;
        HeaderText.Text = title;
        SubText.Text = subtitle;
        LoginBox.Text = login;
        ServerBox.Text = server;

        if (lockLoginServer)
        {
            LoginBox.IsReadOnly = true;
            ServerBox.IsReadOnly = true;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Because the properties trim, a value of only spaces fails these checks as well.
        if (string.IsNullOrWhiteSpace(AccountLogin)) { ShowError("Account login is required."); return; }
        if (string.IsNullOrWhiteSpace(TraderPassword)) { ShowError("Trader password is required."); return; }
        if (string.IsNullOrWhiteSpace(BrokerServer)) { ShowError("Broker server is required."); return; }
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
