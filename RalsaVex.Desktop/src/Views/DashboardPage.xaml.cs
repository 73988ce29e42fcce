/*
 * Shows the product catalogue as a grid of cards, with a separate tab for the user's offers. Each
 * load or sign-in change runs LoadProductsAsync. It fetches the manifest and keeps the products in
 * enabled categories. It then gathers the side data the cards read: media, licenses, discovered
 * terminals, the sets index and pending AI archives. ApplyFilterAsync then rebuilds the cards for
 * the active tab. Those fields must be filled before cards are built, because
 * BuildProductCardAsync reads them to choose version text, the update button, install buttons and
 * extra-install buttons. The offer tab, the personal-offer banner and the tab's count come from
 * LoadOffersAsync, which fetches three offer lists together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using RalsaVex.Desktop.Auth;
using RalsaVex.Desktop.Controls;
using RalsaVex.Desktop.Dialogs;
using RalsaVex.Desktop.Models;
using RalsaVex.Desktop.Services;
using RalsaVex.Desktop.Services.Telemetry;
using Nav = RalsaVex.Desktop.Services.Telemetry.TelemetryEvents.Nav;
using Sets = RalsaVex.Desktop.Services.Telemetry.TelemetryEvents.Sets;
using AiModel = RalsaVex.Desktop.Services.Telemetry.TelemetryEvents.AiModel;
using Update = RalsaVex.Desktop.Services.Telemetry.TelemetryEvents.Update;

namespace RalsaVex.Desktop.Views;

public partial class DashboardPage
{
    /// <summary>
    /// Used for page loads only; the card's Update button loads a fresh manifest through its own
    /// client.
    /// </summary>
    private readonly ManifestClient _manifestClient = new();
    /// <summary>
    /// Shared by every card's image slider through SetImages, so one cache serves the whole grid.
    /// </summary>
    private readonly ImageCacheService _imageCache = new();
    /// <summary>
    /// Passed to the update verdict of each card; the Update button also reads it to decide whether
    /// a classic quick update runs at all.
    /// </summary>
    private readonly ProductInstallRegistry _installRegistry = new();
    /// <summary>
    /// Passed to the update verdict alongside the classic registry.
    /// </summary>
    private readonly PortableInstanceRegistry _portableRegistry = new();
    /// <summary>
    /// Terminals found during the last load and read by every card's verdict; set to empty when
    /// discovery throws.
    /// </summary>
    private IReadOnlyList<Mt5TerminalInstance> _terminals = Array.Empty<Mt5TerminalInstance>();
    /// <summary>
    /// Runs the set-file and AI-data installs started from a card's extra buttons.
    /// </summary>
    private readonly ProductOptionalInstallsService _optionalInstalls = new();
    /// <summary>
    /// Products left after category filtering, in manifest order; the onboarding handlers use the
    /// first entry.
    /// </summary>
    private List<Product> _products = new();
    /// <summary>
    /// Last manifest loaded for the page; the Update button loads its own rather than reading this
    /// one.
    /// </summary>
    private Manifest? _manifest;
    /// <summary>
    /// Reset to empty on every load and filled only for a signed-in user whose license fetch
    /// succeeds; read when choosing the full-version button label.
    /// </summary>
    private IReadOnlyList<UserLicenseDto> _licenses = Array.Empty<UserLicenseDto>();
    /// <summary>
    /// Personal offers from the last successful LoadOffersAsync; the banner click opens the first
    /// one.
    /// </summary>
    private IReadOnlyList<PersonalOfferDto> _personalOffers = Array.Empty<PersonalOfferDto>();
    /// <summary>
    /// Keyed by ProductMediaApi.NormalizeKey of the product id; replaced by an empty map when the
    /// media fetch fails, so cards fall back to the manifest image.
    /// </summary>
    private IReadOnlyDictionary<string, ProductCardExtras> _productMedia =
        new Dictionary<string, ProductCardExtras>();
    /// <summary>
    /// Holds the Tag string of the selected tab; "offer" switches the page to the offer panel. It
    /// survives reloads, so a reload reapplies the same tab.
    /// </summary>
    private string _activeFilter = "all";
    /// <summary>
    /// Null when the sets index failed to load, in which case no card offers set files.
    /// </summary>
    private SetsIndex? _setsIndex;
    /// <summary>
    /// True when at least one FX AI-data archive is not yet installed; false on any lookup failure.
    /// </summary>
    private bool _aiArchivesPending;

    /// <summary>
    /// Carried in an extra-install button's Tag, so one click handler serves both kinds of button
    /// and knows which product it belongs to.
    /// </summary>
    private sealed record ProductExtraTag(Product Product, ProductExtraKind Kind);

    private enum ProductExtraKind
    {
        Sets,
        AiModel,
    }

    /// <summary>
    /// A fixed height keeps every tile in the uniform grid the same size; the image row absorbs
    /// whatever height the content leaves.
    /// </summary>
    private const double CardHeight = 620;

    /// <summary>
    /// AuthState is a singleton that outlives the page. Detaching on Unloaded stops it from holding
    /// the page and reloading cards that are off screen.
    /// </summary>
    public DashboardPage()
    {
        InitializeComponent();
        AuthState.Instance.PropertyChanged += OnAuthChanged;
        Unloaded += (_, _) => AuthState.Instance.PropertyChanged -= OnAuthChanged;
        // Reattached when the page is shown again; the removal first avoids a double subscription.
        Loaded += (_, _) =>
        {
            AuthState.Instance.PropertyChanged -= OnAuthChanged;
            AuthState.Instance.PropertyChanged += OnAuthChanged;
        };
    }

    /// <summary>
    /// Any property change on AuthState triggers a full reload, not only sign-in and sign-out.
    /// Invoke runs the work on the page's dispatcher thread, whichever thread raised the event.
    /// Because the lambda is async, Invoke returns at its first await.
    /// </summary>
    private void OnAuthChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        Dispatcher.Invoke(async () =>
        {
            UpdateOnboardingVisibility();
            await LoadProductsAsync();
        });
    }

    /// <summary>
    /// Runs on every navigation back to the page, so each visit refetches the manifest and rebuilds
    /// the cards.
    /// </summary>
    private async void Page_Loaded(object? sender, RoutedEventArgs e)
    {
        UpdateOnboardingVisibility();
        await LoadProductsAsync();
    }

    /// <summary>
    /// The onboarding banner shows whenever nobody is signed in and hides once a user is
    /// authenticated.
    /// </summary>
    private void UpdateOnboardingVisibility()
    {
        var auth = AuthState.Instance;
        OnboardingBanner.Visibility = auth is { IsAuthenticated: true }
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Only a manifest failure, or a failure while building cards, reaches the outer catch and
    /// replaces the grid with error text. Each side fetch has its own catch and falls back to an
    /// empty value, so a partial outage still shows the cards.
    /// </summary>
    private async Task LoadProductsAsync()
    {
        try
        {
            LoadingText.Visibility = Visibility.Visible;
            ErrorText.Visibility = Visibility.Collapsed;

            var manifest = await _manifestClient.LoadAsync(System.Threading.CancellationToken.None);
            _manifest = manifest;

            // For example, categories "bots" (enabled) and "tools" (disabled) give the set
            // {"bots"}, which also matches a product category "Bots" because the comparison
            // ignores case. A missing Ui or Categories yields an empty set.
            var enabledCategories = manifest.Ui?.Categories
                ?.Where(c => c.Enabled).Select(c => c.Id)
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
                ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // An empty enabled set shows every manifest product rather than none; a non-empty set
            // keeps only products whose category is in it.
            _products = enabledCategories.Count > 0
                ? manifest.Products?.Where(p => enabledCategories.Contains(p.Category)).ToList()
                  ?? new List<Product>()
                : manifest.Products ?? new List<Product>();

            // Cleared before any fetch, so a signed-out reload or a failed license call leaves no
            // licenses from an earlier user.
            _licenses = Array.Empty<UserLicenseDto>();
            {
                // The media client is disposed when this block ends, after mediaTask is awaited
                // below. Awaiting it outside the block would dispose the client while its fetch is
                // still running.
                using var media = new ProductMediaApi();
                // Started without awaiting, so the media fetch overlaps with the license request
                // that follows.
                var mediaTask = media.FetchAsync();
                // What the cards can offer to install besides the product (the signed sets index,
                // and whether any AI-data archive is left to install) loads alongside as well.
                var setsTask = new SetsCatalogClient().LoadAsync(System.Threading.CancellationToken.None);
                // Only the FX archive group is queried; the card logic below offers AI data to
                // non-cryptology products only.
                var aiArchivesTask = new AiDataApiService(AiDataGroup.Fx).GetAvailableArchivesAsync();
                // The token falls back to an empty string when Tokens is null. Any failure leaves
                // the license list empty.
                if (AuthState.Instance.IsAuthenticated)
                {
                    try
                    {
                        using var owned = new UserLicensesApi();
                        _licenses = await owned.FetchLicensesAsync(
                            AuthState.Instance.Tokens?.AccessToken ?? "");
                    }
                    catch { /* ignore */ }
                }
                // Awaits the task started above; a failure gives an empty map rather than aborting
                // the load.
                try { _productMedia = await mediaTask; }
                catch { _productMedia = new Dictionary<string, ProductCardExtras>(); }

                // Discovery runs on the thread pool so the call does not block the UI thread while
                // the page waits.
                try { _terminals = await System.Threading.Tasks.Task.Run(() => new Mt5DiscoveryService().FindTerminals()); }
                catch { _terminals = Array.Empty<Mt5TerminalInstance>(); }

                // A failed sets or AI-data lookup offers neither install on the cards.
                try { _setsIndex = await setsTask; }
                catch { _setsIndex = null; }
                // Any archive not marked installed sets the flag; an empty archive list leaves it
                // false.
                try { _aiArchivesPending = (await aiArchivesTask).Any(a => !a.IsInstalled); }
                catch { _aiArchivesPending = false; }

                // The loading text hides only after all side data has arrived, just before the
                // cards are built.
                LoadingText.Visibility = Visibility.Collapsed;

                // Build tab styles
                InitTabStyles();
                // Reapplies the remembered tab, so a reload after an update or a sign-in keeps the
                // user where they were.
                await ApplyFilterAsync(_activeFilter);
                // On the offer tab ApplyFilterAsync has already loaded offers. Otherwise they load
                // in the background, so the banner and tab count update without holding up the
                // cards.
                if (_activeFilter != "offer")
                    _ = LoadOffersAsync();
            }
        }
        catch (Exception ex)
        {
            // Covers both a manifest failure and a failure while building cards; the grid keeps
            // whatever it showed before.
            LoadingText.Visibility = Visibility.Collapsed;
            ErrorText.Text = $"Failed to load products: {ex.Message}";
            ErrorText.Visibility = Visibility.Visible;
        }
    }

    // ── Tabs ─────────────────────────────────────────────────────────────────

    private Button[] AllTabs() => new[]
    {
        TabAll, TabFree, TabPaid, TabIbLive, TabIbDemo, TabOffer
    };

    /// <summary>
    /// Highlights the tab whose Tag equals the active filter and resets the rest; it runs after
    /// each load and each tab click.
    /// </summary>
    private void InitTabStyles()
    {
        foreach (var tab in AllTabs())
            ApplyTabStyle(tab, active: (tab.Tag as string) == _activeFilter);
    }

    /// <summary>
    /// The brushes come from FindResource, which throws when a key is missing from the resource
    /// scope.
    /// </summary>
    private void ApplyTabStyle(Button btn, bool active)
    {
        if (active)
        {
            btn.Background   = (Brush)FindResource("PrimaryBrush");
            btn.Foreground   = Brushes.White;
            btn.BorderBrush  = (Brush)FindResource("PrimaryBrush");
        }
        else
        {
            btn.Background   = Brushes.Transparent;
            btn.Foreground   = (Brush)FindResource("TextMutedBrush");
            btn.BorderBrush  = (Brush)FindResource("BorderBrush");
        }
        // The thickness is the same in both states, so switching the active tab does not change a
        // button's size.
        btn.BorderThickness = new Thickness(1);
    }

    /// <summary>
    /// A click from a button without a string Tag is ignored. The filter and highlight change
    /// before the cards are rebuilt, so the tab responds at once.
    /// </summary>
    private async void FilterTab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string filter) return;
        _activeFilter = filter;
        InitTabStyles();
        TelemetryServiceV2.Instance.Track(new Nav.PageClicked($"dashboard.filter.{filter}"));
        await ApplyFilterAsync(filter);
    }

    /// <summary>
    /// The offer tab only swaps panel visibility and reloads offers; the product cards are left as
    /// they are until another tab is chosen.
    /// </summary>
    private async Task ApplyFilterAsync(string filter)
    {
        var isOffer = filter == "offer";
        OfferPanel.Visibility       = isOffer ? Visibility.Visible  : Visibility.Collapsed;
        ProductList.Visibility      = isOffer ? Visibility.Collapsed : Visibility.Visible;
        ProductsHeader.Visibility   = isOffer ? Visibility.Collapsed : Visibility.Visible;

        if (isOffer)
        {
            await LoadOffersAsync();
            return;
        }

        // ProductFacets.MatchesFilter decides which products the filter key keeps; the products
        // keep their manifest order.
        var visible = (_products ?? new List<Product>())
            .Where(p => ProductFacets.MatchesFilter(p, filter))
            .ToList();

        // Cards are built one after another, in the order of the filtered list.
        var cards = new List<UIElement>();
        foreach (var p in visible)
            cards.Add(await BuildProductCardAsync(p));

        // A new list replaces the items source, so the grid drops the old card elements entirely.
        ProductList.ItemsSource = cards;
        // Deferred to Loaded priority so the items panel has been generated and measured; run at
        // once, it could find no UniformGrid or a zero width and return early.
        Dispatcher.BeginInvoke(new Action(UpdateColumns),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    // ── Responsive grid ──────────────────────────────────────────────────────

    private void ProductList_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateColumns();

    /// <summary>
    /// Tiles are at least 340 wide, with the column count clamped to 2–4. A width of 1100 gives 3
    /// columns, 500 gives 1 (raised to 2), and 1800 gives 5 (capped at 4). The count is assigned
    /// only when it changes, which avoids needless relayouts during resizing.
    /// </summary>
    private void UpdateColumns()
    {
        var uniform = FindVisualChild<System.Windows.Controls.Primitives.UniformGrid>(ProductList);
        if (uniform is null) return;
        double width = ProductList.ActualWidth;
        if (width <= 0) return;
        const double minTile = 340;
        int cols = (int)(width / minTile);
        cols = Math.Max(2, Math.Min(4, cols));
        if (uniform.Columns != cols) uniform.Columns = cols;
    }

    // ── Card builder ─────────────────────────────────────────────────────────

    private Task<UIElement> BuildProductCardAsync(Product product)
    {
        // ClipToBounds keeps the slider and the content inside the rounded, fixed-height card.
        var card = new Border
        {
            MinWidth = 250,
            MaxWidth = 560,
            Height = CardHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment   = VerticalAlignment.Top,
            Background          = Brushes.White,
            CornerRadius        = new CornerRadius(12),
            Margin              = new Thickness(10),
            ClipToBounds        = true,
            Effect              = new DropShadowEffect
            {
                BlurRadius = 12, Opacity = 0.10, ShadowDepth = 3,
                Color = Colors.Black
            }
        };

        // The image row is star-sized and the content row Auto-sized, so longer content shrinks
        // the slider, down to its MinHeight of 150.
        var dock = new Grid();
        dock.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        dock.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        card.Child = dock;

        // Image slider + top radius + click opens the full-size gallery
        _productMedia.TryGetValue(ProductMediaApi.NormalizeKey(product.Id), out var productExtras);
        // productExtras is null when the media map has no entry for the product, leaving only the
        // manifest image as a slide.
        var productSlides = ProductMediaApi.BuildSlides(product.ImageUrl, productExtras?.Gallery);
        var slider = new ImageSlider { MinHeight = 150 };
        slider.SetImages(productSlides, _imageCache);
        // The slider passes the full URL list and the clicked index; the gallery opens modally
        // over the page's window.
        slider.ImageActivated += (urls, idx) =>
        {
            new ImageGalleryWindow(urls, idx) { Owner = Window.GetWindow(this) }.ShowDialog();
        };
        // Rounds only the top corners, so the image follows the card's top edge while its bottom
        // edge meets the content squarely.
        var topBorder = new Border
        {
            CornerRadius = new CornerRadius(12, 12, 0, 0),
            ClipToBounds = true,
            Child = slider
        };
        Grid.SetRow(topBorder, 0);
        dock.Children.Add(topBorder);

        // Content
        var content = new StackPanel { Margin = new Thickness(16, 12, 16, 12) };
        Grid.SetRow(content, 1);
        dock.Children.Add(content);

        // Name
        content.Children.Add(new TextBlock
        {
            Text = product.Name,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("DarkBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        // Type badge (Robot / Indicator / Utility) on the left; rating badge on
        // the right.
        var (typeLabel, typeBg, typeFg) = ProductTypeBadge(product);
        // The type badge takes its natural width in the first column; the rating badge fills the
        // rest and aligns right.
        var badgeRow = new Grid { Margin = new Thickness(0, 5, 0, 0) };
        badgeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        badgeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var typeBadge = new Border
        {
            Background = new SolidColorBrush(typeBg),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(7, 2, 7, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = typeLabel,
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(typeFg)
            }
        };
        Grid.SetColumn(typeBadge, 0);
        badgeRow.Children.Add(typeBadge);

        // The rating badge gets the same media entry as the slider, for its review count, rating
        // and slug.
        var ratingBadge = BuildRatingBadge(product, productExtras);
        Grid.SetColumn(ratingBadge, 1);
        badgeRow.Children.Add(ratingBadge);

        content.Children.Add(badgeRow);

        // Description
        var desc = product.Description;
        // A 100-character description becomes its first 87 characters plus "…", 88 in all. A
        // 90-character one is kept whole.
        if (desc.Length > 90) desc = desc[..87] + "…";
        content.Children.Add(new TextBlock
        {
            Text = desc,
            FontSize = 12,
            Foreground = (Brush)FindResource("TextMutedBrush"),
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 36,
            Margin = new Thickness(0, 4, 0, 6)
        });

        // Chips: trading pairs + timeframes. Compact wrapped chips.
        AddChipSection(content, "TRADING PAIRS", product.TradingPairs, 4);
        // Up to six timeframe chips show, against four for trading pairs; the rest collapse into a
        // "+N" chip.
        AddChipSection(content, "TIMEFRAMES", product.Timeframes, 6);

        // Version information
        var verdict = ProductUpdatePolicy.Evaluate(
            product, _terminals, _installRegistry, _portableRegistry,
            ClassicPresenceMode.AssumeWhenDiscoveryEmpty);

        // The verdict drives both the version lines and the choice between the Update button and
        // the up-to-date mark.
        var isInstalled          = verdict.AnyPresent;
        var installedMaxVersion  = verdict.InstalledMax;

        var availableVersion = verdict.AvailableVersion;
        var hasAvailable = !string.IsNullOrWhiteSpace(availableVersion);
        var needsUpdate  = verdict.NeedsUpdate;
        // Up to date needs an installed copy, a known available version and no pending update. An
        // installed product whose manifest gives no version shows neither the mark nor the button.
        var isUpToDate   = isInstalled && hasAvailable && !needsUpdate;

        // Counts recorded installations whose folders are gone; one gives the singular wording,
        // two or more the plural.
        if (verdict.UnavailableCount > 0)
        {
            content.Children.Add(new TextBlock
            {
                Text = verdict.UnavailableCount == 1
                    ? "1 installation is no longer on disk"
                    : $"{verdict.UnavailableCount} installations are no longer on disk",
                FontSize = 11,
                Foreground = (Brush)FindResource("TextMutedBrush"),
                Margin = new Thickness(0, 0, 0, 4)
            });
        }

        // The version block is added only when there is an installed or an available version to
        // show.
        if (isInstalled || hasAvailable)
        {
            var versionPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };

            if (isInstalled)
            {
                // A product detected without a known version reads just "Installed".
                versionPanel.Children.Add(new TextBlock
                {
                    Text = installedMaxVersion != null ? $"Installed: v{installedMaxVersion}" : "Installed",
                    FontSize = 11,
                    Foreground = (Brush)FindResource("TextMutedBrush")
                });
            }

            if (hasAvailable)
            {
                versionPanel.Children.Add(new TextBlock
                {
                    Text = $"Available: v{availableVersion}",
                    FontSize = 11,
                    Foreground = (Brush)FindResource("DarkBrush"),
                    Margin = new Thickness(0, 2, 0, 0)
                });
            }

            content.Children.Add(versionPanel);
        }

        // Quick-update button (only when the installed version is older than the available one)
        if (needsUpdate)
        {
            // Shown only when the verdict reports an installed version older than the available
            // one.
            var updateBtn = new Button
            {
                Content = "Update",
                Style = (Style)FindResource("PrimaryBtn"),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(10, 5, 10, 5),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 6)
            };
            // The button is disabled for the whole run. The click loads a fresh manifest and
            // refinds the product by id, case-insensitively. SingleOrDefault throws if the id
            // appears twice. Then it applies the admin check, updates classic installs only when
            // the registry has some, always tries portable ones, reports the result and reloads.
            updateBtn.Click += async (_, _) =>
            {
                updateBtn.IsEnabled = false;
                try
                {
                    // Refreshes the signed-in user before IsAdmin is read below; a failed refresh
                    // does not stop the update.
                    try { await AuthState.Instance.RefreshMeAsync(); }
                    catch { /* ignore */ }
                    // A new manifest is loaded instead of the page's, so the update uses the
                    // latest product entry and the latest admin artifact state.
                    var manifest = await new ManifestClient().LoadAsync(System.Threading.CancellationToken.None);
                    var found = manifest.Products.SingleOrDefault(p =>
                        string.Equals(p.Id, product.Id, StringComparison.OrdinalIgnoreCase));
                    if (found is null)
                        throw new System.IO.InvalidDataException(
                            $"Product '{product.Id}' is no longer offered by the verified update manifest.");
                    // product is the captured parameter, so reassigning it makes later clicks on
                    // this card and the result message use the fresh entry.
                    product = found;

                    // Admin build verification is fail-CLOSED: a failed
                    // signature is tampering; a failed fetch must not be
                    // silently downgraded to the public build either
                    if (found is { } && AuthState.Instance.IsAdmin && manifest.AdminArtifactState == Models.AdminArtifactState.Unavailable)
                    {
                        MessageBox.Show("Your admin build list could not be verified — the app is working from a cached manifest.\n\n" +
                           "Continuing would install the PUBLIC build over your admin one and stamp it as current, " +
                           "with nothing to tell you afterwards. Reconnect and try again.",
                           "Admin build unavailable", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // adminBots stays null for non-admin users, so the update service gets no
                    // admin artifacts for them.
                    var adminBots = found is { } && AuthState.Instance.IsAdmin
                        ? manifest.AdminBots : null;

                    var svc = new ProductQuickUpdateService();
                    // Stays Nothing when the registry lists no classic installs, so the result
                    // then reflects only the portable side.
                    var classicOutcome = ClassicUpdateOutcome.Nothing;
                    if (_installRegistry.GetInstallsForProduct(product.Id).Count > 0)
                        classicOutcome = await svc.QuickUpdateAsync(product, adminBots, null, null, System.Threading.CancellationToken.None);
                    var portableOutcome = await svc.QuickUpdatePortableAsync(product, adminBots, null, null, System.Threading.CancellationToken.None);

                    // The version shown is the latest mode version of the refreshed product, or
                    // empty when it has none.
                    ShowQuickUpdateResult(product, classicOutcome, portableOutcome,
                        ManifestPackageResolver.GetLatestModeVersion(product) ?? "", " in your MT5 terminals");

                    // The reload runs only while the page is still loaded; it rebuilds every card
                    // so the verdict shows the new installed version.
                    if (IsLoaded) await LoadProductsAsync();
                }
                catch (Exception ex)
                {
                    // A lock failure asks to close MT5. On Yes it kills the terminals found now
                    // and repeats the same sequence once. On No it stops with no further message.
                    // Either way it returns, so the generic failure dialog below is not shown as
                    // well.
                    if (PackageInstallService.IsFileLockedException(ex))
                    {
                        var choice = MessageBox.Show(
                            "MetaTrader 5 is currently running and blocking the update.\n\n" +
                            "Would you like to close MT5 automatically and retry the update?",
                            "MT5 is blocking the update", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                        if (choice == MessageBoxResult.Yes)
                        {
                            // Discovery runs again rather than reusing the page's list, so
                            // terminals started since the page loaded are closed too.
                            await PackageInstallService.KillMt5TerminalsAsync(new Mt5DiscoveryService().FindTerminals());
                            try
                            {
                                try { await AuthState.Instance.RefreshMeAsync(); }
                                catch { /* ignore */ }
                                var manifest = await new ManifestClient().LoadAsync(System.Threading.CancellationToken.None);
                                var found = manifest.Products.SingleOrDefault(p =>
                                    string.Equals(p.Id, product.Id, StringComparison.OrdinalIgnoreCase));
                                if (found is null)
                                    throw new System.IO.InvalidDataException(
                                        $"Product '{product.Id}' is no longer offered by the verified update manifest.");
                                product = found;

                                // Admin build verification is fail-CLOSED: a failed
                                // signature is tampering; a failed fetch must not be
                                // silently downgraded to the public build either
                                if (found is { } && AuthState.Instance.IsAdmin && manifest.AdminArtifactState == Models.AdminArtifactState.Unavailable)
                                {
                                    MessageBox.Show("Your admin build list could not be verified — the app is working from a cached manifest.\n\n" +
                                       "Continuing would install the PUBLIC build over your admin one and stamp it as current, " +
                                       "with nothing to tell you afterwards. Reconnect and try again.",
                                       "Admin build unavailable", MessageBoxButton.OK, MessageBoxImage.Warning);
                                    return;
                                }
                                var adminBots = found is { } && AuthState.Instance.IsAdmin
                                    ? manifest.AdminBots : null;

                                var svc = new ProductQuickUpdateService();
                                var classicOutcome = ClassicUpdateOutcome.Nothing;
                                if (_installRegistry.GetInstallsForProduct(product.Id).Count > 0)
                                    classicOutcome = await svc.QuickUpdateAsync(product, adminBots, null, null, System.Threading.CancellationToken.None);
                                var portableOutcome = await svc.QuickUpdatePortableAsync(product, adminBots, null, null, System.Threading.CancellationToken.None);

                                // The retry's success message leaves out the " in your MT5
                                // terminals" suffix the first attempt uses.
                                ShowQuickUpdateResult(product, classicOutcome, portableOutcome,
                                    ManifestPackageResolver.GetLatestModeVersion(product) ?? "", string.Empty);
                                if (IsLoaded) await LoadProductsAsync();
                            }
                            catch (Exception retryEx)
                            {
                                // A retry failure is logged, sent to telemetry and shown, with the
                                // same steps as a first-attempt failure.
                                AppLogger.Instance.Error(retryEx, $"[dashboard] {product.Id} update retry failed");
                                TrackCardUpdateFailed(product, retryEx);
                                MessageBox.Show(ExceptionDisplay.ForUser(retryEx), "Update failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                        }
                        return;
                    }
                    // Any failure that is not a file lock is logged and tracked, then shown
                    // through ExceptionDisplay's user text.
                    AppLogger.Instance.Error(ex, $"[dashboard] {product.Id} update failed");
                    TrackCardUpdateFailed(product, ex);
                    MessageBox.Show(ExceptionDisplay.ForUser(ex), "Update failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                finally
                {
                    // Also runs after the early returns for the admin check, so the button never
                    // stays disabled.
                    updateBtn.IsEnabled = true;
                }
            };

            content.Children.Add(updateBtn);
        }
        else if (isUpToDate)
        {
            // Flag dashboard as up to date
            content.Children.Add(new TextBlock
            {
                Text = "✓ Up to date",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("SuccessBrush"),
                Margin = new Thickness(0, 0, 0, 6)
            });
        }

        // Separator (BorderBrush), 1px high
        content.Children.Add(new Border
        {
            Height = 1,
            Background = (Brush)FindResource("BorderBrush"),
            Margin = new Thickness(0, 6, 0, 6)
        });

        // Install section label
        content.Children.Add(new TextBlock
        {
            Text = "INSTALLATION",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("TextMutedBrush"),
            Margin = new Thickness(0, 0, 0, 6)
        });

        // Install flow:
        //   Full Version = the full (non-demo, non-tester) mode.
        //   Try Demo     = the demo mode, shown when a demo or tester mode exists.
        var normalColor = Brushes.White;
        // Icons on the white primary button are drawn white; icons on secondary buttons use the
        // primary brush.
        var demoColor   = (Brush)FindResource("PrimaryBrush");

        // Modes are matched by a case-insensitive substring of their Id. With ids "full", "demo"
        // and "tester", each lands in its own slot. An id such as "demo_tester" fills both the
        // demo and tester slots and can never be the full mode.
        var demoMode = product.Modes.FirstOrDefault(m => m.Id.Contains("demo", StringComparison.OrdinalIgnoreCase));
        var testerMode = product.Modes.FirstOrDefault(m => m.Id.Contains("tester", StringComparison.OrdinalIgnoreCase));
        // The full mode is the first mode whose id contains neither "demo" nor "tester"; without
        // one, no full-version button is added.
        var fullMode = product.Modes.FirstOrDefault(m =>
            !m.Id.Contains("demo", StringComparison.OrdinalIgnoreCase) &&
            !m.Id.Contains("tester", StringComparison.OrdinalIgnoreCase));

        // Two fixed columns; a single button fills half the row.
        var installPanel = new UniformGrid { Columns = 2 };

        if (fullMode != null)
        {
            // Free products and signed-out users get the "Full Version" label; a signed-in user
            // without a full license for a paid product gets "Get Full Version". Both labels go
            // through the same click handler.
            var needsLicense = !(product.IsFree
                || !AuthState.Instance.IsAuthenticated
                || LicenseOwnership.OwnsFull(_licenses, product));
            var fullBtn = new Button
            {
                Content = IconContent("IconCrown", needsLicense ? "Get Full Version" : "Full Version", normalColor),
                Style = (Style)FindResource("PrimaryBtn"),
                FontSize = 11,
                Padding = new Thickness(6, 6, 6, 6),
                Margin = new Thickness(0, 0, 4, 0),
                Tag = new InstallTag(product, fullMode, "full")
            };
            fullBtn.Click += InstallMode_Click;
            installPanel.Children.Add(fullBtn);
        }

        // Prefer the demo mode; fall back to the full or any available mode.
        var actionMode = demoMode ?? fullMode ?? product.Modes.FirstOrDefault();

        // A product with only "live" and "tester" modes still gets Try Demo: with no demo mode,
        // actionMode falls back to the live mode, tagged with the "demo" key.
        if ((demoMode != null || testerMode != null) && actionMode != null)
        {
            var demoBtn = new Button
            {
                Content = IconContent("IconPlay", "Try Demo", demoColor),
                Style = (Style)FindResource("SecondaryBtn"),
                FontSize = 11,
                Padding = new Thickness(6, 6, 6, 6),
                Margin = new Thickness(4, 0, 0, 0),
                Tag = new InstallTag(product, actionMode, "demo")
            };
            demoBtn.Click += InstallMode_Click;
            installPanel.Children.Add(demoBtn);
        }

        content.Children.Add(installPanel);

        // Optional installs from the card: the product's preset files when the signed sets index
        // lists it, and the FX AI data for strategy-tester products while archives are left to
        // install (cryptology products use the crypto data, which the Strategy Tester page handles).
        var extrasPanel = new UniformGrid { Columns = 2, Margin = new Thickness(0, 6, 0, 0) };
        // Each extra button carries the product and its kind in the Tag; the left and right
        // margins let the two buttons sit as a spaced pair.
        void AddExtraButton(string label, ProductExtraKind kind, Thickness margin)
        {
            var button = new Button
            {
                Content = label,
                Style = (Style)FindResource("SecondaryBtn"),
                FontSize = 11,
                Padding = new Thickness(6, 6, 6, 6),
                Margin = margin,
                Tag = new ProductExtraTag(product, kind)
            };
            button.Click += ProductExtra_Click;
            extrasPanel.Children.Add(button);
        }
        // Offered only when the sets index loaded and FindSetsBot finds an entry for this product
        // id.
        if (_setsIndex != null && ProductOptionalInstallsService.FindSetsBot(_setsIndex, product.Id) != null)
            AddExtraButton("Install set files", ProductExtraKind.Sets, new Thickness(0, 0, 4, 0));
        // Offered only while FX archives are pending, the product has a tester mode and its id
        // does not start with "cryptology".
        if (_aiArchivesPending && testerMode != null
            && !product.Id.StartsWith("cryptology", StringComparison.OrdinalIgnoreCase))
            AddExtraButton("Install AI data", ProductExtraKind.AiModel, new Thickness(4, 0, 0, 0));
        // The panel is added only when it holds a button, so cards without extras get no empty
        // gap.
        if (extrasPanel.Children.Count > 0)
            content.Children.Add(extrasPanel);

        // Separator (BorderBrush), 1px high
        content.Children.Add(new Border
        {
            Height = 1,
            Background = (Brush)FindResource("BorderBrush"),
            Margin = new Thickness(0, 6, 0, 6)
        });

        // Guide section label
        content.Children.Add(new TextBlock
        {
            Text = "GUIDE",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("TextMutedBrush"),
            Margin = new Thickness(0, 0, 0, 6)
        });

        // Two-column grid
        var secondaryRow = new UniformGrid { Columns = 2 };

        // Both guide buttons carry the product itself as Tag, which their click handlers
        // pattern-match on.
        var descBtn = new Button
        {
            Content = IconContent("IconDoc", "Description", demoColor),
            Style = (Style)FindResource("SecondaryBtn"),
            FontSize = 11,
            Padding = new Thickness(6, 6, 6, 6),
            Margin = new Thickness(0, 0, 4, 0),
            Cursor = Cursors.Hand,
            Tag = product
        };
        descBtn.Click += OpenDescription_Click;
        secondaryRow.Children.Add(descBtn);

        var installGuideBtn = new Button
        {
            Content = IconContent("IconBook", "Installation", demoColor),
            Style = (Style)FindResource("SecondaryBtn"),
            FontSize = 11,
            Padding = new Thickness(6, 6, 6, 6),
            Margin = new Thickness(4, 0, 0, 0),
            Cursor = Cursors.Hand,
            Tag = product
        };
        installGuideBtn.Click += OpenGuide_Click;
        secondaryRow.Children.Add(installGuideBtn);

        content.Children.Add(secondaryRow);

        // The card is built synchronously and returned as an already completed task.
        return Task.FromResult<UIElement>(card);
    }

    /// <summary>
    /// The wait cursor covers the whole install and is cleared in finally even if an install
    /// throws; the dialog owner is the page's window.
    /// </summary>
    private async void ProductExtra_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ProductExtraTag tag }) return;
        var owner = Window.GetWindow(this);
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            if (tag.Kind == ProductExtraKind.Sets)
                await RunInstallSetsFromDashboardAsync(tag.Product, owner);
            else
                await RunInstallAiModelFromDashboardAsync(owner);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// Terminals are discovered at click time. With none, only an information dialog appears, and
    /// no telemetry is sent.
    /// </summary>
    private async Task RunInstallSetsFromDashboardAsync(Product product, Window owner)
    {
        var discovery = new Mt5DiscoveryService();
        var terminals = discovery.FindTerminals();
        if (terminals.Count == 0)
        {
            MessageBox.Show(owner, "No MetaTrader 5 data folders were found. Install MT5, then try again.", "Set files", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        TelemetryServiceV2.Instance.Track(new Sets.InstallStarted(product.Id));

        try
        {
            // The progress reporters discard their updates; the user sees only the final dialog.
            var status = new Progress<InstallStatus>(_ => { });
            var dlProg = new Progress<DownloadProgress>(_ => { });
            await _optionalInstalls.InstallSetsForProductAsync(product, terminals, status, dlProg,
                System.Threading.CancellationToken.None);
            // Sends a completion event with the fixed value 0; failures report only the exception
            // type name.
            TelemetryServiceV2.Instance.Track(new Sets.InstallCompleted(product.Id, 0));
            MessageBox.Show(owner, $"Preset (.set) files for {product.Name} were copied to your MT5 Presets folder.",
                "Set files",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            TelemetryServiceV2.Instance.Track(new Sets.InstallFailed(product.Id, ex.GetType().Name));
            MessageBox.Show(owner, ex.Message, "Set files — error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The install returns an optional pair of dates for the data period. When it is null,
    /// telemetry gets null bounds and the message has no period line.
    /// </summary>
    private async Task RunInstallAiModelFromDashboardAsync(Window owner)
    {
        TelemetryServiceV2.Instance.Track(new AiModel.InstallStarted());
        try
        {
            var status = new Progress<InstallStatus>(_ => { });
            var dlProg = new Progress<DownloadProgress>(_ => { });
            var extract = new Progress<double>(_ => { });
            var period = await _optionalInstalls.InstallAiModelFromManifestAsync(status, dlProg, extract,
                System.Threading.CancellationToken.None);
            // Both bounds are formatted as year-month-day for telemetry, matching the dialog text
            // below.
            var periodFrom = period?.Item1.ToString("yyyy-MM-dd");
            var periodTo = period?.Item2.ToString("yyyy-MM-dd");
            TelemetryServiceV2.Instance.Track(new AiModel.InstallCompleted(periodFrom, periodTo));
            var extra = period is { } range
                ? $"\n\nData period: {range.Item1:yyyy-MM-dd} → {range.Item2:yyyy-MM-dd}."
                : "";
            MessageBox.Show(owner, $"AI model files were downloaded and extracted to the MT5 Common Files folder.{extra}",
                "AI model", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            TelemetryServiceV2.Instance.Track(new AiModel.InstallFailed(ex.GetType().Name));
            MessageBox.Show(owner, ex.Message, "AI model — error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The guide URL is built from the product id and the "install-guide" key; OpenOrFallback
    /// receives the page's window as owner.
    /// </summary>
    private void OpenGuide_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: Product product }) return;
        var guideUrl = UrlConfig.ProductGuideUrl(product.Id, "install-guide");
        DocViewerWindow.OpenOrFallback("Installation Guide", guideUrl, Window.GetWindow(this));
    }

    /// <summary>
    /// Opens modally, so the dashboard waits until the description window closes.
    /// </summary>
    private void OpenDescription_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: Product product }) return;

        var descDlg = new ProductDescriptionWindow(product)
        {
            Owner = Window.GetWindow(this)
        };
        descDlg.ShowDialog();
    }

    private bool RequireAuth()
    {
        if (AuthState.Instance.IsAuthenticated) return true;

        // Open login modal with current window as owner
        var win = Window.GetWindow(this);
        // The login window is owned by the page's window only when the page is hosted in one;
        // otherwise it opens unowned.
        var loginDlg = new LoginWindow();
        if (win != null) loginDlg.Owner = win;

        loginDlg.ShowDialog();

        // Return true only if they logged in successfully, false if they canceled.
        return AuthState.Instance.IsAuthenticated;
    }

    /// <summary>
    /// Both the full and the demo install buttons end here. The sign-in gate runs first, and the
    /// wizard gets the tagged mode and key. When the page has no NavigationService, nothing
    /// happens.
    /// </summary>
    private void InstallMode_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireAuth()) return;

        if (sender is Button { Tag: InstallTag tag })
        {
            NavigationService?.Navigate(new InstallWizardPage(tag.Product, tag.Mode, tag.ModeKey));
        }
    }

    /// <summary>
    /// Expects the product itself as Tag. When no mode id contains "demo", the wizard gets a null
    /// mode with the "demo" key.
    /// </summary>
    private void InstallDemo_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireAuth()) return;

        if (sender is Button { Tag: Product product })
        {
            var demoMode = product.Modes.FirstOrDefault(
                m => m.Id.Contains("demo", StringComparison.OrdinalIgnoreCase));
            NavigationService?.Navigate(new InstallWizardPage(product, demoMode, "demo"));
        }
    }

    // ── Onboarding banner handlers ────────────────────────────────────────────

    private void Onboarding_TryDemo(object sender, RoutedEventArgs e)
    {
        // Opens the wizard for the first product with no preselected mode or key; with no
        // products, nothing happens.
        if (!RequireAuth()) return;

        if (_products?.Count > 0)
            NavigationService?.Navigate(new InstallWizardPage(_products[0], null, null));
    }

    /// <summary>
    /// Opens a fixed registration page through the shell's default handler; a failure to launch is
    /// swallowed.
    /// </summary>
    private void Onboarding_OpenLive(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://secure.ndd.broker/auth/register?ref=REFERRAL_CODE",
                UseShellExecute = true
            });
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Opens the URL from UrlConfig through the shell; a launch failure is ignored.
    /// </summary>
    private void Onboarding_BuyFull(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = UrlConfig.BuyFullVersionUrl,
                UseShellExecute = true
            });
        }
        catch { }
    }

    /// <summary>
    /// Prefers a tester mode, then a demo mode, then the first mode. The "tester" key is passed
    /// even when the chosen mode is not a tester mode.
    /// </summary>
    private void Onboarding_StrategyTester(object sender, RoutedEventArgs e)
    {
        if (!RequireAuth()) return;

        if (_products?.Count > 0)
        {
            var product = _products[0];
            var mode = product.Modes.FirstOrDefault(
                           m => m.Id.Contains("tester", StringComparison.OrdinalIgnoreCase))
                       ?? product.Modes.FirstOrDefault(
                           m => m.Id.Contains("demo", StringComparison.OrdinalIgnoreCase))
                       ?? product.Modes.FirstOrDefault();
            NavigationService?.Navigate(new InstallWizardPage(product, mode, "tester"));
        }
    }

    // ── Card parts ───────────────────────────────────────────────────────────

    private UIElement BuildRatingBadge(Product product, ProductCardExtras? extras)
    {
        // Reviews count only when there is at least one and a rating is present. A rating of 4.56
        // with 12 reviews shows a filled star and "4.6 · 12", rounded by the "0.0" format.
        // Otherwise an outline star and "Reviews" show.
        var hasReviews = extras is { ReviewCount: > 0, Rating: not null };
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent
        };
        // The transparent background makes the whole panel hit-testable, so clicks between the
        // star and the text still register.
        panel.ToolTip = "See reviews & write your own";

        panel.Children.Add(new TextBlock
        {
            Text = hasReviews ? "★" : "☆",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 3, 0),
            Foreground = hasReviews
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11))
                : (Brush)FindResource("TextMutedBrush")
        });
        panel.Children.Add(new TextBlock
        {
            Text = hasReviews
                ? $"{extras!.Rating:0.0} · {extras.ReviewCount}"
                : "Reviews",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource(hasReviews ? "DarkBrush" : "TextMutedBrush")
        });

        // The slug may be null when the product has no media entry; the reviews window gets it as
        // is.
        panel.MouseLeftButtonUp += (_, _) => OpenReviews(product, extras?.Slug);
        return panel;
    }

    private void OpenReviews(Product product, string? slug)
    {
        TelemetryServiceV2.Instance.Track(
            new Nav.PageClicked($"dashboard.reviews.{product.Id}"));
        new ReviewsWindow(product, slug) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    /// <summary>
    /// Robot / Indicator / Utility badge for a product.
    /// </summary>
    private static (string Label, System.Windows.Media.Color Bg, System.Windows.Media.Color Fg) ProductTypeBadge(Product p)
    {
        // Only "Indicator" and "Utility" get their own colours; every other label, including
        // "Robot", falls to the blue default.
        var label = ProductFacets.TypeLabel(p);
        return label switch
        {
            "Indicator" => (label, System.Windows.Media.Color.FromRgb(237, 233, 254), System.Windows.Media.Color.FromRgb(109, 40, 217)),
            "Utility"   => (label, System.Windows.Media.Color.FromRgb(220, 252, 231), System.Windows.Media.Color.FromRgb(21, 128, 61)),
            _           => (label, System.Windows.Media.Color.FromRgb(219, 234, 254), System.Windows.Media.Color.FromRgb(29, 78, 216))
        };
    }

    /// <summary>
    /// Compact wrapped chip section: a caption, then chips for each item,
    /// showing at most <paramref name="maxShown"/> plus a "+N" overflow chip.
    /// </summary>
    private void AddChipSection(StackPanel content, string caption,
        IReadOnlyList<string>? items, int maxShown)
    {
        // An empty or null list adds nothing, not even the caption.
        if (items is null || items.Count == 0) return;

        content.Children.Add(new TextBlock
        {
            Text = caption,
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("TextMutedBrush"),
            Margin = new Thickness(0, 6, 0, 4)
        });

        // With six items and a limit of four, four chips show and then "+2".
        var wrap = new WrapPanel();
        for (int i = 0; i < Math.Min(items.Count, maxShown); i++)
            wrap.Children.Add(BuildChip(items[i]));
        if (items.Count > maxShown)
            wrap.Children.Add(BuildChip($"+{items.Count - maxShown}"));

        content.Children.Add(wrap);
    }

    /// <summary>
    /// Also used for the chips on system offer cards, so both share one look.
    /// </summary>
    private Border BuildChip(string text) => new()
    {
        Background = (Brush)FindResource("BackgroundBrush"),
        BorderBrush = (Brush)FindResource("BorderBrush"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(7, 2, 7, 2),
        Margin = new Thickness(0, 0, 5, 5),
        Child = new TextBlock
        {
            Text = text,
            FontSize = 10,
            FontWeight = FontWeights.Medium,
            Foreground = (Brush)FindResource("DarkBrush")
        }
    };

    /// <summary>
    /// When signed out, the offers, banner and tab count are cleared, and the panel shows a sign-in
    /// prompt only while the offer tab is open. When signed in, three lists are fetched in
    /// parallel. The banner and count are updated on any tab; the panel is rebuilt only on the
    /// offer tab.
    /// </summary>
    private async Task LoadOffersAsync()
    {
        if (!AuthState.Instance.IsAuthenticated)
        {
            _personalOffers = Array.Empty<PersonalOfferDto>();
            PersonalOfferBanner.Visibility = Visibility.Collapsed;
            UpdateOfferTabBadge(0);
            if (_activeFilter == "offer")
            {
                OfferPanel.Children.Clear();
                OfferPanel.Children.Add(OfferSectionHeader("Your Offers", 20));
                OfferPanel.Children.Add(OfferEmptyState("Sign in to see your personal offers."));
            }
            return;
        }

        IReadOnlyList<PersonalOfferDto> personal;
        IReadOnlyList<SystemOfferDto> system;
        IReadOnlyList<PricingOfferDto> priceProposals;
        using (var api = new UserOffersApi())
        {
            var personalTask = api.FetchPersonalAsync();
            var systemTask = api.FetchSystemAsync();
            var pricingTask = api.FetchPricingAsync();
            // If any fetch fails, WhenAll rethrows and nothing below runs, so the banner, count
            // and panel keep their earlier content. The API client is disposed only after all
            // three tasks finish.
            await Task.WhenAll(personalTask, systemTask, pricingTask);
            // Result does not block here because WhenAll has already completed every task.
            personal = personalTask.Result;
            system = systemTask.Result;
            priceProposals = pricingTask.Result;
        }
        _personalOffers = personal;
        UpdatePersonalBanner(personal);
        UpdateOfferTabBadge(personal.Count);
        if (_activeFilter == "offer")
            BuildOfferPanel(personal, system, priceProposals);
    }

    /// <summary>
    /// Two personal offers give "Offer (2)"; zero restores the plain label.
    /// </summary>
    private void UpdateOfferTabBadge(int count)
    {
        TabOffer.Content = count > 0 ? $"Offer ({count})" : "Offer";
    }

    /// <summary>
    /// Only the first personal offer feeds the banner, which stays hidden when there is none or the
    /// user is signed out.
    /// </summary>
    private void UpdatePersonalBanner(IReadOnlyList<PersonalOfferDto> personal)
    {
        var first = personal.FirstOrDefault();
        if (first is null || !AuthState.Instance.IsAuthenticated)
        {
            PersonalOfferBanner.Visibility = Visibility.Collapsed;
            return;
        }

        PersonalOfferTitle.Text = "Personal offer for you — " + DiscountText(first);
        // A null DaysLeft gives "Limited time", 1 gives "1 day left", 3 gives "3 days left", and 0
        // or a negative value gives "Ends today".
        var deadline = first.DaysLeft switch
        {
            null => "Limited time",
            > 0 => $"{first.DaysLeft} day{(first.DaysLeft == 1 ? "" : "s")} left",
            _ => "Ends today",
        };
        // At most three non-blank names are appended, for example "3 days left · A, B"; with none,
        // only the deadline shows.
        var names = first.Products
            .Select(p => p.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Take(3)
            .ToList();
        if (names.Count > 0)
            deadline += " · " + string.Join(", ", names);
        PersonalOfferSub.Text = deadline;
        PersonalOfferBanner.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// A non-blank label wins, then a positive percentage (25 gives "-25%"), and otherwise "Special
    /// price".
    /// </summary>
    private static string DiscountText(PersonalOfferDto o)
    {
        if (!string.IsNullOrWhiteSpace(o.DiscountLabel)) return o.DiscountLabel;
        if (o.DiscountPct > 0) return $"-{o.DiscountPct}%";
        return "Special price";
    }

    /// <summary>
    /// The panel is cleared and rebuilt each time, adding a captioned section only for each
    /// non-empty list, in the order personal, system and price proposals.
    /// </summary>
    private void BuildOfferPanel(
        IReadOnlyList<PersonalOfferDto> personal,
        IReadOnlyList<SystemOfferDto> system,
        IReadOnlyList<PricingOfferDto> pricing)
    {
        OfferPanel.Children.Clear();
        OfferPanel.Children.Add(OfferSectionHeader("Your Offers", 20));

        // Only proposals in an active status are shown or counted.
        var activePricing = pricing
            .Where(p => IsActivePricingStatus(p.Status))
            .ToList();

        // Proposals in an inactive status do not count, so a user whose only proposals are
        // inactive sees the empty message.
        if (personal.Count == 0 && system.Count == 0 && activePricing.Count == 0)
        {
            OfferPanel.Children.Add(OfferEmptyState("You have no active offers right now."));
            return;
        }

        if (personal.Count > 0)
        {
            OfferPanel.Children.Add(OfferSectionHeader("PERSONAL OFFERS", 12));
            foreach (var o in personal)
                OfferPanel.Children.Add(BuildPersonalOfferCard(o));
        }

        if (system.Count > 0)
        {
            OfferPanel.Children.Add(OfferSectionHeader("SYSTEM OFFERS", 12));
            foreach (var o in system)
                OfferPanel.Children.Add(BuildSystemOfferCard(o));
        }

        if (activePricing.Count > 0)
        {
            OfferPanel.Children.Add(OfferSectionHeader("YOUR PRICE PROPOSALS", 12));
            foreach (var o in activePricing)
                OfferPanel.Children.Add(BuildPricingOfferCard(o));
        }
    }

    /// <summary>
    /// The match is exact and case-sensitive; any other status string is treated as inactive.
    /// </summary>
    private static bool IsActivePricingStatus(string status) =>
        status is "pending" or "countered" or "accepted" or "awaiting_payment";

    /// <summary>
    /// A size of 18 or more is styled as the page title: dark, no top margin, 16 below. Smaller
    /// sizes are section captions: muted, 12 above and 8 below. The callers pass 20 and 12.
    /// </summary>
    private TextBlock OfferSectionHeader(string text, double size) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = FontWeights.SemiBold,
        Foreground = (Brush)FindResource(size >= 18 ? "DarkBrush" : "TextMutedBrush"),
        Margin = new Thickness(0, size >= 18 ? 0 : 12, 0, size >= 18 ? 16 : 8)
    };

    private TextBlock OfferEmptyState(string text) => new()
    {
        Text = text,
        FontSize = 14,
        Foreground = (Brush)FindResource("TextMutedBrush"),
        Margin = new Thickness(0, 8, 0, 0)
    };

    /// <summary>
    /// An angle of 0 makes the gradient run left to right across the card. A click anywhere on it
    /// opens the offer through its public token.
    /// </summary>
    private Border BuildPersonalOfferCard(PersonalOfferDto o)
    {
        var panel = new Border
        {
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(0, 0, 0, 12),
            Padding = new Thickness(20, 16, 20, 16),
            Cursor = Cursors.Hand,
            Background = new LinearGradientBrush(
                System.Windows.Media.Color.FromRgb(124, 58, 237),
                System.Windows.Media.Color.FromRgb(219, 39, 119), 0),
        };
        panel.MouseLeftButtonUp += async (_, _) => await OpenOfferInBrowserAsync(o.PublicToken);

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = "Personal offer — " + DiscountText(o),
            Foreground = Brushes.White,
            FontSize = 16,
            FontWeight = FontWeights.Bold
        });

        foreach (var p in o.Products)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            // The name falls back to the slug and then to "Product".
            row.Children.Add(new TextBlock { Text = p.Name ?? p.Slug ?? "Product", Foreground = Brushes.White, FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            // Prices appear only when a final price exists. With 19900 and 14999 cents, "$199" is
            // shown struck through, then "$150", rounded by N0. The group separator follows the
            // current culture.
            if (p.FinalCents is { } fin)
            {
                if (p.OriginalPriceCents is { } orig && orig > fin)
                    row.Children.Add(new TextBlock
                    {
                        Text = $"${orig / 100.0:N0}",
                        Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(251, 207, 232)),
                        FontSize = 12,
                        TextDecorations = TextDecorations.Strikethrough,
                        Margin = new Thickness(10, 0, 6, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    });
                // The margin is 0 after a struck-through price, which already leaves 6 to its
                // right, and 10 when the final price sits next to the name.
                row.Children.Add(new TextBlock
                {
                    Text = $"${fin / 100.0:N0}",
                    Foreground = Brushes.White,
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(PriceLeftMargin(p), 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            stack.Children.Add(row);
        }

        // The call-to-action docks right; the days-left text, added last, fills the remaining
        // width on the left.
        var bottom = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var cta = new TextBlock { Text = "View offer & buy on website →", Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, FontSize = 13 };
        DockPanel.SetDock(cta, Dock.Right);
        bottom.Children.Add(cta);
        bottom.Children.Add(new TextBlock
        {
            Text = o.DaysLeft switch
            {
                null => "Limited time",
                > 0 => $"{o.DaysLeft} day{(o.DaysLeft == 1 ? "" : "s")} left",
                _ => "Ends today",
            },
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(252, 231, 243)),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        });
        stack.Children.Add(bottom);

        panel.Child = stack;
        return panel;
    }

    private static double PriceLeftMargin(PersonalOfferProductDto p) =>
        (p.OriginalPriceCents is { } orig &&
         p.FinalCents is { } fin && orig > fin)
            ? 0
            : 10;

    /// <summary>
    /// Expiry is parsed with DateTime.TryParse in the current culture; an unparsable value simply
    /// drops the "Until" chip, which shows the month abbreviation and day.
    /// </summary>
    private Border BuildSystemOfferCard(SystemOfferDto o)
    {
        var card = OfferWhiteCard();
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = o.OfferName ?? "Offer",
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("DarkBrush"),
        });
        if (!string.IsNullOrWhiteSpace(o.Description))
            stack.Children.Add(new TextBlock
            {
                Text = o.Description,
                FontSize = 12,
                Foreground = (Brush)FindResource("TextMutedBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
            });

        var chips = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        if (!string.IsNullOrWhiteSpace(o.ProductName))
            chips.Children.Add(BuildChip(o.ProductName));
        if (!string.IsNullOrWhiteSpace(o.ExpiresAt) && DateTime.TryParse(o.ExpiresAt, out var exp))
            chips.Children.Add(BuildChip($"Until {exp:MMM d}"));
        if (chips.Children.Count > 0) stack.Children.Add(chips);

        var apply = new Button
        {
            Content = "View on website",
            Style = (Style)FindResource("SecondaryBtn"),
            FontSize = 12,
            Padding = new Thickness(16, 6, 16, 6),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 10, 0, 0),
            Cursor = Cursors.Hand,
        };
        // Goes to the product's marketplace page when a slug exists, otherwise the portal. It
        // opens through OpenWeb, without the auto-login step the other offer links use.
        apply.Click += (_, _) => OpenWeb(!string.IsNullOrWhiteSpace(o.ProductSlug)
            ? "/marketplace/" + o.ProductSlug
            : "/portal");
        stack.Children.Add(apply);

        card.Child = stack;
        return card;
    }

    /// <summary>
    /// The price shown prefers the counter price over the offered one: 12000 countered against
    /// 15000 offered shows "$120". With neither, no price line appears.
    /// </summary>
    private Border BuildPricingOfferCard(PricingOfferDto o)
    {
        var card = OfferWhiteCard();
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = o.ProductName ?? o.ProductSlug ?? "Custom price proposal",
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("DarkBrush"),
        });
        if ((o.CounterPriceCents ?? o.OfferedPriceCents) is { } cents)
            stack.Children.Add(new TextBlock
            {
                Text = $"${cents / 100.0:N0}",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource("DarkBrush"),
                Margin = new Thickness(0, 4, 0, 0),
            });
        stack.Children.Add(new TextBlock
        {
            Text = "Status: " + o.Status,
            FontSize = 12,
            Foreground = (Brush)FindResource("TextMutedBrush"),
            Margin = new Thickness(0, 4, 0, 0),
        });

        var open = new Button
        {
            Content = "Open on website",
            Style = (Style)FindResource("PrimaryBtn"),
            FontSize = 12,
            Padding = new Thickness(16, 6, 16, 6),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 10, 0, 0),
            Cursor = Cursors.Hand,
        };
        // Opens the proposal's pay link when there is one, otherwise the offers page.
        open.Click += async (_, _) =>
        {
            // The pay link may be an absolute URL. It is passed as the next path and escaped into
            // the auto-login URL, or opened as is by OpenWeb.
            var fallback = !string.IsNullOrWhiteSpace(o.PayUrl) ? o.PayUrl! : "/portal/orders/my-offers";
            await OpenWebWithAutoLoginAsync(fallback);
        };
        stack.Children.Add(open);

        card.Child = stack;
        return card;
    }

    /// <summary>
    /// Shared white frame for system and pricing offer cards; each caller sets its own child.
    /// </summary>
    private Border OfferWhiteCard() => new()
    {
        Background = Brushes.White,
        CornerRadius = new CornerRadius(12),
        BorderBrush = (Brush)FindResource("BorderBrush"),
        BorderThickness = new Thickness(1),
        Margin = new Thickness(0, 0, 0, 12),
        Padding = new Thickness(20, 16, 20, 16),
    };

    /// <summary>
    /// Opens the first stored personal offer; when there is none, the click does nothing.
    /// </summary>
    private async void PersonalOfferBanner_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var first = _personalOffers.FirstOrDefault();
        if (first is null) return;
        TelemetryServiceV2.Instance.Track(
            new Nav.PageClicked($"dashboard.offer.banner.{first.OfferId}"));
        await OpenOfferInBrowserAsync(first.PublicToken);
    }

    /// <summary>
    /// Opens an offer page in the browser. Logged-in users go through
    /// /auth/auto-login with a short-lived browser token, so they land on the
    /// offer already authenticated (no second login).
    /// </summary>
    private async Task OpenOfferInBrowserAsync(string token)
    {
        TelemetryServiceV2.Instance.Track(new Nav.PageClicked($"dashboard.offer.open.{token}"));
        await OpenWebWithAutoLoginAsync("/portal/offer/" + token);
    }

    /// <summary>
    /// For a signed-in user it asks for a browser token with a 10-second timeout and opens the
    /// auto-login URL. A non-success status, a missing "token" property or any exception falls
    /// through to OpenWeb. The page still opens then, but the user arrives signed out.
    /// </summary>
    private async Task OpenWebWithAutoLoginAsync(string nextPath)
    {
        if (AuthState.Instance.IsAuthenticated)
        {
            try
            {
                using var http = AppHttpClient.CreateAuthenticated(TimeSpan.FromSeconds(10));
                using var resp = await http.PostAsync(
                    UrlConfig.ApiBaseUrl + "/v2/auth/browser-token", null);
                if (resp.IsSuccessStatusCode)
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(
                        await resp.Content.ReadAsStringAsync());
                    var browserToken = doc.RootElement.GetProperty("token").GetString() ?? "";
                    // Both parts are escaped, so a next path of "/portal/offer/abc" travels as
                    // "%2Fportal%2Foffer%2Fabc" inside the query.
                    var url = $"{UrlConfig.WebBaseUrl}/auth/auto-login?t={Uri.EscapeDataString(browserToken)}&next={Uri.EscapeDataString(nextPath)}";
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                    return;
                }
            }
            catch { /* ignore */ }
        }
        OpenWeb(nextPath);
    }

    private static void OpenWeb(string path)
    {
        // The "http" prefix test covers both http and https; any other value is treated as a path
        // under the web base URL.
        var url = path.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? path
            : UrlConfig.WebBaseUrl + path;
        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// The geometry is looked up in application resources because this static helper has no element
    /// scope; a missing key makes FindResource throw.
    /// </summary>
    private static StackPanel IconContent(string geometryKey, string text, Brush iconBrush)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new Path
        {
            Data = (Geometry)System.Windows.Application.Current.FindResource(geometryKey),
            Fill = iconBrush,
            Width = 13,
            Height = 13,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0)
        });
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    /// <summary>
    /// ModeKey is "full" or "demo" for card buttons and goes to the install wizard with the chosen
    /// mode.
    /// </summary>
    private sealed record InstallTag(Product Product, ProductMode? Mode, string? ModeKey = null);

    /// <summary>First element of type <typeparamref name="T"/> below <paramref name="parent"/>,
    /// depth first; null when there is none.</summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            // Each child is tested before its descendants, and a whole subtree is searched before
            // the next sibling.
            if (child is T found) return found;
            if (FindVisualChild<T>(child) is { } nested) return nested;
        }
        return null;
    }

    // ── Update from dashboard ─────────────────────────────────────────────────

    /// <summary>One failure never escapes untracked: category + code so the
    /// backend can see it per build. Telemetry errors are swallowed.</summary>
    private static void TrackCardUpdateFailed(Product product, Exception ex)
    {
        try
        {
            // The failure reason is Mt5Lock for a file-lock exception and Other for anything else.
            // The source is "product_card", with the latest mode version and an exception detail
            // cut to 300 characters.
            TelemetryServiceV2.Instance.Track(
                new Update.ProductFailed(
                    product.Id ?? "",
                    PackageInstallService.IsFileLockedException(ex) ? Update.FailureReason.Mt5Lock : Update.FailureReason.Other,
                    "product_card",
                    "",
                    ManifestPackageResolver.GetLatestModeVersion(product) ?? "",
                    ExceptionDisplay.TypeName(ex),
                    ExceptionDisplay.Detail(ex, 300)));
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Reports the outcome of a quick update. Partial failures surface per
    /// side; the portable section stays outcome based.
    /// </summary>
    private static void ShowQuickUpdateResult(
        Product product,
        ClassicUpdateOutcome classic,
        PortableUpdateOutcome portable,
        string version,
        string whereSuffix)
    {
        // The note is appended to all three outcomes below whenever any portable installation was
        // missing from disk.
        var portabilityNote = portable.AnyUnavailable
            ? $"\n\n{portable.Unavailable} portable installation(s) are no longer on disk " +
              "and were left alone. Open Portable Installations to reinstall them (saved settings and licence keys are kept) or to remove them."
            : "";

        // When both sides fail, the portable message is the one shown. With 1 of 3 portable
        // instances failing, it reads "could not be updated in 1 of 3 portable MT5 instance(s)".
        if (classic.AnyFailed || portable.AnyFailed)
        {
            MessageBox.Show(
                (portable.AnyFailed
                    ? $"{product.Name} could not be updated in {portable.Failed} of {portable.Attempted} portable MT5 instance(s).\n\n" +
                      "The usual cause is that MetaTrader 5 is still running there; the log records the exact reason. " +
                      "Close MT5 and run the update again — until then those instances keep the previous version."
                    : $"{product.Name} was deployed, but the installed version could not be " +
                      $"confirmed in {classic.Failed} of {classic.Attempted} MT5 terminal(s).\n\n" +
                      "The files were written; only the check that reads the version back failed, " +
                      "so the update may be offered again. The log records the exact reason.") + portabilityNote,
                "Update incomplete", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Reached when nothing failed, yet no classic install was verified and no portable one
        // updated.
        if (!classic.AnyVerified && !portable.AnyUpdated)
        {
            MessageBox.Show($"{product.Name} was not updated — no installation needed it, or none could be reached. " +
               "The log records the details." + portabilityNote,
               "Nothing to update", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // With version "2.1" on a first attempt, this reads "was updated to v2.1 in your MT5
        // terminals."; an empty version leaves a bare "v".
        MessageBox.Show($"{product.Name} was updated to v{version}{whereSuffix}.{portabilityNote}",
            "Update complete", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
