using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using TaltaVo.App.Localization;

namespace TaltaVo.App.Views
{
    public partial class HomeView : global::Avalonia.Controls.UserControl
    {
        /// <summary>
        /// Each field is filled by InitializeComponent from the name scope using nameof, so a
        /// field's name must equal the string passed to Named when that control is built.
        /// </summary>
        private Ellipse MeDot = null!;
        private Border ServiceBanner = null!, LogPanel = null!;
        private Button ServiceBannerButton = null!, ProfileButton = null!, FilesButton = null!, ConnectButton = null!;
        private TextBox IdBox = null!, SearchBox = null!;
        private WrapPanel RecentPanel = null!, Tiles = null!;
        private StackPanel GroupBar = null!;
        private ItemsControl LogList = null!;
        private TextBlock MeStatus = null!, IdText = null!, MeSub = null!, ServiceBannerText = null!, PermAsk = null!,
            PermInput = null!, PermClip = null!, PermFiles = null!, ConnectHintText = null!, VersionText = null!,
            SharingText = null!, RelayLine = null!;

        /// <summary>Builds the layout in code and takes the named controls from its name scope.</summary>
        private void InitializeComponent()
        {
            BuildLayout(FilesView.NoServices.Instance, this);
            var scope = NameScope.GetNameScope(this)!;
            T N<T>(string name) where T : class => scope.Find<T>(name)!;
            MeDot = N<Ellipse>(nameof(MeDot));
            ServiceBanner = N<Border>(nameof(ServiceBanner));
            LogPanel = N<Border>(nameof(LogPanel));
            ServiceBannerButton = N<Button>(nameof(ServiceBannerButton));
            ProfileButton = N<Button>(nameof(ProfileButton));
            FilesButton = N<Button>(nameof(FilesButton));
            ConnectButton = N<Button>(nameof(ConnectButton));
            IdBox = N<TextBox>(nameof(IdBox));
            SearchBox = N<TextBox>(nameof(SearchBox));
            RecentPanel = N<WrapPanel>(nameof(RecentPanel));
            Tiles = N<WrapPanel>(nameof(Tiles));
            GroupBar = N<StackPanel>(nameof(GroupBar));
            LogList = N<ItemsControl>(nameof(LogList));
            MeStatus = N<TextBlock>(nameof(MeStatus));
            IdText = N<TextBlock>(nameof(IdText));
            MeSub = N<TextBlock>(nameof(MeSub));
            ServiceBannerText = N<TextBlock>(nameof(ServiceBannerText));
            PermAsk = N<TextBlock>(nameof(PermAsk));
            PermInput = N<TextBlock>(nameof(PermInput));
            PermClip = N<TextBlock>(nameof(PermClip));
            PermFiles = N<TextBlock>(nameof(PermFiles));
            ConnectHintText = N<TextBlock>(nameof(ConnectHintText));
            VersionText = N<TextBlock>(nameof(VersionText));
            SharingText = N<TextBlock>(nameof(SharingText));
            RelayLine = N<TextBlock>(nameof(RelayLine));
        }

        private static void BuildLayout(IServiceProvider services, HomeView view)
        {
            // One scope is shared by all builders, so each name passed to Named must be unique
            // across the whole view for the lookups in InitializeComponent to find the intended
            // control.
            var nameScope = new NameScope();

            // Styles go on the view itself, so they reach every control built below, including
            // tiles added to the panels later.
            AddStyles(view);

            var root = new Panel();
            view.Content = root;

            // The stream is disposed when this method returns, after the bitmap has been
            // constructed from it.
            using var background = AssetLoader.Open(new Uri("avares://TaltaVo/Assets/background.jpg"));
            // Children of the root panel stack in the order added: the dimmed photo, then the
            // darkening gradient, then the main grid on top. Both background layers have hit
            // testing off, so pointer input reaches the content.
            root.Children.Add(new Image
            {
                Source = new Bitmap(background),
                Stretch = Stretch.UniformToFill,
                Opacity = 0.3,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            });

            // The alpha byte of the stops rises from 0x59 through 0x99 to 0xF2, so the photo shows
            // most at the top and is nearly covered at the bottom.
            root.Children.Add(new Border
            {
                IsHitTestVisible = false,
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.FromUInt32(0x5904060Bu), 0),
                        new GradientStop(Color.FromUInt32(0x9904060Bu), 0.45),
                        new GradientStop(Color.FromUInt32(0xF204060Bu), 1)
                    }
                }
            });

            // Rows: the two cards size to their content, the saved locations take the remaining
            // height, and the footer sizes to its content.
            var main = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                Margin = new Thickness(26, 18, 26, 0)
            };
            root.Children.Add(main);

            // The 18-pixel middle column is only a gap; the two cards go in columns 0 and 2.
            var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,18,*") };
            Grid.SetRow(top, 0);
            main.Children.Add(top);

            top.Children.Add(BuildThisPcCard(services, view, nameScope));
            top.Children.Add(BuildRemotePcCard(services, view, nameScope));

            main.Children.Add(BuildSavedLocations(services, view, nameScope));
            main.Children.Add(BuildFooter(services, view, nameScope));

            // Every Named call in the builders above has registered into this scope by now. The
            // scope is attached to the view and then completed, and InitializeComponent reads it
            // back with NameScope.GetNameScope, so its lookups depend on this call having run.
            NameScope.SetNameScope(view, nameScope);
            nameScope.Complete();
        }

        private static void AddStyles(HomeView view)
        {
            var lineBrush = FindStaticResource(view, "LineBrush");

            view.Styles.Add(CreateStyle(x => x.OfType<Border>().Class("card"),
                (Border.BackgroundProperty, new ImmutableSolidColorBrush(0xD90C1424u)),
                (Border.BorderBrushProperty, lineBrush),
                (Border.BorderThicknessProperty, new Thickness(1)),
                (Border.CornerRadiusProperty, new CornerRadius(16)),
                (Decorator.PaddingProperty, new Thickness(22, 18, 22, 18))));

            view.Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("bigid"),
                (TextBlock.FontFamilyProperty, FindStaticResource(view, "MonoFont")),
                (TextBlock.FontSizeProperty, 44d),
                (TextBlock.FontWeightProperty, FontWeight.SemiBold),
                (TextBlock.LetterSpacingProperty, 3d),
                (TextBlock.ForegroundProperty, FindStaticResource(view, "FgBrush"))));

            view.Styles.Add(CreateStyle(x => x.OfType<Border>().Class("perm"),
                (Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFF070C16u)),
                (Border.BorderBrushProperty, lineBrush),
                (Border.BorderThicknessProperty, new Thickness(1)),
                (Border.CornerRadiusProperty, new CornerRadius(10)),
                (Decorator.PaddingProperty, new Thickness(10, 8, 10, 8))));

            // Shrinks every text block inside a perm cell, including the named value fields, so no
            // size has to be set on them one by one.
            view.Styles.Add(CreateStyle(x => x.OfType<Border>().Class("perm").Descendant().OfType<TextBlock>(),
                (TextBlock.FontSizeProperty, 11.5d)));

            view.Styles.Add(CreateStyle(x => x.OfType<Button>().Class("seg"),
                (TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                (TemplatedControl.PaddingProperty, new Thickness(12, 6, 12, 6)),
                (TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
                (TemplatedControl.FontSizeProperty, 12d),
                (TemplatedControl.ForegroundProperty, FindStaticResource(view, "MuteBrush"))));

            // Declared after the plain seg style, so for a button with both classes this
            // background and foreground take over.
            view.Styles.Add(CreateStyle(x => x.OfType<Button>().Class("seg").Class("on"),
                (TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF141F33u)),
                (TemplatedControl.ForegroundProperty, FindStaticResource(view, "FgBrush"))));

            // Every tile, the add tile included, is fixed at 272 pixels wide so the wrap panel
            // lines them up in even columns. Clipping keeps the preview image within the tile's
            // bounds.
            view.Styles.Add(CreateStyle(x => x.OfType<Border>().Class("tile"),
                (Border.BackgroundProperty, new ImmutableSolidColorBrush(0xE60E1626u)),
                (Border.BorderBrushProperty, lineBrush),
                (Border.BorderThicknessProperty, new Thickness(1)),
                (Border.CornerRadiusProperty, new CornerRadius(14)),
                (Decorator.PaddingProperty, new Thickness(0)),
                (Layoutable.WidthProperty, 272d),
                (Visual.ClipToBoundsProperty, true),
                (InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))));

            // The colon makes Class match the pointerover pseudo-class. This style follows the
            // base tile style, so its border colour wins while the pointer is over a tile.
            view.Styles.Add(CreateStyle(x => x.OfType<Border>().Class("tile").Class(":pointerover"),
                (Border.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF2E4A6Bu))));

            // Add tiles get a transparent background and always show the accent border colour,
            // hovered or not.
            view.Styles.Add(CreateStyle(x => x.OfType<Border>().Class("tile").Class("add"),
                (Border.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                (Border.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF2E4A6Bu))));

            view.Styles.Add(CreateStyle(x => x.OfType<Button>().Class("tilebtn"),
                (TemplatedControl.PaddingProperty, new Thickness(10, 5, 10, 5)),
                (TemplatedControl.FontSizeProperty, 12d),
                (TemplatedControl.CornerRadiusProperty, new CornerRadius(8))));

            view.Styles.Add(CreateStyle(x => x.OfType<Button>().Class("chip"),
                (TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF141F33u)),
                (TemplatedControl.BorderBrushProperty, lineBrush),
                (TemplatedControl.PaddingProperty, new Thickness(10, 6, 10, 6)),
                (TemplatedControl.FontSizeProperty, 12d),
                (TemplatedControl.FontWeightProperty, FontWeight.Normal),
                (TemplatedControl.CornerRadiusProperty, new CornerRadius(10))));
        }

        private static Border BuildThisPcCard(IServiceProvider services, HomeView view, NameScope nameScope)
        {
            // This local background overrides the one from the card style, because a local value
            // outranks a style setter. The card class still supplies the border, corners and
            // padding.
            var card = new Border
            {
                Background = new RadialGradientBrush
                {
                    Center = new RelativePoint(0.5, 0, RelativeUnit.Relative),
                    GradientOrigin = new RelativePoint(0.5, 0, RelativeUnit.Relative),
                    RadiusX = RelativeScalar.Parse("75%"),
                    RadiusY = RelativeScalar.Parse("75%"),
                    GradientStops =
                    {
                        new GradientStop(Color.FromUInt32(0x2A2F8BFFu), 0),
                        new GradientStop(Color.FromUInt32(0xD90C1424u), 1)
                    }
                }
            };
            card.Classes.Add("card");
            Grid.SetColumn(card, 0);

            var stack = new StackPanel { Spacing = 10 };
            card.Child = stack;

            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            stack.Children.Add(header);

            var title = new TextBlock { FontWeight = FontWeight.Bold, FontSize = 15, VerticalAlignment = VerticalAlignment.Center };
            SetLocalized(title, TextBlock.TextProperty, "ThisPcTitle", services);
            header.Children.Add(title);

            // A corner radius of 999 is far more than half the pill's height, so the ends come out
            // fully round whatever the text size.
            var statusPill = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF141F33u),
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(10, 4, 10, 4)
            };
            Grid.SetColumn(statusPill, 1);
            header.Children.Add(statusPill);

            var statusStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            statusPill.Child = statusStack;

            // The fill comes from a lookup that returns object?, so it is set through SetValue
            // rather than the typed property.
            var meDot = Named(new Ellipse { Width = 7, Height = 7, VerticalAlignment = VerticalAlignment.Center }, "MeDot", nameScope);
            meDot.SetValue(Shape.FillProperty, FindStaticResource(view, "DimBrush"));
            statusStack.Children.Add(meDot);

            // The ellipsis texts in this card are placeholders until the view writes real values
            // into the named controls.
            var meStatus = Named(new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold, Text = "…" }, "MeStatus", nameScope);
            meStatus.Classes.Add("mute");
            statusStack.Children.Add(meStatus);

            var idLabel = new TextBlock();
            idLabel.Classes.Add("lbl");
            SetLocalized(idLabel, TextBlock.TextProperty, "YourTaltaVoId", services);
            stack.Children.Add(idLabel);

            var idText = Named(new TextBlock { Text = "--- --- ---" }, "IdText", nameScope);
            idText.Classes.Add("bigid");
            stack.Children.Add(idText);

            var meSub = Named(new TextBlock { FontSize = 12.5, Text = "…" }, "MeSub", nameScope);
            meSub.Classes.Add("mute");
            stack.Children.Add(meSub);

            // Starts hidden and takes no space in the stack until made visible through the
            // ServiceBanner field.
            var serviceBanner = Named(new Border
            {
                IsVisible = false,
                Background = new ImmutableSolidColorBrush(0xFF2A1E0Bu),
                BorderBrush = new ImmutableSolidColorBrush(0x66FFB224u),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 9, 12, 9)
            }, "ServiceBanner", nameScope);
            stack.Children.Add(serviceBanner);

            var bannerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            serviceBanner.Child = bannerGrid;

            bannerGrid.Children.Add(new Ellipse
            {
                Width = 9,
                Height = 9,
                Fill = new ImmutableSolidColorBrush(0xFFFFB224u),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            });

            var bannerText = Named(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                Foreground = new ImmutableSolidColorBrush(0xFFFFE2B0u),
                VerticalAlignment = VerticalAlignment.Center
            }, "ServiceBannerText", nameScope);
            Grid.SetColumn(bannerText, 1);
            bannerGrid.Children.Add(bannerText);

            var bannerButton = Named(new Button
            {
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            }, "ServiceBannerButton", nameScope);
            Grid.SetColumn(bannerButton, 2);
            bannerButton.Classes.Add("primary");
            bannerButton.Click += view.ServiceBanner_Click;
            bannerGrid.Children.Add(bannerButton);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            stack.Children.Add(actions);

            var copyButton = new Button();
            copyButton.Classes.Add("primary");
            SetLocalized(copyButton, ContentControl.ContentProperty, "CopyId", services);
            copyButton.Click += view.CopyId_Click;
            actions.Children.Add(copyButton);

            var passwordButton = new Button();
            SetLocalized(passwordButton, ContentControl.ContentProperty, "ChangePassword", services);
            passwordButton.Click += view.Password_Click;
            actions.Children.Add(passwordButton);

            var profileButton = Named(new Button { Content = "…" }, "ProfileButton", nameScope);
            profileButton.Click += view.Settings_Click;
            actions.Children.Add(profileButton);

            // The four permission cells sit in the even columns 0, 2, 4 and 6, and the 8-pixel odd
            // columns are gaps, so AddPermission must be given an even column.
            var permissions = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*,8,*,8,*") };
            stack.Children.Add(permissions);

            AddPermission(permissions, 0, "AskBeforeControl", "PermAsk", services, nameScope);
            AddPermission(permissions, 2, "KeyboardMouse", "PermInput", services, nameScope);
            AddPermission(permissions, 4, "Clipboard", "PermClip", services, nameScope);
            AddPermission(permissions, 6, "FileTransfer", "PermFiles", services, nameScope);

            return card;
        }

        /// <summary>
        /// Adds one cell with a trimmed label from labelKey on the left and an empty named value on
        /// the right. The value is filled in later through the field of the same name.
        /// </summary>
        private static void AddPermission(Grid permissions, int column, string labelKey, string valueName, IServiceProvider services, NameScope nameScope)
        {
            var border = new Border();
            Grid.SetColumn(border, column);
            border.Classes.Add("perm");
            permissions.Children.Add(border);

            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            border.Child = grid;

            // The Auto value column takes its width first, so in a quarter-width cell the label
            // may run short and is trimmed with an ellipsis.
            var label = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            label.Classes.Add("mute");
            SetLocalized(label, TextBlock.TextProperty, labelKey, services);
            grid.Children.Add(label);

            var value = Named(new TextBlock { Margin = new Thickness(8, 0, 0, 0) }, valueName, nameScope);
            Grid.SetColumn(value, 1);
            value.Classes.Add("mono");
            grid.Children.Add(value);
        }

        private static Border BuildRemotePcCard(IServiceProvider services, HomeView view, NameScope nameScope)
        {
            var card = new Border();
            Grid.SetColumn(card, 2);
            card.Classes.Add("card");

            var stack = new StackPanel { Spacing = 10 };
            card.Child = stack;

            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            stack.Children.Add(header);

            var title = new TextBlock { FontWeight = FontWeight.Bold, FontSize = 15, VerticalAlignment = VerticalAlignment.Center };
            SetLocalized(title, TextBlock.TextProperty, "RemotePc", services);
            header.Children.Add(title);

            var hintPill = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF141F33u),
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(10, 4, 10, 4)
            };
            Grid.SetColumn(hintPill, 1);
            header.Children.Add(hintPill);

            var connectHint = Named(new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold }, "ConnectHintText", nameScope);
            connectHint.Classes.Add("mute");
            SetLocalized(connectHint, TextBlock.TextProperty, "EnterIdToConnect", services);
            hintPill.Child = connectHint;

            var idLabel = new TextBlock();
            idLabel.Classes.Add("lbl");
            SetLocalized(idLabel, TextBlock.TextProperty, "TaltaVoId", services);
            stack.Children.Add(idLabel);

            var inputBorder = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF060A12u),
                BorderBrush = new ImmutableSolidColorBrush(0xFF2E4A6Bu),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(6)
            };
            stack.Children.Add(inputBorder);

            // The ID box takes the spare width, and the Files and Connect buttons size to their
            // content on the right.
            var inputGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
            inputBorder.Child = inputGrid;

            // The surrounding border draws the frame, so the box itself has a transparent
            // background and no border.
            var idBox = Named(new TextBox
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                BorderThickness = new Thickness(0),
                FontSize = 24,
                LetterSpacing = 4,
                Watermark = "000 000 000",
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(12, 0, 12, 0)
            }, "IdBox", nameScope);
            idBox.SetValue(TemplatedControl.FontFamilyProperty, FindStaticResource(view, "MonoFont"));
            idBox.KeyDown += view.IdBox_KeyDown;
            idBox.TextChanged += view.IdBox_TextChanged;
            inputGrid.Children.Add(idBox);

            var filesButton = Named(new Button
            {
                Padding = new Thickness(16, 12, 16, 12),
                FontSize = 14,
                Margin = new Thickness(0, 0, 6, 0)
            }, "FilesButton", nameScope);
            Grid.SetColumn(filesButton, 1);
            filesButton.Classes.Add("ghost");
            SetLocalized(filesButton, ContentControl.ContentProperty, "FilesShort", services);
            SetLocalized(filesButton, ToolTip.TipProperty, "FilesOnlyHint", services);
            filesButton.Click += view.Files_Click;
            inputGrid.Children.Add(filesButton);

            var connectButton = Named(new Button
            {
                Padding = new Thickness(22, 12, 22, 12),
                FontSize = 14
            }, "ConnectButton", nameScope);
            Grid.SetColumn(connectButton, 2);
            connectButton.Classes.Add("primary");
            SetLocalized(connectButton, ContentControl.ContentProperty, "ConnectArrow", services);
            connectButton.Click += view.ConnectButton_Click;
            inputGrid.Children.Add(connectButton);

            var connectHint2 = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
            connectHint2.Classes.Add("mute");
            SetLocalized(connectHint2, TextBlock.TextProperty, "ConnectHint2", services);
            stack.Children.Add(connectHint2);

            var recentLabel = new TextBlock { Margin = new Thickness(0, 6, 0, 0) };
            recentLabel.Classes.Add("lbl");
            SetLocalized(recentLabel, TextBlock.TextProperty, "Recent", services);
            stack.Children.Add(recentLabel);

            stack.Children.Add(Named(new WrapPanel { Orientation = Orientation.Horizontal }, "RecentPanel", nameScope));

            return card;
        }

        private static Grid BuildSavedLocations(IServiceProvider services, HomeView view, NameScope nameScope)
        {
            var section = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                Margin = new Thickness(0, 14, 0, 0)
            };
            Grid.SetRow(section, 1);

            // Columns: title in 0 and group bar in 2. The star column 3 pushes the search box (4)
            // and the two buttons (6 and 8) to the right edge. Columns 1, 5 and 7 are fixed gaps.
            var toolbar = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,14,Auto,*,Auto,8,Auto,8,Auto") };
            section.Children.Add(toolbar);

            var title = new TextBlock { FontWeight = FontWeight.Bold, FontSize = 15, VerticalAlignment = VerticalAlignment.Center };
            SetLocalized(title, TextBlock.TextProperty, "SavedLocations", services);
            toolbar.Children.Add(title);

            var groupBorder = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF0B1220u),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(3)
            };
            groupBorder.SetValue(Border.BorderBrushProperty, FindStaticResource(view, "LineBrush"));
            Grid.SetColumn(groupBorder, 2);
            toolbar.Children.Add(groupBorder);

            groupBorder.Child = Named(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 }, "GroupBar", nameScope);

            var searchBox = Named(new TextBox { Width = 260 }, "SearchBox", nameScope);
            Grid.SetColumn(searchBox, 4);
            SetLocalized(searchBox, TextBox.WatermarkProperty, "SearchHint", services);
            searchBox.TextChanged += view.Search_TextChanged;
            toolbar.Children.Add(searchBox);

            var openRecording = new Button();
            Grid.SetColumn(openRecording, 6);
            openRecording.Classes.Add("ghost");
            SetLocalized(openRecording, ContentControl.ContentProperty, "OpenRecording", services);
            openRecording.Click += view.OpenRecording_Click;
            toolbar.Children.Add(openRecording);

            var addLocation = new Button();
            Grid.SetColumn(addLocation, 8);
            addLocation.Classes.Add("primary");
            addLocation.Classes.Add("ghost");
            SetLocalized(addLocation, ContentControl.ContentProperty, "AddLocation", services);
            addLocation.Click += view.Add_Click;
            toolbar.Children.Add(addLocation);

            // Only the tile area scrolls; the toolbar row above it stays in place.
            var scroller = new ScrollViewer
            {
                Margin = new Thickness(0, 12, 0, 0),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = Named(new WrapPanel { Orientation = Orientation.Horizontal }, "Tiles", nameScope)
            };
            Grid.SetRow(scroller, 1);
            section.Children.Add(scroller);

            return section;
        }

        private static StackPanel BuildFooter(IServiceProvider services, HomeView view, NameScope nameScope)
        {
            var footer = new StackPanel();
            Grid.SetRow(footer, 2);

            // Bordered on three sides with only the top corners rounded, so when shown it sits
            // directly on the status bar, whose top border closes it off. It starts hidden and has
            // a fixed 150-pixel height, so its list scrolls rather than growing the footer.
            var logPanel = Named(new Border
            {
                IsVisible = false,
                Background = new ImmutableSolidColorBrush(0xFF070B14u),
                BorderThickness = new Thickness(1, 1, 1, 0),
                CornerRadius = new CornerRadius(10, 10, 0, 0),
                Padding = new Thickness(12, 8, 12, 8),
                Height = 150
            }, "LogPanel", nameScope);
            logPanel.SetValue(Border.BorderBrushProperty, FindStaticResource(view, "LineBrush"));
            footer.Children.Add(logPanel);

            var logList = Named(new ItemsControl(), "LogList", nameScope);
            logList.ItemTemplate = MonoTextTemplate;
            logPanel.Child = new ScrollViewer { Content = logList };

            // The -26 horizontal margin cancels the 26-pixel side margins of the main grid, so the
            // top border line runs the full width. The matching 26 padding puts the status text
            // back in line with the cards above.
            var statusBar = new Border
            {
                Height = 34,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Margin = new Thickness(-26, 0, -26, 0),
                Padding = new Thickness(26, 0, 26, 0)
            };
            statusBar.SetValue(Border.BorderBrushProperty, FindStaticResource(view, "LineBrush"));
            footer.Children.Add(statusBar);

            // Version and sharing text sit in columns 0 and 2. The star column 3 pushes the relay
            // line, encryption label and log button (4, 6 and 8) to the right.
            var statusGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,18,Auto,*,Auto,18,Auto,18,Auto") };
            statusBar.Child = statusGrid;

            var versionText = Named(new TextBlock { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Text = "TaltaVo" }, "VersionText", nameScope);
            versionText.Classes.Add("mute");
            statusGrid.Children.Add(versionText);

            var sharingText = Named(new TextBlock { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Text = "" }, "SharingText", nameScope);
            Grid.SetColumn(sharingText, 2);
            sharingText.Classes.Add("mono");
            sharingText.Classes.Add("mute");
            statusGrid.Children.Add(sharingText);

            var relayLine = Named(new TextBlock { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Text = "" }, "RelayLine", nameScope);
            Grid.SetColumn(relayLine, 4);
            relayLine.Classes.Add("mute");
            statusGrid.Children.Add(relayLine);

            var encrypted = new TextBlock
            {
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new ImmutableSolidColorBrush(0xFF2EE59Du)
            };
            Grid.SetColumn(encrypted, 6);
            encrypted.Classes.Add("mute");
            SetLocalized(encrypted, TextBlock.TextProperty, "EncryptedTls", services);
            statusGrid.Children.Add(encrypted);

            var logButton = new Button { Padding = new Thickness(10, 3, 10, 3), FontSize = 11 };
            Grid.SetColumn(logButton, 8);
            logButton.Classes.Add("ghost");
            SetLocalized(logButton, ContentControl.ContentProperty, "Log", services);
            logButton.Click += view.ToggleLog_Click;
            statusGrid.Children.Add(logButton);

            return footer;
        }

        /// <summary>
        /// Each tuple becomes one setter, in the order given. Values go in as they are, so a null
        /// from FindStaticResource becomes a null setter value.
        /// </summary>
        private static Style CreateStyle(Func<Selector?, Selector> selector, params (AvaloniaProperty Property, object? Value)[] setters)
        {
            var style = new Style(selector);
            foreach (var (property, value) in setters)
                style.Setters.Add(new Setter(property, value));
            return style;
        }

        /// <summary>
        /// Sets Name and registers the element in the shared scope under the same string, then
        /// returns it so the call can wrap a constructor inline.
        /// </summary>
        private static T Named<T>(T element, string name, NameScope nameScope) where T : StyledElement
        {
            element.Name = name;
            nameScope.Register(name, element);
            return element;
        }

        /// <summary>
        /// The view's own resources are searched first and the application's second. When neither
        /// holds the key the result is null, and that null is what the style setter or SetValue
        /// receives.
        /// </summary>
        private static object? FindStaticResource(HomeView view, string key) =>
            view.TryFindResource(key, out var value) ? value : Application.Current?.FindResource(key);

        /// <summary>
        /// If the translation extension yields a binding, the property stays bound to it. Any other
        /// value is written once and does not change afterwards.
        /// </summary>
        private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider services)
        {
            var value = new TExtension(key).ProvideValue(services);
            if (value is IBinding binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
