/*
 * Keeps the shared-session team state in step with the host's team messages. OnTeam takes each
 * member snapshot, announces who joined or left and any change of control, then refreshes the
 * badge, control pill and cursors through UpdateTeamUi. The team menu is rebuilt each time it
 * opens and sends ctlGive or ctlReq messages. Control requests from others appear in a card that
 * times out. Throttled pointer messages go out, and incoming ones become named cursor markers on a
 * canvas layer. Markers are dropped when hidden, when their member leaves, or when stale.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Interactivity;
using TaltaVo.App.Controls;
using TaltaVo.Services;
using TaltaVo.Core.Protocol;
using TaltaVo.App.Localization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TaltaVo.App.Views;

public partial class SessionView : UserControl
{
    private void OnTeam(SessionMessage m)
    {
        var hadBaton = HasBaton;
        // Names are captured before _members is replaced, so the old and new member lists can be
        // compared to find joins and leaves.
        var oldNames = _members.ToDictionary(x=>x.Pid, x=>x.Name);
        _teamKnown = true;
        _myPid = m.Index ?? 0;
        _controllerPid = m.Current ?? 0;
        _members = m.Members ?? new List<TeamMember>();
        // The first snapshot sets _teamInit without announcing anyone, so members already present
        // are not reported as just joined.
        if (_teamInit)
        {
            foreach (var mb in _members)
                if (mb.Pid != _myPid && !oldNames.ContainsKey(mb.Pid))
                    AddSystemLine(mb.Name + " " + L10n.T("JoinedSession"));
            foreach (var kv in oldNames)
                if (!_members.Any(x=>x.Pid == kv.Key)) { AddSystemLine(kv.Value + " " + L10n.T("LeftSession")); RemovePointer(kv.Key); }
        }
        _teamInit = true;
        // A change of control is only announced when someone else is present.
        if (hadBaton != HasBaton && _members.Count > 1)
        {
            AddSystemLine(HasBaton ? L10n.T("YouHaveControl") : NameOf(_controllerPid) + " " + L10n.T("HasControl"));
            if (HasBaton)
            {
                ShowBanner(L10n.T("YouHaveControl"), "#2EE59D");
                HidePointerForTeam();
            }
        }
        // a pending "let X take control" question from someone who just disconnected is moot
        if (_askPid != 0 && (!HasBaton || !_members.Any(x=>x.Pid == _askPid))) { AskCard.IsVisible = false; _askPid = 0; }
        UpdateTeamUi();
    }

    private void UpdateTeamUi()
    {
        var memberCount = _members.Count;
        TeamBadge.IsVisible = memberCount > 1;
        TeamBadgeText.Text = memberCount.ToString();
        TeamButton.Classes.Set("on", memberCount > 1);
        // The pill appears only when the team is known, others are present and we lack the baton.
        // It stays hidden while the ask card is showing.
        var watching = _teamKnown && memberCount > 1 && !HasBaton;
        ControlPill.IsVisible = watching && !AskCard.IsVisible;
        if (watching)
        {
            var ctl = _members.FirstOrDefault(x=>x.Pid == _controllerPid);
            // If the controller pid matches no member, for example 0, the pill reads "nobody has
            // control".
            ControlPillText.Text = ctl is not null ? (L10n.T("Watching") + " · " + ctl.Name + " " + L10n.T("HasControl")) : L10n.T("NobodyControl");
            ControlPillDot.Fill = new SolidColorBrush(Color.Parse(ctl?.Color ?? "#5E7290"));
        }
        UpdateMenuChecks();
        UpdateCursorVisuals();
    }

    /// <summary>
    /// The menu is cleared and rebuilt from the current team state on every opening.
    /// </summary>
    private void TeamMenu_Opening(object? sender, EventArgs e)
    {
        if (TeamButton.Flyout is not MenuFlyout mf) return;
        var items = mf.Items;
        items.Clear();
        if (!_teamKnown)
        {
            items.Add(new MenuItem { Header = L10n.T("TeamNeedsUpdate"), IsEnabled = false });
            return;
        }
        items.Add(new MenuItem { IsEnabled = false, Classes = { "member" }, Header = new TextBlock { Text = L10n.T("TeamInSession"), Classes = { "menuhead" }, Margin = new(0) } });
        var amController = HasBaton;
        foreach (var m in _members)
        {
            var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(new Ellipse { Width = 9, Height = 9, Fill = new SolidColorBrush(Color.Parse(m.Color)), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
            row.Children.Add(new TextBlock { Text = m.Name + (m.Pid == _myPid ? " (" + L10n.T("TeamYou") + ")" : ""), FontWeight = m.Pid == _myPid ? FontWeight.SemiBold : FontWeight.Normal, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
            if (m.Pid == _controllerPid)
                row.Children.Add(new Border { Background = new SolidColorBrush(Color.Parse("#262EE59D")), CornerRadius = new(999), Padding = new(7,1), Child = new TextBlock { Text = L10n.T("TeamInControl"), FontSize = 10.5, Foreground = new SolidColorBrush(Color.Parse("#2EE59D")) } });
            else if (amController && m.Pid != _myPid)
                row.Children.Add(new TextBlock { Text = "→ " + L10n.T("TeamGiveControl"), FontSize = 11, Foreground = new SolidColorBrush(Color.Parse("#4D9DFF")), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
            // A row is clickable only when we hold control and it belongs to another member who
            // does not have it. Clicking sends ctlGive with that row's pid.
            var mi = new MenuItem { Header = row, Classes = { "member" }, IsEnabled = amController && m.Pid != _myPid && m.Pid != _controllerPid };
            // The pid is copied into a local, so each click handler sends its own row's pid.
            var pid = m.Pid;
            mi.Click += (_, _) => _client.SendSession(new SessionMessage { T = "ctlGive", Index = pid });
            items.Add(mi);
        }
        items.Add(new Separator());
        if (!amController)
        {
            var req = new MenuItem { Header = L10n.T("RequestControl"), Icon = new Glyph { Data = (Avalonia.Media.Geometry)this.FindResource("IconHand") } };
            req.Click += RequestControl_Click;
            items.Add(req);
        }
        var others = _members.Where(x=>x.Pid != _myPid).ToList();
        if (amController && others.Count > 0)
        {
            var hand = new MenuItem { Header = L10n.T("HandOverLeave"), Icon = new Glyph { Data = (Avalonia.Media.Geometry)this.FindResource("IconHandover") } };
            foreach (var m in others)
            {
                var one = new MenuItem { Header = m.Name };
                var pid = m.Pid;
                one.Click += (_, _) => {
                    _client.SendSession(new SessionMessage { T = "ctlGive", Index = pid });
                    // After giving control away, this tab closes on a dispatcher timer 400 ms
                    // after the send.
                    DispatcherTimer.RunOnce(() => Safe.Invoke(()=>_shell.CloseSessionTab(this), "hand over: close tab"), TimeSpan.FromMilliseconds(400));
                };
                hand.Items.Add(one);
            }
            items.Add(hand);
        }
        var inv = new MenuItem { Header = L10n.T("InviteColleague"), Icon = new Glyph { Data = (Avalonia.Media.Geometry)this.FindResource("IconInvite") } };
        inv.Click += OnInvite;
        items.Add(inv);
    }

    private void RequestControl_Click(object? sender, RoutedEventArgs e)
    {
        _client.SendSession(new SessionMessage { T = "ctlReq" });
        // The request is always sent, but the banner naming the controller appears only when
        // someone else holds control.
        if (_controllerPid != 0 && _controllerPid != _myPid)
            ShowBanner(L10n.T("AskedControl") + " " + NameOf(_controllerPid) + "…", "#19D3FF");
    }

    private void NoControlHint()
    {
        var now = Environment.TickCount64;
        // This allows at most one hint per 4000 ms. After a hint at tick 10000, a call at 12500 is
        // ignored and one at 14000 shows again.
        if (now - _lastNoControlHintMs < 4000) return;
        _lastNoControlHintMs = now;
        ShowBanner(L10n.T("NoControlHint"), "#FFB224");
    }

    private void ShowAsk(int pid, string name)
    {
        // Only the current holder of the baton can answer a request.
        if (!HasBaton) return;   // a request that raced our handover is ignored
        _askPid = pid;
        AskText.Text = name + " " + L10n.T("AsksControl");
        AskCard.IsVisible = true;
        ControlPill.IsVisible = false;
        ShowToolbar();
        // After 30 seconds the card closes, but only if it still belongs to the same pid. A newer
        // request is not cleared by an older timer.
        DispatcherTimer.RunOnce(() => Safe.Invoke(() =>
        {
            if (_askPid == pid) { AskCard.IsVisible = false; _askPid = 0; UpdateTeamUi(); }
        }, "control request timeout"), TimeSpan.FromSeconds(30));
    }

    private void AskGive_Click(object? sender, RoutedEventArgs e)
    {
        // The card also closes when _askPid is 0, without sending anything.
        if (_askPid != 0) _client.SendSession(new SessionMessage { T = "ctlGive", Index = _askPid });
        AskCard.IsVisible = false; _askPid = 0;
    }
    private void AskKeep_Click(object? sender, RoutedEventArgs e)
    {
        if (_askPid != 0) _client.SendSession(new SessionMessage { T = "ctlDeny", Index = _askPid });
        AskCard.IsVisible = false; _askPid = 0;
        RemoteImage.Focus();
    }

    private void ShowInvite(string code)
    {
        // An 8-character code becomes the formatted target id followed by two 4-character groups,
        // for example "ABCD1234" becomes "<id> ABCD 1234". Codes of any other length are shown
        // unchanged.
        _inviteCode = code.Length == 8 ? ($"{LocalIdentity.Formatted(_targetId)} {code[..4]} {code[4..]}") : code;
        InviteCodeText.Text = _inviteCode;
        InviteCard.IsVisible = true;
    }

    private void InviteClose_Click(object? sender, RoutedEventArgs e) { InviteCard.IsVisible = false; RemoteImage.Focus(); }

    private async void InviteCopy_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var clip = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clip is not null) await clip.SetTextAsync(_inviteCode ?? "");
        }
        catch { }
        InviteCard.IsVisible = false;
        RemoteImage.Focus();
    }

    private void LowBw_Click(object? sender, RoutedEventArgs e)
    {
        // The setting is toggled, saved, and sent to the host. The pill is hidden here only when
        // the setting is switched off.
        _lowBwAuto = !_lowBwAuto;
        _settings.LowBwAuto = _lowBwAuto; SavePrefs();
        _client.SendSession(new SessionMessage { T = "lowBw", On = _lowBwAuto });
        if (!_lowBwAuto) LowBwPill.IsVisible = false;
        UpdateMenuChecks();
    }

    // ==================================================== live hints
    // Send OUR mouse position ~25/s while the host shows it, so colleagues can
    // see where we are pointing. Silent unless 2+ members.
    private void SendTeamPointer(int x, int y)
    {
        if (!_teamKnown || _members.Count < 2 || !_connected) return;
        var now = Environment.TickCount64;
        // The 40 ms gap caps sends at 25 per second. _ptrShown records that colleagues may be
        // seeing our pointer.
        if (now - _lastPtrSentMs < 40) return;
        _lastPtrSentMs = now;
        _ptrShown = true;
        _client.SendSession(new SessionMessage { T = "ptr", X = x, Y = y });
    }

    // When we gain the baton our own hint must disappear for everyone.
    private void HidePointerForTeam()
    {
        if (!_ptrShown || !_connected) return;
        _ptrShown = false;
        // The -1,-1 pair is the hide signal. OnTeamPointer drops a marker when x is negative.
        _client.SendSession(new SessionMessage { T = "ptr", X = -1, Y = -1 });
    }

    // ==================================================== live cursors
    // Colored, named cursors for every viewer on this session, painted on OUR
    // machine from the same coordinates we use for the real mouse. Our own
    // pointer is filtered out.
    private void OnTeamPointer(SessionMessage m)
    {
        if (m.Index is not int pid || pid == _myPid) return;
        // The marker is removed when coordinates are missing or negative, or when the message
        // names a display other than the one we are viewing.
        if (m.X is not int x || m.Y is not int y || x < 0 ||
            (m.Current is int pointerDisplay && pointerDisplay != _client.CurrentDisplay))
        {
            RemovePointer(pid);   // hidden
            return;
        }
        // Markers are built once per pid. Each is a colored arrow with a name tag in a panel that
        // is not hit-test visible, so mouse input still reaches the remote image.
        if (!_pointers.TryGetValue(pid, out var p))
        {
            var col = new SolidColorBrush(Color.Parse(ColorOf(pid)));
            var arrow = new Avalonia.Controls.Shapes.Path
            {
                Data = Avalonia.Media.Geometry.Parse("M0,0 L0,17 L4.6,12.6 L7.8,19.6 L10.6,18.4 L7.4,11.6 L13.4,11.6 Z"),
                Fill = col, Stroke = Brushes.White, StrokeThickness = 1.2,
            };
            var tag = new Border
            {
                Background = col, CornerRadius = new(6),
                Padding = new(6,1), Margin = new(12,16,0,0),
                Child = new TextBlock { Text = NameOf(pid), FontSize = 10.5, FontWeight = FontWeight.Bold, Foreground = Brushes.White },
            };
            var root = new Panel { IsHitTestVisible = false };
            root.Children.Add(arrow);
            root.Children.Add(tag);
            CursorLayer.Children.Add(root);
            // This is a placeholder tuple; only its marker is used. The entry is stored on the
            // next line.
            p = (root, x, y, 0);
        }
        // The coordinates and last-seen tick are stored so RepositionPointers can re-place the
        // marker and ExpirePointers can age it out.
        _pointers[pid] = (p.Marker, x, y, Environment.TickCount64);
        PlacePointer(p.Marker, x, y);
    }

    // Image-plane (source) coordinates -> layer pixels using the current zoom/pan.
    private void PlacePointer(Control el, int x, int y)
    {
        var b = RemoteImage.Bounds;
        var (scaleX, scaleY, offsetX, offsetY) = ViewTransform(b);
        // Left = bounds X + offsetX + x·scaleX. For example, with bounds X 0, offset 10 and scale
        // 0.5, source x 200 lands at 110.
        Canvas.SetLeft(el, b.X + offsetX + x * scaleX);
        Canvas.SetTop(el, b.Y + offsetY + y * scaleY);
        el.IsVisible = true;
    }

    // Re-anchor all cursors after zoom / display change / pan.
    private void RepositionPointers()
    {
        foreach (var p in _pointers.Values) PlacePointer(p.Marker, p.X, p.Y);
    }

    private void RemovePointer(int pid)
    {
        // Nothing happens for an unknown pid.
        if (_pointers.Remove(pid, out var p)) CursorLayer.Children.Remove(p.Marker);
    }

    private void ExpirePointers()
    {
        var now = Environment.TickCount64;
        // Markers not updated for more than 6000 ms are removed. Keys are copied to a list first,
        // because removing entries while enumerating the dictionary would throw.
        foreach (var pid in _pointers.Where(kv => now - kv.Value.Last > 6000)
                                     .Select(kv => kv.Key).ToList()) RemovePointer(pid);
    }

    private void End_Click(object? sender, RoutedEventArgs e) => _shell.CloseSessionTab(this);
}
