/*
 * Shows a list of image URLs one at a time, with wrap-around navigation by buttons or arrow keys,
 * mouse-wheel zoom, drag panning while zoomed, and closing on Escape or a backdrop click. The
 * constructor copies the list and clamps the start index, and Loaded then shows the first image.
 * Every navigation goes through ShowAsync, which resets zoom before it loads the image through the
 * cache service. Zoom and pan live in the Scale and Trans transforms, and _panning and _panStart
 * track a drag from mouse down to mouse up.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalsaVex.Desktop.Services;

namespace RalsaVex.Desktop.Dialogs;

public partial class ImageGalleryWindow : Window
{
    private readonly List<string> _urls;
    private readonly ImageCacheService _cache = new();
    private int _index;
    private Point _panStart;
    private bool _panning;

    public ImageGalleryWindow(IReadOnlyList<string> urls, int startIndex)
    {
        _urls = urls?.ToList() ?? new List<string>();
        InitializeComponent();
        // Clamps the start index into 0..Count-1, so with 3 URLs a startIndex of 7 becomes 2 and
        // -1 becomes 0.
        _index = _urls.Count == 0 ? 0 : Math.Max(0, Math.Min(startIndex, _urls.Count - 1));
        bool multi = _urls.Count > 1;
        PrevBtn.Visibility = NextBtn.Visibility = multi ? Visibility.Visible : Visibility.Collapsed;
        Loaded += async (_, _) => await ShowAsync(_index);
    }

    private async Task ShowAsync(int target)
    {
        if (_urls.Count == 0) { Close(); return; }
        // Wraps any target into range, so stepping back from the first image reaches the last one:
        // with 5 URLs, target -1 gives ((-1 % 5) + 5) % 5 = 4.
        int idx = ((target % _urls.Count) + _urls.Count) % _urls.Count;
        _index = idx;
        ResetZoom();
        CounterText.Text = $"{_index + 1} / {_urls.Count}";
        try
        {
            var img = await _cache.GetImageAsync(_urls[idx]).ConfigureAwait(true);
            // The image is only assigned if _index still equals idx, so a slow load from an
            // earlier click does not replace the image the user has moved to since.
            if (img != null && _index == idx) Img.Source = img;
        }
        catch { }
    }

    private void ResetZoom()
    {
        Scale.ScaleX = Scale.ScaleY = 1;
        Trans.X = Trans.Y = 0;
    }

    private void Prev_Click(object sender, RoutedEventArgs e) => _ = ShowAsync(_index - 1);
    private void Next_Click(object sender, RoutedEventArgs e) => _ = ShowAsync(_index + 1);
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape: Close(); break;
            case Key.Left:   _ = ShowAsync(_index - 1); break;
            case Key.Right:  _ = ShowAsync(_index + 1); break;
        }
    }

    private void Root_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Click on the backdrop (not on image/buttons) closes
        if (e.OriginalSource == RootGrid) Close();
    }

    // Wheel zoom
    private void Img_Wheel(object sender, MouseWheelEventArgs e)
    {
        double factor = e.Delta > 0 ? 1.2 : 1 / 1.2;
        // Each wheel notch multiplies or divides the scale by 1.2, clamped to 1–6. Back at 1, the
        // translation is cleared so the image recenters.
        double s = Math.Clamp(Scale.ScaleX * factor, 1.0, 6.0);
        Scale.ScaleX = Scale.ScaleY = s;
        if (s <= 1.0) { Trans.X = Trans.Y = 0; }
        e.Handled = true;
    }

    // Pan when zoomed
    private void Img_Down(object sender, MouseButtonEventArgs e)
    {
        if (Scale.ScaleX <= 1.0) return;
        _panning = true;
        _panStart = e.GetPosition(this);
        // Capturing the mouse keeps Move and Up events arriving even when the cursor leaves the
        // image mid-drag.
        Img.CaptureMouse();
        e.Handled = true;
    }
    private void Img_Move(object sender, MouseEventArgs e)
    {
        if (!_panning) return;
        var p = e.GetPosition(this);
        Trans.X += p.X - _panStart.X;
        Trans.Y += p.Y - _panStart.Y;
        // Storing the current point means each Move adds only the distance moved since the
        // previous event.
        _panStart = p;
    }
    private void Img_Up(object sender, MouseButtonEventArgs e)
    {
        if (!_panning) return;
        _panning = false;
        Img.ReleaseMouseCapture();
    }

    // Reset zoom on right-click
    private void Img_ResetZoom(object sender, MouseButtonEventArgs e) => ResetZoom();
}
