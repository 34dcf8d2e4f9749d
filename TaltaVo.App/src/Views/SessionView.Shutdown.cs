/*
 * Builds the session view's right-rail tool tiles, copies the invitation, types the local
 * clipboard into the remote PC as keystrokes, and tears the session down. Tile clicks close the
 * tools flyout before running their action. Clipboard typing only runs in control mode while this
 * view holds the baton. Shutdown is guarded by the _closed flag and keeps a fixed order: it stops
 * timers and side windows, cancels pending work, and lifts any remote input block while the client
 * is still alive. It then disposes the file, paste and main clients, reading the relay session id
 * before the main client goes.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Skia;
using Avalonia.Threading;
using TaltaVo.App.Controls;
using TaltaVo.App.Localization;
using TaltaVo.Capture;
using TaltaVo.Core.Protocol;
using TaltaVo.Services;
using Colors = Avalonia.Media.Colors;

namespace TaltaVo.App.Views;

/// <summary>
/// The control surface for one connected PC session.
/// </summary>
public partial class SessionView : UserControl
{
    /// <summary>
    /// Builds one right-rail tile: a tinted icon, an optional count badge and a label.
    /// </summary>
    private Button MakeTile(string iconKey, string label, Action tap, string kind = "dim", bool filled = false, int badge = 0, bool enabled = true, IBrush? iconColor = null)
    {
        // The kind string picks the tile palette, and any value not matched here, including the
        // default "dim", gets the neutral palette.
        IBrush bg, border, defaultFg;
        switch (kind)
        {
            case "strong":
                // Relative coordinates make the gradient run from the top-left corner to the
                // bottom-right corner at whatever size the border is laid out.
                var strongBackground = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative) };
                strongBackground.GradientStops.Add(new GradientStop(Color.Parse("#471E7BFF"), 0));
                strongBackground.GradientStops.Add(new GradientStop(Color.Parse("#143FD4FF"), 1));
                bg = strongBackground; border = Br("#4D3FD4FF"); defaultFg = Br("#7FE3FF");
                break;
            case "red":
                bg = Br("#1AFF5F7A"); border = Br("#4DFF5F7A"); defaultFg = Br("#FF7A92");
                break;
            case "amber":
                bg = Br("#1AFFB224"); border = Br("#4DFFB224"); defaultFg = Br("#FFC65A");
                break;
            default:
                bg = Br("#1478AAFF"); border = Br("#2978AAFF"); defaultFg = Br("#B9C9E4");
                break;
        }

        var iconHost = new Panel { Width = 54, Height = 54, HorizontalAlignment = HorizontalAlignment.Center };
        // The icon geometry is looked up by resource key from this control's resource scope.
        var glyph = new Glyph
        {
            Data = (Geometry)this.FindResource(iconKey)!, Width = 22, Height = 22,
            Filled = filled, StrokeWidth = 1.9
        };
        // An explicit iconColor replaces the palette's foreground, and the colour is set as the
        // glyph's text foreground property.
        glyph.SetValue(TextElement.ForegroundProperty, iconColor ?? defaultFg);
        iconHost.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(17), Background = bg, BorderBrush = border, BorderThickness = new Thickness(1),
            Child = glyph
        });
        // The badge is added only for positive counts, and values above 99 are capped, so a count
        // of 120 shows "99+". The negative top and right margins push it 5 px past the icon's
        // corner.
        if (badge > 0)
        {
            // Count badge, top-right.
            iconHost.Children.Add(new Border
            {
                MinWidth = 18, Height = 18, CornerRadius = new CornerRadius(9),
                Background = Br("#FFB224"), Padding = new Thickness(4, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -5, -5, 0),
                Child = new TextBlock
                {
                    Text = badge > 99 ? "99+" : badge.ToString(),
                    FontSize = 10, FontWeight = FontWeight.ExtraBold,
                    Foreground = Br("#03060D"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            });
        }

        var stack = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(iconHost);
        stack.Children.Add(new TextBlock
        {
            Text = label, FontSize = 11, FontWeight = FontWeight.SemiBold,
            Foreground = Br("#DCE6F7"), HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        // Disabled tiles still get the tooltip, but their Click handler cannot fire.
        var btn = new Button { Classes = { "tile" }, Content = stack, IsEnabled = enabled };
        ToolTip.SetTip(btn, label);
        // The tools flyout is hidden first, then the tile's action runs.
        btn.Click += (_, _) => { ToolsButton.Flyout?.Hide(); tap(); };
        return btn;
    }

    /// <summary>Copies the invitation text to the local clipboard and hides the invite card.</summary>
    private async void Invite_Click(object? sender, RoutedEventArgs e)
    {
        await Safe.Guard(async () =>
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            // With no clipboard available, nothing is copied, but the card still hides and the
            // banner still shows.
            if (clipboard != null)
                await clipboard.SetTextAsync(string.Format(L10n.T("InviteText"), _name, _inviteCode));
            InviteCard.IsVisible = false;
            ShowBanner(L10n.T("InviteCopied"), "#2EE59D");
            RemoteImage.Focus();
        }, "invite: copy");
    }

    /// <summary>
    /// Types the local clipboard into the remote session as keystrokes — at most
    /// 10,000 characters, with a short pause every 64 keys.
    /// </summary>
    private async Task TypeClipboardText()
    {
        // Outside control mode this returns silently, and without the baton it shows a hint
        // instead.
        if (!_control) return;
        if (!HasBaton) { NoControlHint(); return; }

        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        var text = clipboard != null ? await clipboard.GetTextAsync() : null;
        if (string.IsNullOrEmpty(text))
        {
            ShowBanner(L10n.T("ClipboardEmpty"), "#FFB224");
            return;
        }
        // Longer text is cut to its first 10,000 characters, so a 12,500-character clipboard types
        // only 10,000.
        if (text.Length > 10000) text = text.Substring(0, 10000);

        // Each message is passed by reference to SendInput through this local helper.
        void Send(InputMessage message) => _client.SendInput(ref message);

        int typed = 0;
        foreach (char ch in text)
        {
            // Carriage returns are dropped, so a CRLF pair produces one Enter rather than two.
            if (ch == '\r') continue;
            if (ch == '\n')
            {
                // Line feeds and tabs are sent as key down and key up pairs for the Enter (0x0D)
                // and Tab (0x09) virtual keys rather than as characters.
                Send(InputMessage.KeyEvent(0x0D, true));
                Send(InputMessage.KeyEvent(0x0D, false));
            }
            else if (ch == '\t')
            {
                Send(InputMessage.KeyEvent(0x09, true));
                Send(InputMessage.KeyEvent(0x09, false));
            }
            else
            {
                Send(InputMessage.Char(ch));
            }
            // Every sent character advances the counter, and every 64th one adds a 15 ms pause. A
            // full 10,000 characters therefore adds 156 pauses, at least 2.34 seconds in total.
            if (++typed % 64 == 0) await Task.Delay(15);
        }

        // The reported count excludes the dropped carriage returns.
        AddSystemLine($"{L10n.T("TypedChars")} · {typed}");
        RemoteImage.Focus();
    }

    /// <summary>
    /// Tears the session down once: stops the timers, closes side windows, releases
    /// a remote input block, disposes the clients and may offer session notes.
    /// </summary>
    public async Task ShutdownAsync()
    {
        if (_closed) return;
        // The flag is set before the first await, so a second call made while teardown is still
        // running returns at once.
        _closed = true;

        // Exceptions from closing side windows are swallowed, so one failure cannot stop the
        // remaining steps.
        try { _speedTest?.Close(); } catch { }
        _statsTimer.Stop();
        _toolbarTimer.Stop();
        try { _filesWindow?.Close(); } catch { }
        _filesWindow = null;
        _playCts?.Cancel();
        _closing.Cancel();
        SaveThumbnail();
        // The remote input block is lifted here, before the client is disposed below.
        if (_blockInput)
        {
            try { _client.BlockRemoteInput(false); } catch { }
        }

        await _files.CloseAsync();
        if (_pasteClient != null)
        {
            try { await _pasteClient.DisposeAsync(); } catch { }
            _pasteClient = null;
        }

        // The relay session id is read before disposal because the notes window needs it
        // afterwards.
        var relaySessionId = _client.RelaySessionId;
        await _client.DisposeAsync();
        // Notes are offered only if the session actually connected and no recording path is set.
        // The duration is the elapsed UTC time since connecting.
        if (_connectedAt != default && _recordingPath == null)
            SessionNotesWindow.MaybeShow(_settings, relaySessionId, _name, DateTime.UtcNow - _connectedAt);
    }
}
