/*
 * Shows one product's reviews in a window: a summary with the average, a per-star distribution and
 * category averages, a paged list of review cards, and a panel for writing a review. When the
 * window loads, LoadAllAsync starts three API requests at once (summary, the caller's tier, page 1
 * of the list) and builds the three areas from the results. What the write panel shows depends on
 * sign-in state and on whether a tier came back: a sign-in prompt, a not-eligible message, or the
 * full form. The form's values sit in fields that star-picker callbacks and input controls fill;
 * Submit_Click reads them, posts the review and then reloads everything. Paging state lives in
 * _page, _hasMore and _busy, and "load more" appends the next server page to the existing cards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RalsaVex.Desktop.Auth;
using RalsaVex.Desktop.Models;
using RalsaVex.Desktop.Services;

namespace RalsaVex.Desktop.Dialogs;

/// <summary>
/// Native review UI: product summary (avg + distribution + per-category),
/// a community list with server-paginated load-more, and — for entitled tiers —
/// a native write form. Data: ReviewsApi.
/// </summary>
public partial class ReviewsWindow : Window
{
    /// <summary>
    /// The product passed in by the caller; only its Id (as a slug fallback) and Name (for the
    /// title) are read here.
    /// </summary>
    private readonly Product _product;
    /// <summary>
    /// Resolved once in the constructor and used for every API call, so all requests from this
    /// window target the same product.
    /// </summary>
    private readonly string _slug;          // website product slug
    /// <summary>
    /// Shared by every avatar load in this window, so repeated avatar URLs go through one cache
    /// instance.
    /// </summary>
    private readonly ImageCacheService _imageCache = new();
    /// <summary>
    /// One-based page number of the last list page fetched; reset to 1 on every full reload and
    /// increased by LoadMore_Click.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// Mirrors the HasMore flag of the most recent list response and decides whether "load more" is
    /// offered.
    /// </summary>
    private bool _hasMore;
    /// <summary>
    /// Set while a load-more request is in flight so repeated clicks do not fetch the same page
    /// twice.
    /// </summary>
    private bool _busy;

    // Category keys in the API's snake_case.
    private static readonly string[] Categories =
        { "profitability", "ease_of_use", "reliability", "support", "value_for_money" };
    /// <summary>
    /// Category rating chosen in the form, keyed by the snake_case names in Categories; a key
    /// exists only after its picker has been clicked.
    /// </summary>
    private readonly Dictionary<string, int> _categoryValues = new();

    // Form refs (populated when the form is built).
    private int _formRating;
    /// <summary>
    /// Null until BuildReviewForm runs, so readers use null-conditional access; they point at the
    /// controls of the most recently built form.
    /// </summary>
    private TextBox? _titleBox, _bodyBox, _brokerBox;
    private ComboBox? _usageCombo, _depositCombo;
    private Button? _submitBtn;
    /// <summary>
    /// Collapsed until ShowFormStatus first writes a message into it.
    /// </summary>
    private TextBlock? _formStatus;

    // Gold rating stars.
    private static readonly Brush Gold = new SolidColorBrush(Color.FromRgb(245, 158, 11));
    /// <summary>
    /// Grey used for unfilled stars in both the read-only rows and the interactive pickers.
    /// </summary>
    private static readonly Brush StarEmpty = new SolidColorBrush(Color.FromRgb(209, 213, 219));
    /// <summary>
    /// Background of each distribution bar, drawn under the gold fill.
    /// </summary>
    private static readonly Brush BarTrack = new SolidColorBrush(Color.FromRgb(229, 231, 235));

    public ReviewsWindow(Product product, string? slug = null)
    {
        _product = product;
        // slug defaults to product.Id (works when the catalog IS the slug set,
        // e.g. ea/indicator/license); portfolios resolve an explicit one.
        _slug = !string.IsNullOrWhiteSpace(slug) ? slug! : product.Id;
        InitializeComponent();
        TitleText.Text = "Reviews — " + product.Name;
        // Loading waits for Loaded so the named XAML elements and resources exist before the
        // panels are filled.
        Loaded += async (_, _) => await LoadAllAsync();
    }

    /// <summary>
    /// Every fetch and submit goes through this property, so they all use the slug resolved in the
    /// constructor.
    /// </summary>
    private string Slug => _slug;

    // ---------- Loading ----------

    private async Task LoadAllAsync()
    {
        // Clears the list and resets paging before any await, so old cards and a stale page number
        // never mix with the fresh results.
        _page = 1;
        ReviewsList.Children.Clear();
        ListStatus.Text = "Loading reviews…";
        ListStatus.Visibility = Visibility.Visible;
        LoadMoreBtn.Visibility = Visibility.Collapsed;

        using var api = new ReviewsApi();
        var summaryTask = api.FetchSummaryAsync(Slug);
        var tierTask = api.FetchMyTierAsync(Slug);
        var listTask = api.FetchReviewsAsync(Slug, page: 1);
        // The three requests run at the same time, and the panels are built only after all of them
        // finish, so the UI updates once.
        await Task.WhenAll(summaryTask, tierTask, listTask);

        // The builders run on the UI thread once WhenAll returns; Result does not block here
        // because every task has already completed.
        BuildSummary(summaryTask.Result);

        // Auth is read at render time, not from the tier response, so a signed-out user sees the
        // sign-in prompt whatever the tier call returned.
        bool authed = AuthState.Instance.IsAuthenticated;
        BuildWritePanel(tierTask.Result, authed);

        RenderReviewList(listTask.Result, replace: true);
    }

    private void BuildSummary(ReviewSummaryDto? s)
    {
        SummaryPanel.Children.Clear();
        // A null summary and a zero count both lead to the empty-state text and no distribution
        // bars.
        int total = s?.TotalReviews ?? 0;
        if (total == 0)
        {
            SummaryPanel.Children.Add(new TextBlock
            {
                Text = "No reviews yet — be the first to share your experience.",
                FontSize = 14,
                Foreground = (Brush)FindResource("TextMutedBrush"),
                TextWrapping = TextWrapping.Wrap
            });
            return;
        }

        // Left: overall score + stars + count.
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock
        {
            Text = s!.AvgRating.ToString("0.0", CultureInfo.InvariantCulture),
            FontSize = 40,
            FontWeight = FontWeights.Bold,
            Foreground = (Brush)FindResource("DarkBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0)
        });
        var meta = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // Math.Round uses banker's rounding, so an average of 4.5 shows four gold stars and 3.5
        // shows four as well.
        meta.Children.Add(StarsRow((int)System.Math.Round(s.AvgRating), 16));
        meta.Children.Add(new TextBlock
        {
            Text = $"Based on {total} review{(total == 1 ? "" : "s")}",
            FontSize = 12,
            Foreground = (Brush)FindResource("TextMutedBrush"),
            Margin = new Thickness(0, 3, 0, 0)
        });
        row.Children.Add(meta);
        SummaryPanel.Children.Add(row);

        // Distribution bars 5★→1★.
        var dist = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        for (int star = 5; star >= 1; star--)
        {
            // Distribution keys are the star numbers as strings ("5" to "1"); a missing key counts
            // as zero reviews for that star.
            int count = s.StarDistribution.TryGetValue(star.ToString(), out var c) ? c : 0;
            // Example: 4 five-star reviews out of a total of 10 gives frac 0.4, so the gold fill
            // takes 40% of the track.
            double frac = total > 0 ? (double)count / total : 0;

            var bar = new Grid { Margin = new Thickness(0, 0, 0, 5) };
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });

            var label = new TextBlock
            {
                Text = $"{star}★",
                FontSize = 11,
                Foreground = (Brush)FindResource("TextMutedBrush"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(label, 0);
            bar.Children.Add(label);

            var track = new Grid { Height = 8, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 8, 0) };
            // The track is split into two star-sized columns weighted frac and 1 − frac; the fill
            // sits in the first and the grey background spans both.
            track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(frac, GridUnitType.Star) });
            // The floor keeps the second weight positive; when frac is 1, a weight of 1 against
            // 0.0001 lets the fill cover almost the whole track.
            track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(System.Math.Max(0.0001, 1 - frac), GridUnitType.Star) });
            var bg = new Border { Background = BarTrack, CornerRadius = new CornerRadius(4) };
            Grid.SetColumnSpan(bg, 2);
            track.Children.Add(bg);
            var fill = new Border { Background = Gold, CornerRadius = new CornerRadius(4) };
            Grid.SetColumn(fill, 0);
            track.Children.Add(fill);
            Grid.SetColumn(track, 1);
            bar.Children.Add(track);

            var cnt = new TextBlock
            {
                Text = count.ToString(),
                FontSize = 11,
                Foreground = (Brush)FindResource("TextMutedBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(cnt, 2);
            bar.Children.Add(cnt);

            dist.Children.Add(bar);
        }
        SummaryPanel.Children.Add(dist);

        // Per-category badges.
        if (s.CategoryAverages is { Count: > 0 })
        {
            var wrap = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            foreach (var kv in s.CategoryAverages)
            {
                var chip = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 14, 4) };
                chip.Children.Add(new TextBlock
                {
                    Text = CategoryLabel(kv.Key) + ": ",
                    FontSize = 11,
                    Foreground = (Brush)FindResource("TextMutedBrush"),
                    VerticalAlignment = VerticalAlignment.Center
                });
                chip.Children.Add(new TextBlock
                {
                    Text = "★",
                    FontSize = 11,
                    Foreground = Gold,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 2, 0)
                });
                chip.Children.Add(new TextBlock
                {
                    Text = kv.Value.ToString("0.0", CultureInfo.InvariantCulture),
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = (Brush)FindResource("DarkBrush"),
                    VerticalAlignment = VerticalAlignment.Center
                });
                wrap.Children.Add(chip);
            }
            SummaryPanel.Children.Add(wrap);
        }
    }

    private void BuildWritePanel(string? tier, bool authed)
    {
        // Rebuilt from scratch on every LoadAllAsync, which is why a successful submit has to
        // replace the panel's contents after the reload.
        WritePanel.Children.Clear();
        WritePanel.Children.Add(SectionHeader("Write a review"));

        if (!authed)
        {
            WritePanel.Children.Add(MutedText("Sign in to share your experience with this product."));
            var btn = new Button
            {
                Content = "Sign in to write a review",
                Style = (Style)FindResource("PrimaryBtn"),
                FontSize = 12,
                Padding = new Thickness(18, 8, 18, 8),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 8, 0, 0)
            };
            // After a successful login the whole window reloads, so the tier is fetched again and
            // the form can appear without reopening the window.
            btn.Click += async (_, _) => { if (RequireAuth()) await LoadAllAsync(); };
            WritePanel.Children.Add(btn);
            return;
        }

        // A null or empty tier means the server did not give this user a reviewer tier, so no form
        // is built.
        if (string.IsNullOrEmpty(tier))
        {
            WritePanel.Children.Add(MutedText(
                "Only customers who have installed and used this product can leave a review. " +
                "Try the demo or install it, then come back to share your experience."));
            return;
        }

        BuildReviewForm(tier);
    }

    private void BuildReviewForm(string tier)
    {
        // Reviewing-as badge + tier.
        var kicker = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        kicker.Children.Add(new TextBlock
        {
            Text = "Reviewing as ",
            FontSize = 12,
            Foreground = (Brush)FindResource("TextMutedBrush"),
            VerticalAlignment = VerticalAlignment.Center
        });
        kicker.Children.Add(TierBadge(tier));
        WritePanel.Children.Add(kicker);

        // Rating.
        WritePanel.Children.Add(FieldLabel("Your rating *"));
        // Zero means no rating picked yet; Submit_Click refuses to send until a star is clicked.
        _formRating = 0;
        WritePanel.Children.Add(BuildStarPicker(0, 26, v => _formRating = v));

        // Title.
        WritePanel.Children.Add(FieldLabel("Title *"));
        _titleBox = new TextBox { MaxLength = 200, FontSize = 13, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 10) };
        WritePanel.Children.Add(_titleBox);

        // Body.
        WritePanel.Children.Add(FieldLabel("Your review *"));
        _bodyBox = new TextBox
        {
            MaxLength = 5000,
            FontSize = 13,
            Padding = new Thickness(8, 6, 8, 6),
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Height = 96,
            Margin = new Thickness(0, 0, 0, 10)
        };
        WritePanel.Children.Add(_bodyBox);

        // Broker (optional).
        var optRow = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        optRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        optRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        optRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var brokerCol = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
        brokerCol.Children.Add(FieldLabel("Broker (optional)"));
        _brokerBox = new TextBox { MaxLength = 80, FontSize = 12, Padding = new Thickness(8, 5, 8, 5) };
        brokerCol.Children.Add(_brokerBox);
        Grid.SetColumn(brokerCol, 0);
        optRow.Children.Add(brokerCol);

        var usageCol = new StackPanel { Margin = new Thickness(6, 0, 6, 0) };
        usageCol.Children.Add(FieldLabel("Used for (optional)"));
        _usageCombo = MakeCombo(new[] { "Less than 1 month", "1–3 months", "3–6 months", "6–12 months", "More than 1 year" });
        usageCol.Children.Add(_usageCombo);
        Grid.SetColumn(usageCol, 1);
        optRow.Children.Add(usageCol);

        var depCol = new StackPanel { Margin = new Thickness(6, 0, 0, 0) };
        depCol.Children.Add(FieldLabel("Deposit (optional)"));
        _depositCombo = MakeCombo(new[] { "Under $500", "$500 – $1,000", "$1,000 – $5,000", "$5,000 – $10,000", "Over $10,000" });
        depCol.Children.Add(_depositCombo);
        Grid.SetColumn(depCol, 2);
        optRow.Children.Add(depCol);

        WritePanel.Children.Add(optRow);

        // Category ratings (wrapping row of star pickers).
        _categoryValues.Clear();
        WritePanel.Children.Add(FieldLabel("Rate specific aspects (optional)"));
        var categoryPanel = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        foreach (var cat in Categories)
        {
            var cell = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 16, 6), VerticalAlignment = VerticalAlignment.Center };
            cell.Children.Add(new TextBlock
            {
                Text = CategoryLabel(cat),
                FontSize = 12,
                Foreground = (Brush)FindResource("DarkBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Width = 110
            });
            string key = cat;
            // Each picker writes only its own category's key; categories never clicked get no
            // entry and are left out of the request.
            cell.Children.Add(BuildStarPicker(0, 15, v => _categoryValues[key] = v));
            categoryPanel.Children.Add(cell);
        }
        WritePanel.Children.Add(categoryPanel);

        _submitBtn = new Button
        {
            Content = "Submit review",
            Style = (Style)FindResource("PrimaryBtn"),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(22, 8, 22, 8),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 0, 0)
        };
        // Submit_Click assumes the form controls exist; it is attached only here, right after they
        // are created.
        _submitBtn.Click += Submit_Click;
        WritePanel.Children.Add(_submitBtn);

        _formStatus = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
            Visibility = Visibility.Collapsed
        };
        WritePanel.Children.Add(_formStatus);
    }

    private async void Submit_Click(object? sender, RoutedEventArgs e)
    {
        // Checks run in order (rating, title, body length) and only the first failing one is
        // reported.
        if (_formRating < 1) { ShowFormStatus("Please pick a star rating.", error: true); return; }
        string title = (_titleBox?.Text ?? "").Trim();
        string body = (_bodyBox?.Text ?? "").Trim();
        if (title.Length == 0) { ShowFormStatus("Please add a short title.", error: true); return; }
        // The length is counted after trimming, so "Great!" (6 characters) is rejected even with
        // surrounding spaces.
        if (body.Length < 10) { ShowFormStatus("Please write at least a sentence (10+ characters).", error: true); return; }

        var dto = new ReviewCreateDto
        {
            Rating = _formRating,
            Title = title,
            Body = body,
            BrokerName = (_brokerBox?.Text ?? "").Trim(),
            UsagePeriod = SelectedText(_usageCombo),
            DepositRange = SelectedText(_depositCombo),
            Categories = _categoryValues
                .Where(kv => kv.Value >= 1)
                .Select(kv => new ReviewCategoryDto { Category = kv.Key, Score = kv.Value })
                .ToList()
        };

        // The button is disabled before the request so a second click cannot send the same review
        // again while the first is pending.
        _submitBtn!.IsEnabled = false;
        _submitBtn.Content = "Submitting…";

        try
        {
            using var api = new ReviewsApi();
            var res = await api.SubmitReviewAsync(Slug, dto);
            if (res.Success)
            {
                // Refresh the list + summary, then replace the form the reload rebuilt with a
                // thank-you.
                await LoadAllAsync();
                // This must follow the reload, because LoadAllAsync rebuilds the write panel and
                // would otherwise put the form back on top of the thank-you.
                WritePanel.Children.Clear();
                WritePanel.Children.Add(SectionHeader("Thank you!"));
                WritePanel.Children.Add(MutedText(
                    "Your review was submitted and will appear after a quick moderation check. It's already visible to you in the list below."));
            }
            else
            {
                // A failed response leaves the form and its values in place so the user can fix
                // them and retry.
                ShowFormStatus(res.Error ?? "Could not submit the review.", error: true);
                _submitBtn.IsEnabled = true;
                _submitBtn.Content = "Submit review";
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the request are turned into the same inline error instead of
            // escaping the async void handler.
            ShowFormStatus("Could not submit the review: " + ex.Message, error: true);
            _submitBtn.IsEnabled = true;
            _submitBtn.Content = "Submit review";
        }
    }

    private void ShowFormStatus(string text, bool error)
    {
        // Does nothing when no form has been built yet, since the status text block is created
        // with the form.
        if (_formStatus == null) return;
        _formStatus.Text = text;
        // Colours come from the window's resources, so the keys DangerBrush and SuccessBrush must
        // be defined there.
        _formStatus.Foreground = (Brush)FindResource(error ? "DangerBrush" : "SuccessBrush");
        _formStatus.Visibility = Visibility.Visible;
    }

    // ---------- Review list ----------

    private void RenderReviewList(ReviewsListDto? list, bool replace)
    {
        // Replace mode drops all cards; append mode keeps them and adds the new page below.
        if (replace) ReviewsList.Children.Clear();

        var items = list?.Items ?? new List<ReviewDto>();
        foreach (var r in items)
            ReviewsList.Children.Add(BuildReviewCard(r));
        // Only the latest response decides whether more pages exist; a null response counts as no
        // more.
        _hasMore = list?.HasMore ?? false;

        // The count is taken after appending, so an empty later page leaves the earlier cards
        // visible rather than showing the empty message.
        if (ReviewsList.Children.Count == 0)
        {
            ListStatus.Text = "No reviews to show yet.";
            ListStatus.Visibility = Visibility.Visible;
            LoadMoreBtn.Visibility = Visibility.Collapsed;
            return;
        }
        // Signed-out users get only the first page: "load more" is hidden and a sign-in hint
        // appears whenever the server reports more pages.
        if (!AuthState.Instance.IsAuthenticated && _hasMore)
        {
            ListStatus.Text = "Sign in to read all reviews.";
            ListStatus.Visibility = Visibility.Visible;
            LoadMoreBtn.Visibility = Visibility.Collapsed;
            return;
        }

        ListStatus.Visibility = Visibility.Collapsed;
        LoadMoreBtn.Visibility = _hasMore ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void LoadMore_Click(object? sender, RoutedEventArgs e)
    {
        // Ignores clicks while a fetch is running or after the last page has arrived.
        if (_busy || !_hasMore) return;
        _busy = true;
        LoadMoreBtn.IsEnabled = false;
        try
        {
            // The page number is advanced before the request; the fetched page is then appended in
            // RenderReviewList.
            _page++;
            using var api = new ReviewsApi();
            var list = await api.FetchReviewsAsync(Slug, _page);
            RenderReviewList(list, replace: false);
        }
        finally
        {
            // Clears the busy flag and re-enables the button even if the fetch throws; whether the
            // button is shown is still decided by RenderReviewList.
            _busy = false;
            LoadMoreBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Builds one read-only card; optional parts (title, body, context line, helpful count) are
    /// added only when they have content.
    /// </summary>
    private Border BuildReviewCard(ReviewDto r)
    {
        var card = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 14, 16, 14),
            Margin = new Thickness(0, 0, 0, 10),
            BorderBrush = (Brush)FindResource("BorderBrush"),
            BorderThickness = new Thickness(1)
        };

        var stack = new StackPanel();

        // Header row: avatar + name + tier badge + stars + date.
        var header = new Grid();
        // Three columns: avatar and date take their natural width and the middle column with name,
        // badge and stars fills the rest.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var avatar = BuildAvatar(r.AuthorAvatarUrl, r.AuthorDisplayName);
        Grid.SetColumn(avatar, 0);
        header.Children.Add(avatar);

        var mid = new StackPanel { Margin = new Thickness(10, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        var nameRow = new StackPanel { Orientation = Orientation.Horizontal };
        nameRow.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(r.AuthorDisplayName) ? "Verified user" : r.AuthorDisplayName!,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("DarkBrush"),
            VerticalAlignment = VerticalAlignment.Center
        });
        if (!string.IsNullOrWhiteSpace(r.ReviewerTier))
        {
            var tb = TierBadge(r.ReviewerTier!);
            tb.Margin = new Thickness(8, 0, 0, 0);
            nameRow.Children.Add(tb);
        }
        mid.Children.Add(nameRow);
        mid.Children.Add(StarsRow(r.Rating, 13));
        Grid.SetColumn(mid, 1);
        header.Children.Add(mid);

        var date = new TextBlock
        {
            Text = FormatDate(r.PublishedAt),
            FontSize = 11,
            Foreground = (Brush)FindResource("TextMutedBrush"),
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(date, 2);
        header.Children.Add(date);

        stack.Children.Add(header);

        if (!string.IsNullOrWhiteSpace(r.Title))
        {
            stack.Children.Add(new TextBlock
            {
                Text = r.Title!,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("DarkBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 4)
            });
        }
        if (!string.IsNullOrWhiteSpace(r.Body))
        {
            stack.Children.Add(new TextBlock
            {
                Text = r.Body!,
                FontSize = 13,
                Foreground = (Brush)FindResource("DarkBrush"),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 19,
                Margin = new Thickness(0, 0, 0, 6)
            });
        }

        // Context line (broker / usage / deposit).
        var meta = new List<string>();
        if (!string.IsNullOrWhiteSpace(r.BrokerName)) meta.Add("Broker: " + r.BrokerName);
        if (!string.IsNullOrWhiteSpace(r.UsagePeriod)) meta.Add("Used: " + r.UsagePeriod);
        if (!string.IsNullOrWhiteSpace(r.DepositRange)) meta.Add("Deposit: " + r.DepositRange);
        if (meta.Count > 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = string.Join("   ·   ", meta),
                FontSize = 11,
                Foreground = (Brush)FindResource("TextMutedBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            });
        }

        // A helpful count of zero or less adds nothing to the card.
        if (r.HelpfulCount > 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = $"👍 {r.HelpfulCount} found this helpful",
                FontSize = 11,
                Foreground = (Brush)FindResource("TextMutedBrush"),
                Margin = new Thickness(0, 6, 0, 0)
            });
        }

        card.Child = stack;
        return card;
    }

    // ---------- Pieces ----------

    private static StackPanel StarsRow(int rating, double size)
    {
        // Read-only row of five stars; the first `rating` stars are gold, so a rating of 0 shows
        // all grey and 5 or more shows all gold.
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        for (int i = 0; i < 5; i++)
        {
            row.Children.Add(new TextBlock
            {
                Text = "★",
                FontSize = size,
                Foreground = i < rating ? Gold : StarEmpty,
                Margin = new Thickness(0, 0, 1, 0)
            });
        }
        return row;
    }

    /// <summary>Clickable 5-star picker. Hover previews, click sets; calls onChange with the new value.</summary>
    private FrameworkElement BuildStarPicker(int initial, double size, Action<int> onChange)
    {
        // `current` is a local captured by the handlers below, so every picker keeps its own value
        // separately from the others.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        var stars = new List<TextBlock>();
        int current = initial;

        void Paint(int upto)
        {
            // Example: Paint(3) makes stars 0, 1 and 2 gold and stars 3 and 4 grey.
            for (int i = 0; i < stars.Count; i++)
                stars[i].Foreground = i < upto ? Gold : StarEmpty;
        }

        for (int i = 0; i < 5; i++)
        {
            // idx is copied per iteration so each star's handlers use that star's own position.
            int idx = i;
            var tb = new TextBlock
            {
                Text = "★",
                FontSize = size,
                Margin = new Thickness(0, 0, 4, 0),
                Cursor = Cursors.Hand,
                Foreground = StarEmpty
            };
            // Hovering only previews; the stored value changes on click.
            tb.MouseEnter += (_, _) => Paint(idx + 1);
            // Clicking the third star (idx 2) sets current to 3, reports 3 to the caller and
            // repaints three gold stars.
            tb.MouseLeftButtonUp += (_, _) => { current = idx + 1; onChange(current); Paint(current); };
            stars.Add(tb);
            row.Children.Add(tb);
        }
        // Leaving the whole row, not a single star, restores the painted state to the last clicked
        // value.
        row.MouseLeave += (_, _) => Paint(current);
        Paint(current);
        return row;
    }

    /// <summary>Circular avatar: photo if available, else initials on a colour derived from the name.</summary>
    private FrameworkElement BuildAvatar(string? url, string? name)
    {
        // The border is sized and rounded as a circle, and ClipToBounds crops the photo to it once
        // it arrives.
        var ring = new Border
        {
            Width = 40, Height = 40,
            CornerRadius = new CornerRadius(20),
            ClipToBounds = true,
            Background = AvatarColor(name),
            VerticalAlignment = VerticalAlignment.Top
        };

        var initials = new TextBlock
        {
            Text = Initials(name),
            Foreground = Brushes.White,
            FontWeight = FontWeights.Bold,
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Initials show at once; the photo, if any, replaces them later.
        ring.Child = initials;

        if (!string.IsNullOrWhiteSpace(url))
        {
            var absoluteUrl = Absolutize(url!);
            var img = new Image { Stretch = System.Windows.Media.Stretch.UniformToFill };
            // Started without awaiting, so the card is returned right away and the image fills in
            // when it is ready.
            _ = LoadAvatarAsync(img, ring, absoluteUrl);
        }
        return ring;
    }

    private async Task LoadAvatarAsync(Image img, Border container, string url)
    {
        try
        {
            // A null result or any exception leaves the initials in place, as the catch below does
            // nothing.
            var bmp = await _imageCache.GetImageAsync(url, CancellationToken.None);
            if (bmp != null)
            {
                img.Source = bmp;
                container.Child = img;   // swap initials for the photo
            }
        }
        catch { /* keep initials */ }
    }

    private Border TierBadge(string tier)
    {
        // Any tier other than the three named ones, including unknown values, falls back to the
        // "Strategy Tester" style.
        var (label, bg, fg) = tier switch
        {
            "full_owner"   => ("Full Owner",   Color.FromRgb(254, 243, 199), Color.FromRgb(146, 64, 14)),
            "live_ib_user" => ("Live (IB)",    Color.FromRgb(220, 252, 231), Color.FromRgb(21, 128, 61)),
            "demo_user"    => ("Demo User",    Color.FromRgb(219, 234, 254), Color.FromRgb(29, 78, 216)),
            _              => ("Strategy Tester", Color.FromRgb(243, 244, 246), Color.FromRgb(75, 85, 99))
        };
        return new Border
        {
            Background = new SolidColorBrush(bg),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 1, 6, 1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = label,
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(fg)
            }
        };
    }

    private ComboBox MakeCombo(string[] options)
    {
        var cb = new ComboBox { FontSize = 12, Margin = new Thickness(0, 0, 0, 0) };
        // The first entry "—" has an empty Tag and is selected by default, and SelectedText turns
        // it into null.
        cb.Items.Add(new ComboBoxItem { Content = "—", Tag = "" });
        foreach (var o in options)
            cb.Items.Add(new ComboBoxItem { Content = o, Tag = o });
        cb.SelectedIndex = 0;
        return cb;
    }

    private static string? SelectedText(ComboBox? cb)
    {
        // Returns the Tag of the selected item only when it is a non-empty string; nothing
        // selected or "—" gives null.
        if (cb?.SelectedItem is ComboBoxItem it && it.Tag is string s && s.Length > 0) return s;
        return null;
    }

    private TextBlock SectionHeader(string text) => new()
    {
        Text = text,
        FontSize = 15,
        FontWeight = FontWeights.SemiBold,
        Foreground = (Brush)FindResource("DarkBrush"),
        Margin = new Thickness(0, 0, 0, 8)
    };

    private TextBlock FieldLabel(string text) => new()
    {
        Text = text,
        FontSize = 12,
        FontWeight = FontWeights.SemiBold,
        Foreground = (Brush)FindResource("TextMutedBrush"),
        Margin = new Thickness(0, 0, 0, 4)
    };

    private TextBlock MutedText(string text) => new()
    {
        Text = text,
        FontSize = 13,
        Foreground = (Brush)FindResource("TextMutedBrush"),
        TextWrapping = TextWrapping.Wrap
    };

    // ---------- Helpers ----------

    private static string CategoryLabel(string cat) => cat switch
    {
        "profitability"   => "Profitability",
        "ease_of_use"     => "Ease of use",
        "reliability"     => "Reliability",
        "support"         => "Support",
        "value_for_money" => "Value for money",
        _                 => cat
    };

    private static string Initials(string? name)
    {
        // Example: "alpha beta" gives "AB", "trader" gives "T", and a null or blank name gives
        // "★".
        if (string.IsNullOrWhiteSpace(name)) return "★";
        // Splitting on single spaces and dropping empty entries means repeated spaces between
        // words do not create empty parts.
        var parts = name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "★";
        var first = parts[0][..1];
        var second = parts.Length > 1 ? parts[1][..1] : "";
        return (first + second).ToUpperInvariant();
    }

    private static Brush AvatarColor(string? name)
    {
        // Colour picked from the name's hash.
        int h = string.IsNullOrEmpty(name) ? 0 : (name.GetHashCode() & 0x7fffffff);
        Color[] palette =
        {
            Color.FromRgb(59, 130, 246),   // blue
            Color.FromRgb(139, 92, 246),   // violet
            Color.FromRgb(16, 185, 129),   // emerald
            Color.FromRgb(245, 158, 11),   // amber
            Color.FromRgb(239, 68, 68),    // red
            Color.FromRgb(6, 182, 212)     // cyan
        };
        // Example: h = 14 with six colours gives index 14 % 6 = 2, the third entry.
        return new SolidColorBrush(palette[h % palette.Length]);
    }

    private static string FormatDate(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return "";
        // RoundtripKind keeps a trailing "Z" or offset as UTC or offset time, so ToLocalTime
        // converts it correctly; text that cannot be parsed gives an empty string.
        if (DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt))
            return dt.ToLocalTime().ToString("MMM d, yyyy", CultureInfo.InvariantCulture);
        return "";
    }

    private static string Absolutize(string url)
    {
        url = url.Trim();
        // The "http" prefix check matches both http and https URLs, which are returned unchanged.
        if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return url;
        // Slashes are trimmed on both sides, so "img/a.png" and "/img/a.png" both become the base
        // URL, one slash, then "img/a.png".
        return UrlConfig.WebBaseUrl.TrimEnd('/') + "/" + url.TrimStart('/');
    }

    /// <summary>True when signed in; otherwise prompts login.</summary>
    private bool RequireAuth()
    {
        // The login window is modal, so the auth state read after ShowDialog reflects whatever
        // happened in it.
        if (AuthState.Instance.IsAuthenticated) return true;
        var login = new Auth.LoginWindow { Owner = this };
        login.ShowDialog();
        return AuthState.Instance.IsAuthenticated;
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();
}
