/*
 * Builds one file row in code as a four-column grid of text blocks (glyph, name, date, size), each
 * showing a property of the item the row displays.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using TaltaVo.Services;

namespace TaltaVo.App.Views;

public partial class FilesView : UserControl
{
    /// <summary>
    /// One file row, for both lists; each call builds a fresh row, so no control is reused between
    /// items. Bindings have no source here and resolve against the row's data context.
    /// </summary>
    private static Grid BuildEntryRow()
    {
        // Only the name column is star-sized, so it alone takes up or loses width as the view
        // resizes; at 400 pixels wide it gets 400-26-150-90 = 134.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("26,*,150,90")
        };

        var glyph = new TextBlock
        {
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        glyph.Bind(TextBlock.TextProperty, new Binding("Glyph"));
        // The glyph's colour is bound as well, so each item can tint its own icon.
        glyph.Bind(TextBlock.ForegroundProperty, new Binding("IconBrush"));
        // The glyph has no Grid.SetColumn call, so it stays in column 0 by default.
        grid.Children.Add(glyph);

        var name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(2, 0, 8, 0),
            FontSize = 12.5
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(name);

        var date = new TextBlock();
        Grid.SetColumn(date, 2);
        // Date and size share the "cell" class so one style selector can format both.
        date.Classes.Add("cell");
        date.Bind(TextBlock.TextProperty, new Binding("DateText"));
        grid.Children.Add(date);

        // Right alignment lines sizes up by their last character.
        var size = new TextBlock
        {
            TextAlignment = TextAlignment.Right
        };
        Grid.SetColumn(size, 3);
        size.Classes.Add("cell");
        size.Bind(TextBlock.TextProperty, new Binding("SizeText"));
        grid.Children.Add(size);

        return grid;
    }
}
