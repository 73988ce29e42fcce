/*
 * Asks for one line of text. The constructor fills in the title, message and default value and
 * focuses the box once loaded. OK and Cancel set DialogResult, so ShowDialog returns true or
 * false, and the caller reads InputText afterwards.
 */
using System.Windows;
using RalsaVex.Desktop.Services;

namespace RalsaVex.Desktop.Dialogs;

public partial class InputDialog : Window
{
    public string InputText => InputBox.Text;

    public InputDialog(string title, string message, string defaultValue = "")
    {
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;
        InputBox.Text = defaultValue;
        Loaded += (_, _) => InputBox.Focus();
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
