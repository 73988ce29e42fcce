/*
 * About dialog that shows the running assembly's informational version and opens links in the
 * user's default handler through the shell. Exceptions from starting a link are caught and
 * ignored, so a failed launch leaves the dialog open.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;

namespace RalsaVex.Desktop.Dialogs;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();

        // The AssemblyInformationalVersion attribute can carry trailing metadata like "+sha.hash";
        // strip that off for the user-facing label.
        var version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "?";
        // Split always returns at least one element, so index 0 exists even with no '+';
        // "1.4.2+abc" becomes "1.4.2", and a missing attribute ends up as "?".
        version = version.Split('+')[0];
        VersionLabel.Text = "v" + version;
    }

    private void Website_Click(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo("https://www.vendor.example/") { UseShellExecute = true }); } catch { }
    }

    private void SocialLink_Click(object sender, RoutedEventArgs e)
    {
        // The URL comes from the clicked button's Tag, so one handler serves every social button;
        // a button without a string Tag does nothing.
        if (sender is System.Windows.Controls.Button b && b.Tag is string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
