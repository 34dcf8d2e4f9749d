/*
 * Builds one health-bar row for a stats panel: a label and value line above a thin bar whose two
 * star-sized columns split by the clamped fraction, with the fill colored by severity.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using SkiaSharp;
using System;
using System.Linq;
using TaltaVo.Core.Protocol;

namespace TaltaVo.App.Views;

public partial class SessionView
{
    /// <summary>A health bar row: value + a filling bar (green → amber → red as it gets worse).</summary>
    private static void Bar(Avalonia.Controls.Controls rows, IBrush mute, string label, string value, double fraction, bool lowIsBad = false)
    {
        fraction = Math.Clamp(fraction, 0, 1);
        // With lowIsBad the severity is inverted, so a fraction of 0.2 gives severity 0.8 and an
        // amber fill.
        double severity = lowIsBad ? 1 - fraction : fraction;
        // A severity of 0.9 or more picks the red shade, 0.7 up to 0.9 amber, and anything lower
        // green.
        string color = severity >= 0.9 ? "#FF5F7A" : severity >= 0.7 ? "#FFB224" : "#2EE59D";

        var box = new StackPanel { Spacing = 4 };
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        head.Children.Add(new TextBlock { Text = label, Foreground = mute, FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis });
        var v = new TextBlock { Text = value, FontSize = 11.5 };
        Grid.SetColumn(v, 1);
        head.Children.Add(v);
        box.Children.Add(head);

        var bar = new Grid { Height = 5 };
        // The 0.0001 floor keeps both star weights positive at 0 or 1, and a fraction of 0.3 gives
        // columns 0.3* and 0.7*, so the fill covers 30% of the width.
        bar.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(Math.Max(fraction, 0.0001), GridUnitType.Star)));
        bar.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(Math.Max(1 - fraction, 0.0001), GridUnitType.Star)));
        var track = new Border { Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#1C2B44")), CornerRadius = new CornerRadius(3) };
        // The track spans both columns behind the fill, which sits only in the first column.
        Grid.SetColumnSpan(track, 2);
        bar.Children.Add(track);
        bar.Children.Add(new Border { Background = new SolidColorBrush(Avalonia.Media.Color.Parse(color)), CornerRadius = new CornerRadius(3) });
        box.Children.Add(bar);

        rows.Add(box);
    }
}
