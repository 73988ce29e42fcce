using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalsaVex.Desktop.Services;

namespace RalsaVex.Desktop.Controls;

/// <summary>
/// Shows one image of a list at a time, with previous/next buttons; a click on the image raises
/// <see cref="ImageActivated"/> with the list and the index shown.
/// </summary>
public partial class ImageSlider : UserControl
{
    private IReadOnlyList<string> _urls = Array.Empty<string>();
    private ImageCacheService? _cache;
    private int _index;

    public event Action<IReadOnlyList<string>, int>? ImageActivated;

    public ImageSlider() => InitializeComponent();

    public void SetImages(IReadOnlyList<string> urls, ImageCacheService imageCache)
    {
        _urls = urls;
        _cache = imageCache;
        var multi = urls.Count > 1;
        PrevBtn.Visibility = NextBtn.Visibility = CounterText.Visibility =
            multi ? Visibility.Visible : Visibility.Collapsed;
        _ = ShowAsync(0);
    }

    private async Task ShowAsync(int target)
    {
        if (_urls.Count == 0 || _cache is null) { Img.Source = null; return; }
        // Paging past either end wraps around.
        var idx = ((target % _urls.Count) + _urls.Count) % _urls.Count;
        _index = idx;
        CounterText.Text = $"{idx + 1} / {_urls.Count}";
        try
        {
            var img = await _cache.GetImageAsync(_urls[idx]).ConfigureAwait(true);
            // Only the image still selected once the load finishes is shown.
            if (img != null && _index == idx) Img.Source = img;
        }
        catch { /* keep the previous image */ }
    }

    private void Prev_Click(object sender, RoutedEventArgs e) => _ = ShowAsync(_index - 1);

    private void Next_Click(object sender, RoutedEventArgs e) => _ = ShowAsync(_index + 1);

    private void Img_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_urls.Count > 0) ImageActivated?.Invoke(_urls, _index);
    }
}
