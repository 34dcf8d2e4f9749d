using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using TaltaVo.Capture;
using TaltaVo.Capture.Windows;
using TaltaVo.Core.Protocol;
using TaltaVo.Core.Tiles;
using TaltaVo.Services.Audio;
using TaltaVo.Services.Daemon;
using TaltaVo.Services.Mac;

namespace TaltaVo.Services;

/// <summary>What the host is doing now, for the status line and the service pipe.</summary>
public sealed class ShareStats
{
    public int Viewers;
    public int Fps;
    public int VideoFps;
    public int LinkKbps;
    public int CaptureMs;
    public int EncodeMs;
    public int TilesLastFrame;
    public long BytesPerSecond;
    public int RttMs = -1;
}

/// <summary>
/// The host: shares this computer with the viewers the relay attaches or the LAN listener takes.
/// Each viewer gets the end-to-end TLS handshake, then hello, capabilities, displays and the
/// picture as lossless tile frames (type 2) or, from the Apple encoder, video (type 6), the cursor,
/// answers to its pings, and the session's channels: input, clipboard, chat, files, terminal,
/// health, sound and voice, team control, remote print.
/// </summary>
public sealed class ShareService : IAsyncDisposable
{
    readonly int _port, _fps;
    TcpListener? _lan;
    readonly CancellationTokenSource _cts = new();
    readonly ConcurrentDictionary<SessionContext, byte> _sessions = new();
    readonly ConcurrentDictionary<string, string?> _expectedKeys = new();
    readonly ConcurrentDictionary<string, byte> _learnKeys = new();
    readonly ConcurrentDictionary<string, (bool Input, bool Files)> _rights = new();
    // One-time codes: invites (code -> who invited), files tickets and direct-path tickets (with the relayed session they replace).
    readonly ConcurrentDictionary<string, (string Inviter, int Pid, DateTime Until)> _invites = new();
    readonly ConcurrentDictionary<string, DateTime> _filesTickets = new();
    readonly ConcurrentDictionary<string, (SessionOffer Offer, SessionContext From)> _directTickets = new();
    // Viewers whose link dropped, by ID: the device key they had and until when they may come back unasked.
    readonly ConcurrentDictionary<string, (string Key, DateTime Until)> _readmit = new();
    string? _supportCode;
    int _nextPid, _controllerPid;
    VoiceSender? _sound, _talkBack;
    FileSystemWatcher? _printWatcher;

    static readonly string[] Colors = ["#2F8BFF", "#2EE59D", "#FFB224", "#FF5F7A", "#B57BFF", "#22D3EE"];

    /// <param name="fps">The most frames a second sent to a viewer.</param>
    public ShareService(int port, int fps)
    {
        _port = port;
        _fps = Math.Clamp(fps, 1, 120);
    }

    public bool AllowInput { get; set; } = true;
    public int DisplayIndex { get; set; }
    public int Quality { get; set; }
    public bool AllowClipboard { get; set; } = true;
    public bool AllowFileTransfer { get; set; } = true;
    public bool AllowSound { get; set; }
    public bool AllowRestart { get; set; } = true;
    public bool AllowBlockInput { get; set; } = true;
    public bool AllowPrivacy { get; set; }
    public bool AllowH265 { get; set; }
    public bool AllowTerminal { get; set; } = true;
    public bool AllowUdpDirect { get; set; }
    public bool AllowQuicDirect { get; set; }
    public string DownloadDir { get; set; } = "";
    public string HostName { get; set; } = Environment.MachineName;
    public string RelayHost { get; set; } = "";
    public int RelayPort { get; set; }
    /// <summary>Sessions without input for this long end; 0 keeps them.</summary>
    public int IdleMinutes { get; set; }
    /// <summary>Time a limited session counts as spent when it starts: lets a test reach the limit in seconds.</summary>
    public TimeSpan LimitSpent { get; set; }
    public bool SilentReadmit { get; set; }

    /// <summary>Decides on a viewer that comes in over the LAN with a password or code (the relay asks its own Approve).</summary>
    public Func<SessionOffer, Task<bool>>? Approve { get; set; }

    public ShareStats Stats { get; } = new();
    /// <summary>The LAN port listened on (the one asked for, or the one given for 0).</summary>
    public int LanPort => _lan is { } l ? ((IPEndPoint)l.LocalEndpoint).Port : _port;

    public event Action<string>? Log;
    public event Action<string, string>? ChatReceived;
    public event Action<string, bool>? VoiceChanged;
    public event Action<TransferItem>? TransferChanged;
    public event Action<string, string>? ViewerKeyLearned;

    void Say(string line) { FileLog.Write("[host] " + line); try { Log?.Invoke(line); } catch { } }

    // ------------------------------------------------------------------ who gets in

    /// <summary>The viewer with this ID must present this device key (none: any).</summary>
    public void ExpectViewerKey(string id, string? key) => _expectedKeys[id] = key;

    /// <summary>The key this viewer presents becomes trusted (ViewerKeyLearned).</summary>
    public void LearnViewerKey(string id) => _learnKeys[id] = 0;

    /// <summary>The rights the person at this computer gave this viewer.</summary>
    public void GrantRights(string id, bool input, bool files) => _rights[id] = (input, files);

    public bool TryUseInvite(string? nonce, string? proof, string myId, out string inviter)
    {
        inviter = "";
        foreach (var (code, (who, _, until)) in _invites)
        {
            if (until < DateTime.UtcNow) { _invites.TryRemove(code, out _); continue; }
            if (!Proves(code, nonce, proof, myId) || !_invites.TryRemove(code, out _)) continue;
            inviter = "Invited by " + who;
            return true;
        }
        return false;
    }

    /// <summary>A fresh 8-digit support code; the previous one stops working.</summary>
    public string NewSupportCode() => _supportCode = Code();

    public bool TryUseSupportCode(string? nonce, string? proof, string myId) =>
        _supportCode is { } code && Proves(code, nonce, proof, myId);

    /// <summary>A files ticket the host gave one of its viewers lets its second, files-only connection in, once.</summary>
    public bool TryUseFilesTicket(string? nonce, string? proof, string myId)
    {
        foreach (var (ticket, until) in _filesTickets)
            if (until >= DateTime.UtcNow && Proves(ticket, nonce, proof, myId) && _filesTickets.TryRemove(ticket, out _))
                return true;
        return false;
    }

    /// <summary>With SilentReadmit, a viewer whose link dropped comes back within two minutes without being asked again, if it shows the same device key.</summary>
    public bool TryReadmit(SessionOffer offer) =>
        SilentReadmit && !string.IsNullOrEmpty(offer.ViewerKey) && _readmit.TryRemove(offer.FromId, out var r)
        && r.Until >= DateTime.UtcNow && string.Equals(r.Key, offer.ViewerKey, StringComparison.OrdinalIgnoreCase);

    static bool Proves(string code, string? nonce, string? proof, string myId) =>
        !string.IsNullOrEmpty(nonce) && !string.IsNullOrEmpty(proof)
        && PasswordProof.Verify(AppSettings.ViewerAuthToken(code), nonce, myId, proof);

    static string Code() => RandomNumberGenerator.GetInt32(0, 100_000_000).ToString("D8");

    /// <summary>
    /// Printing to the viewer goes through the Windows print port the installer sets up (RemotePrint):
    /// each file it writes to its output folder goes to the viewer in control, announced with printReady.
    /// </summary>
    public void EnableRemotePrint()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            Directory.CreateDirectory(RemotePrint.OutputDir);
            _printWatcher = new FileSystemWatcher(RemotePrint.OutputDir) { EnableRaisingEvents = true };
            _printWatcher.Created += (_, e) => Safe.Fire(SendPrintedAsync(e.FullPath), "remote print");
            Say("remote print: printed files go to the viewer");
        }
        catch (Exception e) { Say("remote print unavailable: " + e.Message); }
    }

    async Task SendPrintedAsync(string file)
    {
        if (Viewers().FirstOrDefault(c => c.Pid == _controllerPid) is not { } ctx || !AllowFileTransfer || !ctx.FilesOk) return;
        // The printer is done with the file once it can be opened alone (up to a minute).
        for (var i = 0; i < 200; i++)
        {
            try { using (File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None)) break; }
            catch (IOException) { await Task.Delay(300).ConfigureAwait(false); }
        }
        await SendToClipAsync(ctx, [file], SessionMessage.PrintReady).ConfigureAwait(false);
        try { File.Delete(file); } catch { }
    }

    /// <summary>Files into the viewer's clip folder under a fresh id, announced with <paramref name="type"/> (clipReady, printReady).</summary>
    async Task SendToClipAsync(SessionContext ctx, IEnumerable<string> files, string type)
    {
        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(6));
        var names = await ctx.Files!.SendClipboardAsync(files, id, ctx.Cts.Token, (_, _) => { }).ConfigureAwait(false);
        if (names.Count > 0) Small(ctx, new SessionMessage { T = type, Text = id, Names = names });
    }

    public static void TuneSocket(TcpClient c)
    {
        c.NoDelay = true;
        c.SendBufferSize = c.ReceiveBufferSize = 1 << 20;
        c.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
    }

    // ------------------------------------------------------------------ transports

    /// <summary>Listens for viewers on the LAN port.</summary>
    public void StartLan()
    {
        var l = new TcpListener(IPAddress.Any, _port);
        l.Start();
        _lan = l;
        Say($"listening on the LAN, port {LanPort}");
        Safe.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
            {
                var tcp = await l.AcceptTcpClientAsync(_cts.Token).ConfigureAwait(false);
                TuneSocket(tcp);
                Safe.Fire(ServeCoreAsync(tcp.GetStream(), null, "LAN " + tcp.Client.RemoteEndPoint, _cts.Token), "LAN viewer");
            }
        }, "LAN listener");
    }

    /// <summary>Serves a viewer the relay attached; the relay's offer was approved already.</summary>
    public Task ServeAsync(Stream transport, SessionOffer offer, CancellationToken ct) =>
        ServeCoreAsync(transport, offer, "relay", ct);

    async Task ServeCoreAsync(Stream transport, SessionOffer? offer, string via, CancellationToken outer)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(outer, _cts.Token);
        var ct = cts.Token;
        Stream secure;
        string viewerKey;
        bool filesOnly = false;
        SessionContext? moving = null;
        try
        {
            using var shake = CancellationTokenSource.CreateLinkedTokenSource(ct);
            shake.CancelAfter(TimeSpan.FromSeconds(30));
            if (offer?.IsBrowser == true)
            {
                var first = new byte[1];
                await transport.ReadExactlyAsync(first, shake.Token).ConfigureAwait(false);
                (secure, _, viewerKey) = await WebSessionCrypto.HostAsync(transport, first[0], SessionCrypto.DeviceCertificate(), shake.Token).ConfigureAwait(false);
            }
            else
                (secure, viewerKey, filesOnly) = await SessionCrypto.HostAsync(transport, shake.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Say($"secure handshake with a viewer ({via}) failed: {ex.Message}");
            transport.Dispose();
            return;
        }
        using var stream = new MessageStream(secure, bufferedReads: true);
        try
        {
            // Over the LAN the viewer names itself with a ticket: a direct-path ticket this host
            // handed out, or "viewerId:nonce:proof" for a password or code.
            if (offer is null)
            {
                (offer, moving) = await AdmitLanAsync(stream, viewerKey, ct).ConfigureAwait(false);
                if (offer is null) return;
            }
            if (_expectedKeys.TryRemove(offer.FromId, out var expected) && !string.IsNullOrEmpty(expected)
                && !string.Equals(expected, viewerKey, StringComparison.OrdinalIgnoreCase))
            {
                Say($"{offer.FromName}: refused, its device key is not the one expected");
                await stream.SendAsync(Channels.TypeSession, new SessionMessage { T = SessionMessage.Denied, Text = SessionMessage.DeviceKeyMismatch }.Encode(), ct).ConfigureAwait(false);
                return;
            }
            if (viewerKey.Length > 0 && _learnKeys.TryRemove(offer.FromId, out _))
                ViewerKeyLearned?.Invoke(offer.FromId, viewerKey);
            await RunSessionAsync(stream, offer, viewerKey, filesOnly, via, cts, moving).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or EndOfStreamException or ObjectDisposedException)
        {
        }
    }

    async Task<(SessionOffer?, SessionContext?)> AdmitLanAsync(MessageStream stream, string viewerKey, CancellationToken ct)
    {
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(TimeSpan.FromSeconds(15));
        var (type, payload) = await stream.ReceiveAsync(wait.Token).ConfigureAwait(false);
        var ticket = type == Channels.TypeTicket ? System.Text.Encoding.ASCII.GetString(payload.Span) : "";
        // A relayed session's place is taken once: the first of its direct tickets used ends the other.
        if (_directTickets.TryRemove(ticket, out var approved) && Interlocked.Exchange(ref approved.From.DirectTaken, 1) == 0) return approved;
        var parts = ticket.Split(':');
        SessionOffer? offer = parts.Length == 3 ? new SessionOffer
        {
            SessionId = Guid.NewGuid().ToString("N"), FromId = parts[0], FromName = LocalIdentity.Formatted(parts[0]),
            ViaRelay = "", Nonce = parts[1], Proof = parts[2], ViewerKey = viewerKey,
        } : null;
        bool ok = offer is not null && Approve is { } approve && await approve(offer).ConfigureAwait(false);
        if (ok) return (offer, null);
        var why = offer?.DenyCode switch
        {
            "totp" => "This computer asks for its two-step code.",
            "badcode" => "The two-step code is wrong.",
            _ => "The remote PC refused the session.",
        };
        Say($"LAN viewer {offer?.FromName ?? "without a ticket"} refused");
        await stream.SendAsync(Channels.TypeSession, new SessionMessage { T = SessionMessage.Denied, Text = why }.Encode(), ct).ConfigureAwait(false);
        return (null, null);
    }

    // ------------------------------------------------------------------ one viewer

    async Task RunSessionAsync(MessageStream stream, SessionOffer offer, string viewerKey, bool filesOnly, string via,
                               CancellationTokenSource cts, SessionContext? moving)
    {
        var ct = cts.Token;
        // A direct connection that replaces a relayed one keeps that viewer's place: its id, rights and start.
        var rights = moving is not null ? (Input: moving.InputOk, Files: moving.FilesOk)
            : _rights.TryRemove(offer.FromId, out var r) ? r : (Input: true, Files: true);
        var ctx = new SessionContext
        {
            Outbox = new Outbox(), Cts = cts, DisplayIndex = DisplayIndex, Browser = offer.IsBrowser,
            PeerName = offer.FromName, Name = offer.AccountName ?? offer.FromName,
            ViewerId = offer.FromId, ViewerKey = viewerKey, InputOk = rights.Input, FilesOk = rights.Files,
            Pid = moving?.Pid ?? Interlocked.Increment(ref _nextPid), LastInputTicks = Environment.TickCount64,
            Joined = moving?.Joined ?? DateTime.UtcNow,
            Link = new LinkEstimator(_fps, direct: via != "relay"),
            QualityOverride = Quality is >= 0 and <= 2 ? Quality : -1,
        };
        var files = ctx.Files = new FileTransferEngine((p, _) => { ctx.Outbox.EnqueueBulk(Channels.TypeFile, p); return ValueTask.CompletedTask; },
            DownloadDir.Length > 0 ? DownloadDir : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "TaltaVo"));
        files.Changed += t => TransferChanged?.Invoke(t);
        files.Log += l => Say("files: " + l);
        _sessions[ctx] = 0;
        var sender = SendLoopAsync(stream, ctx);
        try
        {
            if (!filesOnly)
            {
                Say(moving is null ? $"{ctx.Name} connected ({via})" : $"{ctx.Name} moved to {via}");
                ctx.Clipboard = new ClipboardSync(AllowClipboard);
                ctx.Clipboard.LocalChanged += text => { if (AllowClipboard) ctx.Outbox.EnqueueSmall(Channels.TypeClipboard, Channels.Text(text)); };
                Interlocked.CompareExchange(ref _controllerPid, ctx.Pid, 0);
                ctx.Pipe = HostPipeline.Create(ctx.DisplayIndex, Say);
                if (moving is not null) moving.Moved = true;
                SendHello(ctx);
                SendCaps(ctx);
                BroadcastTeam();
                OfferDirect(ctx, offer, via);
                _ = Task.Factory.StartNew(() => CaptureLoop(ctx, offer.MaxMinutes), ct, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
            UpdateViewers();
            await ReceiveLoopAsync(stream, ctx, filesOnly).ConfigureAwait(false);
        }
        finally
        {
            try { cts.Cancel(); } catch { }
            ctx.Outbox.Close();
            await sender.ConfigureAwait(false);
            End(ctx, filesOnly);
        }
    }

    void End(SessionContext ctx, bool filesOnly)
    {
        if (Interlocked.Exchange(ref ctx.CleanedUp, 1) == 1) return;
        _sessions.TryRemove(ctx, out _);
        lock (ctx.PipeLock)
        {
            if (ctx.LockOnEnd) ctx.Pipe?.Act("lock", true);
            ctx.Pipe?.Dispose();
            ctx.Pipe = null;
        }
        ctx.Files?.Dispose();
        ctx.Clipboard?.Dispose();
        ctx.Terminal?.Dispose();
        ctx.VoiceIn?.Dispose();
        ctx.Punch?.Dispose();
        if (filesOnly || ctx.Moved) { UpdateViewers(); return; }
        Say($"{ctx.Name} disconnected");
        foreach (var (code, invite) in _invites)
            if (invite.Pid == ctx.Pid) _invites.TryRemove(code, out _);
        if (SilentReadmit && !ctx.EndedByHost && ctx.ViewerKey.Length > 0)
            _readmit[ctx.ViewerId] = (ctx.ViewerKey, DateTime.UtcNow.AddMinutes(2));
        if (_controllerPid == ctx.Pid)
            Interlocked.Exchange(ref _controllerPid, Viewers().OrderBy(c => c.Pid).FirstOrDefault()?.Pid ?? 0);
        BroadcastTeam();
        UpdateViewers();
        StopSoundIfUnheard();
    }

    IEnumerable<SessionContext> Viewers() => _sessions.Keys.Where(c => c.Pipe is not null && !c.Moved);

    void UpdateViewers()
    {
        Stats.Viewers = Viewers().Count();
        if (Stats.Viewers == 0) { Stats.Fps = 0; Stats.TilesLastFrame = 0; Stats.BytesPerSecond = 0; }
    }

    /// <summary>Small messages first, then the latest frame, then one bulk message (files), so a transfer never holds up input echo or the picture.</summary>
    async Task SendLoopAsync(MessageStream stream, SessionContext ctx)
    {
        var box = ctx.Outbox;
        var ct = ctx.Cts.Token;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                bool sent = false;
                while (box.TryDequeueSmall(out var t, out var p)) { await Send(t, p).ConfigureAwait(false); sent = true; }
                if (box.TryTakeFrame(out var ft, out var fp, out _)) { await Send(ft, fp).ConfigureAwait(false); sent = true; }
                if (box.TryDequeueBulk(out var bt, out var bp)) { await Send(bt, bp).ConfigureAwait(false); sent = true; }
                if (!sent) await box.WaitAsync(200, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException) { }
        finally { try { ctx.Cts.Cancel(); } catch { } }

        async ValueTask Send(byte type, byte[] payload)
        {
            await stream.SendAsync(type, payload, ct).ConfigureAwait(false);
            Interlocked.Add(ref _sentBytes, payload.Length + 5);
        }
    }

    long _sentBytes;

    static void Small(SessionContext ctx, SessionMessage m) => ctx.Outbox.EnqueueSmall(Channels.TypeSession, m.Encode());

    void SendHello(SessionContext ctx)
    {
        var pipe = ctx.Pipe!;
        var hello = new byte[HelloMessage.Size];
        new HelloMessage((ushort)pipe.Width, (ushort)pipe.Height, TileGrid.DefaultTileSize).Write(hello);
        ctx.Outbox.EnqueueSmall(1, hello);
        Small(ctx, new SessionMessage { T = SessionMessage.Displays, Items = pipe.Displays, Current = ctx.DisplayIndex });
    }

    void SendCaps(SessionContext ctx) => Small(ctx, new SessionMessage
    {
        T = SessionMessage.Capabilities, HostName = HostName, Version = AppVersion.Short,
        Clipboard = AllowClipboard, Files = AllowFileTransfer && ctx.FilesOk,
        AllowRestart = AllowRestart, AllowBlockInput = AllowBlockInput, AllowPrivacy = AllowPrivacy,
        AllowDraw = ctx.Pipe?.CanDraw == true, AllowVoice = AudioPlatform.CanPlay, Sound = AllowSound && AudioPlatform.CanCapture,
        Service = HlxPaths.DataDir == HlxPaths.MachineDir, Macs = WakeOnLan.LocalMacs(),
    });

    /// <summary>
    /// A relayed viewer is offered ways to move off the relay, each with a one-time ticket the
    /// direct connection presents: this host's LAN addresses, and a punched UDP hole.
    /// </summary>
    void OfferDirect(SessionContext ctx, SessionOffer offer, string via)
    {
        if (via != "relay") return;
        if (_lan is not null)
        {
            var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            _directTickets[ticket] = (offer, ctx);
            Small(ctx, new SessionMessage
            {
                T = SessionMessage.DirectOffer, Text = ticket, Port = LanPort,
                Addresses = LocalIdentity.LocalAddresses().Select(a => a.ToString()).ToList(),
            });
        }
        if (AllowUdpDirect && RelayHost.Length > 0) Safe.Fire(OfferPunchAsync(ctx, offer), "UDP punch offer");
    }

    async Task OfferPunchAsync(SessionContext ctx, SessionOffer offer)
    {
        var socket = UdpPunch.OpenSocket();
        var external = await UdpPunch.DiscoverAsync(socket, RelayHost, RelayPort, ctx.Cts.Token).ConfigureAwait(false);
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        _directTickets[key] = (offer, ctx);
        (ctx.Punch, ctx.PunchTicket) = (socket, key);
        Small(ctx, new SessionMessage
        {
            T = SessionMessage.PunchOffer, Text = key, Addresses = UdpPunch.Candidates(socket, external),
            Quic = AllowQuicDirect && QuicDirect.Supported ? true : null,
        });
    }

    /// <summary>The viewer's side of the punch: once the hole is through, its direct connection is served like a LAN one.</summary>
    async Task PunchBackAsync(SessionContext ctx, SessionMessage reply)
    {
        if (ctx.Punch is not { } socket || ctx.PunchTicket is not { } ticket || reply.Addresses is not { Count: > 0 } candidates) return;
        ctx.Punch = null;
        var key = Convert.FromHexString(ticket);
        var peer = await UdpPunch.PunchAsync(socket, candidates, key, ctx.Cts.Token).ConfigureAwait(false);
        var opened = peer is null ? null
            : await DirectPath.OpenAsync(socket, peer, key, reply.Quic == true && AllowQuicDirect, host: true, Say, ctx.Cts.Token).ConfigureAwait(false);
        if (opened is not { } path) { socket.Dispose(); Say($"{ctx.Name}: no direct path through the routers"); return; }
        Say($"{ctx.Name}: direct path over {path.How}");
        await ServeCoreAsync(path.Stream, null, "direct " + path.How, _cts.Token).ConfigureAwait(false);
    }

    void BroadcastTeam()
    {
        var viewers = Viewers().OrderBy(c => c.Pid).ToList();
        var members = viewers.Select(c => new TeamMember { Pid = c.Pid, Name = c.Name, Color = Colors[(c.Pid - 1) % Colors.Length] }).ToList();
        foreach (var c in viewers)
            Small(c, new SessionMessage { T = SessionMessage.Team, Index = c.Pid, Current = _controllerPid, Members = members });
    }

    // ------------------------------------------------------------------ picture

    void CaptureLoop(SessionContext ctx, int? maxMinutes)
    {
        var ct = ctx.Cts.Token;
        FrameEncoder? encoder = null;
        byte[] bgra = [];
        var frameTime = TimeSpan.FromMilliseconds(1000.0 / _fps);
        var clock = Stopwatch.StartNew();
        int frames = 0, warned = 0;
        // The Apple hardware encoder's video while it serves this viewer; blurred: the tiles last
        // sent as video; lowBw: the low-bandwidth mode the viewer was told of.
        IDisposable? video = null;
        bool[]? blurred = null;
        bool noVideo = false, noH265 = false, lowBw = false;
        int videoFrames = 0;
        uint videoId = 0;
        long movedAt = 0;
        var dirty = new List<int>();
        (int X, int Y, uint Shape) lastCursor = (-1, -1, 0);
        var ends = maxMinutes is > 0 ? ctx.Joined.AddMinutes(maxMinutes.Value) - LimitSpent : DateTime.MaxValue;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var started = Stopwatch.GetTimestamp();
                IHostPipeline pipe;
                lock (ctx.PipeLock)
                {
                    if (ctx.Pipe is null) return;
                    int want = Interlocked.Exchange(ref ctx.SwitchDisplayRequest, -1);
                    if (want >= 0 && want != ctx.DisplayIndex && want < ctx.Pipe.Displays.Count)
                    {
                        ctx.Pipe.Dispose();
                        ctx.DisplayIndex = want;
                        ctx.Pipe = HostPipeline.Create(want, Say);
                        encoder?.Dispose();
                        encoder = null;
                        video?.Dispose();
                        video = null;
                        blurred = null;
                        // A frame of the old display must not follow the new hello.
                        ctx.Outbox.TryTakeFrame(out _, out _, out _);
                        SendHello(ctx);
                    }
                    pipe = ctx.Pipe;
                }
                if (encoder is null)
                {
                    encoder = new FrameEncoder(pipe.Width, pipe.Height, TileGrid.DefaultTileSize);
                    bgra = new byte[pipe.Width * pipe.Height * 4];
                }
                if (ctx.KeyframeWanted) { ctx.KeyframeWanted = false; encoder.RequestKeyframe(); }
                // Only the latest frame waits in the outbox; a slow link skips pictures rather than queueing them.
                if (ctx.Outbox.SlotFree && pipe.Capture(bgra))
                {
                    var captured = Stopwatch.GetTimestamp();
                    var lossless = true;
                    ReadOnlyMemory<byte> data = default;
                    var count = 0;
                    // A viewer that asked for a codec gets video while the picture moves, except
                    // on the Exact tier; a null from Create (H.264 too) keeps lossless.
                    if ((OperatingSystem.IsMacOS() || OperatingSystem.IsIOS()) && HostPipeline.UseHardwareEncoder
                        && ctx.WantCodec > 0 && ctx.QualityOverride != 2 && !noVideo)
                    {
                        var codec = ctx.WantCodec == VideoHeader.CodecH265 && AllowH265 && !noH265 ? VideoHeader.CodecH265 : VideoHeader.CodecH264;
                        if (video is AppleVideoEncoder { } was && was.Codec != codec) { video.Dispose(); video = null; }
                        if (video is null)
                        {
                            ctx.Link!.SetResolution(pipe.Width, pipe.Height);
                            video = AppleVideoEncoder.Create(pipe.Width, pipe.Height, ctx.Link.VideoKbps, Say, codec);
                            // H.265 that can't open is tried as H.264 before video is given up.
                            if (video is null && codec == VideoHeader.CodecH265)
                            {
                                noH265 = true;
                                video = AppleVideoEncoder.Create(pipe.Width, pipe.Height, ctx.Link.VideoKbps, Say, codec = VideoHeader.CodecH264);
                            }
                            noVideo = video is null;
                            encoder.RequestKeyframe();
                        }
                        if (video is AppleVideoEncoder v)
                        {
                            lossless = false;
                            blurred ??= new bool[encoder.Grid.TileCount];
                            var key = encoder.Diff(bgra, pipe.Width * 4, dirty);
                            if (dirty.Count > 0)
                            {
                                movedAt = Environment.TickCount64;
                                foreach (var t in dirty) blurred[t] = true;
                                if (v.Encode(bgra, key, ctx.Link!.VideoKbps, out var keyframe) is { } au)
                                {
                                    // Header, the changed tiles' mask (bit i = tile i) and the access
                                    // unit, as ViewerClient.HandleVideo reads them.
                                    var maskBytes = (encoder.Grid.TileCount + 7) / 8;
                                    var payload = new byte[VideoHeader.Size + maskBytes + au.Length];
                                    new VideoHeader(++videoId, keyframe, codec, (ushort)maskBytes).Write(payload);
                                    foreach (var t in dirty) payload[VideoHeader.Size + (t >> 3)] |= (byte)(1 << (t & 7));
                                    au.CopyTo(payload, payload.Length - au.Length);
                                    ctx.Outbox.PutFrame(6, payload, videoId);
                                    frames++;
                                    videoFrames++;
                                    Stats.TilesLastFrame = dirty.Count;
                                }
                            }
                            // Still for half a second: Balanced and low-bandwidth mode sharpen the
                            // tiles video left soft, losslessly.
                            else if ((ctx.QualityOverride != 1 || lowBw) && Environment.TickCount64 - movedAt > 500 && Array.IndexOf(blurred, true) >= 0)
                            {
                                var soft = Enumerable.Range(0, blurred.Length).Where(i => blurred[i]).ToList();
                                Array.Clear(blurred);
                                (data, count, _, _) = encoder.EncodeTiles(bgra, pipe.Width * 4, soft, false, _ => true);
                            }
                        }
                    }
                    if (lossless) (data, count, _, _) = encoder.Encode(bgra, pipe.Width * 4);
                    var encoded = Stopwatch.GetTimestamp();
                    if (count > 0)
                    {
                        ctx.Outbox.PutFrame(2, data.ToArray(), encoder.LastFrameId);
                        frames++;
                        Stats.TilesLastFrame = count;
                    }
                    Stats.CaptureMs = (int)Stopwatch.GetElapsedTime(started, captured).TotalMilliseconds;
                    Stats.EncodeMs = (int)Stopwatch.GetElapsedTime(captured, encoded).TotalMilliseconds;
                }
                var (cx, cy, shape) = pipe.Cursor;
                if ((cx, cy, shape?.Id ?? 0) != lastCursor)
                {
                    bool newShape = (shape?.Id ?? 0) != lastCursor.Shape;
                    lastCursor = (cx, cy, shape?.Id ?? 0);
                    var pixels = newShape && shape is not null ? shape.Bgra : [];
                    var msg = new CursorMessage(true, cx, cy, shape?.Id ?? 0, (ushort)(pixels.Length > 0 ? shape!.Width : 0),
                        (ushort)(pixels.Length > 0 ? shape!.Height : 0), (ushort)(shape?.HotX ?? 0), (ushort)(shape?.HotY ?? 0));
                    var buf = new byte[msg.Size];
                    msg.Write(buf, pixels);
                    ctx.Outbox.EnqueueSmall(5, buf);
                }
                if (clock.ElapsedMilliseconds >= 1000)
                {
                    Stats.Fps = frames;
                    Stats.VideoFps = videoFrames;
                    Stats.BytesPerSecond = Interlocked.Exchange(ref _sentBytes, 0);
                    frames = videoFrames = 0;
                    clock.Restart();
                    // Low-bandwidth mode, when the viewer allows it: on below twice the link's floor,
                    // off again above four times it; the viewer is told each change.
                    var slow = video is not null && ctx.LowBwAuto && ctx.Link!.TargetBps < (lowBw ? 4 : 2) * LinkEstimator.MinBps;
                    if (slow != lowBw && (slow || ctx.LowBwAuto)) Small(ctx, new SessionMessage { T = SessionMessage.LowBandwidth, On = slow });
                    lowBw = slow;
                    CheckTime(ctx, ends, ref warned);
                }
                var rest = (lowBw && _fps > 15 ? TimeSpan.FromMilliseconds(1000.0 / 15) : frameTime) - Stopwatch.GetElapsedTime(started);
                if (rest > TimeSpan.Zero) ct.WaitHandle.WaitOne(rest);
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested) { Say("capture stopped: " + ex.Message); ctx.Cts.Cancel(); }
        finally { encoder?.Dispose(); video?.Dispose(); }
    }

    /// <summary>The offer's time limit (timeLeft at five and one minute, then timeUp) and the idle limit.</summary>
    void CheckTime(SessionContext ctx, DateTime ends, ref int warned)
    {
        var left = ends - DateTime.UtcNow;
        foreach (var at in new[] { 5, 1 })
            if (left <= TimeSpan.FromMinutes(at) && left > TimeSpan.Zero && warned != at && (warned == 0 || warned > at))
            {
                warned = at;
                Small(ctx, new SessionMessage { T = SessionMessage.TimeLeft, Index = at });
            }
        if (left <= TimeSpan.Zero)
        {
            Small(ctx, new SessionMessage { T = SessionMessage.TimeUp });
            Say($"{ctx.Name}: the session's time is up");
            EndSoon(ctx);
        }
        else if (IdleMinutes > 0 && Environment.TickCount64 - Interlocked.Read(ref ctx.LastInputTicks) > IdleMinutes * 60_000L)
        {
            Say($"{ctx.Name}: no input for {IdleMinutes} min, session ended");
            EndSoon(ctx);
        }
    }

    // The last messages go out before the link closes.
    static void EndSoon(SessionContext ctx)
    {
        ctx.EndedByHost = true;
        ctx.Cts.CancelAfter(500);
    }

    // ------------------------------------------------------------------ from the viewer

    async Task ReceiveLoopAsync(MessageStream stream, SessionContext ctx, bool filesOnly)
    {
        var ct = ctx.Cts.Token;
        while (!ct.IsCancellationRequested)
        {
            var (type, payload) = await stream.ReceiveAsync(ct).ConfigureAwait(false);
            // A files-only connection carries files and chat.
            if (filesOnly && type is not (Channels.TypeChat or Channels.TypeFile)) continue;
            switch (type)
            {
                case 3 when payload.Length >= InputMessage.Size:
                    OnInput(ctx, InputMessage.Read(payload.Span));
                    break;
                case Channels.TypeClipboard:
                    if (AllowClipboard) ctx.Clipboard?.ApplyRemote(Channels.Text(payload.Span));
                    break;
                case Channels.TypeChat:
                    OnChat(ctx, Channels.Text(payload.Span));
                    break;
                case Channels.TypeFile:
                    if (AllowFileTransfer && ctx.FilesOk) await ctx.Files!.HandleAsync(payload, ct).ConfigureAwait(false);
                    else if (FileTransferEngine.Refusal(payload, "File transfer is switched off on this computer.") is { } no)
                        ctx.Outbox.EnqueueBulk(Channels.TypeFile, no);
                    break;
                case Channels.TypeSession when SessionMessage.Decode(payload.Span) is { } m:
                    OnSession(ctx, m);
                    break;
                case Channels.TypeVoice:
                    (ctx.VoiceIn ??= AudioReceiver.TryCreate())?.Push(payload.Span);
                    break;
            }
        }
    }

    void OnInput(SessionContext ctx, InputMessage m)
    {
        if (m.Kind == InputKind.Command)
        {
            switch ((InputCommand)m.VirtualKey)
            {
                case InputCommand.Ping:
                    ctx.PingSeen = true;
                    if (m.WheelV >= 0) Stats.RttMs = m.WheelV;
                    var reply = new byte[StatsMessage.Size];
                    new StatsMessage(unchecked((uint)m.X), (ushort)Stats.CaptureMs, (ushort)Stats.EncodeMs, (ushort)Stats.Fps,
                        (ushort)(ctx.Outbox.SlotFree ? 0 : 1)).Write(reply);
                    ctx.Outbox.EnqueueSmall(4, reply);
                    ctx.Link!.Update(m.Y, m.WheelV, Stats.BytesPerSecond, ctx.Outbox.SlotFree ? 0 : 1);
                    Stats.LinkKbps = (int)(ctx.Link.TargetBps / 1000);
                    return;
                case InputCommand.FrameAck:
                    return;
                case InputCommand.ForceKeyframe or InputCommand.Refresh:
                    ctx.KeyframeWanted = true;
                    return;
                case InputCommand.CtrlAltDel when InControl(ctx):
                    lock (ctx.PipeLock) ctx.Pipe?.Act("cad", true);
                    return;
            }
            return;
        }
        if (!InControl(ctx)) return;
        Interlocked.Exchange(ref ctx.LastInputTicks, Environment.TickCount64);
        lock (ctx.PipeLock) ctx.Pipe?.Inject(m);
    }

    bool InControl(SessionContext ctx) => AllowInput && ctx.InputOk && _controllerPid == ctx.Pid;

    void OnChat(SessionContext ctx, string text)
    {
        ChatReceived?.Invoke(ctx.Name, text);
        foreach (var other in Viewers().Where(c => c != ctx))
            Small(other, new SessionMessage { T = SessionMessage.ChatFrom, Text = text, Name = ctx.Name, Index = ctx.Pid });
    }

    /// <summary>Chat from the person at this computer to every viewer.</summary>
    public void SendChat(string text)
    {
        foreach (var c in _sessions.Keys.Where(c => !c.Moved)) c.Outbox.EnqueueSmall(Channels.TypeChat, Channels.Text(text));
    }

    /// <summary>This computer's microphone to the viewers. True when it is now on.</summary>
    public bool SetTalkBack(bool on)
    {
        if (!on)
        {
            Interlocked.Exchange(ref _talkBack, null)?.Dispose();
            foreach (var c in Viewers()) Small(c, new SessionMessage { T = SessionMessage.Voice, On = false });
            return false;
        }
        _talkBack ??= VoiceSender.Start(p => { foreach (var c in Viewers()) c.Outbox.EnqueueSmall(Channels.TypeVoice, p); return ValueTask.CompletedTask; });
        if (_talkBack is null) return false;
        foreach (var c in Viewers()) Small(c, new SessionMessage { T = SessionMessage.Voice, On = true });
        return true;
    }

    void OnSession(SessionContext ctx, SessionMessage m)
    {
        switch (m.T)
        {
            case SessionMessage.HealthQuery:
                Safe.Run(() => Small(ctx, new SessionMessage { T = SessionMessage.Health, Text = HealthProbe.Collect().ToJson() }), "health");
                break;
            case SessionMessage.TerminalOpen:
                if (!AllowTerminal)
                {
                    Small(ctx, new SessionMessage { T = SessionMessage.TerminalOut, Text = "The terminal is switched off on this computer.\n" });
                    Small(ctx, new SessionMessage { T = SessionMessage.TerminalClose });
                    break;
                }
                if (ctx.Terminal is not null) break;
                var term = ctx.Terminal = new RemoteTerminal();
                term.Output += text => Small(ctx, new SessionMessage { T = SessionMessage.TerminalOut, Text = text });
                term.Exited += () => { Small(ctx, new SessionMessage { T = SessionMessage.TerminalClose }); ctx.Terminal = null; };
                Say($"{ctx.Name} opened the terminal");
                break;
            case SessionMessage.TerminalIn:
                ctx.Terminal?.Write(m.Text ?? "");
                break;
            case SessionMessage.TerminalClose:
                ctx.Terminal?.Dispose();
                ctx.Terminal = null;
                break;
            case SessionMessage.SwitchDisplay when m.Index is { } index:
                ctx.SwitchDisplayRequest = index;
                break;
            case SessionMessage.Quality when m.Index is { } q:
                ctx.QualityOverride = q;
                ctx.KeyframeWanted = true;
                break;
            case SessionMessage.Codecs:
                ctx.WantCodec = m.CodecList?.FirstOrDefault() ?? VideoHeader.CodecH264;
                ctx.HalfVideo = m.HalfVideo == true;
                break;
            case SessionMessage.LowBandwidth:
                ctx.LowBwAuto = m.On != false;
                break;
            case SessionMessage.Lock when InControl(ctx):
                Act(ctx, "lock", true);
                break;
            case SessionMessage.LockOnEnd:
                ctx.LockOnEnd = m.On == true;
                break;
            case SessionMessage.Restart when AllowRestart && InControl(ctx):
                foreach (var c in Viewers()) Small(c, new SessionMessage { T = SessionMessage.Restarting });
                Act(ctx, "restart", true);
                break;
            case SessionMessage.BlockInput when AllowBlockInput && InControl(ctx):
                ctx.InputBlocked = m.On == true;
                Act(ctx, "blockInput", ctx.InputBlocked);
                break;
            case SessionMessage.Privacy when AllowPrivacy && InControl(ctx):
                ctx.PrivacyOn = m.On == true;
                Act(ctx, "privacy", ctx.PrivacyOn);
                foreach (var c in Viewers()) Small(c, new SessionMessage { T = SessionMessage.Privacy, On = ctx.PrivacyOn });
                break;
            case SessionMessage.ControlRequest:
                var holder = Viewers().FirstOrDefault(c => c.Pid == _controllerPid);
                if (holder is null) { _controllerPid = ctx.Pid; BroadcastTeam(); }
                else if (holder != ctx) Small(holder, new SessionMessage { T = SessionMessage.ControlAsk, Index = ctx.Pid, Name = ctx.Name });
                break;
            case SessionMessage.ControlGive when m.Index is { } to && ctx.Pid == _controllerPid && Viewers().Any(c => c.Pid == to):
                _controllerPid = to;
                BroadcastTeam();
                break;
            case SessionMessage.ControlDeny when m.Index is { } asker && ctx.Pid == _controllerPid:
                if (Viewers().FirstOrDefault(c => c.Pid == asker) is { } who)
                    Small(who, new SessionMessage { T = SessionMessage.ControlDenied, Name = ctx.Name });
                break;
            case SessionMessage.Pointer:
                foreach (var other in Viewers().Where(c => c != ctx))
                    Small(other, new SessionMessage { T = SessionMessage.Pointer, Index = ctx.Pid, Name = ctx.Name, X = m.X, Y = m.Y, Current = ctx.DisplayIndex });
                break;
            case SessionMessage.Draw when m.Points is { Count: >= 4 } points:
                lock (ctx.PipeLock) ctx.Pipe?.Draw(m.Index ?? 0, m.Text ?? "", m.Current ?? 4, points);
                break;
            case SessionMessage.DrawClear:
                lock (ctx.PipeLock) ctx.Pipe?.ClearDrawing();
                break;
            case SessionMessage.InviteRequest:
                var code = Code();
                _invites[code] = (ctx.Name, ctx.Pid, DateTime.UtcNow.AddMinutes(30));
                Small(ctx, new SessionMessage { T = SessionMessage.Invite, Text = code });
                Say($"{ctx.Name} made an invite for a colleague");
                break;
            case SessionMessage.FilesTicket:
                var ticket = Code();
                _filesTickets[ticket] = DateTime.UtcNow.AddMinutes(2);
                Small(ctx, new SessionMessage { T = SessionMessage.FilesTicket, Text = ticket });
                break;
            case SessionMessage.ClipPaste when OperatingSystem.IsWindows() && AllowClipboard && m.Text is { Length: > 0 } && m.Names is { Count: > 0 }:
                // The viewer's files, uploaded into %HLXCLIP%\id, go on this computer's clipboard.
                var clipDir = FileTransferEngine.ResolveDir("%HLXCLIP%\\" + Path.GetFileName(m.Text));
                var pasted = m.Names.Select(n => Path.Combine(clipDir, Path.GetFileName(n))).Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
                if (pasted.Count > 0 && Win32Clipboard.SetFiles(pasted)) Say($"{ctx.Name} put {pasted.Count} file(s) on the clipboard");
                break;
            case SessionMessage.ClipQuery when OperatingSystem.IsWindows() && AllowClipboard:
                Safe.Fire(AnswerClipQueryAsync(ctx), "clipboard query");
                break;
            case SessionMessage.Audio:
                OnAudio(ctx, m.On == true);
                break;
            case SessionMessage.PunchReply:
                Safe.Fire(PunchBackAsync(ctx, m), "UDP punch");
                break;
            case SessionMessage.Voice:
                VoiceChanged?.Invoke(ctx.Name, m.On == true);
                if (m.On != true) { ctx.VoiceIn?.Dispose(); ctx.VoiceIn = null; }
                break;
        }
    }

    /// <summary>This computer's clipboard to the viewer that asked: its files into the viewer's clip folder (clipReady), else its text.</summary>
    async Task AnswerClipQueryAsync(SessionContext ctx)
    {
        if (Win32Clipboard.HasFiles)
        {
            if (AllowFileTransfer && ctx.FilesOk) await SendToClipAsync(ctx, Win32Clipboard.GetFiles(), SessionMessage.ClipReady).ConfigureAwait(false);
        }
        else if (Win32Clipboard.GetText() is { Length: > 0 } text) ctx.Outbox.EnqueueSmall(Channels.TypeClipboard, Channels.Text(text));
    }

    void Act(SessionContext ctx, string action, bool on)
    {
        Say($"{ctx.Name}: {action}{(on ? "" : " off")}");
        lock (ctx.PipeLock) ctx.Pipe?.Act(action, on);
    }

    /// <summary>The computer's sound to the viewers that asked for it, from one shared capture.</summary>
    void OnAudio(SessionContext ctx, bool on)
    {
        if (!on || !AllowSound) { ctx.AudioSink = null; }
        else
        {
            ctx.AudioSink = p => ctx.Outbox.EnqueueSmall(Channels.TypeAudio, p);
            // Only the computer's own sound: without a capture device nothing is sent (null would mean the microphone).
            _sound ??= AudioPlatform.CreateCapture() is { } capture ? VoiceSender.Start(p =>
            {
                foreach (var c in Viewers()) c.AudioSink?.Invoke(p);
                return ValueTask.CompletedTask;
            }, capture) : null;
        }
        StopSoundIfUnheard();
    }

    // The shared capture runs only while some viewer listens.
    void StopSoundIfUnheard()
    {
        if (!Viewers().Any(c => c.AudioSink is not null)) Interlocked.Exchange(ref _sound, null)?.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        try { _lan?.Stop(); } catch { }
        foreach (var c in _sessions.Keys) try { c.Cts.Cancel(); } catch { }
        Interlocked.Exchange(ref _sound, null)?.Dispose();
        Interlocked.Exchange(ref _talkBack, null)?.Dispose();
        _printWatcher?.Dispose();
        await Task.Delay(50).ConfigureAwait(false);
        _cts.Dispose();
    }
}
