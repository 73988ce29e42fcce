using System.Windows;

namespace RalsaVex.Desktop.Dialogs;

/// <summary>
/// Asks before the install overwrites a licence file that holds another key. Keeping the
/// existing file is the default answer.
/// </summary>
public partial class ReplaceLicenseDialog : Window
{
    private ReplaceLicenseDialog(string productName, string existingTail, bool permanentTransfer)
    {
        InitializeComponent();
        MessageText.Text =
            $"MetaTrader already holds a licence for {productName} with another key ({existingTail}). " +
            "Replace it with the key you are installing?";
        if (permanentTransfer) PermanentText.Visibility = Visibility.Visible;
    }

    /// <summary>True only when the person chose Replace.</summary>
    public static bool Ask(Window? owner, string productName, string existingTail, bool permanentTransfer)
    {
        var dialog = new ReplaceLicenseDialog(productName, existingTail, permanentTransfer);
        if (owner != null) dialog.Owner = owner;
        return dialog.ShowDialog() == true;
    }

    private void Keep_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Replace_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
