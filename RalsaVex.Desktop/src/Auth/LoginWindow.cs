using System;
using System.Windows;
using RalsaVex.Desktop.Services;
using RalsaVex.Desktop.Services.Telemetry;

namespace RalsaVex.Desktop.Auth;

/// <summary>
/// Modal host for the paged auth flow.
/// Closes itself with DialogResult=true once the user is authenticated.
/// </summary>
public partial class LoginWindow : Window
{
    private bool _suppressLoginAutoClose;

    internal bool FirstRun { get; }
    internal string MethodLast { get; set; } = "none";
    internal bool NewAccount { get; set; }

    /// <summary>entry: "startup" for the blocking first-run gate, "action" when opened from a command.</summary>
    private string Entry => FirstRun ? "startup" : "action";

    public LoginWindow() : this(false) { }

    public LoginWindow(bool firstRun)
    {
        InitializeComponent();
        FirstRun = firstRun;

        AuthState.Instance.LoggedIn += OnLoggedIn;

        AuthFrame.Navigate(new WelcomePage());
    }

    /// <summary>Shows the "check your email" screen; the caller then owns DialogResult.</summary>
    public void NavigateToVerify(string email)
    {
        // With this flag set, the window neither closes on login nor sends view, sign-in or close
        // events.
        _suppressLoginAutoClose = true; // caller owns DialogResult in this flow
        AuthFrame.Navigate(new VerifyEmailPage(email ?? ""));
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        if (_suppressLoginAutoClose) return;
        TelemetryServiceV2.Instance.Track(new TelemetryEvents.Auth.LoginViewed(Entry));
    }

    private void OnLoggedIn()
    {
        if (_suppressLoginAutoClose) return; // caller owns DialogResult
        // Set before closing so OnClosed does not also report an abandoned login.
        _signedIn = true;
        TelemetryServiceV2.Instance.Track(new TelemetryEvents.Auth.SignedIn(Entry, MethodLast, NewAccount));
        // LoggedIn can fire off the UI thread; setting DialogResult must run on the dispatcher and
        // closes the modal.
        Dispatcher.Invoke(() => DialogResult = true);
    }

    // How the window was closed: "close" (X) or "skip".
    private string _closedVia = "close";

    bool _signedIn;

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>Closes the window, recording the close as a skip.</summary>
    internal void Skip()
    {
        _closedVia = "skip";
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // AuthState is a shared singleton, so a closed window would otherwise keep receiving
        // LoggedIn and stay in memory.
        AuthState.Instance.LoggedIn -= OnLoggedIn;
        if (!_signedIn && !_suppressLoginAutoClose)
            TelemetryServiceV2.Instance.Track(new TelemetryEvents.Auth.LoginClosed(Entry, MethodLast, _closedVia));
        base.OnClosed(e);
    }
}
