/*
 * Handles the session toolbar, its menus and the touch-style Tools grid, and keeps each menu check
 * mark in step with the session's state. Most handlers change a field and send the matching
 * request through `_client`. The changed preference goes to `_settings` through `SavePrefs`, and
 * `UpdateMenuChecks` then redraws every check, tag and header from the fields. The Tools grid and
 * the display menu are rebuilt from scratch each time so they show current state. The file also
 * sends freehand drawing in chunks, runs the two-step code prompt, starts and stops recording and
 * hands control to another member.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TaltaVo.App.Controls;
using TaltaVo.App.Localization;
using SkiaSharp;
using TaltaVo.Capture;
using TaltaVo.Core.Protocol;
using Svc = TaltaVo.Services;
using Path = System.IO.Path;

namespace TaltaVo.App.Views;

public partial class SessionView : UserControl
{
    // ----- Chunked draw sending -----
    // Pending samples go out as one Draw frame. With keepLast the last point
    // stays pending, so the next frame continues from exactly that position.
    private void FlushDraw(bool keepLast)
    {
        // `_strokePoints` holds flat x,y pairs, so a count below 2 means no complete point is
        // pending.
        if (_strokePoints.Count < 2) return;  // not even one point → nothing to send
        // For example, pending [10,20,30,40] is sent as is, while pending [10,20] is sent as
        // [10,20,10,20] so the receiver still gets a segment it can draw.
        var send = _strokePoints.Count == 2
            ? new List<int> { _strokePoints[0], _strokePoints[1], _strokePoints[0], _strokePoints[1] }  // single point → zero-length segment
            : new List<int>(_strokePoints);
        _client.Draw(_strokeId, _penColor, 4, send);
        // Records when this chunk went out, so the caller can time the next flush.
        _lastDrawSend = Environment.TickCount64;
        // The last pair is read before `Clear`, because it is carried into the next chunk. With
        // [10,20,30,40] and keepLast, the pending list afterwards is [30,40].
        var lastX = _strokePoints[^2]; var lastY = _strokePoints[^1];
        _strokePoints.Clear();
        if (keepLast) { _strokePoints.Add(lastX); _strokePoints.Add(lastY); }  // carry the position
    }


    // ----- Two-step code: ask for the code -----
    private void AskCode(bool wrong)
    {
        // The banner is hidden so it does not sit beside the code prompt.
        Banner.IsVisible = false;
        CodeHint.Text = L10n.T(wrong ? "TwoStepAskWrong" : "TwoStepAskHint");
        CodeBox.Text = "";
        CodePanel.IsVisible = true;
        // Focus is posted at background priority so it runs after the panel has become visible. A
        // hidden control would not take focus.
        Dispatcher.UIThread.Post(() => CodeBox.Focus(), DispatcherPriority.Background);
    }

    private void CodeBox_KeyDown(object? sender, KeyEventArgs e)
    {
        // Enter and Escape call the button handlers directly, so the keyboard and mouse paths stay
        // the same, and the key is marked handled.
        if (e.Key == Key.Enter) { CodeOk_Click(sender, new RoutedEventArgs()); e.Handled = true; }
        else if (e.Key == Key.Escape) { CodeCancel_Click(sender, new RoutedEventArgs()); e.Handled = true; }
    }

    private void CodeOk_Click(object? sender, RoutedEventArgs e)
    {
        // Every non-digit is stripped before counting, so "123 456" or "123-456" becomes "123456".
        var code = new string((CodeBox.Text ?? "").Where(char.IsDigit).ToArray());
        // Anything other than exactly six digits keeps the panel open and shows a hint instead of
        // connecting.
        if (code.Length != 6) { CodeHint.Text = L10n.T("TwoStepSixDigits"); return; }
        // The code is combined with the stored proof, or with an empty string if none is held, and
        // a new connect attempt then uses it.
        _auth = PasswordProof.WithCode(_auth ?? "", code);
        CodePanel.IsVisible = false;
        Svc.Safe.Fire(ConnectAsync(), "connect with two-step code");
    }

    private void CodeCancel_Click(object? sender, RoutedEventArgs e)
    {
        CodePanel.IsVisible = false;
        // Cancelling leaves the session disconnected and offers a Retry through the banner.
        ShowBanner(L10n.T("TwoStepCancelled"), "#FF8A9A", L10n.T("Retry"));
    }

    private void Privacy_Click(object? sender, RoutedEventArgs e)
    {
        // Only the request is sent here, and `_privacy` is not changed.
        _client.SetPrivacy(!_privacy);   // takes effect on the host's OK
        // The check is reset to the current `_privacy` value, which undoes the automatic toggle of
        // the menu item until the host confirms.
        MenuPrivacy.IsChecked = _privacy;
    }

    private void BlockInput_Click(object? sender, RoutedEventArgs e)
    {
        // The local flag flips first, so the request, the check mark and the chat line all show
        // the same new state.
        _blockInput = !_blockInput;
        _client.BlockRemoteInput(_blockInput);
        UpdateMenuChecks();
        AddSystemLine(_blockInput ? L10n.T("RemoteInputBlocked") : L10n.T("RemoteInputReleased"));
    }

    private void Restart_Click(object? sender, RoutedEventArgs e)
    {
        // When `_hostService` is false, an extra note is added to the confirmation text.
        ConfirmText.Text = L10n.T("RestartRemoteHint") + (_hostService ? "" : " " + L10n.T("RestartNoService"));
        Confirm.IsVisible = true;
    }

    private void ConfirmNo_Click(object? sender, RoutedEventArgs e) => Confirm.IsVisible = false;

    private void ConfirmYes_Click(object? sender, RoutedEventArgs e)
    {
        Confirm.IsVisible = false;
        // The flag is set before the request goes out, so the session knows the coming disconnect
        // is an expected restart.
        _restartPending = true;
        _client.RestartRemote();
        ShowBanner(L10n.T("RestartSent"), "#FFB224", null);
    }

    private void Record_Click(object? sender, RoutedEventArgs e)
    {
        if (_client.IsRecording)
        {
            // The path is read before stopping, so the saved location can still be shown
            // afterwards.
            var p = _client.RecordingPath;
            _client.StopRecording();
            ShowBanner(L10n.T("RecordingSaved") + " " + p, "#8DE8BE", null);
            AddSystemLine(L10n.T("RecordingSaved") + " " + p);
        }
        else
        {
            StartRecording();
        }
        UpdateMenuChecks();
    }

    private void StartRecording()
    {
        try
        {
            // Splitting on invalid file-name characters and joining the pieces removes them, so
            // "A/B" becomes "AB".
            var safeName = string.Concat(_name.Split(Path.GetInvalidFileNameChars()));
            // The time uses dots instead of colons, which Windows file names do not allow. Each
            // recording gets a separate file down to the second.
            var path = Path.Combine(_settings.EffectiveRecordingDir,
                $"{safeName} {DateTime.Now:yyyy-MM-dd HH.mm.ss}.hlxrec");
            _client.StartRecording(path);
            AddSystemLine(L10n.T("RecordingStarted") + " → " + path);
            ShowBanner(L10n.T("RecordingStarted") + " → " + Path.GetDirectoryName(path), "#8DE8BE", null);
        }
        catch (Exception ex) { ShowBanner("Recording: " + ex.Message, "#FF8A9A", null); }
        // The check marks update in both cases, so a failed start still shows "not recording".
        UpdateMenuChecks();
    }

    // ----- The Tools popup, opened as a big touch grid -----
    private void ToolsFlyout_Opening(object? sender, EventArgs e)
    {
        // The grid is built fresh on every opening, so labels, badges, tints and enabled states
        // match the moment the popup opens.
        var cols = new UniformGrid { Columns = 4, Width = 380 };
        var none = new RoutedEventArgs();
        // Nearly every tile is disabled while disconnected. The zoom tile at the end is the only
        // one always enabled.
        bool on = _connected;
        Button Add(string icon, string text, Action act, string style, int badge = 0,
                 bool enabled = true, IBrush? tint = null)
        {
            var b = MakeTile(icon, text, act, style, badge: badge, enabled: enabled, iconColor: tint);
            cols.Children.Add(b);
            return b;
        }

        // This tile gets an empty action, and its real click handler is attached later through the
        // returned button.
        var keys = Add("IconKeyboard", L10n.T("TileKeyboard"), () => { }, "strong", enabled: on && _control);
        Add("IconLock", L10n.T("TileCad"), () => ShowCadMenu(), "strong", enabled: on && _control);
        Add("IconTransferPcs", L10n.T("TileTransfer"), () => OpenTransfer(), "strong", enabled: on);
        Add("IconBubble", L10n.T("TileChatTeam"), () => OpenChatPanel(), "strong", badge: _unreadChat, enabled: on);
        Add("IconTextScan", L10n.T("TileCopyText"), CopyTextTile, "dim", enabled: on);
        Add("IconPulse", L10n.T("TileHealth"), () => OpenHealth(), "dim", enabled: on);
        Add("IconTerminal", L10n.T("TileTerminal"), () => OpenTerminal(), "dim", enabled: on);
        Add("IconRecordRing", _client.IsRecording ? L10n.T("TileStopRecord") : L10n.T("TileRecord"), () => Record_Click(this, none), "red", enabled: on);
        // Enabled only while `_recordingPath` is null.
        Add("IconPulse", L10n.T("TileSpeedTest"), OpenSpeedTest, "dim", enabled: on && _recordingPath == null);
        // Optional tiles appear only when the matching toolbar menu item is enabled or visible, so
        // the grid offers no more than the menus do.
        if (MenuRestart.IsEnabled) Add("IconRestart", L10n.T("TileRestart"), () => Restart_Click(this, none), "amber", enabled: on && _control);
        if (MenuBlockInput.IsEnabled) Add("IconBlock", L10n.T("TileBlock"), () => BlockInput_Click(this, none), "dim", enabled: on && _control, tint: _blockInput ? Br("#3FD4FF") : null);
        if (_client.VoiceAvailable) Add("IconMic", L10n.T(_client.Talking ? "TileTalkOn" : "TileTalk"), ToggleTalk, "dim", enabled: on, tint: _client.Talking ? Br("#2EE59D") : null);
        if (MenuDraw.IsVisible) Add("IconPen", L10n.T("TileDraw"), StartDraw, "dim", enabled: on, tint: DrawLayer.IsVisible ? Br("#FFB066") : null);
        if (MenuPrivacy.IsVisible) Add("IconEyeOff", L10n.T("TilePrivacy"), () => Privacy_Click(this, none), "dim", enabled: on && _control, tint: _privacy ? Br("#3FD4FF") : null);
        if (_client.Displays.Count > 1)
        {
            // The target display is worked out once, at opening. With 3 displays and display 2
            // current, next is 0 and the label shows "1".
            int next = (_client.CurrentDisplay + 1) % _client.Displays.Count;
            Add("IconScreens", string.Format(L10n.T("TileScreen"), next + 1), () => _client.SwitchDisplay(next), "dim", enabled: on);
        }
        // Built with `MakeTile` directly instead of `Add`, so the button can be kept and given its
        // click handler at the end.
        var handOver = MakeTile("IconHandOverTile", L10n.T("TileHandOver"), () => { }, "dim", enabled: on);
        cols.Children.Add(handOver);
        if (MenuSound.IsVisible)
        { bool soundOn = _client.SoundOn; Add(soundOn ? "IconSound" : "IconMute", L10n.T(soundOn ? "TileSoundOn" : "TileSoundOff"), () => Sound_Click(this, none), "dim", enabled: on, tint: soundOn ? Br("#3FD4FF") : null); }
        // Unlike the Scale menu, this tile leaves _stretch as it was.
        Add("IconZoom", _fit ? L10n.T("TileOneToOne") : L10n.T("TileFit"), () => { _fit = !_fit; _settings.ViewScale = _fit ? "fit" : "1:1"; SavePrefs(); ApplyViewMode(); }, "dim", enabled: true);

        // Both buttons were built with empty actions, and their real handlers are attached here.
        keys.Click += (_, _) => ShowKeysMenu();
        handOver.Click += (_, _) => HandOverTile();
        ToolsPanel.Child = cols;
    }

    // Keyboard keys as touch buttons.
    private void ShowKeysMenu()
    {
        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };

        // Each key item shares one icon, and it is enabled only when this view has control and
        // holds the baton. `SendCombo` receives the listed key codes in order.
        void Key(string name, ushort[] keys) => menu.Items.Add(Item(L10n.T(name),
            new PathIcon { Data = this.FindResource("IconWindows") as Geometry },
            () => SendCombo(keys), _control && HasBaton));

        Key("KeyWin", new ushort[] { 0x5B });
        Key("KeyStart", new ushort[] { 0xA2, 0x1B });
        Key("KeyAltTab", new ushort[] { 0xA4, 0x09 });
        Key("KeyAltF4", new ushort[] { 0xA4, 0x73 });
        Key("KeyTaskMgr", new ushort[] { 0xA2, 0xA0, 0x1B });
        Key("KeyPrtScn", new ushort[] { 0x2C });
        menu.Items.Add(new Separator());
        var paste = new MenuItem { Header = L10n.T("TypeClipboard") };
        paste.Icon = new Controls.Glyph { Data = this.FindResource("IconPaste") as Geometry };
        paste.IsEnabled = _control && HasBaton;
        paste.Click += TypeClipboard_Click;
        menu.Items.Add(paste);
        menu.ShowAt(ToolsButton);
    }

    /// <summary>
    /// Turns a plain action into a menu item whose click runs it, with the enabled state fixed when
    /// the item is built.
    /// </summary>
    private static MenuItem Item(string header, Control icon, Action click, bool enabled)
    {
        var item = new MenuItem { Header = header, Icon = icon, IsEnabled = enabled };
        item.Click += (_, _) => click();
        return item;
    }

    /// <summary>The secure-attention keys as a menu: Ctrl+Alt+Del and locking the remote PC.</summary>
    private void ShowCadMenu()
    {
        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        // Both entries share one enabled state: control plus the baton.
        var ok = _control && HasBaton;
        menu.Items.Add(Item(L10n.T("TileCad"), new Controls.Glyph { Data = this.FindResource("IconKeyboard") as Geometry },
            () => Cad_Click(this, new RoutedEventArgs()), ok));
        menu.Items.Add(Item(L10n.T("LockRemote"), new Controls.Glyph { Data = this.FindResource("IconLock") as Geometry },
            () => Lock_Click(this, new RoutedEventArgs()), ok));
        menu.ShowAt(ToolsButton);
    }

    private void OpenTransfer() => OpenFiles();
    /// <summary>
    /// These openers only toggle a dock when it is not already showing, so pressing a tile twice
    /// does not close the dock.
    /// </summary>
    private void OpenChatPanel() { if (_dock != "chat") ToggleDock("chat"); }
    private void OpenHealth() => ShowHealth(true);
    private void OpenTerminal() { if (_dock != "term") Terminal_Click(this, new RoutedEventArgs()); }
    private void TypeClipboard_Click(object? sender, RoutedEventArgs e) => TypeClipboard();

    // Hand the remote control to another member of this session, then close
    // this session's tab.
    private void HandOverTile()
    {
        // Every member except this client is a candidate.
        var others = _members.Where(x => x.Pid != _myPid).ToList();
        // With no known team, or nobody else present, the team flyout is opened so the user can
        // see who is in the session.
        if (!_teamKnown || others.Count == 0)
        { ShowBanner(L10n.T("HandOverNobody"), "#FFB224", null); TeamButton.Flyout?.ShowAt(TeamButton); return; }
        // The baton lives with whoever controls the session. A member who only
        // watches has no baton — the host would refuse — so say so rather than
        // do nothing.
        if (!HasBaton) { ShowBanner(L10n.T("HandOverNeedControl"), "#FFB224", null); return; }

        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        menu.Items.Add(new MenuItem
        {
            Header = new TextBlock { Text = L10n.T("HandOverLeave"), Classes = { "menuhead" }, Margin = new Thickness(0) },
            IsEnabled = false,
            Classes = { "member" },
        });
        foreach (var m in others)
        {
            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // Each member's colour string is parsed into the dot shown beside their name.
            header.Children.Add(new Ellipse { Width = 9, Height = 9, Fill = new SolidColorBrush(Color.Parse(m.Color)), VerticalAlignment = VerticalAlignment.Center });
            header.Children.Add(new TextBlock { Text = m.Name, VerticalAlignment = VerticalAlignment.Center });
            var item = new MenuItem { Header = header, Classes = { "member" } };
            // Only the pid is captured, so the click sends the id of the member chosen.
            int pid = m.Pid;
            item.Click += (_, _) =>
            {
                // Control goes to the chosen member by pid.
                _client.SendSession(new SessionMessage { T = "ctlGive", Index = pid });
                // The tab closes after 400 ms, which gives the hand-over message time to go out.
                // `Svc.Safe.Invoke` handles any failure while closing.
                DispatcherTimer.RunOnce(() =>
                    Svc.Safe.Invoke(() => _shell.CloseSessionTab(this), "hand over: close tab"),
                    TimeSpan.FromMilliseconds(400));
            };
            menu.Items.Add(item);
        }
        menu.ShowAt(ToolsButton);
    }

    // The copy-from-screen flow: try the host OCR fast path, else capture locally,
    // then open the picker window for the chosen display.
    private void CopyTextTile()
    {
        // With a local decoder, on Windows and with text recognition present, the existing Copy
        // Text handler is reused.
        if (_decoder != null && OperatingSystem.IsWindows() && Capture.TextRecognition.Available)
        { CopyText_Click(this, new RoutedEventArgs()); return; }  // reuse the fast path + fallback.

        // Fallback: the host must produce the image (it has the real screen).
        if (!_control || !HasBaton) { NoControlHint(); return; }
        var client = _client;
        // Clipboard sync is turned on if needed, since the image comes back through the clipboard
        // channel.
        if (!client.Clipboard.Enabled) { client.Clipboard.Enabled = true; UpdateMenuChecks(); }
        // `got` ensures only the first image starts a picker, even if several clipboard messages
        // arrive.
        bool got = false;
        Action<string>? onClip = null;
        onClip = s =>
        {
            // Text and other non-image clipboard content is ignored while waiting.
            if (!s.StartsWith("data:image/") || got) return;
            got = true;
            // The handler removes itself after the first image.
            client.ClipboardReceived -= onClip;
            Dispatcher.UIThread.Post(() =>
            {
                // The data URL is split at its first comma, and the Base64 part after it is
                // decoded. Bad data ends quietly without opening a window.
                var raw = s.Split(',')[1];
                byte[] bytes;
                try { bytes = Convert.FromBase64String(raw); } catch { return; }
                var picker = new CopyTextWindow(bytes);
                picker.Show(_shell);
            });
        };
        client.ClipboardReceived += onClip;
        // The key combo is sent to the remote computer, whose reply is expected as a clipboard
        // image.
        SendCombo(new ushort[] { 0xA2, 0x43 });
        ShowBanner(L10n.T("CopyingText"), "#19D3FF", null);
        // If no image arrives within 3 seconds, the handler is removed, so a late clipboard
        // message opens nothing.
        DispatcherTimer.RunOnce(() => client.ClipboardReceived -= onClip!,
            TimeSpan.FromSeconds(3));
        // Focus returns to the remote image so keyboard input goes back to the session.
        RemoteImage.Focus();
    }

    private void RebuildDisplayMenu()
    {
        if (DisplayButton.Flyout is not MenuFlyout menu) return;
        // Only the items from the previous build are removed, and the fixed entries of the menu
        // stay.
        foreach (var old in _displayItems) menu.Items.Remove(old);
        _displayItems.Clear();
        // Insert right after the "Monitors" header.
        var sep = menu.Items.OfType<Separator>().FirstOrDefault();
        // Display items go in at the first separator's position, or at the top if there is none.
        int insertAt = sep is not null ? menu.Items.IndexOf(sep) : 0;
        foreach (var d in _client.Displays)
        {
            var item = new MenuItem
            {
                Header = $"{d.Name} · {d.Width}×{d.Height}" + (d.Primary ? " · " + L10n.T("PrimaryLower") : ""),
                Tag = d.Index,
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = d.Index == _client.CurrentDisplay,
            };
            item.Click += (_, _) =>
            {
                // Clicking the display that is already current does nothing.
                if (item.Tag is int idx && idx != _client.CurrentDisplay)
                {
                    _client.SwitchDisplay(idx);
                    AddSystemLine(L10n.T("SwitchingTo") + " " + d.Name);
                }
            };
            // Incrementing `insertAt` keeps the displays in the same order as `_client.Displays`.
            menu.Items.Insert(insertAt++, item);
            _displayItems.Add(item);
        }
        // The separator shows only when at least one display item exists.
        if (sep is not null) sep.IsVisible = _displayItems.Count > 0;
    }

    private void Quality_Click(object? sender, RoutedEventArgs e)
    {
        // The quality comes from the item's string Tag. Items without a numeric tag are ignored.
        // `UpdateMenuChecks` maps 1 to Reaction, 0 to Balanced and 2 to Exact.
        if (sender is MenuItem item && item.Tag is string tag && int.TryParse(tag, out var q))
        {
            _quality = q;
            _client.SetQuality(q);
            _settings.ViewQuality = q;
            SavePrefs();
            UpdateMenuChecks();
        }
    }

    /// <summary>
    /// The three scale modes are the combinations 1:1 (`_fit` false), fit (`_fit` true, `_stretch`
    /// false) and stretch (both true). Stretch is never set without fit.
    /// </summary>
    private void Scale11_Click(object? sender, RoutedEventArgs e)
    { _fit = false; _stretch = false; _settings.ViewScale = "1:1"; SavePrefs(); ApplyViewMode(); }
    private void ScaleFit_Click(object? sender, RoutedEventArgs e)
    { _fit = true; _stretch = false; _settings.ViewScale = "fit"; SavePrefs(); ApplyViewMode(); }
    private void ScaleStretch_Click(object? sender, RoutedEventArgs e)
    { _fit = true; _stretch = true; _settings.ViewScale = "stretch"; SavePrefs(); ApplyViewMode(); }

    private void ToggleStats_Click(object? sender, RoutedEventArgs e)
    { _statsVisible = !_statsVisible; StatsPill.IsVisible = _statsVisible; _settings.ShowStats = _statsVisible; SavePrefs(); UpdateMenuChecks(); }

    /// <summary>
    /// A failed save is discarded, and the setting in memory still applies for this session.
    /// </summary>
    private void SavePrefs() { try { _settings.Save(); } catch { } }

    private void Fullscreen_Click(object? sender, RoutedEventArgs e)
    { _shell.ToggleFullscreen(); UpdateMenuChecks(); }

    private void PinToolbar_Click(object? sender, RoutedEventArgs e)
    { _toolbarPinned = !_toolbarPinned; _settings.PinToolbar = _toolbarPinned; SavePrefs(); Toolbar.IsVisible = true; UpdateMenuChecks(); }

    private void Control_Click(object? sender, RoutedEventArgs e)
    { _control = sender == MenuControl; UpdateMenuChecks(); UpdateCursorVisuals(); }

    private void ReverseWheel_Click(object? sender, RoutedEventArgs e)
    { _reverseWheel = !_reverseWheel; UpdateMenuChecks(); }

    private void SwapButtons_Click(object? sender, RoutedEventArgs e)
    { _swapButtons = !_swapButtons; UpdateMenuChecks(); }

    private void TypeChars_Click(object? sender, RoutedEventArgs e)
    {
        // Release held keys first, so no modifier stays pressed on the remote
        // computer, and restart the count of keys that produced no text.
        ReleaseRemoteKeys();
        _typeChars = !_typeChars;
        _charKeysWithoutText = 0;
        _settings.TypeCharacters = _typeChars; SavePrefs();
        UpdateMenuChecks();
    }

    private void Clipboard_Click(object? sender, RoutedEventArgs e)
    { _client.Clipboard.Enabled = !_client.Clipboard.Enabled; UpdateMenuChecks(); }

    private void Sound_Click(object? sender, RoutedEventArgs e)
    {
        // The wanted state is the opposite of the client's current sound state, not of the saved
        // setting.
        bool wanted = !_client.SoundOn;
        if (!_client.SetSound(wanted))
        {
            ShowBanner(L10n.T("SoundUnavailable"), "#FFB224", null);
            // If the client refuses to play sound, the setting is stored as off, so the saved
            // preference matches what actually happens.
            wanted = false;
        }
        _settings.PlaySound = wanted;
        SavePrefs();
        UpdateMenuChecks();
    }

    private void UpdateMenuChecks()
    {
        // Every check, class and header is set again from the fields on each call, so any handler
        // can call this after its change without tracking which items changed.
        MenuScale11.IsChecked = !_fit;
        MenuScaleFit.IsChecked = _fit && !_stretch;
        MenuScaleStretch.IsChecked = _fit && _stretch;
        MenuStats.IsChecked = _statsVisible;
        MenuLowBw.IsChecked = _lowBwAuto;
        // Fullscreen is read from the shell window itself, since it can change outside this view.
        bool full = _shell.WindowState == WindowState.FullScreen;
        MenuFullscreen.IsChecked = full;
        FullscreenButton.Classes.Set("on", full);
        MenuPinToolbar.IsChecked = _toolbarPinned;
        MenuControl.IsChecked = _control;
        MenuViewOnly.IsChecked = !_control;
        InputButton.Classes.Set("on", !_control);
        MenuReverseWheel.IsChecked = _reverseWheel;
        MenuSwapButtons.IsChecked = _swapButtons;
        MenuTypeChars.IsChecked = _typeChars;
        MenuClipboard.IsChecked = _client.Clipboard.Enabled;
        MenuSound.IsChecked = _client.SoundOn;
        MenuQReaction.IsChecked = _quality == 1;
        MenuQBalanced.IsChecked = _quality == 0;
        MenuQExact.IsChecked = _quality == 2;
        MenuBlockInput.IsChecked = _blockInput;
        MenuPrivacy.IsChecked = _privacy;
        MenuLockOnEnd.IsChecked = _lockOnEnd;
        // Typing the clipboard needs both control and the baton, the same rule used by the key and
        // Ctrl+Alt+Del menus.
        MenuTypeClipboard.IsEnabled = _control && HasBaton;
        MenuRecord.Header = _client.IsRecording ? L10n.T("StopRecording") : L10n.T("StartRecording");
        RecButton.Classes.Set("live", _client.IsRecording);
    }
}
