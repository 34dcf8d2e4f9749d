/*
 * Runs the side panels of a remote session around one shared client connection (_client) and the
 * decoded remote frame (_decoder). Local files are pasted to the remote PC over a separate file
 * connection when one can be made, and over the session's own file engine when it cannot; a
 * clipPaste message then asks the remote side to paste them. Files that arrive for printing or for
 * the clipboard are read from a per-id clip folder. Text copying is a three-step pointer sequence
 * that needs the selection mode set by the Text button first, and it reads text from a crop of the
 * current frame. The health card, the chat and terminal dock and the Files window are toggled from
 * the toolbar, and each one's open or closed state is mirrored in its button's "on" class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using TaltaVo.App.Localization;
using TaltaVo.Capture;
using TaltaVo.Capture.Windows;
using TaltaVo.Core;
using TaltaVo.Core.Protocol;
using TaltaVo.Services;

namespace TaltaVo.App.Views;

public partial class SessionView : UserControl
{
    // -------------------------------------------------------------------
    // Files for paste — through a separate connection
    // -------------------------------------------------------------------
    //
    // A separate file connection is kept for pasting while it stays connected; when none can be
    // made, the paste goes through the session's own file engine.
    // -------------------------------------------------------------------
    private async Task<FileTransferEngine> PasteEngineAsync()
    {
        // The gate is held across both the check and the connect, so pastes started at the same
        // time share one connection instead of each opening its own.
        await _pasteGate.WaitAsync();
        try
        {
            if (_pasteClient is { IsConnected: true }) return _pasteClient.Files;
            // A client that is no longer connected is disposed and dropped; any error from
            // disposing it is ignored so that it cannot block the attempt to make a new
            // connection.
            if (_pasteClient is not null)
            {
                try { await _pasteClient.DisposeAsync(); } catch { }
                _pasteClient = null;
            }
            try
            {
                _pasteClient = await ConnectFilesAsync();
                return _pasteClient.Files;
            }
            catch (Exception ex)
            {
                // The failure is logged and absorbed, so the caller always gets an engine and only
                // a failure while sending reaches it.
                FileLog.Write($"Session {_name}: separate file connection unavailable ({ex.Message}), pasting through the session");
                return _client.Files;
            }
        }
        finally { _pasteGate.Release(); }
    }

    private async Task PasteFilesToRemoteAsync(List<string> files)
    {
        // Six random bytes give a 12-character hex id for this paste; the same id goes to
        // SendClipboardAsync and into the clipPaste message, which ties the sent files to the
        // paste request.
        var id = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(6));
        ShowBanner($"{L10n.T("PastingFiles")} ({files.Count})…", "#19D3FF");
        FileLog.Write($"Session {_name}: paste of {files.Count} file(s) from this PC started ({string.Join(", ", files.Select(Path.GetFileName).Take(5))})");
        try
        {
            // Captured by the progress callback below, so it holds the last percentage shown
            // across calls.
            var lastPct = -1;
            var names = await (await PasteEngineAsync()).SendClipboardAsync(files, id, CancellationToken.None, (done, total) =>
            {
                // Only percentages that move the needle — at most 100 UI updates however large the files are.
                var pct = total > 0 ? (int)(done * 100 / total) : 100;
                // With integer division, done 1,500 of total 4,000 gives 37, and later reports
                // stay at 37 until done reaches 1,520, so they are dropped here; a total of 0
                // counts as 100.
                if (pct == lastPct) return;
                lastPct = pct;
                // The banner update is posted to the UI thread, whichever thread reports progress.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => Safe.Invoke(
                    () => ShowBanner($"{L10n.T("PastingFiles")} ({files.Count}) · {pct} %", "#19D3FF"), "paste progress"));
            });
            // An empty name list means nothing usable arrived, so no clipPaste is sent.
            if (names.Count == 0) { ShowBanner(L10n.T("FilesPasteFailed"), "#FFB224"); return; }
            _client.SendSession(new SessionMessage { T = "clipPaste", Text = id, Names = names });
            FileLog.Write($"Session {_name}: files arrived on the remote PC, asked it to paste {names.Count} item(s)");
            ShowBanner($"{L10n.T("FilesPasted")} · {names.Count}", "#2EE59D");
        }
        catch (Exception ex)
        {
            // Errors from connecting, sending or posting the clipPaste message all end up here as
            // a red banner.
            FileLog.Write($"Session {_name}: paste failed: {ex.Message}");
            ShowBanner(L10n.T("FilesPasteFailed") + ": " + ex.Message, "#FF8A9A");
        }
    }

    private async Task OpenPrintedAsync(string id, List<string> names)
    {
        // Only the first name is used; a missing id or an empty list leaves nothing to open.
        if (string.IsNullOrEmpty(id) || names == null || names.Count == 0) return;
        // Only the file-name part of the name is kept, so the path is built directly inside the
        // clip folder for this id.
        var file = Path.Combine(FileTransferEngine.ResolveDir("%HLXCLIP%\\" + id), Path.GetFileName(names[0]));
        if (!File.Exists(file)) return;
        // A copy is kept in the downloads folder, named after the session.
        var dir = string.IsNullOrWhiteSpace(_settings.DownloadDir)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "TaltaVo")
            : _settings.DownloadDir;
        // If creating the folder or copying fails, kept falls back to the file in the clip folder,
        // which is then opened instead.
        var kept = file;
        try
        {
            Directory.CreateDirectory(dir);
            // Colons become dashes because Windows does not allow them in file names; a session
            // named "PC:1" printing "report.pdf" gives "PC-1 - report.pdf".
            kept = Path.Combine(dir, (_name + " - " + Path.GetFileName(file)).Replace(':', '-'));
            // Overwrite is on, so a later print with the same session and file name replaces the
            // earlier copy.
            File.Copy(file, kept, true);
        }
        catch { kept = file; }
        AddSystemLine(L10n.T("PrintedHere") + " · " + Path.GetFileName(kept));
        try
        {
            // The launcher hands the file to the app the system has registered for it; when the
            // view has no top level there is nothing to launch with.
            var launcher = TopLevel.GetTopLevel(this)?.Launcher;
            if (launcher is not null) await launcher.LaunchFileInfoAsync(new FileInfo(kept));
        }
        catch { /* nothing that can show it */ }
    }

    /// <summary>Files that just arrived for the clipboard are put on this PC's clipboard too (Windows only),
    /// so Ctrl+V lands anywhere.</summary>
    private void PlaceClipFilesLocally(string id, List<string> names)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(id) || names == null || names.Count == 0) return;
        var dir = FileTransferEngine.ResolveDir("%HLXCLIP%\\" + id);
        // Names are reduced to file names under the clip folder, and only those that exist as a
        // file or a directory are put on the clipboard.
        var paths = names.Select(n => Path.Combine(dir, Path.GetFileName(n))).Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
        if (paths.Count > 0 && Win32Clipboard.SetFiles(paths))
            ShowBanner($"{L10n.T("FilesCopiedHere")} · {paths.Count}", "#2EE59D");
    }

    private void CopyText_Click(object? sender, RoutedEventArgs e)
    {
        // Selection needs a decoded frame to cut from and working text recognition, which is
        // Windows only.
        if (_decoder is null || !OperatingSystem.IsWindows() || !TextRecognition.Available)
        { ShowBanner(L10n.T("OcrUnavailable"), "#FFB224"); return; }
        // Selection mode is what the Select_* pointer handlers check; the box stays hidden until a
        // press starts a drag.
        _selecting = true;
        SelectLayer.IsVisible = true;
        SelectHint.IsVisible = true;
        SelectBox.IsVisible = false;
        TextButton.Classes.Set("on", true);
    }

    /// <summary>
    /// Undoes everything CopyText_Click set and gives keyboard focus back to the remote image.
    /// </summary>
    private void EndSelect()
    {
        _selecting = false;
        SelectLayer.IsVisible = false;
        SelectHint.IsVisible = false;
        SelectBox.IsVisible = false;
        TextButton.Classes.Set("on", false);
        RemoteImage.Focus();
    }

    /// <summary>A point on the overlay converted to remote-desktop pixels.</summary>
    private Point ToRemotePoint(PointerEventArgs e)
    {
        var p = e.GetPosition(RemoteImage);
        // ViewTransform gives the scale and offset of the drawn frame; with scale 0.5 and offset
        // 40, a pointer at x 240 maps to (240 − 40) / 0.5 = 400 remote pixels, clamped to
        // 0..Width.
        var (scaleX, scaleY, ox, oy) = ViewTransform(RemoteImage.Bounds);
        return new Point(Math.Clamp((p.X - ox) / scaleX, 0, _decoder!.Width),
                         Math.Clamp((p.Y - oy) / scaleY, 0, _decoder!.Height));
    }

    private void Select_Pressed(object? sender, PointerPressedEventArgs e)
    {
        if (!_selecting || _decoder is null) return;
        // A right click cancels selection mode instead of starting a box.
        if (e.GetCurrentPoint(SelectLayer).Properties.IsRightButtonPressed) { EndSelect(); return; }
        // The start is stored twice: in overlay coordinates to draw the box, and in remote pixels
        // to cut the frame.
        _selStartView = e.GetPosition(SelectLayer);
        _selStartRemote = ToRemotePoint(e);
        Canvas.SetLeft(SelectBox, _selStartView.X);
        Canvas.SetTop(SelectBox, _selStartView.Y);
        SelectBox.Width = 0; SelectBox.Height = 0;
        SelectBox.IsVisible = true;
        // Capturing the pointer makes moves and the release reach this layer even when the drag
        // leaves it.
        e.Pointer.Capture(SelectLayer);
    }

    private void Select_Moved(object? sender, PointerEventArgs e)
    {
        // Only acts after a press has made the box visible.
        if (!_selecting || !SelectBox.IsVisible) return;
        var p = e.GetPosition(SelectLayer);
        // Min and Abs keep the box's top-left and size valid for drags in any direction.
        Canvas.SetLeft(SelectBox, Math.Min(p.X, _selStartView.X));
        Canvas.SetTop(SelectBox, Math.Min(p.Y, _selStartView.Y));
        SelectBox.Width = Math.Abs(p.X - _selStartView.X);
        SelectBox.Height = Math.Abs(p.Y - _selStartView.Y);
    }

    private async void Select_Released(object? sender, PointerReleasedEventArgs e)
        => await Safe.Guard(async () =>
        {
            if (!_selecting || !SelectBox.IsVisible || _decoder is null) return;
            // Releases the capture taken on the press.
            e.Pointer.Capture(null);
            var end = ToRemotePoint(e);
            // The corners are normalized to a top-left point and a size in remote pixels,
            // truncated to whole pixels.
            int x = (int)Math.Min(_selStartRemote.X, end.X), y = (int)Math.Min(_selStartRemote.Y, end.Y);
            int w = (int)Math.Abs(end.X - _selStartRemote.X), h = (int)Math.Abs(end.Y - _selStartRemote.Y);
            // Selection mode ends before the size check, so even a plain click leaves it.
            EndSelect();
            if (w < 8 || h < 8) return;                       // a click without a drag → nothing
            // The selection rectangle, cut out of the current frame.
            w = Math.Min(w, Math.Min(_decoder.Width - x, 2400)); h = Math.Min(h, Math.Min(_decoder.Height - y, 2400));
            // The size has already been clipped to fit inside the frame from x and y and capped at
            // 2400; for example a width of 1920 with x 1800 and w 300 gives w 120.
            var d = _decoder;
            // Four bytes per pixel, packed with no padding between rows.
            var crop = new byte[w * h * 4];
            // Each row is copied from the frame at its own stride into the crop at stride w * 4,
            // which is the stride given to recognition.
            for (int row = 0; row < h; row++)
                Buffer.BlockCopy(d.Frame, (y + row) * d.Stride + x * 4, crop, row * w * 4, w * 4);
            ShowBanner(L10n.T("ReadingText"), "#19D3FF");
            try
            {
                // Recognition runs on the thread pool so the UI stays responsive; the crop and its
                // size are passed unchanged.
                var text = await Task.Run(() => OperatingSystem.IsWindows() ? TextRecognition.Recognize(crop, w, h, w * 4) : "");
                if (text.Length == 0) { ShowBanner(L10n.T("NoTextFound"), "#FFB224"); return; }
                var cb = TopLevel.GetTopLevel(this)?.Clipboard;
                if (cb is not null) await cb.SetTextAsync(text);
                // The banner shows at most 48 characters on one line, while the count in brackets
                // is the full text length.
                var shown = text.Replace('\n', ' ');
                if (shown.Length > 48) shown = shown[..48] + "…";
                ShowBanner($"{L10n.T("TextCopied")} ({text.Length}) · “{shown}”", "#2EE59D");
            }
            catch (Exception ex) { ShowBanner(L10n.T("OcrFailed") + ": " + ex.Message, "#FF8A9A"); }
        }, "copy text selection");

    // -------------------------------------------------------------------
    // PC health — RMM, in one click
    // -------------------------------------------------------------------

    private void Health_Click(object? sender, RoutedEventArgs e) => ShowHealth(!HealthCard.IsVisible);

    /// <summary>One window per session, and a second click gives it the focus instead of a second copy.</summary>
    private void OpenSpeedTest()
    {
        // An open window is brought to the front instead of opening a second one.
        if (_speedTest is { } open) { open.Activate(); return; }
        _speedTest = new SpeedTestWindow(_client, _name);
        // Clearing the field on close lets the next click create a new window.
        _speedTest.Closed += (_, _) => _speedTest = null;
        // With an owning window the speed test stays tied to it; otherwise it opens on its own.
        if (TopLevel.GetTopLevel(this) is Window owner) _speedTest.Show(owner);
        else _speedTest.Show();
    }

    private void HideHealth_Click(object? sender, RoutedEventArgs e) => ShowHealth(false);

    private void HealthAuto_Click(object? sender, RoutedEventArgs e)
    {
        // The choice applies at once; a failure to save is ignored and only loses the setting on
        // disk.
        _settings.ShowHealthOnConnect = HealthAutoShow.IsChecked == true;
        try { _settings.Save(); } catch { }
    }

    private void ShowHealth(bool on)
    {
        HealthCard.IsVisible = on;
        HealthButton.Classes.Set("on", on);
        HealthAutoShow.IsChecked = _settings.ShowHealthOnConnect;
        // The timer is stopped on every call and started again only when the card is shown.
        _healthTimer?.Stop();
        if (!on) return;
        // The loading placeholder appears only when there are no rows yet, so reopening the card
        // shows the last figures until a new snapshot arrives.
        if (HealthRows.Children.Count == 0)
            HealthRows.Children.Add(new TextBlock { Text = L10n.T("HealthLoading"), Foreground = new SolidColorBrush(Color.Parse("#8CA0BF")), FontSize = 12 });
        // One query goes out at once, so the card does not wait five seconds for its first
        // figures.
        _client.SendSession(new SessionMessage { T = "healthQuery" });
        // A live view: the figures refresh while the window is open, and the timer lets go the moment it closes.
        _healthTimer ??= new Avalonia.Threading.DispatcherTimer(TimeSpan.FromSeconds(5), Avalonia.Threading.DispatcherPriority.Background,
            (_, _) => Safe.Invoke(() => { if (_connected && HealthCard.IsVisible) _client.SendSession(new SessionMessage { T = "healthQuery" }); }, "health timer"));
        // The timer is created only once and reused; each tick still checks for a connection and a
        // visible card.
        _healthTimer.Start();
    }

    private void RenderHealth(HealthSnapshot h)
    {
        HealthTitle.Text = L10n.T("HealthTitle") + " · " + h.Machine;
        var rows = HealthRows.Children;
        // Rows are rebuilt from scratch for every snapshot, which also removes the loading
        // placeholder.
        rows.Clear();
        var mute = new SolidColorBrush(Color.Parse("#8CA0BF"));
        void Line(string l, string v, string? color = null)
        {
            rows.Add(new Border
            {
                Padding = new Thickness(0, 7),
                BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = new SolidColorBrush(Color.Parse("#141F33")),
                Child = new StackPanel
                {
                    Spacing = 2,
                    Children =
                    {
                        new TextBlock { Text = l, FontSize = 11, Foreground = mute },
                        new TextBlock { Text = v, FontSize = 14, FontWeight = FontWeight.SemiBold,
                            Foreground = new SolidColorBrush(Color.Parse(color ?? "#EEF3FB")), TextWrapping = TextWrapping.Wrap },
                    },
                },
            });
        }
        // A slim gauge with the number — what the eye wants for "how full is it", the value
        // spelling it out in actual units; lowIsBad when a small share is the warning.
        void Gauge(string l, string v, double fraction, bool lowIsBad) => Bar(rows, mute, l, v, fraction, lowIsBad);

        Line(L10n.T("HealthOs"), h.Os);
        if (h.User.Length > 0) Line(L10n.T("HealthUser"), h.User);

        // A RMM watchdog's first look.
        var up = TimeSpan.FromSeconds(h.UptimeSeconds);
        // 200,000 seconds is 2.31 days, shown as "2 d 7 h"; under a day it is shown in hours and
        // minutes, and from 14 days on the value turns amber.
        Line(L10n.T("HealthUptime"), up.TotalDays >= 1 ? $"{(int)up.TotalDays} d {up.Hours} h" : $"{up.Hours} h {up.Minutes} min",
            up.TotalDays >= 14 ? "#FFB224" : null);
        if (h.PendingReboot) Line(L10n.T("HealthRestart"), L10n.T("HealthRestartPending"), "#FFB224");

        // A negative CPU percentage leaves the gauge out; an empty CPU name falls back to the
        // label "CPU".
        if (h.CpuPercent >= 0) Gauge(h.Cpu.Length > 0 ? h.Cpu : "CPU", $"{h.CpuPercent} %", h.CpuPercent / 100.0, false);
        // The total check avoids dividing by zero; 8,192 of 16,384 MB shows "8.0 / 16.0 GB" at a
        // fraction of 0.5.
        if (h.RamTotalMb > 0)
            Gauge(L10n.T("HealthMemory"), $"{h.RamUsedMb / 1024.0:0.0} / {h.RamTotalMb / 1024.0:0.0} GB", (double)h.RamUsedMb / h.RamTotalMb, false);
        foreach (var d in h.Disks)
        {
            // Disks with no total size are skipped, which also keeps the free share from dividing
            // by zero.
            if (d.TotalGb <= 0) continue;
            // The fraction passed here is the free share of the disk, so a low one is the warning.
            Gauge(L10n.T("HealthDisk") + " " + d.Name, $"{d.FreeGb:0} GB {L10n.T("Free")}", d.FreeGb / d.TotalGb, true);
        }
        // A negative battery percentage leaves the gauge out.
        if (h.BatteryPercent >= 0)
            Gauge(L10n.T("HealthBattery") + (h.OnBattery ? " · " + L10n.T("HealthOnBattery") : ""), $"{h.BatteryPercent} %", h.BatteryPercent / 100.0, true);
        if (h.Addresses.Count > 0) Line("IP", string.Join(", ", h.Addresses));
        Line("TaltaVo", h.TaltaVoVersion);
    }

    private void LockOnEnd_Click(object? sender, RoutedEventArgs e)
    {
        // The local flag and the remote side are updated together, and the menu check marks are
        // refreshed to match.
        _lockOnEnd = !_lockOnEnd;
        _client.SendSession(new SessionMessage { T = "lockOnEnd", On = _lockOnEnd });
        UpdateMenuChecks();
        AddSystemLine(_lockOnEnd ? L10n.T("LockOnEndOn") : L10n.T("LockOnEndOff"));
    }

    // -------------------------------------------------------------------
    // Chat + terminal dock
    // -------------------------------------------------------------------

    private void Chat_Click(object? sender, RoutedEventArgs e) => ToggleDock("chat");
    private void Terminal_Click(object? sender, RoutedEventArgs e)
    {
        ToggleDock("term");
        // The terminal is opened on the remote side only when this click left the terminal dock
        // open.
        if (_dock == "term") { _client.TerminalOpen(); TermInput.Focus(); }
    }
    private void DockClose_Click(object? sender, RoutedEventArgs e) => ToggleDock(_dock);

    private void ToggleDock(string which)
    {
        // Asking for the dock that is already open closes it; asking for the other one switches to
        // it.
        _dock = _dock == which ? "" : which;
        Dock.IsVisible = _dock.Length > 0;
        ChatPanel.IsVisible = _dock == "chat";
        TermPanel.IsVisible = _dock == "term";
        DockTitle.Text = _dock == "chat" ? $"{L10n.T("Chat")} · {_name}" : _dock == "term" ? $"{L10n.T("Terminal")} · {_name}" : "";
        ChatButton.Classes.Set("on", _dock == "chat");
        TermButton.Classes.Set("on", _dock == "term");
        if (_dock == "chat")
        {
            // Opening the chat clears the unread count and its badge.
            _unreadChat = 0;
            ChatBadge.IsVisible = false;
            ChatInput.Focus();
        }
        // TerminalClose is sent only when this call was for "term" and left the dock closed.
        if (_dock != "term" && which == "term" && _dock == "") _client.TerminalClose();   // close what was closed
    }

    private void ChatSend_Click(object? sender, RoutedEventArgs e) => SendChat();
    private void ChatInput_KeyDown(object? sender, KeyEventArgs e)
    {
        // Enter sends; Shift+Enter is not handled here and reaches the text box unchanged.
        if (e.Key == Key.Return && !e.KeyModifiers.HasFlag(KeyModifiers.Shift)) { SendChat(); e.Handled = true; }
    }
    private void SendChat()
    {
        // Whitespace is trimmed and an empty message is not sent; the sent text is shown at once
        // as the user's own bubble.
        var text = (ChatInput.Text ?? "").Trim();
        if (text.Length == 0) return;
        ChatInput.Text = "";
        _client.SendChat(text);
        AddChat(text, true);
    }

    private void AddChat(string text, bool me, string? who = null, string? color = null)
    {
        // Own messages sit on the right in blue and others on the left; the smaller corner is on
        // the sender's side.
        var bubble = new Border
        {
            Background = new SolidColorBrush(Color.Parse(me ? "#2B6FD1" : "#141F33")),
            CornerRadius = new CornerRadius(12, 12, me ? 4 : 12, me ? 12 : 4),
            Padding = new Thickness(11, 8), MaxWidth = 250,
            HorizontalAlignment = me ? HorizontalAlignment.Right : HorizontalAlignment.Left,
        };
        var stack = new StackPanel { Spacing = 3 };
        // The sender's name is shown only on other people's messages, and only when one is given.
        if (!me && !string.IsNullOrEmpty(who))
            stack.Children.Add(new TextBlock { Text = who, FontSize = 10.5, FontWeight = FontWeight.SemiBold, Foreground = new SolidColorBrush(Color.Parse(color ?? "#9DB3D1")) });
        stack.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13 });
        stack.Children.Add(new TextBlock { Text = DateTime.Now.ToString("HH:mm"), FontSize = 10, Foreground = new SolidColorBrush(Color.Parse("#8CEEF3FB")), FontFamily = (FontFamily)this.FindResource("MonoFont")! });
        bubble.Child = stack;
        ChatMessages.Children.Add(bubble);
        ChatScroll.ScrollToEnd();
        // Messages from others that arrive while the chat is not open raise the badge, which reads
        // "9+" above nine, and bring back the toolbar.
        if (!me && _dock != "chat")                            // signal that someone is waiting
        {
            _unreadChat++;
            ChatBadgeText.Text = _unreadChat > 9 ? "9+" : _unreadChat.ToString();
            ChatBadge.IsVisible = true;
            ShowToolbar();
        }
    }

    /// <summary>A message that lives in the conversation stream but is not from anyone — sits in the middle instead of in a bubble.</summary>
    private void AddSystemLine(string text)
    {
        ChatMessages.Children.Add(new TextBlock { Text = text, FontSize = 11, Foreground = new SolidColorBrush(Color.Parse("#5E7290")), HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap });
        ChatScroll.ScrollToEnd();
    }

    private void TermInput_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            var line = TermInput.Text ?? "";
            TermInput.Text = "";
            // Only non-empty lines go into history, and the position is reset to one past the last
            // entry.
            if (line.Length > 0) { _termHistory.Add(line); _termHistoryPos = _termHistory.Count; }
            // The command scrolls past the way it does in a terminal window — it stays readable in the
            // output instead of piling up in the input line while the next one is being thought up
            TermOutput.Text += "› " + line + "\n";
            // The line is sent with CR LF as its end of line.
            _client.TerminalWrite(line + "\r\n");
            TermScroll.ScrollToEnd();
            e.Handled = true;
        }
        else if (e.Key == Key.Up && _termHistory.Count > 0)
        {
            // From history [a, b] at position 2, Up shows "b", then "a", then stays on "a".
            _termHistoryPos = Math.Max(0, _termHistoryPos - 1);
            TermInput.Text = _termHistory[_termHistoryPos];
            TermInput.CaretIndex = TermInput.Text.Length;
            e.Handled = true;
        }
        else if (e.Key == Key.Down && _termHistory.Count > 0)
        {
            // The position can reach Count, which stands for an empty input; from "a" at 0, Down
            // shows "b" and then an empty line.
            _termHistoryPos = Math.Min(_termHistory.Count, _termHistoryPos + 1);
            TermInput.Text = _termHistoryPos < _termHistory.Count ? _termHistory[_termHistoryPos] : "";
            e.Handled = true;
        }
        else if (e.Key == Key.C && e.KeyModifiers.HasFlag(KeyModifiers.Control) && string.IsNullOrEmpty(TermInput.SelectedText))
        { _client.TerminalWrite("\u0003"); e.Handled = true; }
    }

    // ---- Files ---------------------------------------------------------

    private void Files_Click(object? sender, RoutedEventArgs e)
    {
        // The button toggles based on whether the window is visible, not on whether it exists.
        if (_filesWindow?.IsVisible == true) CloseFiles(); else OpenFiles();
    }

    /// <summary>Files opens in its own resizable window; closing that window only puts it away while the
    /// session lasts.</summary>
    public void OpenFiles()
    {
        // The window is created once and then reused for the rest of the session.
        if (_filesWindow is null)
        {
            _filesWindow = new Window
            {
                Title = $"{L10n.T("FileTransfer")} — {_name}", Width = 1500, Height = 840, MinWidth = 980, MinHeight = 520,
                Icon = _shell.Icon, WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = _files,
            };
            _filesWindow.Closing += OnFilesWindowClosing;
        }
        FilesButton.Classes.Set("on", true);
        // The panel is refreshed every time Files is opened.
        _files.Refresh();
        if (!_filesWindow.IsVisible) _filesWindow.Show(); else _filesWindow.Activate();
    }

    /// <summary>Put the window away. The Files panel stays in the window's content, so opening Files
    /// again only has to show the window.</summary>
    public void CloseFiles()
    {
        // The window is hidden, not closed, so the same window and panel can be shown again.
        _filesWindow?.Hide();
        FilesButton.Classes.Set("on", false);
        RemoteImage.Focus();
    }

    /// <summary>
    /// True when no team information has arrived yet, or when this participant is the current
    /// controller.
    /// </summary>
    private bool HasBaton => !_teamKnown || _controllerPid == _myPid;
    /// <summary>
    /// Members not in the list get a default grey colour and "?" as their name.
    /// </summary>
    private string ColorOf(int pid) => _members.FirstOrDefault(x => x.Pid == pid)?.Color ?? "#9DB3D1";
    private string NameOf(int pid) => _members.FirstOrDefault(x => x.Pid == pid)?.Name ?? "?";

}
