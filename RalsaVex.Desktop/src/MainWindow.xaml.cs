/*
 * Hosts the program's pages, the signed-in user's header and the support chat. Each navigation
 * builds a new page from a fixed set of keys, and the header is refreshed on the dispatcher
 * whenever AuthState raises one of its events. The support chat starts WebView2 only the first
 * time it is opened. Window_Loaded starts the update checker, auto-download and self-update
 * services once, and OnClosed detaches from AuthState and the checker and then stops or disposes
 * those services. Signing out sends the frame back to the Dashboard.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using RalsaVex.Desktop.Auth;
using RalsaVex.Desktop.Dialogs;
using RalsaVex.Desktop.Models;
using RalsaVex.Desktop.Services;
using RalsaVex.Desktop.Services.Telemetry;
using RalsaVex.Desktop.Views;
using TelemetryEvents = RalsaVex.Desktop.Services.Telemetry.TelemetryEvents;

namespace RalsaVex.Desktop;

/// <summary>
/// The main window: a sidebar of pages around a navigation frame, the signed-in user in the
/// header, the support chat, and the background services that run while it is open.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Owned by this window: subscribed and started in Window_Loaded, then unsubscribed and
    /// disposed in OnClosed.
    /// </summary>
    private readonly BackgroundUpdateChecker _updateChecker = new();
    /// <summary>
    /// This flag and _firstRunChecked make the start-up work in Window_Loaded and
    /// Window_ContentRendered run once per window, even if those events fire again.
    /// </summary>
    private bool _servicesStarted;
    private bool _firstRunChecked;
    private bool _chatReady;
    /// <summary>
    /// Counts the update offers shown by this window and goes with each PopupShown event: the first
    /// offer reports 1, the second 2.
    /// </summary>
    private int _updateOfferSeq;
    /// <summary>
    /// Stays null until the Buy menu has loaded once. A failed load leaves it null, so the next
    /// opening of the menu tries again.
    /// </summary>
    private List<Product>? _buyProducts;
    /// <summary>
    /// The avatar URL currently displayed, or null when signed out or without a picture.
    /// UpdateUserUi compares against it to skip reloading the same image.
    /// </summary>
    private string? _shownAvatarUrl;

    public MainWindow()
    {
        InitializeComponent();

        // AuthState.Instance is shared, so OnClosed detaches these same four handlers; otherwise
        // the shared instance would keep calling into a closed window.
        AuthState.Instance.PropertyChanged += OnAuthPropertyChanged;
        AuthState.Instance.LoggedIn += OnLoggedIn;
        AuthState.Instance.LoggedOut += OnLoggedOut;
        AuthState.Instance.EmailVerificationRequired += OnEmailVerificationRequired;
        UpdateUserUi();

        NavigateTo("Dashboard");
    }

    /// <summary>
    /// Shows a page in the frame. Keys: Dashboard, Portable, StrategyTester, MyLicenses, Accounts,
    /// Community, FraudProtection.
    /// </summary>
    public void NavigateTo(string key)
    {
        // A new page is built on every call, so a page keeps no state after navigating away and
        // back.
        Page? page = key switch
        {
            "Dashboard" => new DashboardPage(),
            "Portable" => new PortableInstallationsPage(),
            "StrategyTester" => new StrategyTesterPage(),
            "MyLicenses" => new MyLicensesPage(),
            "Accounts" => new AccountsPage(),
            "Community" => new CommunityPage(),
            "FraudProtection" => new FraudProtectionPage(),
            _ => null,
        };
        // An unknown key is only logged, and the frame keeps its current page.
        if (page == null)
        {
            AppLogger.Instance.Warn($"[nav] unknown page key '{key}'");
            return;
        }
        MainFrame.Navigate(page);
    }

    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        // The page key is read from the button's Tag. A sender that is not a Button with a string
        // Tag is ignored.
        if (sender is not Button { Tag: string key }) return;
        TelemetryServiceV2.Instance.Track(new TelemetryEvents.Nav.PageClicked(key));
        NavigateTo(key);
    }

    // ── Support chat ─────────────────────────────────────────────────────────

    /// <summary>Opens the support chat widget beside the page, in WebView2.</summary>
    public async void OpenSupportChat()
    {
        if (!WebView2Helper.IsAvailable)
        {
            MessageBox.Show(this,
                "The support chat needs the Microsoft WebView2 Runtime, which is being installed. Try again in a few minutes.",
                "Support chat", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        ChatPanel.Visibility = Visibility.Visible;
        // Once the chat has started, a later open only shows the panel again, and the WebView
        // keeps the chat it already loaded.
        if (_chatReady) return;
        try
        {
            // The WebView2 user data folder goes under local application data in
            // RalsaVex\WebView2Cache. The null arguments leave the runtime location and the
            // options at their defaults.
            var env = await CoreWebView2Environment.CreateAsync(null,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalsaVex", "WebView2Cache"),
                null);
            await ChatWebView.EnsureCoreWebView2Async(env);
            // The widget is a script: it is loaded into a blank page of its own.
            ChatWebView.NavigateToString(
                "<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body>" +
                $"<script src=\"{UrlConfig.ChatWidgetUrl}\"></script></body></html>");
            // Set only after start-up and navigation have not thrown. After a failure it stays
            // false, so the next open tries again from the start.
            _chatReady = true;
        }
        catch (Exception ex)
        {
            AppLogger.Instance.Error(ex, "[chat] WebView2 failed to start");
            ChatPanel.Visibility = Visibility.Collapsed;
            MessageBox.Show(this, "The support chat could not be opened: " + ex.Message,
                "Support chat", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void SupportChat_Click(object sender, RoutedEventArgs e) => OpenSupportChat();

    private void CloseChat_Click(object sender, RoutedEventArgs e) => ChatPanel.Visibility = Visibility.Collapsed;

    // ── About / Buy full version ─────────────────────────────────────────────

    private void About_Click(object sender, RoutedEventArgs e) => new AboutWindow { Owner = this }.ShowDialog();

    /// <summary>Fills the menu with the paid products of the manifest, once.</summary>
    private async void BuyMenu_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        // SubmenuOpened is a routed event that also arrives from nested submenus. The
        // OriginalSource check limits this to the Buy menu itself, and a non-null _buyProducts
        // means the items are already filled.
        if (e.OriginalSource != BuyMenu || _buyProducts != null) return;
        try
        {
            // Gives the manifest load 20 seconds. A timeout surfaces as an exception and takes the
            // catch path below, which leaves _buyProducts null.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var manifest = await new ManifestClient().LoadAsync(cts.Token);
            _buyProducts = manifest.Products.Where(p => !p.IsFree).ToList();
        }
        catch (Exception ex)
        {
            AppLogger.Instance.Error(ex, "[buy] manifest load failed");
            BuyMenu.Items.Clear();
            BuyMenu.Items.Add(new MenuItem { Header = "Products could not be loaded. Try again later.", IsEnabled = false });
            return;
        }
        BuyMenu.Items.Clear();
        foreach (var product in _buyProducts)
        {
            // The Product is kept in Tag so BuyProduct_Click can open the dialog for it.
            var item = new MenuItem { Header = product.Name, Tag = product };
            item.Click += BuyProduct_Click;
            BuyMenu.Items.Add(item);
        }
        // With no paid products, a disabled notice replaces what would otherwise be an empty menu.
        if (_buyProducts.Count == 0)
            BuyMenu.Items.Add(new MenuItem { Header = "No products on offer.", IsEnabled = false });
    }

    private void BuyProduct_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: Product product })
            new BuyFullVersionDialog(product) { Owner = this }.ShowDialog();
    }

    // ── Signed-in user ───────────────────────────────────────────────────────

    private void UpdateUserUi()
    {
        var auth = AuthState.Instance;
        UserLabel.Text = auth.IsAuthenticated ? auth.DisplayLabel : "Not signed in";
        SignInBtn.Visibility = auth.IsAuthenticated ? Visibility.Collapsed : Visibility.Visible;
        SignOutBtn.Visibility = auth.IsAuthenticated ? Visibility.Visible : Visibility.Collapsed;
        VerifyBanner.Visibility = auth.RequiresEmailVerification ? Visibility.Visible : Visibility.Collapsed;

        // One sign-in raises many property changes; the picture is only fetched when its URL changes.
        string? avatarUrl = auth.IsAuthenticated ? auth.AvatarUrl : null;
        if (avatarUrl == _shownAvatarUrl) return;
        _shownAvatarUrl = avatarUrl;
        // The old picture is cleared first. A URL that fails to parse or load then shows no avatar
        // rather than the previous one.
        AvatarImage.Source = null;
        AvatarImage.Visibility = Visibility.Collapsed;
        // TryCreate returns false for a null URL, so users who are signed out or have no picture
        // skip this block.
        if (Uri.TryCreate(avatarUrl, UriKind.Absolute, out var avatar))
        {
            try
            {
                AvatarImage.Source = new BitmapImage(avatar);
                AvatarImage.Visibility = Visibility.Visible;
            }
            catch (Exception ex) { AppLogger.Instance.Warn("[auth] avatar not shown: " + ex.Message); }
        }
    }

    // AuthState raises its events on whatever thread changed it (the refresh timer runs on the
    // thread pool), so the window updates itself on its dispatcher.
    private void OnAuthPropertyChanged(object? sender, PropertyChangedEventArgs e) => Dispatcher.BeginInvoke(UpdateUserUi);

    private void OnLoggedIn() => Dispatcher.BeginInvoke(UpdateUserUi);

    private void OnEmailVerificationRequired() => Dispatcher.BeginInvoke(UpdateUserUi);

    // The pages of a signed-out user start again from the Dashboard.
    private void OnLoggedOut() => Dispatcher.BeginInvoke(() =>
    {
        UpdateUserUi();
        // Runs in the same dispatcher call as UpdateUserUi, so the new Dashboard appears after the
        // header already shows the signed-out state.
        NavigateTo("Dashboard");
    });

    private void SignIn_Click(object sender, RoutedEventArgs e) => new LoginWindow { Owner = this }.ShowDialog();

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while the logout runs, so a second click cannot start another one. The finally
        // block re-enables it even when LogoutAsync throws.
        SignOutBtn.IsEnabled = false;
        try { await AuthState.Instance.LogoutAsync(); }
        finally { SignOutBtn.IsEnabled = true; }
    }

    private void VerifyEmail_Click(object sender, RoutedEventArgs e)
    {
        var login = new LoginWindow { Owner = this };
        // An empty string is passed when AuthState has no e-mail.
        login.NavigateToVerify(AuthState.Instance.Email ?? "");
        login.ShowDialog();
    }

    // ── Start-up and background services ─────────────────────────────────────

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (_servicesStarted) return;
        _servicesStarted = true;
        // The handler is attached before Start, so an offer raised as soon as checking begins
        // reaches OnUpdatesFound.
        _updateChecker.UpdatesFound += OnUpdatesFound;
        _updateChecker.Start();
        AutoDownloadService.Instance.Start();
        SelfUpdateScheduler.Instance.Start();
        TelemetryServiceV2.Instance.Track(new TelemetryEvents.App.BackgroundServicesStarted());
    }

    /// <summary>Without a restored session the sign-in opens once, as the first-run gate.</summary>
    private void Window_ContentRendered(object? sender, EventArgs e)
    {
        if (_firstRunChecked) return;
        _firstRunChecked = true;
        // ShowDialog blocks here until the sign-in window closes. With a restored session, no
        // window opens.
        if (!AuthState.Instance.IsAuthenticated)
            new LoginWindow(firstRun: true) { Owner = this }.ShowDialog();
    }

    /// <summary>Raised on the UI thread by the checker, at most once until it is reset.</summary>
    private void OnUpdatesFound(IReadOnlyList<DetectedProductUpdate> updates)
    {
        // The counter rises before tracking, so the first offer in a session reports 1.
        _updateOfferSeq++;
        TelemetryServiceV2.Instance.Track(new TelemetryEvents.Update.PopupShown(
            updates.Count,
            updates.Select(u => u.ProductId).ToArray(),
            updates.Select(u => new TelemetryEvents.Update.OfferedItem(u.ProductId, u.InstalledVersion, u.AvailableVersion)).ToList(),
            _updateOfferSeq));
        // Closed after updating (true), the next check may offer again; "Later" keeps it quiet
        // for this session.
        if (new UpdateNotificationWindow(updates) { Owner = this }.ShowDialog() == true)
            _updateChecker.ResetNotification();
    }

    protected override void OnClosed(EventArgs e)
    {
        AuthState.Instance.PropertyChanged -= OnAuthPropertyChanged;
        AuthState.Instance.LoggedIn -= OnLoggedIn;
        AuthState.Instance.LoggedOut -= OnLoggedOut;
        AuthState.Instance.EmailVerificationRequired -= OnEmailVerificationRequired;
        // The checker is detached before Dispose, so no offer can reach this window after it has
        // closed.
        _updateChecker.UpdatesFound -= OnUpdatesFound;
        _updateChecker.Dispose();
        AutoDownloadService.Instance.Stop();
        SelfUpdateScheduler.Instance.Dispose();
        // Errors from disposing the chat WebView are ignored so the rest of the closing still
        // runs.
        try { ChatWebView.Dispose(); } catch { }
        base.OnClosed(e);
    }
}
