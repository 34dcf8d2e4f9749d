using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TaltaVo.Core.Protocol;
using TaltaVo.Services;
using TaltaVo.App.Localization;

namespace TaltaVo.App.Views;

public partial class SessionView : UserControl
{
    // UDP punching (no router setup): the host gets our candidate addresses, both sides
    // punch through their routers and, if the relay is still the route, the session moves
    // onto the direct path (over QUIC when both sides support it).
    private async Task TryUdpAsync(List<string> hostCandidates, string ticket, bool hostQuic)
    {
        UdpClient? socket = null;
        try
        {
            string expectedKey = _client.HostKey;
            // No host key means there is nothing to authenticate the direct path against, so
            // punching is skipped; it is also skipped once the session has left the relay, closed
            // or disconnected.
            if (expectedKey.Length == 0 || _client.Route != "Relay" || _closed || !_connected)
                return;
            socket = UdpPunch.OpenSocket();
            var external = await UdpPunch.DiscoverAsync(socket,
                _settings.EffectiveRelayHost, _settings.EffectiveRelayPort, _closing.Token);
            // QUIC is offered only when the host asked for it, this computer allows it and the
            // platform supports it; otherwise the reply leaves Quic null and the direct path runs
            // without QUIC.
            bool quic = hostQuic && _settings.QuicDirect && QuicDirect.Supported;
            _client.SendSession(new SessionMessage
            {
                T = "punchReply",
                Addresses = UdpPunch.Candidates(socket, external),
                Quic = quic ? true : null,
            });
            // The ticket is hex text; a malformed ticket throws here and ends up in the general
            // catch, leaving the session on the relay.
            byte[] key = Convert.FromHexString(ticket);
            var peer = await UdpPunch.PunchAsync(socket, hostCandidates, key, _closing.Token);
            if (peer == null)
            {
                FileLog.Write($"Session {_name}: no direct path through the routers — staying on the relay");
                return;
            }
            // Re-checked after the punch because the TCP attempt or another route may have
            // replaced the relay while we waited; switching again would drop that live stream.
            if (_client.Route != "Relay" || _closed)
            {
                // The other option (TCP or UDP) won while we were punching — keep its stream.
                FileLog.Write($"Session {_name}: UDP path found, but another direct route is already in use");
                return;
            }

            // The socket moves to the connector — from here it IS the session's direct transport.
            var udp = socket;
            // Clearing the local means the finally block no longer disposes the socket; from this
            // point its lifetime belongs to DirectPath and the session that uses it.
            socket = null;
            var opened = await DirectPath.OpenAsync(udp, peer, key, quic, false,
                msg => FileLog.Write($"Session {_name}: {msg}"), _closing.Token);
            if (opened == null)
            {
                FileLog.Write($"Session {_name}: the direct path was lost while switching — staying on the relay");
                return;
            }
            var (stream, kind) = opened.Value;
            var candidate = new ViewerClient(_settings.AllowClipboard);
            Wire(candidate);
            try
            {
                // The direct session is authenticated against the host key captured before
                // punching, so a peer that answers the punch with a different key cannot take over
                // the session.
                await candidate.ConnectOverAsync(stream, "Direct", _client.HostName, ticket, expectedKey, _closing.Token);
            }
            catch (Exception ex)
            {
                FileLog.Write($"Session {_name}: direct path opened but the session did not start over it ({ex.Message}) — staying on the relay");
                // The candidate was already wired, but its events are ignored because it never
                // became _client; disposing it here keeps a half-started client from lingering.
                await candidate.DisposeAsync();
                return;
            }
            // Authentication can take a while; the final route check happens under the switch
            // gate, not here.
            await SwitchIfStillOnRelayAsync(candidate, peer.ToString(), kind);
        }
        catch (Exception ex)
        {
            FileLog.Write($"Session {_name}: direct (UDP) attempt failed: {ex.Message}");
        }
        finally
        {
            // Disposes the socket only when the attempt ended before ownership moved to the direct
            // path; after the hand-over this is null.
            socket?.Dispose();
        }
    }

    // Performs the switch once, re-checking under a gate — the direct candidates race
    // each other, but only the first one through the gate may change the route.
    private async Task SwitchIfStillOnRelayAsync(ViewerClient candidate, string where, string kind)
    {
        await _switchGate.WaitAsync();
        try
        {
            // Same conditions as at the start of the punch, checked again inside the gate so two
            // candidates that both finished cannot both switch.
            if (_closed || _client.Route != "Relay" || !_connected)
            {
                // Another route won while we were authenticating — this one is not needed
                // any more, so take it down instead of running the session twice.
                FileLog.Write($"Session {_name}: {kind} path ready but not needed any more (another route won) — closed");
                await candidate.DisposeAsync();
                return;
            }
            await SwitchToDirectAsync(candidate, kind, where);
        }
        finally
        {
            _switchGate.Release();
        }
    }

    private bool MustRecord => _settings.RecordOutgoing || (AccountSession.Account?.Policy?.RecordSessions ?? false);

    // The host's signing key: a stored pin wins; otherwise the key the host just presented
    // is REMEMBERED — from there on every connection must match it. Pins are kept per remote.
    private string? PinnedHostKey() => _settings.PinnedHostKey(_targetId);

    private void RememberHostKey()
    {
        // Nothing is stored when the host showed no key or the key already matches the pin, so
        // repeated connects do not rewrite settings.
        if (_client.HostKey.Length == 0 ||
            SessionCrypto.KeyMatches(PinnedHostKey(), _client.HostKey))
            return;
        // Read before TrustHostKey replaces the pin, so only the very first key for this remote is
        // logged with its security code.
        bool first = PinnedHostKey() == null;
        _settings.TrustHostKey(_targetId, _client.HostKey);
        // A failed save is ignored: the pin still holds in memory for this run, but it may not
        // survive a restart.
        try { _settings.Save(); } catch { }
        if (first)
            FileLog.Write($"Session {_name}: device key remembered · security code {SessionCrypto.SecurityCode(_client.HostKey)}");
    }

    // The connecting card — built the first time a connect needs it.
    private ConnectingCard Card()
    {
        if (_card != null) return _card;
        string myId = _shell.Host.Identity.TaltaVoId;
        _card = new ConnectingCard(
            myId.Length == 9 ? LocalIdentity.Formatted(myId) : "",
            _name,
            _targetId.Length == 9 ? LocalIdentity.Formatted(_targetId) : "", L10n.T);
        _card.CancelRequested += () => _shell.CloseSessionTab(this);
        _card.RetryRequested += () => BannerAction_Click(null, new Avalonia.Interactivity.RoutedEventArgs());
        // Inserted at index 1 so the card sits above the first child of the screen area; Math.Min
        // keeps the index valid when the area is still empty.
        ScreenArea.Children.Insert(Math.Min(1, ScreenArea.Children.Count), _card);
        return _card;
    }

    // The session names each stage as it happens — shown only while the card is on
    // screen and only for the client that is currently in use.
    private void WatchStages(ViewerClient c)
    {
        // Each client is subscribed once; watching the same client again would add a second
        // handler and apply every stage twice.
        if (_stageWatched == c) return;
        _stageWatched = c;
        c.Stage += s => Dispatcher.UIThread.Post(() => Safe.Invoke(() =>
        {
            // Stages from a client that has since been replaced are dropped, so a stale connect
            // attempt cannot overwrite the card.
            if (_client != c) return;
            if (_card is { IsVisible: true }) _card.SetStage(s);
        }, "connect stage"));
    }

    private void HideCard()
    {
        if (_card is { IsVisible: true })
            _card.IsVisible = false;
    }

    public string RemoteSize => _decoder is { } d ? $"{d.Width}×{d.Height}" : "—";
    public bool IsRecording => _client.IsRecording;

    public SessionView(MainWindow shell, string targetId, string? auth, string name)
        : this(shell, targetId, auth, name, null)
    {
    }

    // Plays a SAVED recording instead of connecting to a remote.
    public static SessionView ForRecording(MainWindow shell, string path)
        => new(shell, "", null, Path.GetFileNameWithoutExtension(path), path);

    private SessionView(MainWindow shell, string targetId, string? auth, string name, string? recordingPath)
    {
        InitializeComponent();
        _shell = shell;
        _settings = shell.Settings;
        // Once the first frame has been drawn, the surface stops painting on the CPU.
        VideoSurface.FirstFrameDrawn += DisableCpuPaint;
        _gpuVideo = _settings.GpuVideo;
        _targetId = targetId;
        _auth = auth; _name = name; _recordingPath = recordingPath;
        // "1:1" turns fitting off, "fit" and "stretch" turn it on, and any other value falls back
        // to the default fit setting.
        _fit = _settings.ViewScale switch { "1:1" => false, "fit" or "stretch" => true, _ => _settings.DefaultFit };
        _stretch = _settings.ViewScale == "stretch"; _toolbarPinned = _settings.PinToolbar;
        _typeChars = _settings.TypeCharacters;
        _lowBwAuto = _settings.LowBwAuto;
        _statsVisible = _settings.ShowStats; _quality = Math.Clamp(_settings.ViewQuality, 0, 2);
        StatsPill.IsVisible = _statsVisible;
        _client = recordingPath != null ? ViewerClient.ForPlayback() : new ViewerClient(_settings.AllowClipboard);
        Wire(_client);
        HostText.Text = name;
        HostIdText.Text = targetId.Length == 9 ? LocalIdentity.Formatted(targetId) : "";
        // A recording has no clipboard to share.
        MenuClipboard.IsVisible = recordingPath == null;
        UpdateMenuChecks();

        _statsTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Background, Tick);
        _statsTimer.Start();
        _toolbarTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(2500), DispatcherPriority.Background, HideTimer_Tick);
        _toolbarTimer.Start();

        // TOOLBAR VISIBILITY — pinned = buttons always on screen; otherwise they hide
        // after a moment and the handle brings them back.
        HotZone.IsVisible = false;
        ToolbarHandle.PointerPressed += Toolbar_Pin;
        // The grip only appears while there is no toolbar to grip.
        Toolbar.PropertyChanged += Toolbar_Visibility;
        ToolbarHandle.IsVisible = !Toolbar.IsVisible;
        Toolbar.PointerEntered += Toolbar_Pointer;
        RemoteImage.PointerMoved += OnPointerMoved;
        RemoteImage.PointerPressed += OnPointerPressed;
        RemoteImage.PointerReleased += OnPointerReleased;
        RemoteImage.PointerWheelChanged += OnPointerWheel;
        RemoteImage.PointerEntered += Screen_PointerEntered;
        RemoteImage.PointerExited += Screen_PointerExited;
        RemoteImage.Focusable = true;
        shell.ScalingChanged += Window_Resized;
        // Releasing held keys and buttons when the window loses focus keeps a key-down without its
        // key-up from staying pressed on the remote.
        shell.Deactivated += Window_Deactivated;
        RemoteImage.LostFocus += ScreenArea_LostFocus;
        AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        AddHandler(InputElement.KeyUpEvent, OnKeyUp, RoutingStrategies.Tunnel);
        AddHandler(InputElement.TextInputEvent, OnTextInput, RoutingStrategies.Tunnel);
        // Ahead of the box itself, which takes Enter as a new line.
        ChatInput.AddHandler(InputElement.KeyDownEvent, ChatInput_KeyDown, RoutingStrategies.Tunnel);

        // DRAG & DROP — files dropped on the screen are queued, then the transfer
        // panel opens so progress is visible without a detour through the menu.
        DragDrop.SetAllowDrop(ScreenArea, true);
        ScreenArea.AddHandler(DragDrop.DragOverEvent, Screen_DragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        ScreenArea.AddHandler(DragDrop.DragLeaveEvent, Screen_DragLeave, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        ScreenArea.AddHandler(DragDrop.DropEvent, Screen_Drop, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // TEAM and TOOLS refresh as their flyouts open.
        if (TeamButton.Flyout is MenuFlyout tm) tm.Opening += TeamMenu_Opening;
        if (ToolsButton.Flyout is Flyout tlm) tlm.Opening += ToolsFlyout_Opening;
        // The session's own file browser, over a second connection of its own.
        _files = new FilesView();
        _files.Attach(ConnectFilesAsync, () => _name, CloseFiles);
        _files.TransferFinished += t => Safe.Invoke(() =>
        {
            AddSystemLine((t.State == TransferState.Done ? L10n.T("SendFile") : L10n.T("FileTransfer")) + $" · {t.Name} · {Human(t.Size)}");
        }, "files: transfer finished");

        // A recording is only watched — no files, chat, terminal, team, health or remote input.
        if (recordingPath != null)
        {
            FilesButton.IsVisible = ChatButton.IsVisible = TermButton.IsVisible =
                TeamButton.IsVisible = RecButton.IsVisible = false;
            ActionsButton.IsVisible = InputButton.IsVisible = ToolsButton.IsVisible = HealthButton.IsVisible = false;
            _control = false;
        }
    }

    private bool AnyFlyoutOpen =>
        (ActionsButton.Flyout?.IsOpen ?? false) || (DisplayButton.Flyout?.IsOpen ?? false)
        || (InputButton.Flyout?.IsOpen ?? false) || (TeamButton.Flyout?.IsOpen ?? false)
        || (ToolsButton.Flyout?.IsOpen ?? false);

    private void ShowToolbar()
    {
        Toolbar.IsVisible = true;
        // Stopping and restarting resets the countdown, so the toolbar hides 2.5 s after it was
        // last shown.
        _toolbarTimer.Stop();
        _toolbarTimer.Start();
    }

    // Events of a client only reach the view while that client is the session's current one.
    private void Wire(ViewerClient c)
    {
        // Handlers stay attached to replaced clients, so each one checks that its client is still
        // the current one before touching the view.
        c.Connected += d => { if (c == _client) OnConnected(d); };
        c.FrameUpdated += (x0, y0, x1, y1) => { if (c == _client) OnFrameUpdated(x0, y0, x1, y1); };
        c.Disconnected += msg => Dispatcher.UIThread.Post(() => Safe.Invoke(() =>
        {
            if (c == _client) OnDisconnected(msg);
        }, "session disconnected"));
        c.CursorUpdated += (cm, shape) => Dispatcher.UIThread.Post(() => Safe.Invoke(() =>
        {
            if (c == _client) OnCursorUpdated(cm, shape);
        }, "session cursor"));
        // Chat, clipboard, session messages, transfers, log lines and voice are not filtered by
        // client, so they are still shown from a client that has been replaced.
        c.ChatReceived += text => Dispatcher.UIThread.Post(() => Safe.Invoke(
            () => AddChat(text, false, $"{_name} · {L10n.T("AtThePc")}", null), "session chat"));
        c.ClipboardReceived += text => Dispatcher.UIThread.Post(() => Safe.Invoke(
            () => AddSystemLine($"{L10n.T("ClipboardReceived")} · {Math.Min(text.Length, 9999)} chars"), "session clipboard"));
        c.SessionMessageReceived += m => Dispatcher.UIThread.Post(() => Safe.Invoke(
            () => OnSessionMessage(m), "session message " + m.T));
        c.TransferChanged += t => Dispatcher.UIThread.Post(() => Safe.Invoke(() =>
        {
            if (t.State == TransferState.Done)
                AddSystemLine($"{(t.Outgoing ? L10n.T("FileSent") : L10n.T("FileReceived"))} · {t.Name} · {Human(t.Size)}");
        }, "session transfer"));
        c.Log += line => Dispatcher.UIThread.Post(() => Safe.Invoke(
            () => _shell.Home.AddLog(line), "session log"));
        c.RemoteTalking += on => Dispatcher.UIThread.Post(() => Safe.Invoke(
            () => AddSystemLine(L10n.T(on ? "PcTalking" : "PcStoppedTalking")), "session voice"));
    }

    public ViewerClient Client => _client;
    public string DisplayName => _name;

    public async Task ConnectAsync()
    {
        if (_recordingPath != null)
        {
            // Playback drives the same decoder a connection would.
            _playCts = new CancellationTokenSource();
            Safe.Run(async () =>
            {
                try
                {
                    // Plays at 1.0 (normal speed); cancelling _playCts ends playback quietly
                    // through the OperationCanceledException catch.
                    await _client.PlayAsync(_recordingPath, 1.0, _playCts.Token);
                    Dispatcher.UIThread.Post(() => Safe.Invoke(
                        () => ShowBanner(L10n.T("RecordingEnded"), "#8DE8BE"), "recording ended"));
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { Dispatcher.UIThread.Post(() => Safe.Invoke(
                    () => ShowBanner("Recording: " + ex.Message, "#FF8A9A"), "recording failed")); }
            }, "recording playback");
            return;
        }
        try
        {
            Banner.IsVisible = false;
            Card().SetStage(ConnectStage.Opening);
            WatchStages(_client);
            // The pin belongs to THIS host — each remote keeps its own.
            await _client.ConnectViaRelayAsync(_settings.EffectiveRelayHost, _settings.EffectiveRelayPort, _shell.Host.Identity, _targetId, _auth,
                expectedHostKey: PinnedHostKey());
            _connected = true;
            // The session clock starts at the first connect.
            if (_connectedAt == default) _connectedAt = DateTime.UtcNow;
            // The first key this host showed is kept; from then on only it is accepted
            // on this computer.
            RememberHostKey();
            LiveDot.Fill = new SolidColorBrush(Color.Parse("#2EE59D"));  // online: live green
            _shell.SetTabState(this, _name, online: true);
            Banner.IsVisible = false;
            // Recording follows this computer's settings or the account policy; a recording
            // forced by policy is noted in the log.
            if (MustRecord && !_client.IsRecording)
            {
                StartRecording();
                // If the local setting is off, the recording was started because the account
                // policy requires it, and the log says so.
                if (!_settings.RecordOutgoing)
                    _shell.Home.AddLog($"{_name}: {L10n.T("RecordingByPolicy")}");
            }
        }
        catch (TwoStepRequiredException tsr)
        {
            HideCard();
            _connected = false;
            LiveDot.Fill = new SolidColorBrush(Color.Parse("#FFB224"));
            _shell.SetTabState(this, _name, online: false);
            AskCode(tsr.Wrong);
        }
        catch (HostKeyChangedException hkc)
        {
            HideCard();
            _connected = false;
            LiveDot.Fill = new SolidColorBrush(Color.Parse("#FF5F7A"));
            _shell.SetTabState(this, _name, online: false);
            // The presented key is kept so the user can choose to trust it from the banner;
            // nothing is pinned automatically.
            _pendingHostKey = hkc.Presented;
            FileLog.Write($"Session {_name}: REFUSED — {hkc.Message}");
            ShowBanner($"{hkc.Message} {L10n.T("KeyChangedHint")}",
                "#FF8A9A", L10n.T("TrustNewKey"));
        }
        catch (Exception ex)
        {
            _connected = false;
            LiveDot.Fill = new SolidColorBrush(Color.Parse("#FF5F7A"));
            _shell.SetTabState(this, _name, online: false);
            // A first connect shows the failure on its card; a reconnect shows it in the banner.
            if (_card != null && !_restartPending) _card.SetFailed(ex.Message);
            else { HideCard(); ShowBanner($"{L10n.T("ConnectFailed")}: {ex.Message}", "#FF8A9A", L10n.T("Retry")); }
            _shell.Home.AddLog($"Connect failed ({LocalIdentity.Formatted(_targetId)}): {ex.Message}");
            // A failed reconnect keeps trying.
            if (_restartPending) Safe.Fire(ReconnectLoopAsync(), "session reconnect");
        }
    }
}
