/*
 * Builds the file-transfer view in code instead of markup. InitializeComponent adds the view's
 * styles, then stacks a top bar above a row of three panes: local files, remote files and the
 * transfer queue. Each control the rest of the class uses is stored in a field and registered
 * under its name in a fresh NameScope. The local and remote panes come from the same helpers and
 * differ only in their handlers, their badge class and the order of their action buttons. Looks
 * come mostly from class-based styles, with brushes, fonts and icon shapes read from application
 * resources through Res, and localized text comes through Localize.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using TaltaVo.App.Localization;

namespace TaltaVo.App.Views;

public partial class FilesView : UserControl
{
    /// <summary>
    /// Each field is assigned once in InitializeComponent through Named, so the null! placeholders
    /// hold only until that method has run; touching these fields earlier gives null.
    /// </summary>
    private TextBlock RemoteName = null!;
    private Button BackButton = null!;

    /// <summary>
    /// The local pane's controls; the Remote… fields below mirror them one for one, so a change to
    /// one pane usually needs the same change in the other.
    /// </summary>
    private TextBlock LocalSub = null!;
    private Button LocalBack = null!;
    private Border LocalCrumbsBox = null!;
    private StackPanel LocalCrumbs = null!;
    private TextBox LocalPath = null!;
    private TextBox LocalSearch = null!;
    private Button LocalDelete = null!;
    private TextBlock LocalStatus = null!;
    private TextBlock LocalHName = null!;
    private TextBlock LocalHDate = null!;
    private TextBlock LocalHSize = null!;
    private ListBox LocalList = null!;
    private TextBlock LocalFoot = null!;

    private TextBlock RemoteSub = null!;
    private Button RemoteBack = null!;
    private Border RemoteCrumbsBox = null!;
    private StackPanel RemoteCrumbs = null!;
    private TextBox RemotePath = null!;
    private TextBox RemoteSearch = null!;
    private Button RemoteDelete = null!;
    private TextBlock RemoteStatus = null!;
    private TextBlock RemoteHName = null!;
    private TextBlock RemoteHDate = null!;
    private TextBlock RemoteHSize = null!;
    private ListBox RemoteList = null!;
    private TextBlock RemoteFoot = null!;

    /// <summary>
    /// QueueEmpty starts as the only child of Queue, which sits inside a ScrollViewer so that a
    /// long list of transfers scrolls within the fixed-width queue column.
    /// </summary>
    private TextBlock QueueSummary = null!;
    private StackPanel Queue = null!;
    private TextBlock QueueEmpty = null!;

    /// <summary>
    /// Styles are added before any content is built, and the scope is attached to this control only
    /// after every builder has registered its names. Complete is called last, once all names are
    /// in, so all registration has to happen before it.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        Background = new ImmutableSolidColorBrush(0xFF04060Bu);
        AddStyles();

        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(14, 10, 14, 12),
            Children = { BuildTopBar(scope), BuildPanes(scope) }
        };

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Brushes shared by several styles are created once here. The Res lookups run when the styles
    /// are built, so each setter holds the resource value found at that moment, or null if
    /// Application.Current or the key is missing.
    /// </summary>
    private void AddStyles()
    {
        var hover = new ImmutableSolidColorBrush(0xFF141F33u);
        var clear = new ImmutableSolidColorBrush(0x00FFFFFFu);

        // The pane rounds its corners, and ClipToBounds keeps child backgrounds such as hovered
        // list rows from painting over those corners.
        Styles.Add(new Style(x => x.OfType<Border>().Class("pane"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFF070B14u)),
                new Setter(Border.BorderBrushProperty, Res("LineBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(14)),
                new Setter(Visual.ClipToBoundsProperty, true),
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("badge"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 34d),
                new Setter(Layoutable.HeightProperty, 34d),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(9)),
                new Setter(Border.BackgroundProperty, Res("BlueBrush")),
            }
        });
        // A badge that also has the remote class matches both this style and the plain badge
        // style; this one only swaps the background and is added later.
        Styles.Add(new Style(x => x.OfType<Border>().Class("badge").Class("remote"))
        {
            Setters = { new Setter(Border.BackgroundProperty, Res("GreenBrush")) }
        });
        // The baseline for every icon button in the toolbars. IconButton may override the font
        // size of 15 per button.
        Styles.Add(new Style(x => x.OfType<Button>().Class("ic"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 32d),
                new Setter(Layoutable.HeightProperty, 32d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.FontSizeProperty, 15d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Normal),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(9)),
                new Setter(TemplatedControl.BackgroundProperty, clear),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.ForegroundProperty, Res("MuteBrush")),
            }
        });
        // The selector reaches into the button's template to its ContentPresenter, which is where
        // the theme paints its own pointer-over background. A setter on the Button itself would be
        // hidden under the theme's hover fill.
        Styles.Add(new Style(x => x.OfType<Button>().Class("ic").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, hover),
                new Setter(TextBlock.ForegroundProperty, Res("FgBrush")),
            }
        });
        // Fading the whole button with opacity, together with the clear presenter background
        // below, marks the button as disabled.
        Styles.Add(new Style(x => x.OfType<Button>().Class("ic").Class(":disabled"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.35) }
        });
        // The theme would fill a disabled button grey, which shows as a blank square.
        Styles.Add(new Style(x => x.OfType<Button>().Class("ic").Class(":disabled").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, clear) }
        });
        // Buttons that also carry the danger class, such as the two delete buttons, get this hover
        // fill in place of the shared hover brush.
        Styles.Add(new Style(x => x.OfType<Button>().Class("ic").Class("danger").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFF2A0F18u)) }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("xfer"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(16, 6)),
                new Setter(TemplatedControl.FontSizeProperty, 12.5),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(9)),
                new Setter(Layoutable.MinWidthProperty, 96d),
            }
        });
        // The fixed height of 32 matches the icon buttons beside the crumbs, so the navigation row
        // stays one even line.
        Styles.Add(new Style(x => x.OfType<Border>().Class("crumbs"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFF0B111Du)),
                new Setter(Border.BorderBrushProperty, Res("LineBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(9)),
                new Setter(Decorator.PaddingProperty, new Thickness(6, 0)),
                new Setter(Layoutable.HeightProperty, 32d),
            }
        });
        // A breadcrumb button; the crumbs themselves and their crumbsep separators are created
        // outside this file and placed in the LocalCrumbs or RemoteCrumbs panel.
        Styles.Add(new Style(x => x.OfType<Button>().Class("crumb"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, clear),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 3)),
                new Setter(TemplatedControl.FontSizeProperty, 12.5),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TemplatedControl.ForegroundProperty, Res("BlueBrush")),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("crumb").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, hover) }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("crumbsep"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Res("DimBrush")),
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.MarginProperty, new Thickness(1, 0)),
            }
        });
        // The path editor uses the resource monospace font and shares the crumbs box's grid cell,
        // so its minimum height keeps the row from jumping when the two swap.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("pathedit"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 5)),
                new Setter(TemplatedControl.FontFamilyProperty, Res("MonoFont")),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(Layoutable.MinHeightProperty, 30d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
            }
        });
        // A fixed width of 150 keeps the navigation row's star column, the path box, as the only
        // part that grows when the search box appears.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("search"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 5)),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(Layoutable.MinHeightProperty, 30d),
                new Setter(Layoutable.WidthProperty, 150d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
            }
        });
        // Column header buttons stretch across their grid column and align content left;
        // ColumnHeaders overrides the size column to align right.
        Styles.Add(new Style(x => x.OfType<Button>().Class("colhead"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, clear),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 4)),
                new Setter(TemplatedControl.FontSizeProperty, 11.5),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TemplatedControl.ForegroundProperty, Res("MuteBrush")),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            }
        });
        // Clearing the presenter background turns the theme's hover fill off, so hovering a header
        // only brightens its text.
        Styles.Add(new Style(x => x.OfType<Button>().Class("colhead").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, clear),
                new Setter(TextBlock.ForegroundProperty, Res("FgBrush")),
            }
        });
        // This applies to every ListBox under this view, so both file lists allow multiple
        // selection without setting it on each list.
        Styles.Add(new Style(x => x.OfType<ListBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, clear),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(ListBox.SelectionModeProperty, SelectionMode.Multiple),
            }
        });
        // The side margin insets each row from the pane edge, so the selected and hovered fills
        // below show as rounded blocks rather than full-width bands.
        Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 0)),
                new Setter(Layoutable.MinHeightProperty, 30d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Layoutable.MarginProperty, new Thickness(6, 0)),
            }
        });
        // Selection and hover both paint the template's ContentPresenter. If both apply, the
        // pointer-over style wins because it is added later.
        Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x242F8BFFu)) }
        });
        Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, hover) }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("cell"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.ForegroundProperty, Res("MuteBrush")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            }
        });
        // Status texts trim with an ellipsis rather than wrapping, since they sit in single-height
        // rows between buttons.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("status"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11.5),
                new Setter(TextBlock.ForegroundProperty, Res("DimBrush")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
            }
        });
        // The card class sets no controls in this file; it is the look offered to the queue
        // entries placed in Queue.
        Styles.Add(new Style(x => x.OfType<Border>().Class("card"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFF0C111Cu)),
                new Setter(Border.BorderBrushProperty, Res("LineBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(12)),
                new Setter(Decorator.PaddingProperty, new Thickness(12, 10)),
            }
        });
    }

    /// <summary>
    /// The top bar's columns are Auto,12,Auto,*,Auto. The title takes column 0, a 12-pixel gap
    /// follows, and the peer pill sits in column 2. The empty star column 3 pushes the back button
    /// to the right edge in column 4.
    /// </summary>
    private Grid BuildTopBar(NameScope scope)
    {
        var title = new TextBlock { FontWeight = FontWeight.Bold, FontSize = 15, VerticalAlignment = VerticalAlignment.Center };
        // Localize may bind instead of set, so the title's text is kept up by whatever the
        // localization extension returns.
        Localize(title, TextBlock.TextProperty, "FileTransfer");

        var dot = new Ellipse { Width = 7, Height = 7, VerticalAlignment = VerticalAlignment.Center };
        // Res returns object, so the fill is set through the property indexer, which takes an
        // untyped value; the Fill initializer would need the brush to be cast first.
        dot[Shape.FillProperty] = Res("GreenBrush");

        // The ellipsis is only the text shown until other code of the class writes the peer's name
        // into RemoteName.
        RemoteName = Named(scope, "RemoteName", new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold, Text = "…" });
        RemoteName.Classes.Add("mute");

        // A corner radius of 999 is far larger than the pill's height, so both ends come out fully
        // round at any width.
        var peer = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF141F33u),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(10, 3),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                Children = { dot, RemoteName }
            }
        };
        Grid.SetColumn(peer, 2);

        BackButton = Named(scope, "BackButton", new Button());
        Grid.SetColumn(BackButton, 4);
        BackButton.Classes.Add("ghost");
        Localize(BackButton, ContentControl.ContentProperty, "BackToScreen");
        BackButton.Click += Back_Click;

        // The margin's 10-pixel bottom leaves the gap between the top bar and the panes.
        var bar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,12,Auto,*,Auto"),
            Margin = new Thickness(2, 0, 2, 10),
            Children = { title, peer, BackButton }
        };
        Grid.SetRow(bar, 0);
        return bar;
    }

    private Grid BuildPanes(NameScope scope)
    {
        // The columns are *,10,*,10,300. The local and remote panes share the remaining width
        // equally in columns 0 and 2, with 10-pixel gaps in columns 1 and 3. The queue is fixed at
        // 300 pixels in column 4, matching the column numbers passed to PaneBox.
        var panes = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,10,*,10,300"),
            Children = { BuildLocalPane(scope), BuildRemotePane(scope), BuildQueuePane(scope) }
        };
        Grid.SetRow(panes, 1);
        return panes;
    }

    /// <summary>
    /// Every pane grid uses the same rows: header 0, navigation 1, actions 2, column headers 3, the
    /// list in row 4 (the only star row, so it takes the leftover height) and the footer in row 5.
    /// Each helper below sets its own row or column to fit this.
    /// </summary>
    private Border BuildLocalPane(NameScope scope)
    {
        LocalSub = Named(scope, "LocalSub", new TextBlock());
        var header = PaneHeader("LocalComputer", LocalSub, remote: false);

        LocalBack = Named(scope, "LocalBack", IconButton("←", "GoBack", LocalBack_Click, 0));
        LocalCrumbsBox = Named(scope, "LocalCrumbsBox", new Border());
        LocalCrumbs = Named(scope, "LocalCrumbs", new StackPanel());
        LocalPath = Named(scope, "LocalPath", new TextBox());
        LocalSearch = Named(scope, "LocalSearch", new TextBox());

        // The navigation columns are back 0, up 1, a 4-pixel gap 2, the path box 3, which grows,
        // another gap 4, then search button 5, search box 6 and refresh 7. PathBox and SearchBox
        // set columns 3 and 6 themselves.
        var nav = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,4,*,4,Auto,Auto,Auto"),
            Margin = new Thickness(8, 0, 8, 6),
            Children =
            {
                LocalBack,
                IconButton("↑", "GoUp", LocalUp_Click, 1),
                PathBox(LocalCrumbsBox, LocalCrumbs, LocalPath, LocalCrumbs_Pressed, LocalPath_KeyDown, LocalPath_LostFocus),
                IconButton("IconSearch", "Search", LocalSearch_Click, 5),
                SearchBox(LocalSearch, LocalSearch_TextChanged, LocalSearch_KeyDown),
                IconButton("⟳", "Refresh", LocalRefresh_Click, 7),
            }
        };
        // Each part is placed with an attached Grid.SetRow after it is built, because the pane
        // grid's children are listed without positions.
        Grid.SetRow(nav, 1);

        LocalDelete = Named(scope, "LocalDelete", IconButton("IconTrash", "Delete", LocalDelete_Click, 2));
        LocalDelete.Classes.Add("danger");

        LocalStatus = Named(scope, "LocalStatus", new TextBlock { Margin = new Thickness(8, 0) });
        LocalStatus.Classes.Add("status");
        Grid.SetColumn(LocalStatus, 3);

        // Send sits in the rightmost column of the local actions row, with its arrow after the
        // label, so it points across the gap toward the remote pane.
        var send = TransferButton("Send", "›", arrowFirst: false, Send_Click, 4);
        send.Classes.Add("primary");

        // Columns are home 0, new folder 1, delete 2, status 3 (the star column, so it takes the
        // free width) and send 4.
        var actions = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*,Auto"),
            Margin = new Thickness(8, 0, 8, 4),
            Children =
            {
                IconButton("⌂", "HomeFolder", LocalHome_Click, 0),
                IconButton("+", "NewFolder", LocalNewFolder_Click, 1, 18),
                LocalDelete,
                LocalStatus,
                send,
            }
        };
        Grid.SetRow(actions, 2);

        LocalHName = Named(scope, "LocalHName", new TextBlock());
        LocalHDate = Named(scope, "LocalHDate", new TextBlock());
        LocalHSize = Named(scope, "LocalHSize", new TextBlock());
        var headers = ColumnHeaders(LocalHName, LocalHDate, LocalHSize, LocalSort_Click);

        LocalList = Named(scope, "LocalList", new ListBox());
        // Both lists share the row builder BuildEntryRow and differ only in their double-tap and
        // selection handlers.
        FileList(LocalList, LocalList_DoubleTapped, Local_SelectionChanged, BuildEntryRow);

        LocalFoot = Named(scope, "LocalFoot", new TextBlock { Margin = new Thickness(16, 4, 16, 8) });
        LocalFoot.Classes.Add("status");
        // Row 5 is the last Auto row, under the star-height list.
        Grid.SetRow(LocalFoot, 5);

        return PaneBox(0, new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*,Auto"),
            Children = { header, nav, actions, headers, LocalList, LocalFoot }
        });
    }

    /// <summary>
    /// The remote pane mirrors the local one, but its actions row is reversed so the transfer
    /// button is on the side facing the local pane.
    /// </summary>
    private Border BuildRemotePane(NameScope scope)
    {
        RemoteSub = Named(scope, "RemoteSub", new TextBlock());
        var header = PaneHeader("RemoteComputer", RemoteSub, remote: true);

        RemoteBack = Named(scope, "RemoteBack", IconButton("←", "GoBack", RemoteBack_Click, 0));
        RemoteCrumbsBox = Named(scope, "RemoteCrumbsBox", new Border());
        RemoteCrumbs = Named(scope, "RemoteCrumbs", new StackPanel());
        RemotePath = Named(scope, "RemotePath", new TextBox());
        RemoteSearch = Named(scope, "RemoteSearch", new TextBox());

        var nav = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,4,*,4,Auto,Auto,Auto"),
            Margin = new Thickness(8, 0, 8, 6),
            Children =
            {
                RemoteBack,
                IconButton("↑", "GoUp", RemoteUp_Click, 1),
                PathBox(RemoteCrumbsBox, RemoteCrumbs, RemotePath, RemoteCrumbs_Pressed, RemotePath_KeyDown, RemotePath_LostFocus),
                IconButton("IconSearch", "Search", RemoteSearch_Click, 5),
                SearchBox(RemoteSearch, RemoteSearch_TextChanged, RemoteSearch_KeyDown),
                IconButton("⟳", "Refresh", RemoteRefresh_Click, 7),
            }
        };
        Grid.SetRow(nav, 1);

        // Receive sits in column 0 with the arrow before the label, pointing left toward the local
        // pane.
        var receive = TransferButton("Receive", "‹", arrowFirst: true, Receive_Click, 0);

        RemoteStatus = Named(scope, "RemoteStatus", new TextBlock { Margin = new Thickness(8, 0) });
        RemoteStatus.Classes.Add("status");
        Grid.SetColumn(RemoteStatus, 1);

        RemoteDelete = Named(scope, "RemoteDelete", IconButton("IconTrash", "Delete", RemoteDelete_Click, 4));
        RemoteDelete.Classes.Add("danger");

        // Columns are receive 0, status 1 (star), home 2, new folder 3 and delete 4, the local
        // order turned around.
        var actions = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"),
            Margin = new Thickness(8, 0, 8, 4),
            Children =
            {
                receive,
                RemoteStatus,
                IconButton("⌂", "HomeFolder", RemoteHome_Click, 2),
                IconButton("+", "NewFolder", RemoteNewFolder_Click, 3, 18),
                RemoteDelete,
            }
        };
        Grid.SetRow(actions, 2);

        RemoteHName = Named(scope, "RemoteHName", new TextBlock());
        RemoteHDate = Named(scope, "RemoteHDate", new TextBlock());
        RemoteHSize = Named(scope, "RemoteHSize", new TextBlock());
        var headers = ColumnHeaders(RemoteHName, RemoteHDate, RemoteHSize, RemoteSort_Click);

        RemoteList = Named(scope, "RemoteList", new ListBox());
        FileList(RemoteList, RemoteList_DoubleTapped, Remote_SelectionChanged, BuildEntryRow);

        RemoteFoot = Named(scope, "RemoteFoot", new TextBlock { Margin = new Thickness(16, 4, 16, 8) });
        RemoteFoot.Classes.Add("status");
        Grid.SetRow(RemoteFoot, 5);

        return PaneBox(2, new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*,Auto"),
            Children = { header, nav, actions, headers, RemoteList, RemoteFoot }
        });
    }

    /// <summary>
    /// The queue pane has only three rows: the title with a clear-done button, a summary line, and
    /// the scrolling list in the star row.
    /// </summary>
    private Border BuildQueuePane(NameScope scope)
    {
        var title = new TextBlock { FontWeight = FontWeight.Bold, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        Localize(title, TextBlock.TextProperty, "Transfers");

        // The header's *,Auto columns push the clear-done icon button to the right of the title.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(14, 12, 10, 4),
            Children = { title, IconButton("IconBroom", "ClearDone", ClearDone_Click, 1) }
        };
        Grid.SetRow(header, 0);

        QueueSummary = Named(scope, "QueueSummary", new TextBlock { Margin = new Thickness(14, 0, 14, 8) });
        QueueSummary.Classes.Add("status");
        Grid.SetRow(QueueSummary, 1);

        // Wrapping lets the empty-queue message break across lines in the 300-pixel column instead
        // of being cut off.
        QueueEmpty = Named(scope, "QueueEmpty", new TextBlock { Margin = new Thickness(6), TextWrapping = TextWrapping.Wrap });
        QueueEmpty.Classes.Add("status");
        Localize(QueueEmpty, TextBlock.TextProperty, "NoTransfers");

        Queue = Named(scope, "Queue", new StackPanel { Spacing = 8, Children = { QueueEmpty } });

        var scroll = new ScrollViewer { Margin = new Thickness(8, 0, 8, 8), Content = Queue };
        Grid.SetRow(scroll, 2);

        return PaneBox(4, new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
            Children = { header, QueueSummary, scroll }
        });
    }

    /// <summary>
    /// Only the pane class is set here; the border, background, corners and clipping all come from
    /// the pane style.
    /// </summary>
    private static Border PaneBox(int column, Grid content)
    {
        var pane = new Border { Child = content };
        pane.Classes.Add("pane");
        Grid.SetColumn(pane, column);
        return pane;
    }

    /// <summary>
    /// The remote flag only adds the remote class, which swaps the badge's background through its
    /// style. The title is localized from titleKey, and the caller's subtitle gets the status
    /// class.
    /// </summary>
    private static Grid PaneHeader(string titleKey, TextBlock subtitle, bool remote)
    {
        // Width, height, corner radius and background come from the badge style; this code fixes
        // only the symbol and its colour.
        var badge = new Border
        {
            Child = new TextBlock
            {
                Text = "⊞",
                FontSize = 18,
                Foreground = new ImmutableSolidColorBrush(0xFF031022u),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        badge.Classes.Add("badge");
        if (remote)
            badge.Classes.Add("remote");

        var title = new TextBlock { FontWeight = FontWeight.Bold, FontSize = 13 };
        Localize(title, TextBlock.TextProperty, titleKey);
        subtitle.Classes.Add("status");

        var text = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 1,
            Children = { title, subtitle }
        };
        Grid.SetColumn(text, 2);

        // The header's Auto,10,* columns place the badge in column 0, a 10-pixel gap in column 1
        // and the title with subtitle in column 2.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,10,*"),
            Margin = new Thickness(12, 12, 12, 8),
            Children = { badge, text }
        };
        Grid.SetRow(header, 0);
        return header;
    }

    /// <summary>
    /// The crumbs box and the path text box share one grid cell in column 3, so only one should be
    /// visible at a time. The text box starts hidden, so the crumbs show first, and the caller's
    /// handlers receive presses on the crumbs and keys and focus loss on the text box.
    /// </summary>
    private static Grid PathBox(Border crumbsBox, StackPanel crumbs, TextBox path,
        EventHandler<PointerPressedEventArgs> crumbsPressed,
        EventHandler<KeyEventArgs> pathKeyDown,
        EventHandler<RoutedEventArgs> pathLostFocus)
    {
        crumbs.Orientation = Orientation.Horizontal;
        crumbs.VerticalAlignment = VerticalAlignment.Center;

        crumbsBox.Classes.Add("crumbs");
        // The hand cursor over the whole crumbs box marks it as clickable; its PointerPressed
        // handler gets presses anywhere inside it.
        crumbsBox.Cursor = new Cursor(StandardCursorType.Hand);
        crumbsBox.PointerPressed += crumbsPressed;
        // Long paths scroll sideways inside the box without a visible bar. Vertical scrolling is
        // disabled, so the crumbs are measured at the box's 32-pixel height.
        crumbsBox.Child = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = crumbs
        };

        path.Classes.Add("pathedit");
        path.IsVisible = false;
        path.KeyDown += pathKeyDown;
        path.LostFocus += pathLostFocus;

        var box = new Grid { Children = { crumbsBox, path } };
        Grid.SetColumn(box, 3);
        return box;
    }

    /// <summary>
    /// The search box is placed in column 6 of the navigation grid and starts hidden; the watermark
    /// goes through Localize like other text.
    /// </summary>
    private static TextBox SearchBox(TextBox search, EventHandler<TextChangedEventArgs> textChanged, EventHandler<KeyEventArgs> keyDown)
    {
        Grid.SetColumn(search, 6);
        search.Classes.Add("search");
        search.IsVisible = false;
        Localize(search, TextBox.WatermarkProperty, "Search");
        search.TextChanged += textChanged;
        search.KeyDown += keyDown;
        return search;
    }

    /// <summary>
    /// A font size is applied only when given, overriding the 15 set by the ic style for glyphs
    /// that draw larger or smaller. An "Icon…" key draws that shape from the app styles instead,
    /// for the symbols no font here has.
    /// </summary>
    private static Button IconButton(string glyph, string tipKey, EventHandler<RoutedEventArgs> click, int column, double? fontSize = null)
    {
        // A glyph starting with "Icon" is a resource key. For example "IconTrash" is looked up
        // with Res and drawn as a 16×16 Glyph. The as cast leaves Data null if the key is missing
        // or is not a Geometry. Any other glyph, such as "⟳", becomes plain text content styled by
        // the ic class.
        var button = new Button
        {
            Content = glyph.StartsWith("Icon", StringComparison.Ordinal)
                ? new Controls.Glyph { Data = Res(glyph) as Geometry, Width = 16, Height = 16 }
                : glyph,
        };
        Grid.SetColumn(button, column);
        button.Classes.Add("ic");
        // The pattern match skips the assignment when fontSize is null, so only buttons given a
        // size, such as the "+" buttons with 18, override the style's 15.
        if (fontSize is double size)
            button.FontSize = size;
        // The tooltip, not the glyph, carries the localized name of the action.
        Localize(button, ToolTip.TipProperty, tipKey);
        button.Click += click;
        return button;
    }

    private static Button TransferButton(string labelKey, string arrow, bool arrowFirst, EventHandler<RoutedEventArgs> click, int column)
    {
        var label = new TextBlock();
        Localize(label, TextBlock.TextProperty, labelKey);
        // The -2 top margin raises the larger 16-point arrow so it lines up with the label text.
        var glyph = new TextBlock { Text = arrow, FontSize = 16, Margin = new Thickness(0, -2, 0, 0) };

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The two calls add the glyph and label in opposite orders. With arrowFirst true the panel
        // holds arrow then label, as in "‹ Receive"; with false it holds label then arrow.
        content.Children.Add(arrowFirst ? glyph : label);
        content.Children.Add(arrowFirst ? label : glyph);

        var button = new Button { Content = content };
        Grid.SetColumn(button, column);
        button.Classes.Add("xfer");
        button.Click += click;
        return button;
    }

    /// <summary>
    /// The header labels get their localized text later, from Pane.RenderHeaders. The first grid
    /// column (26 pixels) is left empty to line up with a row's icon; sizes are right-aligned.
    /// </summary>
    private static Border ColumnHeaders(TextBlock name, TextBlock date, TextBlock size, EventHandler<RoutedEventArgs> sortClick)
    {
        // These English strings are only placeholders until the headers are localized elsewhere.
        name.Text = "Name";
        date.Text = "Modified";
        size.Text = "Size";
        size.TextAlignment = TextAlignment.Right;

        // Right-aligning the size button's content as well as the TextBlock keeps the label
        // against the right edge of the 90-pixel column.
        var sizeButton = HeaderButton("size", 3, size, sortClick);
        sizeButton.HorizontalContentAlignment = HorizontalAlignment.Right;

        // The grid's 26,*,150,90 columns are icon space 0, name 1, which grows, modified date 2
        // and size 3, matching the column numbers given to the header buttons.
        var headers = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 1),
            Padding = new Thickness(16, 0),
            Background = new ImmutableSolidColorBrush(0xFF080C15u),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("26,*,150,90"),
                Children =
                {
                    HeaderButton("name", 1, name, sortClick),
                    HeaderButton("date", 2, date, sortClick),
                    sizeButton,
                }
            }
        };
        // Res returns object, so the brush is set through the indexer; setting BorderBrush in the
        // initializer would need a cast to a brush type.
        headers[Border.BorderBrushProperty] = Res("LineBrush");
        Grid.SetRow(headers, 3);
        return headers;
    }

    /// <summary>
    /// The Tag ("name", "date" or "size") lets one sort handler per pane tell which header was
    /// clicked.
    /// </summary>
    private static Button HeaderButton(string tag, int column, TextBlock label, EventHandler<RoutedEventArgs> click)
    {
        var button = new Button { Tag = tag, Content = label };
        Grid.SetColumn(button, column);
        button.Classes.Add("colhead");
        button.Click += click;
        return button;
    }

    private static void FileList(ListBox list, EventHandler<TappedEventArgs> doubleTapped,
        EventHandler<SelectionChangedEventArgs> selectionChanged, Func<Control> buildRow)
    {
        Grid.SetRow(list, 4);
        list.Margin = new Thickness(0, 4);
        list.DoubleTapped += doubleTapped;
        list.SelectionChanged += selectionChanged;
        // The template is typed for FileRow, so it only builds rows for FileRow items. It ignores
        // both the item and the name-scope argument and calls buildRow for a new row each time, so
        // the row has to get its data from its DataContext, which the list sets to the item.
        list.ItemTemplate = new FuncDataTemplate<FileRow>((_, _) => buildRow());
    }

    /// <summary>
    /// Setting Name and registering in the scope are done together so a control can later be found
    /// by the same name. Each name must be used only once within the scope.
    /// </summary>
    private static T Named<T>(NameScope scope, string name, T control) where T : Control
    {
        control.Name = name;
        scope.Register(name, control);
        return control;
    }

    /// <summary>
    /// The lookup uses application-wide resources, not this control's, and yields null when there
    /// is no current application or the key is missing; setters and casts that use it must allow
    /// for null.
    /// </summary>
    private static object? Res(string key) => Application.Current?.FindResource(key);

    private static void Localize(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // The markup extension is called directly from code with a provider that supplies no
        // services. If it returns a binding, the property is bound to it; any other value is set
        // once and will not change later.
        var value = new TExtension(key).ProvideValue(NoServices.Instance);
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// A service provider that returns null for every service type, so that markup extensions can
    /// be evaluated in code without markup context; any extension given it must work with no
    /// services.
    /// </summary>
    internal sealed class NoServices : IServiceProvider
    {
        public static readonly NoServices Instance = new();

        public object? GetService(Type serviceType) => null;
    }
}
