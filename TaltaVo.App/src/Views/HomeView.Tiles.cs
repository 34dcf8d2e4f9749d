using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using TaltaVo.App.Localization;
using TaltaVo.Services;

namespace TaltaVo.App.Views;

/// <summary>
/// Landing page: a group bar (all, your account devices, then your locations grouped), a search box,
/// and a tile grid of locations with a per-tile screenshot preview, online/offline, Connect / Send
/// files / Chat / Wake.
/// </summary>
public partial class HomeView : UserControl
{
    /// <summary>
    /// Rebuilds the whole bar on every change, so the "on" state of each button is always
    /// recomputed from _group; a group's click calls this again rather than toggling classes
    /// itself.
    /// </summary>
    private void RefreshGroups()
    {
        GroupBar.Children.Clear();
        // A location's group is its own (`group`) or one of its shared team tags — both count as baskets.
        var cats = S.Locations.Select(l => l.Group)
            .Concat(AccountSession.Devices.SelectMany(d => d.Tags ?? []))
            .Where(g => !string.IsNullOrWhiteSpace(g))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(g => g, StringComparer.OrdinalIgnoreCase).ToList();
        // If the selected group no longer exists (its last location was removed, its tag
        // dropped or the account's devices gone), fall back to "All" so the grid doesn't come up
        // empty with no button lit.
        if (!string.IsNullOrEmpty(_group) && !(_group == AccountGroup && AccountSession.Devices.Count > 0)
            && !cats.Contains(_group, StringComparer.OrdinalIgnoreCase)) _group = "";
        AddGroupButton("", $"{L10n.T("All")} · {AllLocations().Count}");
        if (AccountSession.Devices.Count > 0)
            AddGroupButton(AccountGroup, $"{L10n.T("MyDevices")} · {AccountSession.Devices.Count}");
        foreach (var c in cats) AddGroupButton(c, c);
    }

    private void AddGroupButton(string key, string label)
    {
        var b = new Button { Content = label, Classes = { "seg" } };
        b.Classes.Set("on", string.Equals(key, _group, StringComparison.OrdinalIgnoreCase));
        // Each click rebuilds both the bar and the grid; the button raising the event is discarded
        // by the rebuild, which is why the handler captures only the key.
        b.Click += (_, _) => { _group = key; RefreshGroups(); RefreshLocations(); };
        GroupBar.Children.Add(b);
    }

    private void Search_TextChanged(object? sender, TextChangedEventArgs e) => RefreshLocations();

    public void RefreshLocations()
    {
        Tiles.Children.Clear();
        var q = (SearchBox.Text ?? "").Trim();
        IEnumerable<SavedLocation> all = AllLocations();
        // The account filter is compared with ==, so AccountGroup must be a key that no real group
        // name can equal; otherwise a group with that name would be read as "My devices".
        if (_group == AccountGroup) all = all.Where(l => IsAccountDevice(l.Id));   // My devices only
        else if (_group.Length > 0) all = all.Where(l => string.Equals(l.Group, _group, StringComparison.OrdinalIgnoreCase) || HasTeamTag(l.Id, _group));
        // Search matches name, group or any team tag case-insensitively, but the ID match strips
        // spaces from the query and is case-sensitive, so a typed "123 456 789" still finds the ID
        // "123456789".
        if (q.Length > 0) all = all.Where(l => l.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
            || l.Id.Contains(q.Replace(" ", "")) || l.Group.Contains(q, StringComparison.OrdinalIgnoreCase)
            || (AccountSession.Device(l.Id)?.Tags ?? []).Any(t => t.Contains(q, StringComparison.OrdinalIgnoreCase)));

        // Online tiles sort first, then by the saved Order, then by name; the add tile is always
        // appended last, after every filtered tile.
        foreach (var l in all.OrderByDescending(l => IsOnline(l.Id)).ThenBy(l => l.Order).ThenBy(l => l.Name))
            Tiles.Children.Add(BuildTile(l));
        Tiles.Children.Add(BuildAddTile());
        RefreshRecents();
    }

    private static bool HasTeamTag(string id, string tag) => (AccountSession.Device(id)?.Tags ?? []).Contains(tag, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A location counts as online if either the local presence set or the account's device list
    /// says so; a device that isn't on the account relies on _online alone.
    /// </summary>
    private bool IsOnline(string id) => _online.Contains(id) || (AccountSession.Device(id)?.Online ?? false);

    private Control BuildTile(SavedLocation l)
    {
        var online = IsOnline(l.Id);
        var onAccount = IsAccountDevice(l.Id);
        var saved = IsSaved(l);   // false = seen in Recent only, shown on the fly — not part of any basket yet
        var card = new Border { Classes = { "tile" }, Margin = new Thickness(0, 0, 14, 14) };
        var layout = new Grid { RowDefinitions = new RowDefinitions("84,Auto") };
        // Shot area (dark band)
        var shot = new Border { Background = new SolidColorBrush(Color.Parse("#0A1324")), ClipToBounds = true };
        var img = new Image { Stretch = Stretch.UniformToFill, Opacity = online ? 1 : 0.35 };
        // A missing, locked or corrupt thumbnail leaves Source null, which makes the "no preview"
        // label show below instead of failing the tile.
        try { if (File.Exists(ThumbPath(l.Id))) img.Source = new Avalonia.Media.Imaging.Bitmap(ThumbPath(l.Id)); } catch { }
        var shotGrid = new Grid { Children = { img } };
        if (img.Source == null) shotGrid.Children.Add(new TextBlock { Text = L10n.T("NoPreviewYet"), Foreground = Dim, FontSize = 11, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        shotGrid.Children.Add(new Border { Background = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative), GradientStops = { new GradientStop(Color.Parse("#000E1626"), 0.5), new GradientStop(Color.Parse("#F20E1626"), 1) } } });
        if (onAccount)   // a device that's yours — show a clear tag on its preview so it's obvious at a glance
            shotGrid.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.Parse("#CC0F2142")), CornerRadius = new CornerRadius(6),
                BorderBrush = new SolidColorBrush(Color.Parse("#593FD4FF")), BorderThickness = new Thickness(1),
                Padding = new Thickness(7, 3), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom, Margin = new Thickness(10),
                Child = new TextBlock { Text = L10n.T("MyDeviceBadge"), FontSize = 10, FontWeight = FontWeight.Bold, LetterSpacing = 0.6, Foreground = new SolidColorBrush(Color.Parse("#7FE3FF")) }
            });
        if (!string.IsNullOrWhiteSpace(l.Group))
            shotGrid.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.Parse("#B304060B")), CornerRadius = new CornerRadius(6), Padding = new Thickness(7, 3),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top, Margin = new Thickness(10),
                Child = new TextBlock { Text = l.Group.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeight.Bold, LetterSpacing = 1, Foreground = Mute }
            });
        // Buttons appear on hover over the WHOLE tile (not just here under the chips) — see the handlers below.
        var canWake = !online && l.Macs.Count > 0;   // offline but has a MAC → waking it puts it back online
        // Files and chat are hidden while offline, leaving only this button, which then wakes
        // instead of connecting.
        var connectBtn = new Button { Content = online ? L10n.T("ConnectBtn") : (canWake ? L10n.T("WakeUp") : L10n.T("Wake")), Classes = { "tilebtn" } };
        if (online || canWake) connectBtn.Classes.Add("primary");
        if (canWake) ToolTip.SetTip(connectBtn, L10n.T("WakeUpHint"));
        // online is captured when the tile is built; a change in state takes effect only after the
        // grid is rebuilt.
        connectBtn.Click += async (_, _) => { if (online) await Connect(l); else await WakeAsync(l); };
        var filesBtn = new Button { Content = L10n.T("TransferBtn"), Classes = { "tilebtn", "primary" }, IsVisible = online };
        ToolTip.SetTip(filesBtn, L10n.T("FilesOnlyHint"));
        filesBtn.Click += (_, _) => OpenFiles(l);
        var hoverButtons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top, Margin = new Thickness(10), IsVisible = false };
        var chatBtn = new Button { Content = L10n.T("ChatBtn"), Classes = { "tilebtn", "primary" }, IsVisible = online };
        ToolTip.SetTip(chatBtn, L10n.T("ChatOnlyHint"));
        chatBtn.Click += (_, _) => OpenChat(l);
        hoverButtons.Children.Add(chatBtn);
        hoverButtons.Children.Add(filesBtn);
        hoverButtons.Children.Add(connectBtn);
        shotGrid.Children.Add(hoverButtons);
        shot.Child = shotGrid;
        layout.Children.Add(shot);
        // Bottom meta: title + ID + status — on a plain dark-navy strip, no gradient.
        var metaCol = new Avalonia.Controls.ColumnDefinitions("*,Auto");
        var meta = new Grid { ColumnDefinitions = metaCol, RowDefinitions = new RowDefinitions("Auto,Auto"), Margin = new Thickness(12, 9, 12, 10) };
        var titleTb   = new TextBlock { Text = l.Name, FontWeight = FontWeight.SemiBold, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis };
        var idTb      = new TextBlock { Text = LocalIdentity.Formatted(l.Id), FontFamily = (FontFamily)this.FindResource("MonoFont")!, FontSize = 12, Foreground = Mute, LetterSpacing = 1 };
        Grid.SetRow(idTb, 1);   // ID sits under the title
        var status = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        Grid.SetColumn(status, 1); Grid.SetRowSpan(status, 2);   // spans both rows, vertically centered
        status.Children.Add(new TextBlock { Text = online ? L10n.T("OnlineLower") : (l.LastConnected is { } lc ? $"{L10n.T("OfflineLower")} · {lc:MMM d}" : L10n.T("OfflineLower")), Foreground = Dim, FontSize = 11, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        status.Children.Add(new Avalonia.Controls.Shapes.Ellipse { Width = 8, Height = 8, Fill = online ? Green : Dim, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        meta.Children.Add(titleTb);
        meta.Children.Add(idTb);
        meta.Children.Add(status);
        Grid.SetRow(meta, 1);
        layout.Children.Add(meta);
        card.Child = layout;
        // Hover the whole tile (the card itself) → show its three action buttons; leave the tile → hide them.
        // (Per-TILE, not shared — each tile owns its own hoverButtons, whose click handlers were wired per location above.)
        card.PointerEntered   += (_, _) => hoverButtons.IsVisible = true;
        card.PointerExited    += (_, _) => hoverButtons.IsVisible = false;
        // Double-click anywhere on the tile connects to it (same as the Connect button).
        card.DoubleTapped += async (_, _) => await Connect(l);
        var menu = new MenuFlyout { Placement = PlacementMode.Pointer };   // right-click opens here, not on whichever side has room
        menu.Items.Add(MenuItem(L10n.T("ConnectBtn"), async () => await Connect(l)));
        menu.Items.Add(MenuItem(L10n.T("TransferFiles"), () => OpenFiles(l)));
        menu.Items.Add(MenuItem(L10n.T("ChatOnly"), () => OpenChat(l)));
        // The menu offers Wake by MAC alone, even on an online tile, unlike the tile button, which
        // wakes only when offline.
        if (l.Macs.Count > 0) menu.Items.Add(MenuItem(L10n.T("WakeUp"), async () => await WakeAsync(l)));
        // Unsaved tiles (seen in Recent only) get "Save" instead of Edit and have no Remove, since
        // there is no stored entry to change or delete.
        if (saved) menu.Items.Add(MenuItem(L10n.T("Edit"), async () => await EditAsync(l)));
        else menu.Items.Add(MenuItem(L10n.T("SaveToList"), () => SaveFoundOnline(l)));
        // If there is no top level or clipboard the copy is silently skipped; the ID is copied in
        // its formatted, spaced form.
        menu.Items.Add(MenuItem(L10n.T("CopyId"), async () => { var top = (Avalonia.Application.Current as App)?.TopLevel; var cb = top?.Clipboard; if (cb != null) await cb.SetTextAsync(LocalIdentity.Formatted(l.Id)) ; }));
        if (saved) { menu.Items.Add(new Separator()); menu.Items.Add(MenuItem(L10n.T("Remove"), async () => await RemoveAsync(l))); }
        card.ContextFlyout = menu;
        return card;
    }

    /// <summary>Sends the wake packet(s) for a location's MACs on the local network and, for a device on
    /// your account, also asks the relay to wake it.</summary>
    private async Task WakeAsync(SavedLocation l)
    {
        // The local wake packets are always sent first; sent is the count that went out, and 0
        // means none did, e.g. because the list held no usable MAC.
        var sent = await WakeOnLan.SendAsync(l.Macs);
        var name = l.Name.Length > 0 ? l.Name : LocalIdentity.Formatted(l.Id);
        bool remote = IsAccountDevice(l.Id);
        // Only account devices are tried through the relay; for others remote stays false and the
        // message depends only on the local send.
        if (remote) remote = await AccountSession.WakeViaRelayAsync(S.EffectiveRelayHost, S.EffectiveRelayPort, l.Id, l.Macs);
        // A relay success reports the remote message even when no local packet was sent; "failed"
        // appears only when both routes gave nothing.
        AddLog(remote ? string.Format(L10n.T("WakeSentRemote"), name) : (sent > 0 ? string.Format(L10n.T("WakeSent"), name) : L10n.T("WakeFailed")));
    }

    private static MenuItem MenuItem(string header, Action action)
    {
        var m = new MenuItem { Header = header };
        // Every menu action runs through Safe.Invoke tagged with its header, so one failing action
        // can't take down the view and the log shows which one it was.
        m.Click += (_, _) => Safe.Invoke(action, "menu: " + header);
        return m;
    }

    /// <summary>An async menu action is awaited under Safe.Guard, so a failure after its first await is logged too.</summary>
    private static MenuItem MenuItem(string header, Func<Task> action)
    {
        var m = new MenuItem { Header = header };
        m.Click += async (_, _) => await Safe.Guard(action, "menu: " + header);
        return m;
    }

    private Control BuildAddTile()
    {
        var card = new Border { Classes = { "tile", "add" }, Margin = new Thickness(0, 0, 14, 14), Height = 142 };
        var content = new StackPanel { Spacing = 6, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Children = { new TextBlock { Text = "+", FontSize = 28, Foreground = new SolidColorBrush(Color.Parse("#4D9DFF")), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center },
                new TextBlock { Text = L10n.T("AddLocationTitle"), Foreground = Dim, FontWeight = FontWeight.SemiBold, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center },
                new TextBlock { Text = L10n.T("AddLocationSub"), Foreground = Dim, FontSize = 11, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center } } };
        card.Child = content;
        // The add tile reacts to any pointer press, not just a left click, and passes a null
        // sender to the shared add handler.
        card.PointerPressed += (_, _) => Add_Click(null, new RoutedEventArgs());
        return card;
    }

    /// <summary>
    /// An empty auth token is passed on as null, so the shell treats "no saved token" the same way
    /// in chat, file and session opens.
    /// </summary>
    private void OpenChat(SavedLocation l) => _shell.OpenChat(l.Id, l.AuthToken.Length > 0 ? l.AuthToken : null, l.Name);

    private void OpenFiles(SavedLocation l) => _shell.OpenFiles(l.Id, l.AuthToken.Length > 0 ? l.AuthToken : null, l.Name);

    private async Task Connect(SavedLocation l)
    {
        await _shell.OpenSessionAsync(l.Id, l.AuthToken.Length > 0 ? l.AuthToken : null, l.Name);
    }
}
