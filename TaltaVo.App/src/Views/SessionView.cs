using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Skia;
using Avalonia.Styling;
using Avalonia.Threading;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TaltaVo.App.Localization;
using TaltaVo.Core.Protocol;
using TaltaVo.Services;

namespace TaltaVo.App.Views;

public partial class SessionView : UserControl
{
    /// <summary>
    /// Runs on each drop or restart. Exits on success, on closing, when both flags clear, or at the
    /// deadline; a two-step prompt also ends it.
    /// </summary>
    private async Task ReconnectLoopAsync()
    {
        // The mode is captured once, so a restart that turns into a plain drop mid-loop keeps the
        // 15 min window and 5 s interval it started with.
        bool restart = _restartPending;
        var t0 = DateTime.UtcNow;
        // A deliberate restart gets a 15 min window; a dropped link keeps the 30 s budget.
        var deadline = t0 + (restart ? TimeSpan.FromMinutes(15) : TimeSpan.FromSeconds(30));
        // Restart polls every 5 s (up to about 180 tries in 15 min); a dropped link polls every 2
        // s (about 15 tries in 30 s).
        int interval = restart ? 5000 : 2000;
        string lastError = "";
        while ((_restartPending || _autoReconnect) && !_closed && DateTime.UtcNow < deadline)
        {
            // The wait comes before the first attempt, which gives the host time to go down or
            // come back.
            await Task.Delay(interval);
            // Closing the tab during the delay must not build a new client.
            if (_closed) return;
            if (restart)
            {
                var elapsed = DateTime.UtcNow - t0;
                ShowBanner($"{L10n.T("WaitingForRestart")} {elapsed:m\\:ss}{(lastError.Length > 0 ? " · " + lastError : "")}", "#FFB224", null);
            }
            else ShowBanner(L10n.T("Reconnecting"), "#FFB224", null);
            // The old client is disposed before it is replaced, so a failed dispose is only
            // reported and the attempt goes ahead.
            try { await _client.DisposeAsync(); } catch (Exception ex) { Safe.Report(ex, "session reconnect: dispose"); }
            _client = new ViewerClient(_settings.AllowClipboard);
            // The fresh client needs the same event handlers, or frames, cursor and session
            // messages from it would go unhandled.
            Wire(_client);
            try
            {
                await _client.ConnectViaRelayAsync(_settings.EffectiveRelayHost, _settings.EffectiveRelayPort,
                    _shell.Host.Identity, _targetId, _auth, expectedHostKey: PinnedHostKey());
                // Both flags are cleared on success so the fallback banners after the loop never
                // show.
                _connected = true;
                _restartPending = false;
                _autoReconnect = false;
                FileLog.Write("Session " + _name + ": reconnected");
                LiveDot.Fill = new SolidColorBrush(Color.Parse("#2EE59D"));
                _shell.SetTabState(this, _name, online: true);
                Banner.IsVisible = false;
                // Banner was just hidden; a restart still gets a short confirmation.
                if (restart) ShowBanner(L10n.T("BackAfterRestart"), "#2EE59D", null);
                return;
            }
            catch (TwoStepRequiredException)
            {
                // A second factor needs the user, so retrying cannot help: stop the loop and ask
                // for the code.
                _restartPending = false;
                _autoReconnect = false;
                Banner.IsVisible = false;
                AskCode(false);
                return;
            }
            catch (Exception ex)
            {
                // Long messages are cut to 90 chars plus an ellipsis so the restart banner stays
                // one line.
                lastError = ex.Message.Length > 90 ? ex.Message[..90] + "…" : ex.Message;
            }
        }
        // Only reached on timeout or when a flag was still set; each branch clears its flag so a
        // later drop can start a new loop.
        if (_restartPending)
        {
            _restartPending = false;
            ShowBanner(L10n.T("ReconnectGaveUp"), "#FF8A9A", L10n.T("Retry"));
        }
        else if (_autoReconnect)
        {
            _autoReconnect = false;
            ShowBanner(L10n.T("ConnectionLost"), "#FF8A9A", L10n.T("Reconnect"));
        }
    }

    public void SetActive(bool on)
    {
        _active = on;
        // Leaving a tab releases held keys and buttons on the host.
        if (on) ShowToolbar(); else ReleaseAllInput();
    }

    /// <summary>Release held input when this session loses focus: keys/buttons from a partial
    /// chord would otherwise stay "down" on the host (e.g. a stuck Shift).</summary>
    private void ReleaseAllInput()
    {
        // With no link nothing can be sent, but the sets are still emptied so stale entries are
        // not replayed later.
        if (!_connected) { _keysDown.Clear(); _buttonsDown.Clear(); return; }
        foreach (var vk in _keysDown)
        {
            var msg = InputMessage.KeyEvent(vk, false);
            _client.SendInput(ref msg);
        }
        _keysDown.Clear();
        foreach (var b in _buttonsDown)
        {
            // Release at the last known position, clamped to 0 so a negative pointer value is
            // never sent.
            var msg = InputMessage.MouseBtn(b, false, Math.Max(0, _lastX), Math.Max(0, _lastY));
            _client.SendInput(ref msg);
        }
        _buttonsDown.Clear();
    }

    public void FocusScreen() => RemoteImage.Focus();

    /// <summary>A second connection for file operations, so the main control connection stays
    /// free while a big transfer runs.</summary>
    private async Task<ViewerClient> ConnectFilesAsync()
    {
        // The session token is the fallback when no ticket arrives.
        string auth = _auth;
        // Prefer a host-issued ticket; fall back to the raw token when the host doesn't
        // answer within 3 s.
        if (_connected && _recordingPath == null)
        {
            // Continuations run asynchronously so the UI code that completes the ticket does not
            // run this method inline.
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Set before the request is sent so a fast "filesTicket" reply finds the source.
            _filesTicket = tcs;
            _client.SendSession(new SessionMessage { T = "filesTicket" });
            // An empty ticket counts as no ticket.
            if (await Task.WhenAny(tcs.Task, Task.Delay(3000)) == tcs.Task && tcs.Task.Result.Length > 0)
                auth = AppSettings.ViewerAuthToken(tcs.Task.Result);
            // Cleared whether or not the reply came, so a late answer hits null and is ignored.
            _filesTicket = null;
        }
        // A files-only client carries no clipboard setting.
        var c = new ViewerClient(filesOnly: true);
        // Surface this link's progress in the app log (Home log tab).
        c.Log += line => Dispatcher.UIThread.Post(() => Safe.Invoke(() => _shell.Home.AddLog(line), "files log"));
        try
        {
            await c.ConnectViaRelayAsync(_settings.EffectiveRelayHost, _settings.EffectiveRelayPort,
                _shell.Host.Identity, _targetId, auth, expectedHostKey: PinnedHostKey());
        }
        catch { await c.DisposeAsync(); throw; }
        return c;
    }

    /// <summary>Refresh this device's home-screen preview: a scaled snapshot of the current frame,
    /// at most every 3 min while connected (and once shortly after the view first paints), written
    /// to a temp file and moved over the thumbnail. Failures are logged.</summary>
    private void MaybeSaveThumbnail()
    {
        // No thumbnail before the first painted frame or while offline.
        if (!_connected || _firstPaintMs == 0) return;
        long now = Environment.TickCount64;
        // The first save waits more than 4 s after first paint; later saves wait more than 180 000
        // ms (3 min) since the last one.
        if (_lastThumbMs != 0 ? now - _lastThumbMs <= 180_000 : now - _firstPaintMs <= 4000) return;
        SaveThumbnail();
    }

    private void SaveThumbnail()
    {
        // Only 9-char IDs get thumbnails, which is also the check used for tab renaming.
        if (_bitmap == null || _targetId.Length != 9 || _firstPaintMs == 0) return;
        // The timestamp is set before the attempt, so a failing save is not retried on every
        // frame.
        _lastThumbMs = Environment.TickCount64;
        try
        {
            Directory.CreateDirectory(HomeView.ThumbDir);
            const int w = 320;
            // Height keeps the aspect ratio at 320 px wide, e.g. 1920×1080 gives 180; Max guards a
            // zero width and a zero height.
            int h = Math.Max(1, (int)(w * (double)_bitmap.PixelSize.Height / Math.Max(1, _bitmap.PixelSize.Width)));
            using var rtb = new RenderTargetBitmap(new PixelSize(w, h));
            using (var dc = rtb.CreateDrawingContext())
            {
                using var _ = dc.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = BitmapInterpolationMode.MediumQuality });
                dc.DrawImage(_bitmap, new Rect(0, 0, _bitmap.PixelSize.Width, _bitmap.PixelSize.Height),
                    new Rect(0, 0, w, h));
            }
            string path = HomeView.ThumbPath(_targetId), tmp = path + ".tmp";
            // Writing a temp file then moving it over the target keeps a reader from ever seeing a
            // half-written thumbnail.
            rtb.Save(tmp);
            File.Move(tmp, path, overwrite: true);
            _shell.Home.RefreshLocations();
        }
        catch (Exception ex) { FileLog.Write("thumbnail: " + ex.Message); }
    }

    private void OnConnected(FrameDecoder decoder)
    {
        _decoder = decoder;
        // A new decoder needs a new texture and YUV buffer, so GPU and YUV state start over.
        _gpuShowing = false;   // every transport-layer reconnect starts texture-less
        _yuv = null;
        _yuvSeq = 0;
        // Runs on the UI thread because it touches controls.
        Dispatcher.UIThread.Post(() =>
        {
            ApplyViewMode();
            RepositionPointers();
            // The connect screens come down only once a picture already exists; otherwise the
            // first frame does that.
            var hadPicture = _gpuShowing || _bitmap != null;
            ApplyDecoder(decoder);
            if (hadPicture)
            {
                HideCard();
                // The automatic low-bandwidth mode is reasserted on every connect.
                if (_lowBwAuto) _client.SendSession(new SessionMessage { T = "lowBw", On = true });
            }
        });
    }

    /// <summary>Gives RemoteImage a bitmap of the decoder's size for Blit to paint (kept while the
    /// size holds) and paints the current frame into it.</summary>
    private void ApplyDecoder(FrameDecoder d)
    {
        if (_bitmap is null || _bitmap.PixelSize.Width != d.Width || _bitmap.PixelSize.Height != d.Height)
        {
            var old = _bitmap;
            _bitmap = new WriteableBitmap(new PixelSize(d.Width, d.Height), new Vector(96, 96),
                PixelFormat.Bgra8888, AlphaFormat.Opaque);
            RemoteImage.Source = _bitmap;
            old?.Dispose();
        }
        lock (_pendingLock) { _pendingMinY = 0; _pendingMaxY = d.Height; }
        Blit();
        ApplyViewMode();
    }

    private void OnDisconnected(string msg)
    {
        // A closed tab ignores the final disconnect, so no banner or reconnect follows teardown.
        if (_closed) return;
        bool wasConnected = _connected;
        // Saved while _connected is still true, since SaveThumbnail itself checks only the bitmap,
        // ID and first paint.
        if (wasConnected) SaveThumbnail();   // final state of the live picture
        _connected = false;
        LiveDot.Fill = new SolidColorBrush(Color.Parse("#FF5F7A"));
        _shell.SetTabState(this, _name, online: false);
        FileLog.Write("Session " + _name + ": disconnected: " + msg);
        // The branches are checked in priority order: time-up, then planned restart, then one
        // automatic reconnect, then a plain disconnect banner.
        if (_timeUp) { _timeUp = false; ShowBanner(L10n.T("FreeTimeUp"), "#FFB224", L10n.T("Reconnect")); }
        else if (_restartPending) { ShowBanner(L10n.T("RemoteRestarting"), "#FFB224", null); Safe.Fire(ReconnectLoopAsync(), "session reconnect after restart"); }
        else if (wasConnected && _recordingPath == null && !msg.StartsWith("video decoder", StringComparison.Ordinal) && !_autoReconnect)
        {   // established link dropped (WAN change, wake, timeout): auto-reconnect once
            _autoReconnect = true;
            ShowBanner(L10n.T("Reconnecting"), "#FFB224", null);
            Safe.Fire(ReconnectLoopAsync(), "session reconnect");
        }
        else if (!_autoReconnect) ShowBanner(L10n.T("Disconnected") + ": " + msg, "#FF8A9A", L10n.T("Reconnect"));
    }

    private void OnSessionMessage(SessionMessage m)
    {
        switch (m.T)
        {
            case "caps":
                // The host reports its machine name: rename the tab for a session still shown
                // under its formatted ID.
                if (!string.IsNullOrEmpty(m.HostName) && _targetId.Length == 9 && _name == LocalIdentity.Formatted(_targetId))
                {
                    _name = m.HostName;
                    HostText.Text = _name;
                    _shell.SetTabState(this, _name, online: true);
                }
                // Tooltip revealing the remote product version; a host that sends no version
                // leaves the tooltip absent.
                if (!string.IsNullOrEmpty(m.Version))
                {
                    ToolTip.SetTip(HostText, "TaltaVo " + m.Version + " on the remote PC");
                    _shell.Home.AddLog(_name + ": remote PC runs TaltaVo " + m.Version);
                }
                // Store the machine's adapter MACs for Wake-on-WAN when they changed.
                if (m.Macs is { Count: > 0 })
                {
                    // Only a saved location for this ID gets the MACs; an unsaved target is
                    // skipped.
                    var mine = _settings.Locations.FirstOrDefault(x => x.Id == _targetId);
                    if (mine != null && !mine.Macs.SequenceEqual(m.Macs))
                    {
                        mine.Macs = m.Macs.ToList();
                        // A failed save is ignored; the MACs stay in memory.
                        try { _settings.Save(); } catch { }
                    }
                }
                // "!= false" enables a feature when the host leaves the flag out; "== true"
                // (privacy, draw) hides it unless the host sends true.
                MenuRestart.IsEnabled = m.AllowRestart != false;
                _hostService = m.Service ?? false;
                MenuBlockInput.IsEnabled = m.AllowBlockInput != false;
                MenuPrivacy.IsVisible = m.AllowPrivacy == true;
                MenuDraw.IsVisible = m.AllowDraw == true;
                FilesButton.IsEnabled = m.Files != false;
                MenuClipboard.IsEnabled = m.Clipboard != false;
                // Clipboard file transfer needs both the files and clipboard permissions.
                _hostClipFiles = m.Files != false && m.Clipboard != false;
                if (m.Clipboard == false) _client.Clipboard.Enabled = false;   // host took it back
                MenuSound.IsVisible = _client.SoundAvailable;
                // Host can mirror sound: enable per the saved preference at connect.
                if (_client.SoundAvailable && _settings.PlaySound && !_client.SoundOn) _client.SetSound(true);
                // Without the automatic mode, switch the host's low-bandwidth mode off.
                if (!_lowBwAuto) _client.SendSession(new SessionMessage { T = "lowBw", On = false });
                if (_quality != 0) _client.SetQuality(_quality);   // reassert a user-chosen tier after a reconnect
                UpdateMenuChecks();
                // "Show when I connect": the health card opens by itself, once per session.
                if (_settings.ShowHealthOnConnect && !_healthShownOnce) { _healthShownOnce = true; ShowHealth(true); }
                break;
            case "displays":
                RebuildDisplayMenu();
                break;
            case "restarting":
                // The target is restarting: the link is about to drop, so the next disconnect
                // uses the longer restart budget.
                _restartPending = true;
                ShowBanner(L10n.T("RemoteRestarting"), "#FFB224", null);
                break;
            case "denied":
                ShowBanner(m.Text ?? "Denied", "#FFB224", null);
                break;
            case "privacy":
                // A system line is added only when the state actually changes, so repeated
                // messages don't flood the chat.
                if (_privacy != (m.On == true)) { _privacy = m.On == true; AddSystemLine(_privacy ? L10n.T("PrivacyOnLine") : L10n.T("PrivacyOffLine")); }
                UpdateMenuChecks();
                break;
            case "clipReady":
                PlaceClipFilesLocally(m.Text, m.Names);
                break;
            case "timeLeft":
                // A missing index is shown as 1.
                Notices.Post(NoticeText.FreeTimeLeft(m.Index ?? 1));
                AddSystemLine(string.Format(L10n.T("FreeTimeLeft"), m.Index ?? 1));
                break;
            case "timeUp":
                _timeUp = true;   // the coming disconnect shows the time-up banner
                Notices.Post(NoticeText.FreeTimeUp());
                break;
            case "printReady":   // remote Print
                Safe.Fire(OpenPrintedAsync(m.Text, m.Names), "open printed file");
                break;
            case "health":
                var snap = HealthSnapshot.FromJson(m.Text);
                if (snap != null) RenderHealth(snap);
                break;
            case "direct":
                // The host offers its addresses and a secret for a direct LAN upgrade of a relayed session.
                if (_client.Route == "Relay" && !string.IsNullOrEmpty(m.Text) && m.Addresses is { Count: > 0 } && m.Port is { } dp)
                    Safe.Fire(TryDirectAsync(m.Addresses, dp, m.Text), "direct LAN upgrade");
                break;
            case "punch":
                // UDP hole punching: only for relayed sessions and only with the opt-in on.
                if (_client.Route == "Relay" && _settings.DirectUdp && !string.IsNullOrEmpty(m.Text)
                    && m.Addresses is { Count: > 0 })
                    Safe.Fire(TryUdpAsync(m.Addresses, m.Text, m.Quic == true), "direct UDP upgrade");
                break;
            case "termOut":
                TermOutput.Text += m.Text;
                // Past 200 000 chars the terminal keeps the last 150 000, so trimming happens in
                // 50 000-char steps rather than on every append.
                if (TermOutput.Text.Length > 200_000) TermOutput.Text = TermOutput.Text[^150_000..];
                TermScroll.ScrollToEnd();
                break;
            case "termClose":
                TermOutput.Text += "\n[closed]\n";
                break;
            case "team":
                OnTeam(m);
                break;
            case "ctlAsk":
                if (m.Index is { } idx) ShowAsk(idx, m.Name ?? "?");
                break;
            case "ctlDenied":
                ShowBanner(m.Name + " " + L10n.T("KeptControl"), "#FFB224", null);
                break;
            case "ptr":
                OnTeamPointer(m);
                break;
            case "chatFrom":
                AddChat(m.Text ?? "", me: false, m.Name, ColorOf(m.Index ?? 0));
                break;
            case "filesTicket":
                // TrySetResult ignores a reply with no request waiting, or a second reply.
                _filesTicket?.TrySetResult(m.Text ?? "");
                break;
            case "invite":
                if (!string.IsNullOrEmpty(m.Text)) ShowInvite(m.Text);
                break;
            case "lowBw":
                LowBwPill.IsVisible = m.On == true;
                ShowBanner(L10n.T(m.On == true ? "LowBwOn" : "LowBwOff"), m.On == true ? "#FFB224" : "#2EE59D", null);
                break;
        }
    }

    private unsafe void OnCursorUpdated(CursorMessage cm, byte[]? shape)
    {
        _cursorState = cm;
        // The shape is optional; a position-only update keeps the last bitmap.
        if (shape != null && cm.Width > 0 && cm.Height > 0)
        {
            try
            {
                // Pinned only while the Bitmap is built; the row stride is width×4 for BGRA.
                fixed (byte* p = shape)
                {
                    var bmp = new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Unpremul, (nint)p,
                        new PixelSize(cm.Width, cm.Height), new Avalonia.Vector(96, 96), cm.Width * 4);
                    // The old bitmap is disposed only after the new one is built, so a failed
                    // decode keeps the last shape.
                    _cursorBitmap?.Dispose();
                    _cursorBitmap = bmp;
                    _cursorHotX = cm.HotspotX;
                    _cursorHotY = cm.HotspotY;
                    RemoteCursor.Source = bmp;
                    RemoteCursor.Width = cm.Width;
                    RemoteCursor.Height = cm.Height;
                    _remoteCursor?.Dispose();
                    _remoteCursor = new Cursor(bmp, new PixelPoint(cm.HotspotX, cm.HotspotY));
                }
            }
            catch { }
        }
        UpdateCursorVisuals();
    }

    private void UpdateCursorVisuals()
    {
        bool holding = _control && HasBaton;
        // While we hold the baton the local pointer takes the host's shape; otherwise it is a
        // plain arrow and the host's cursor is drawn as an overlay.
        RemoteImage.Cursor = holding && _cursorState.Visible && _remoteCursor is { } ? _remoteCursor
                           : holding ? Cursor.Default
                           : new Cursor(StandardCursorType.Arrow);
        // The overlay shows when we don't hold control or the pointer is outside the view, and
        // needs a decoder for the transform.
        bool showSharedCursor = _cursorState.Visible && (!holding || !_pointerInside) && _decoder != null;
        RemoteCursor.IsVisible = showSharedCursor;
        RepositionPointers();
        var holder = _members.FirstOrDefault(x => x.Pid == _controllerPid);
        // The name tag appears only with several members and when someone other than us holds
        // control.
        CursorTag.IsVisible = showSharedCursor && _cursorBitmap != null && _members.Count > 1 && holder != null && _controllerPid != _myPid;
        if (!showSharedCursor) return;
        if (_cursorBitmap == null) { RemoteCursor.IsVisible = false; return; }   // shape never arrived
        var b = RemoteImage.Bounds;
        var (sx, sy, ox, oy) = ViewTransform(b);
        // Draw at position minus hotspot, so the hotspot, not the corner, lands on the host point.
        Canvas.SetLeft(RemoteCursor, b.X + ox + (_cursorState.X - _cursorHotX) * sx);
        Canvas.SetTop(RemoteCursor, b.Y + oy + (_cursorState.Y - _cursorHotY) * sy);
        RemoteCursor.Width = _cursorBitmap!.PixelSize.Width * sx;   // one video pixel = sx screen px
        RemoteCursor.Height = _cursorBitmap.PixelSize.Height * sy;
        if (CursorTag.IsVisible)
        {
            CursorTagText.Text = holder!.Name;
            CursorTag.Background = new SolidColorBrush(Color.Parse(holder.Color));
            // The tag sits 14 px right and 18 px below the cursor point, unaffected by the
            // hotspot.
            Canvas.SetLeft(CursorTag, b.X + ox + _cursorState.X * sx + 14);
            Canvas.SetTop(CursorTag, b.Y + oy + _cursorState.Y * sy + 18);
        }
    }

    // ---- View transform shared by input mapping AND pointer placement -----------------

    /// <summary>Scale + offset turning image pixels into widget-local coordinates (fit) or the
    /// native-pixel scale (actual size) — shared by input mapping and pointer placement.</summary>
    private (double ScaleX, double ScaleY, double OffX, double OffY) ViewTransform(Rect b)
    {
        if (_fit && b.Width > 0 && b.Height > 0 && _decoder != null)
        {
            // Stretch fills the widget; uniform fit keeps the aspect ratio and centres the picture.
            if (_stretch) return (b.Width / _decoder.Width, b.Height / _decoder.Height, 0, 0);
            // Uniform fit: e.g. 1000×500 widget, 1920×1080 video → s=min(0.52,0.46)=0.46, 62 px
            // horizontal margin each side.
            double s = Math.Min(b.Width / _decoder.Width, b.Height / _decoder.Height);
            return (s, s, (b.Width - _decoder.Width * s) / 2, (b.Height - _decoder.Height * s) / 2);
        }
        // Also used in fit mode before the widget has a size or a decoder exists.
        double inv = 1.0 / _shell.RenderScaling;   // DIPs per framebuffer pixel
        return (inv, inv, 0, 0);                               // image at native pixels
    }

    /// <summary>Re-apply the image sizing after a mode toggle: fit-to-window, or actual size
    /// (one framebuffer pixel = one device pixel, scrollable).</summary>
    private void ApplyViewMode()
    {
        if (_decoder == null) return;
        if (_fit)
        {
            RemoteImage.Width = double.NaN;   // clear a leftover actual-size width
            RemoteImage.Height = double.NaN;
            RemoteImage.Stretch = _stretch ? Stretch.Fill : Stretch.Uniform;
            RemoteImage.HorizontalAlignment = HorizontalAlignment.Stretch;
            RemoteImage.VerticalAlignment = VerticalAlignment.Stretch;
            Stage.HorizontalAlignment = HorizontalAlignment.Stretch;   // stage follows so the
            Stage.VerticalAlignment = VerticalAlignment.Stretch;       // cursor overlay lines up
            Scroller.HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
            Scroller.VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
            RenderOptions.SetBitmapInterpolationMode(RemoteImage, BitmapInterpolationMode.HighQuality);
        }
        else
        {
            double scaling = _shell.RenderScaling;   // device pixels per DIP
            // At 150% scaling a 1920 px frame gets 1280 DIPs, one video pixel per device pixel.
            RemoteImage.Width = _decoder.Width / scaling;        // explicit width = natural pixel width
            RemoteImage.Height = _decoder.Height / scaling;
            RemoteImage.Stretch = Stretch.Fill;
            RemoteImage.HorizontalAlignment = HorizontalAlignment.Left;
            RemoteImage.VerticalAlignment = VerticalAlignment.Top;
            Stage.HorizontalAlignment = HorizontalAlignment.Left;    // anchor the natural size top-left
            Stage.VerticalAlignment = VerticalAlignment.Top;         // and scroll when it overflows
            Scroller.HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;
            Scroller.VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;
            // No interpolation at 1:1 keeps pixels sharp.
            RenderOptions.SetBitmapInterpolationMode(RemoteImage, BitmapInterpolationMode.None);
        }
        // The GPU surface mirrors the fallback image's layout.
        VideoSurface.Width = RemoteImage.Width;
        VideoSurface.Height = RemoteImage.Height;
        VideoSurface.HorizontalAlignment = RemoteImage.HorizontalAlignment;
        VideoSurface.VerticalAlignment = RemoteImage.VerticalAlignment;
        VideoSurface.Uniform = _fit && !_stretch;
        VideoSurface.InvalidateVisual();   // size hints alone don't redraw the composition visual
        // Menu check marks for the zoom choice.
        UpdateMenuChecks();
        UpdateCursorVisuals();
    }

}
