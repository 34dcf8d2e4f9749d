using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;
using TaltaVo.App.Localization;
using TaltaVo.Services;

namespace TaltaVo.App.Views;

/// <summary>
/// A picture of the remote screen to copy text from: a box dragged around the text is read by the
/// local text recognition and put on the clipboard.
/// </summary>
public sealed class CopyTextWindow : Window
{
    private readonly SKBitmap? _pixels;
    private readonly Image _image;
    private readonly Canvas _layer = new() { Background = Brushes.Transparent };
    private readonly Rectangle _box = new() { Stroke = new SolidColorBrush(Color.Parse("#19D3FF")), StrokeThickness = 2, IsVisible = false };
    private readonly TextBlock _hint = new() { Margin = new Thickness(12, 8), TextWrapping = TextWrapping.Wrap };
    private Point _start;

    /// <param name="image">An encoded picture (PNG, JPEG…) of the screen.</param>
    public CopyTextWindow(byte[] image)
    {
        Title = L10n.T("CopyTextHint");
        Width = 1100; Height = 720;
        Background = new SolidColorBrush(Color.Parse("#04060B"));
        // A Bgra8888 copy fixes 4 bytes per pixel, which the crop copy in ReadAsync relies on. An
        // image that cannot be decoded leaves this null, and selections then read nothing.
        _pixels = SKBitmap.Decode(image)?.Copy(SKColorType.Bgra8888);
        using (var stream = new MemoryStream(image)) _image = new Image { Source = new Bitmap(stream), Stretch = Stretch.Uniform };
        _hint.Text = L10n.T("SelectTextHint");
        _layer.Children.Add(_box);
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        var area = new Panel { Children = { _image, _layer } };
        Grid.SetRow(area, 1);
        grid.Children.Add(_hint);
        grid.Children.Add(area);
        Content = grid;
        _layer.PointerPressed += (_, e) =>
        {
            _start = e.GetPosition(_layer);
            _box.Width = _box.Height = 0;
            _box.IsVisible = true;
            // Capturing keeps move and release events coming to the layer after the pointer leaves
            // it.
            e.Pointer.Capture(_layer);
        };
        _layer.PointerMoved += (_, e) =>
        {
            if (!_box.IsVisible || e.Pointer.Captured != _layer) return;
            var p = e.GetPosition(_layer);
            Canvas.SetLeft(_box, Math.Min(p.X, _start.X)); Canvas.SetTop(_box, Math.Min(p.Y, _start.Y));
            _box.Width = Math.Abs(p.X - _start.X); _box.Height = Math.Abs(p.Y - _start.Y);
        };
        _layer.PointerReleased += async (_, e) =>
        {
            e.Pointer.Capture(null);
            // Normalize gives a positive size whichever way the box was dragged.
            await Safe.Guard(() => ReadAsync(new Rect(_start, e.GetPosition(_layer)).Normalize()), "copy text: read");
        };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }

    /// <summary>Reads the text in <paramref name="view"/> (window coordinates) and copies it.</summary>
    private async Task ReadAsync(Rect view)
    {
        if (_pixels is null || _image.Bounds.Width <= 0) return;
        // The picture is letterboxed into the image control at one uniform scale.
        double s = Math.Min(_image.Bounds.Width / _pixels.Width, _image.Bounds.Height / _pixels.Height);
        // Example: a 1920×1080 picture in a 1100×680 control gives s ≈ 0.573, drawn 1100×619 with
        // ox = 0 and oy ≈ 30.6; view point (100, 130.6) maps to pixel (174, 174).
        double ox = (_image.Bounds.Width - _pixels.Width * s) / 2, oy = (_image.Bounds.Height - _pixels.Height * s) / 2;
        // A box starting in the letterbox bars is clamped to the picture's edge, and the width and
        // height are then cut to what remains of the picture.
        int x = Math.Clamp((int)((view.X - ox) / s), 0, _pixels.Width), y = Math.Clamp((int)((view.Y - oy) / s), 0, _pixels.Height);
        int w = Math.Min((int)(view.Width / s), _pixels.Width - x), h = Math.Min((int)(view.Height / s), _pixels.Height - y);
        // Fewer than 8 pixels either way is a click, not a box.
        if (w < 8 || h < 8) return;
        if (!OperatingSystem.IsWindows() || !TaltaVo.Capture.TextRecognition.Available)
        {
            _hint.Text = L10n.T("OcrUnavailable");
            return;
        }
        // The crop is packed at w * 4 bytes per row while source rows sit RowBytes apart, so it is
        // copied row by row and w * 4 is passed as the stride.
        var crop = new byte[w * h * 4];
        var src = _pixels.GetPixelSpan();
        for (int row = 0; row < h; row++)
            src.Slice((y + row) * _pixels.RowBytes + x * 4, w * 4).CopyTo(crop.AsSpan(row * w * 4));
        _hint.Text = L10n.T("ReadingText");
        // Recognition runs off the UI thread; the hint is updated after the await.
        var text = await Task.Run(() => OperatingSystem.IsWindows() ? TaltaVo.Capture.TextRecognition.Recognize(crop, w, h, w * 4) : "");
        if (text.Length == 0) { _hint.Text = L10n.T("NoTextFound"); return; }
        if (Clipboard is { } clipboard) await clipboard.SetTextAsync(text);
        _hint.Text = $"{L10n.T("TextCopied")} ({text.Length})";
    }
}
