/*
 * Renders one vector icon authored in a 24-unit square. The geometry is scaled by the shorter
 * side, centred along the longer one, and then filled or stroked with the inherited foreground
 * brush, or with white when none is set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;

namespace TaltaVo.App.Controls;

/// <summary>
/// Draws icon geometry laid out in a 24x24 box, scaled to fit and centred, filled or
/// stroked with the foreground brush.
/// </summary>
public sealed class Glyph : Control
{
  public static readonly StyledProperty<Geometry?> DataProperty =
      AvaloniaProperty.Register<Glyph, Geometry?>(nameof(Data));
  public static readonly StyledProperty<bool> FilledProperty =
      AvaloniaProperty.Register<Glyph, bool>(nameof(Filled));
  public static readonly StyledProperty<double> StrokeWidthProperty =
      AvaloniaProperty.Register<Glyph, double>(nameof(StrokeWidth), 1.75);

  static Glyph()
  {
    // Foreground is listed so that an inherited colour change repaints the icon; the default size
    // is 18 by 18.
    AffectsRender<Glyph>(DataProperty, FilledProperty, StrokeWidthProperty, TextElement.ForegroundProperty);
    WidthProperty.OverrideDefaultValue<Glyph>(18);
    HeightProperty.OverrideDefaultValue<Glyph>(18);
  }

  public Geometry? Data
  {
    get => GetValue(DataProperty);
    set => SetValue(DataProperty, value);
  }

  public bool Filled
  {
    get => GetValue(FilledProperty);
    set => SetValue(FilledProperty, value);
  }

  public double StrokeWidth
  {
    get => GetValue(StrokeWidthProperty);
    set => SetValue(StrokeWidthProperty, value);
  }

  public override void Render(DrawingContext context)
  {
    var data = Data;
    if (data is null || Bounds.Width <= 0 || Bounds.Height <= 0)
      return;
    var brush = GetValue(TextElement.ForegroundProperty) ?? Brushes.White;
    // For example, bounds of 30 by 18 give scale 0.75, dx 6 and dy 0.
    double scale = System.Math.Min(Bounds.Width, Bounds.Height) / 24.0;
    double dx = (Bounds.Width - 24 * scale) / 2, dy = (Bounds.Height - 24 * scale) / 2;
    // The scale applies before the translation, so dx and dy are in device pixels. The stroke
    // width is scaled as well, so the default 1.75 at scale 0.75 draws about 1.3 pixels wide.
    using var _ = context.PushTransform(Matrix.CreateScale(scale, scale)
        * Matrix.CreateTranslation(dx, dy));
    if (Filled)
      context.DrawGeometry(brush, null, data);
    else
      context.DrawGeometry(null, new Pen(brush, StrokeWidth, null,
          PenLineCap.Round, PenLineJoin.Round), data);
  }
}
