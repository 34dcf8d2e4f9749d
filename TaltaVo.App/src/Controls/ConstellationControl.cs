/*
 * Draws a slowly turning globe of 140 points inside a ring. A timer runs only while the control is
 * attached and forces a redraw about every 16 ms. Each Render recomputes the angle from the time
 * elapsed since construction, so the frame rate does not change the turning speed.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace TaltaVo.App.Controls;

/// <summary>
/// A sphere of points, redrawn on a timer while the control is in the visual tree.
/// </summary>
public sealed class ConstellationControl : Control
{
  public static readonly StyledProperty<bool> WarningProperty =
      AvaloniaProperty.Register<ConstellationControl, bool>(nameof(Warning));

  public static readonly StyledProperty<bool> IsActiveProperty =
      AvaloniaProperty.Register<ConstellationControl, bool>(nameof(IsActive), true);

  private static readonly Color Cyan = Color.Parse("#19D3FF");
  private static readonly Color Amber = Color.Parse("#FFB224");
  private static readonly Color Blue = Color.Parse("#2F8BFF");
  private static readonly Color Ring = Color.Parse("#2A3A55");

  private readonly (double X, double Y, double Z)[] _points;
  private readonly DispatcherTimer _timer;
  private readonly DateTime _start = DateTime.UtcNow;

  public bool Warning
  {
    get => GetValue(WarningProperty);
    set => SetValue(WarningProperty, value);
  }

  public bool IsActive
  {
    get => GetValue(IsActiveProperty);
    set => SetValue(IsActiveProperty, value);
  }

  public ConstellationControl()
  {
    // The fixed seed gives the same layout on every construction. Taking phi as the arccosine of a
    // uniform value in [-1, 1] spreads the points evenly over the unit sphere, with Y as the polar
    // axis.
    var rng = new Random(7);
    _points = new (double X, double Y, double Z)[140];
    for (int i = 0; i < _points.Length; i++)
    {
      double phi = Math.Acos(2 * rng.NextDouble() - 1);
      double th = rng.NextDouble() * Math.PI * 2;
      _points[i] = (Math.Sin(phi) * Math.Cos(th), Math.Cos(phi), Math.Sin(phi) * Math.Sin(th));
    }
    _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Render,
        (_, _) => InvalidateVisual());
    // Stopping on detach ends the invalidations until the control is attached again.
    AttachedToVisualTree += (_, _) => _timer.Start();
    DetachedFromVisualTree += (_, _) => _timer.Stop();
  }

  /// <summary>
  /// Draws the ring and the points, turning with time while active; near points are larger and
  /// brighter, in amber when Warning is set, far ones blue.
  /// </summary>
  public override void Render(DrawingContext context)
  {
    double size = Math.Min(Bounds.Width, Bounds.Height);
    if (size <= 0)
      return;
    // The turn grows by 0.4 radians per second while IsActive and stays at 0 otherwise. The radius
    // is 42% of the shorter side and is shared with the ring, so projected points land on or
    // inside it.
    var projection = new Projection
    {
      ry = IsActive ? (DateTime.UtcNow - _start).TotalSeconds * 0.4 : 0,
      tilt = 0.35, cx = Bounds.Width / 2, cy = Bounds.Height / 2, r = size * 0.42,
    };
    context.DrawEllipse(null, new Pen(new SolidColorBrush(Ring), 1), new Point(projection.cx, projection.cy), projection.r, projection.r);
    var near = Warning ? Amber : Cyan;
    foreach (var p in _points)
    {
      var (x, y, z) = Project(p, ref projection);
      // Depth runs 0 (far) to 1 (near).
      double depth = (1 - z) / 2, dot = 0.8 + 1.6 * depth;
      // For example, z = 0 gives depth 0.5, radius 1.6 and opacity 0.625, drawn in Blue because
      // only depth above 0.5 takes the near colour; z = -1 gives radius 2.4 at full opacity.
      context.DrawEllipse(new SolidColorBrush(depth > 0.5 ? near : Blue, 0.25 + 0.75 * depth), null, new Point(x, y), dot, dot);
    }
  }

  [StructLayout(LayoutKind.Auto)]
  private struct Projection
  {
    public double ry, tilt, cx, r, cy;
  }

  /// <summary>
  /// Turns the point by ry about the Y axis, then by tilt about the X axis, and scales x and y
  /// around the centre; z stays unscaled in [-1, 1] for the depth shading.
  /// </summary>
  private static (double X, double Y, double Z) Project((double X, double Y, double Z) p, ref Projection a)
  {
    double x = p.X * Math.Cos(a.ry) - p.Z * Math.Sin(a.ry);
    double z = p.X * Math.Sin(a.ry) + p.Z * Math.Cos(a.ry);
    double y = p.Y * Math.Cos(a.tilt) - z * Math.Sin(a.tilt);
    z = p.Y * Math.Sin(a.tilt) + z * Math.Cos(a.tilt);
    return (a.cx + x * a.r, a.cy + y * a.r, z);
  }
}
