using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using TaltaVo.Capture;
using TaltaVo.Core;
using TaltaVo.Core.Protocol;
using TaltaVo.Services.Audio;

namespace TaltaVo.Services;

public sealed partial class ViewerClient : IAsyncDisposable
{
    private TcpClient? _client;
    private Task? _loop;
    private MessageStream? _stream;
    private Timer? _pingTimer;
    private IVideoDecoder? _video;
    private bool _noVideo;
    private int _videoUnpainted;
    /// <summary>
    /// This probe is static because decoder support belongs to the machine, not the session. It is
    /// computed once per process.
    /// </summary>
    private static int _h265; // 0 unknown, 1 yes, 2 no
    private bool _h265Broken;
    private byte _videoCodec;
    private bool _videoHalf;
    private byte[]? _halfFrame;     // half-size BGRA that the decoder paints into
    private byte[]? _halfAll;       // all-ones mask for the half-size decode
    private byte[]? _deferMask;
    private bool _deferAll;
    private byte[]? _catchFrame;
    private System.IO.FileStream? _rec;
    private Stopwatch? _recClock;
    private readonly bool _playback;
    private System.IO.Stream? _ownedTransport;
    private IDisposable? _relayKeep;
    private const int SilenceLimitMs = 10000;
    private volatile string? _lostReason;
    private Channel<(byte Type, byte[] Buffer, int Length)>? _decodeQueue;
    private Task? _decodeTask;
    private int _queued; // frames waiting for the worker: shown on the ping line so a slow
                         // picture can be told apart from a stalled link
    // How long one frame takes to decode, smoothed. It goes to the host with the ping.
    private double _decodeMsAvg;
    private AudioReceiver? _sound;
    private VoiceSender? _talk;
    private AudioReceiver? _voiceIn;
    private int _frames;
    private int _videoFrames;
    private long _bytes;
    private Channel<(uint Ms, byte Type, byte[] Data)>? _recQueue;
    private Task? _recWriter;

    public event Action<ConnectStage>? Stage;
    private void RaiseStage(ConnectStage s) { try { Stage?.Invoke(s); } catch (Exception ex) { Safe.Report(ex, "connect stage"); } }

    public FrameDecoder? Decoder { get; private set; }
    public event Action<FrameDecoder>? Connected;
    public event Action<int, int, int, int>? FrameUpdated;
    public event Action<string>? Disconnected;
    public event Action<CursorMessage, byte[]?>? CursorUpdated;
    public event Action<string>? ChatReceived;
    public event Action<string>? ClipboardReceived;
    public event Action<SessionMessage>? SessionMessageReceived;
    public event Action<TransferItem>? TransferChanged;
    public event Action<string>? Log;
    public bool IsConnected { get; private set; }
    public bool IsPlayback => _playback;
    public SessionMessage? Capabilities { get; private set; }
    public int CurrentDisplay { get; private set; }

    /// <summary>True when this session carries only the file engine.</summary>
    public bool FilesOnly { get; }
    public FileTransferEngine Files { get; }
    public ClipboardSync Clipboard { get; }
    public ViewerStats Stats { get; } = new();
    public string Route { get; private set; } = "";
    public string HostName { get; private set; } = "";

    /// <summary>Monitors of the remote PC, refreshed whenever the host announces them.</summary>
    public List<DisplayItem> Displays { get; private set; } = new();

    public bool DirectFirstEnabled { get; set; } = true;
    public string RelaySessionId { get; private set; } = "";

    /// <summary>
    /// A direct connection that replaces <paramref name="relayed"/> takes over its relay session:
    /// the id, and the relay control link that holds the session's place at the relay until this
    /// client ends.
    /// </summary>
    public void TakeRelaySession(ViewerClient relayed)
    {
        RelaySessionId = relayed.RelaySessionId;
        _relayKeep = Interlocked.Exchange(ref relayed._relayKeep, null);
    }

    public string HostKey { get; private set; } = "";
    public string Encryption { get; private set; } = "";

    private readonly CancellationTokenSource _cts = new();
    private readonly Stopwatch _second = Stopwatch.StartNew();
    private string _videoError = "";
    private readonly object _recLock = new();

    public ViewerClient(bool clipboardEnabled = true, string? downloadDir = null,
                        bool playback = false, bool filesOnly = false)
    {
        _playback = playback;
        FilesOnly = filesOnly;
        // A files-only session never syncs the clipboard.
        if (filesOnly) clipboardEnabled = false;
        Files = new FileTransferEngine(SendRawAsync(Channels.TypeFile),
            downloadDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads", "TaltaVo"))
        {
            // A files-only connection has the link to itself, so it keeps four times as many
            // chunks in flight.
            ChunksInFlight = filesOnly ? 128 : 32,
        };
        Files.Changed += t => TransferChanged?.Invoke(t);
        Files.Log += l => Log?.Invoke("files: " + l);
        Clipboard = new ClipboardSync(clipboardEnabled && !playback);
        Clipboard.LocalChanged += text => SendAsync(Channels.TypeClipboard, Channels.Text(text));
    }

    private Func<byte[], CancellationToken, ValueTask> SendRawAsync(byte type) =>
        (payload, _) => SendAsync(type, payload);

    /// <param name="expectedHostKey">The key memorized for this device, or null when none is
    /// known yet.</param>
    public async Task ConnectDirectAsync(string host, int port = 48810, CancellationToken ct = default,
                                         string? ticket = null, string? expectedHostKey = null,
                                         int connectTimeoutMs = 0)
    {
        _client = new TcpClient { NoDelay = true };
        using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // Within the step's own budget: a blocked connect attempt waits minutes on a
            // dead address while every older host in the list waits behind it.
            if (connectTimeoutMs > 0) attempt.CancelAfter(connectTimeoutMs);
            await _client.ConnectAsync(host, port, attempt.Token).ConfigureAwait(false);
        }
        ShareService.TuneSocket(_client);
        Route = "Direct";
        HostName = host;
        await StartAsync(_client.GetStream(), ct, expectedHostKey, ticket).ConfigureAwait(false);
    }

    /// <summary>
    /// Reach a device through the relay. A device key the PC does not recognise gets a renewed
    /// sign-in pass and one more attempt.
    /// </summary>
    public async Task ConnectViaRelayAsync(string relayHost, int relayPort, LocalIdentity me, string targetId,
                                           string? auth = null, CancellationToken ct = default,
                                           string? expectedHostKey = null)
    {
        try
        {
            await ConnectViaRelayCoreAsync(relayHost, relayPort, me, targetId, auth, ct, expectedHostKey)
                .ConfigureAwait(false);
            return;
        }
        catch (DeviceKeyRefusedException)
        {
        }
        FileLog.Write($"Viewer → {targetId}: the PC did not recognise this device's key — renewing the sign-in pass and trying again");
        // The failed attempt's socket is dropped before the retry. The cached access token is
        // forgotten so that the retry signs in afresh.
        try { _client?.Dispose(); } catch { }
        _client = null;
        AccountSession.ForgetAccessToken();
        try
        {
            await ConnectViaRelayCoreAsync(relayHost, relayPort, me, targetId, auth, ct, expectedHostKey)
                .ConfigureAwait(false);
        }
        catch (DeviceKeyRefusedException)
        {
            throw new InvalidOperationException("That PC does not recognise this device's security key. Open Settings → Account, sign out and sign in again, then retry.");
        }
    }

    private static void TellRefused(ConnectRefusedException rex, string targetId)
    {
        FileLog.Write($"Viewer → {targetId}: refused by the relay ({rex.Code}): {rex.Message}");
        var notice = NoticeText.Refused(rex, targetId);
        if (notice is not null)
            Notices.Post(notice, TimeSpan.FromSeconds(20));
    }

    public async Task ConnectOverAsync(Stream transport, string route, string hostName,
                                       string ticket, string? expectedHostKey, CancellationToken ct = default)
    {
        _ownedTransport = transport;
        Route = route;
        HostName = hostName;
        // The remote approval can take as long as the remote user needs, so this attempt
        // sets no budget for the handshake.
        await StartAsync(transport, ct, expectedHostKey, ticket).ConfigureAwait(false);
    }

    /// <param name="secureWithin">How long the end-to-end handshake may take; null waits as long
    /// as the caller's token allows.</param>
    private async Task StartAsync(Stream transport, CancellationToken ct, string? expectedHostKey = null,
                                  string? ticket = null, TimeSpan? secureWithin = default,
                                  Func<Task>? secured = null)
    {
        RaiseStage(ConnectStage.Securing);
        using var secureCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (secureWithin is { } within) secureCts.CancelAfter(within);
        SslStream secure;
        string hostKey;
        try
        {
            (secure, hostKey) = await SessionCrypto.ViewerAsync(transport, secureCts.Token, FilesOnly)
                                                    .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only our budget was exhausted. Reported as a timeout so the caller can move to
            // the next route with its reason intact, rather than as a bare cancellation.
            throw new TimeoutException("the secure handshake did not complete in time");
        }
        if (expectedHostKey != null && !SessionCrypto.KeyMatches(expectedHostKey, hostKey))
        {
            // Nothing else has been decoded yet, so this costs nothing to abort.
            secure.Dispose();
            throw new HostKeyChangedException(expectedHostKey, hostKey);
        }

        HostKey = hostKey;
        Encryption = $"{secure.SslProtocol} end-to-end";
        Log?.Invoke($"End-to-end encrypted ({secure.SslProtocol}) · security code " +
                    SessionCrypto.SecurityCode(hostKey));
        RaiseStage(ConnectStage.Picture);

        var stream = new MessageStream(secure, ownsStream: true);

        // The ticket goes inside the encrypted stream, after the host's key has been checked.
        if (ticket is not null)
        {
            try
            {
                await stream.SendAsync(Channels.TypeTicket, Encoding.ASCII.GetBytes(ticket), secureCts.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                stream.Dispose();
                throw new TimeoutException("the ticket could not be sent in time");
            }
        }
        _stream = stream;
        if (secured != null) await secured().ConfigureAwait(false);

        if (FilesOnly)
        {
            var fileProtocol = secure.NegotiatedApplicationProtocol;
            // A default protocol means the host offered no protocol choice, and it is accepted.
            if (fileProtocol != SessionCrypto.AlpnFiles && fileProtocol != default)
            {
                stream.Dispose();
                throw new InvalidOperationException(
                    "The remote PC runs an older TaltaVo without file-transfer connections — update it.");
            }
            // No hello, no frames, no pings: the file engine owns the stream from here.
            IsConnected = true;
            _loop = ReceiveLoopAsync(stream, _cts.Token);
            return;
        }

        // The first message must be the hello, or a "denied" session message, which is turned into
        // the matching exception.
        var (type, payload) = await stream.ReceiveAsync(ct).ConfigureAwait(false);
        if (type == Channels.TypeSession &&
            SessionMessage.Decode(payload.Span) is { T: SessionMessage.Denied } denied)
        {
            stream.Dispose();
            if (denied.Text == SessionMessage.DeviceKeyMismatch)
                throw new DeviceKeyRefusedException();
            throw new InvalidOperationException(denied.Text ?? "The remote PC refused the session.");
        }
        if (type != 1) throw new InvalidDataException("Expected Hello.");

        Record(type, payload.Span);
        ApplyHello(payload.Span);
        IsConnected = true;
        StartDecodeWorker();
        _loop = ReceiveLoopAsync(stream, _cts.Token);
        // Without a video decoder ask for lossless frames; otherwise tell the host which
        // codecs this PC decodes.
        if (!VideoOk)
            AskLossless();
        else
            Task.Run(() => Safe.Invoke(AdvertiseCodecs, "codec list")); // blocking probes — off the receive loop
        // The first ping goes out after 500 ms and then one every second. Each tick also runs the
        // silence check, so a dead link is noticed within about a second of the limit.
        _pingTimer = new Timer(_ => Safe.Invoke(() =>
        {
            var token = Environment.TickCount;
            // -1 is never sent as a token. Any value of -1 becomes 0 instead.
            if (token == -1) token = 0;
            var message = InputMessage.Ping(token,
                (int)Math.Min(int.MaxValue, Stats.BytesPerSecond), Stats.RttMs,
                (int)Math.Round(_decodeMsAvg), Volatile.Read(ref _queued));
            SendInput(in message);
            CheckSilence(stream);
        }, "viewer ping timer"), null, 500, 1000);
    }

    /// <summary>Whether the host is new enough to understand what this viewer announces.</summary>
    private bool HostIsCurrent
    {
        get
        {
            // A host that never says which version it is keeps the generous window.
            return System.Version.TryParse(Capabilities?.Version, out var v)
                   && v >= new System.Version(0, 10);
        }
    }

    /// <summary>
    /// A host that has gone away — killed, asleep on a half-open connection, or simply
    /// switched off — would otherwise leave the viewer showing a frozen picture for minutes
    /// while TCP notices. Nothing is received over a working link: the host answers every
    /// ping. Ten seconds of nothing therefore means the connection is gone.
    /// </summary>
    private void CheckSilence(MessageStream stream)
    {
        // Once a reason has been set, the check does not run again, so the disconnect is reported
        // once.
        if (FilesOnly || _playback || _lostReason != null || _cts.IsCancellationRequested) return;
        var silent = stream.SilentMs;
        // The tight timeout is only for hosts new enough to say their version; older ones
        // keep 30 s.
        var limit = HostIsCurrent ? SilenceLimitMs : 30_000;
        // For example, 10 500 ms of silence against a current host gives "nothing received for 10
        // s", because the integer division truncates.
        if (silent < limit) return;
        _lostReason = $"Connection lost: nothing received for {silent / 1000} s";
        Log?.Invoke(_lostReason);
        try { _cts.Cancel(); } catch { }
        // CancellationToken cannot interrupt a socket read that is already blocked, but
        // closing the socket can.
        try { _client?.Client?.Close(0); } catch { }
    }

    private void StartDecodeWorker()
    {
        var queue = Channel.CreateUnbounded<(byte, byte[], int)>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = true,
        });
        _decodeQueue = queue;
        _decodeTask = Task.Run(() => DecodeWorkerAsync(queue.Reader));
    }

    private void EnqueueDecode(byte type, ReadOnlyMemory<byte> payload)
    {
        // The receive loop's payload buffer is reused for the next message, so the worker needs
        // its own copy. A pooled array may be longer than the payload, which is why the true
        // length travels with it. Max(1, …) keeps a rent from being asked for zero bytes.
        var copy = ArrayPool<byte>.Shared.Rent(Math.Max(1, payload.Length));
        payload.Span.CopyTo(copy);
        // The counter goes up before the write so the worker's decrement can never drive it below
        // zero. A failed write takes the increment back and returns the buffer to the pool.
        Interlocked.Increment(ref _queued);
        if (_decodeQueue is null ||
            !_decodeQueue.Writer.TryWrite((type, copy, payload.Length)))
        {
            Interlocked.Decrement(ref _queued);
            ArrayPool<byte>.Shared.Return(copy);
        }
    }

    private async Task DecodeWorkerAsync(ChannelReader<(byte Type, byte[] Buffer, int Length)> reader)
    {
        try
        {
            await foreach (var item in reader.ReadAllAsync().ConfigureAwait(false))
            {
                // The count drops as each item is taken, so the ping reports only the frames still
                // waiting behind it.
                Interlocked.Decrement(ref _queued);
                try
                {
                    // Items left in the queue after cancellation are still drained, so each rented
                    // buffer reaches the finally block and goes back to the pool.
                    if (_cts.IsCancellationRequested) continue;
                    var decodeStarted = Stopwatch.GetTimestamp();
                    DecodeOne(item.Type, item.Buffer.AsMemory(0, item.Length));
                    // Everything but the hello, which is a one-off.
                    if (item.Type != 1)
                    {
                        var ms = Stopwatch.GetElapsedTime(decodeStarted).TotalMilliseconds;
                        // An exponential average with weight 0.2 on the newest sample. For
                        // example, an average of 10 ms followed by a 20 ms decode gives 10·0.8 +
                        // 20·0.2 = 12 ms. The first sample seeds the average directly.
                        _decodeMsAvg = _decodeMsAvg <= 0 ? ms : _decodeMsAvg * 0.8 + ms * 0.2;
                    }
                }
                catch (Exception ex)
                {
                    // The decoder runs off the receive loop; this worker is the only thing
                    // standing between a decoder error and the UI tearing the session down.
                    if (_lostReason == null) _lostReason = ex.Message;
                    try { _cts.Cancel(); } catch { }
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(item.Buffer);
                }
            }
        }
        catch (Exception ex)
        {
            Safe.Report(ex, "viewer decode worker");
        }
    }

    private void ApplyHello(ReadOnlySpan<byte> payload)
    {
        var hello = HelloMessage.Read(payload);
        var old = Decoder;
        Decoder = new FrameDecoder(hello);
        old?.Dispose();
        _video?.Dispose();
        _video = null;
        _videoError = "";
        Connected?.Invoke(Decoder);
    }

    /// <summary>Not sent once the session is winding down.</summary>
    public void SendInput(in InputMessage input)
    {
        if (_stream is null || _cts.IsCancellationRequested) return;
        var buf = new byte[InputMessage.Size]; input.Write(buf);
        // Fire and forget: input must never block the UI thread.
        _ = SendAsync(3, buf);
    }

    /// <summary>Whether this PC can play sound and the host offers it.</summary>
    public bool SoundAvailable => AudioPlatform.CanPlay && Capabilities?.Sound == true;

    public bool SoundOn => _sound is not null;

    /// <summary>
    /// Turn the remote PC's sound on or off for this viewer. Returns false when this side has
    /// no way to play it.
    /// </summary>
    public bool SetSound(bool on)
    {
        if (on)
        {
            if (_sound == null)
            {
                var device = AudioReceiver.TryCreate();
                if (device == null) return false;
                // Another caller may have set one first; then this one is not needed.
                if (Interlocked.CompareExchange(ref _sound, device, null) is not null)
                    device.Dispose();
            }
            SendSession(new SessionMessage { T = SessionMessage.Audio, On = true });
            return true;
        }
        SendSession(new SessionMessage { T = SessionMessage.Audio, On = false });
        // The off message goes out before the receiver is dropped, so packets still in flight find
        // no receiver and are ignored.
        Interlocked.Exchange(ref _sound, null)?.Dispose();
        return true;
    }

    /// <summary>Offered only when this OS can talk back and the host allows the viewer's
    /// microphone.</summary>
    public bool VoiceAvailable => AudioPlatform.CanTalk && Capabilities?.AllowVoice == true;

    public bool Talking => _talk is not null;
    public float TalkLevel => _talk?.Level ?? 0;

    /// <summary>The host's talk-back went on or off.</summary>
    public event Action<bool>? RemoteTalking;

    public bool SetTalk(bool on)
    {
        if (on)
        {
            if (_talk is not null) return true;
            var v = VoiceSender.Start(p => SendAsync(Channels.TypeVoice, p));
            if (v is null) return false;
            if (Interlocked.CompareExchange(ref _talk, v, null) is not null)
                v.Dispose();
            SendSession(new SessionMessage { T = SessionMessage.Voice, On = true });
            return true;
        }
        Interlocked.Exchange(ref _talk, null)?.Dispose();
        SendSession(new SessionMessage { T = SessionMessage.Voice, On = false });
        return true;
    }

    private void OnVoicePacket(ReadOnlySpan<byte> payload)
    {
        if (_voiceIn is null)
        {
            var device = AudioReceiver.TryCreate();
            if (device == null) return;
            if (Interlocked.CompareExchange(ref _voiceIn, device, null) is not null)
                device.Dispose();
        }
        _voiceIn?.Push(payload);
    }

    public void SendChat(string text) => SendAsync(Channels.TypeChat, Channels.Text(text));

    public void SendSession(SessionMessage m) => SendAsync(Channels.TypeSession, m.Encode());

    /// <summary>Ask to control the monitor at this index. The host answers with the new hello.</summary>
    public void SwitchDisplay(int index) => SendSession(new SessionMessage { T = SessionMessage.SwitchDisplay, Index = index });

    /// <summary>Ask for streaming quality. Always lossless (2) when this viewer cannot show the
    /// video track.</summary>
    public void SetQuality(int mode) => SendSession(new SessionMessage { T = SessionMessage.Quality, Index = VideoOk ? mode : 2 });

    /// <summary>Whether a video decoder is available on this platform (see the factory below).</summary>
    public static bool CanDecodeVideo => OperatingSystem.IsWindows() || VideoDecoderFactory is not null
        || AppleVideoDecoder.Available;

    /// <summary>The platform's video decoder, or null when this platform has none compiled in.</summary>
    public static Func<int, int, byte, IVideoDecoder>? VideoDecoderFactory { get; set; }

    /// <summary>H.265 decodability probe for platforms behind <see cref="VideoDecoderFactory"/>.
    /// Null means unknown — H.265 is not offered rather than guessed at.</summary>
    public static Func<bool>? H265Probe { get; set; }

    /// <summary>Whether smaller tiles can be shown.</summary>
    public static bool CanShowHalfVideo => CanDecodeVideo;

    public static bool CanDecodeH265
    {
        get
        {
            if (_h265 == 0)
            {
                bool ok;
                try
                {
                    ok = VideoDecoderFactory is null
                        ? (AppleVideoDecoder.Available
                            ? AppleVideoDecoder.SupportsH265
                            : OperatingSystem.IsWindows() && VideoDecoder.SupportsH265)
                        : H265Probe?.Invoke() == true;
                }
                catch { ok = false; }
                _h265 = ok ? 1 : 2;
            }
            return _h265 == 1;
        }
    }

    public void Draw(int id, string color, int width, List<int> points) =>
        SendSession(new SessionMessage { T = SessionMessage.Draw, Index = id, Text = color, Current = width, Points = points });
    public void ClearDrawing() => SendSession(new SessionMessage { T = SessionMessage.DrawClear });
    public void SetPrivacy(bool on) => SendSession(new SessionMessage { T = SessionMessage.Privacy, On = on });
    public void BlockRemoteInput(bool on) => SendSession(new SessionMessage { T = SessionMessage.BlockInput, On = on });
    public void RestartRemote() => SendSession(new SessionMessage { T = SessionMessage.Restart });
    public void TerminalOpen() => SendSession(new SessionMessage { T = SessionMessage.TerminalOpen });
    public void TerminalWrite(string text) => SendSession(new SessionMessage { T = SessionMessage.TerminalIn, Text = text });
    public void TerminalClose() => SendSession(new SessionMessage { T = SessionMessage.TerminalClose });

    private async ValueTask SendAsync(byte type, byte[] buf)
    {
        var stream = _stream;
        if (stream is null || _cts.IsCancellationRequested) return;
        try { await stream.SendAsync(type, buf, _cts.Token).ConfigureAwait(false); }
        catch { }
    }

    private async Task ReceiveLoopAsync(MessageStream stream, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var (type, payload) = await stream.ReceiveAsync(ct).ConfigureAwait(false);
                Record(type, payload.Span);
                // Hello, lossless and video frames go to the decode worker in arrival order.
                // Everything else is handled inline on this loop.
                if (type is 1 or 2 or 6)
                {
                    // The 5 added to each payload is its per-message framing, so the throughput
                    // figure counts wire bytes. The hello is left out of the throughput figure.
                    if (type != 1)
                        Interlocked.Add(ref _bytes, payload.Length + 5);
                    EnqueueDecode(type, payload);
                }
                else
                {
                    await ProcessAsync(type, payload, ct).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // A cancellation with no reason recorded comes from disposal, so no disconnect is
            // reported. CheckSilence and the decode worker set a reason before they cancel.
            var why = _lostReason;
            if (why != null) Safe.Invoke(() => Disconnected?.Invoke(why), "viewer disconnected handler");
        }
        catch (Exception ex)
        {
            Safe.Invoke(() => Disconnected?.Invoke(_lostReason ?? ex.Message), "viewer disconnected handler");
        }
        finally
        {
            IsConnected = false;
            // Completing the queue lets the worker's await foreach end once it has drained what is
            // left.
            _decodeQueue?.Writer.TryComplete();
            try { stream.Dispose(); } catch { }
        }
    }

    private async ValueTask ProcessAsync(byte type, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        switch (type)
        {
            case Channels.TypeSession when SessionMessage.Decode(payload.Span) is { } msg:
                if (msg.T == SessionMessage.Capabilities)
                {
                    Capabilities = msg;
                    if (!string.IsNullOrEmpty(msg.HostName)) HostName = msg.HostName;
                }
                if (msg.T == SessionMessage.Voice)
                {
                    RemoteTalking?.Invoke(msg.On == true);
                    // Close our receiving side too once the host stops talking.
                    if (msg.On != true)
                        Interlocked.Exchange(ref _voiceIn, null)?.Dispose();
                }
                else if (msg.T == SessionMessage.Displays)
                {
                    Displays = msg.Items ?? new();
                    CurrentDisplay = msg.Current ?? 0;
                }
                SessionMessageReceived?.Invoke(msg);
                break;
            // During live sessions these types never reach here, because the receive loop queues
            // them. They arrive here only from PlayAsync, which decodes on its own task.
            case 1 or 2 or 6:
                // Frames replayed from a recording are decoded here, in order.
                if (type != 1)
                    Interlocked.Add(ref _bytes, payload.Length + 5);
                DecodeOne(type, payload);
                break;
            case 4 when payload.Length >= StatsMessage.Size:
                var stats = StatsMessage.Read(payload.Span);
                // The ping token is the sender's Environment.TickCount. Subtracting it with int
                // arithmetic handles wraparound, and Max(0, …) clamps a negative result.
                Stats.RttMs = Math.Max(0, Environment.TickCount - (int)stats.PingToken);
                Stats.HostCaptureMs = stats.CaptureMs;
                Stats.HostEncodeMs = stats.EncodeMs;
                Stats.HostFps = stats.HostFps;
                Stats.HostInFlight = stats.InFlight;
                break;
            case 5 when payload.Length >= CursorMessage.HeaderSize:
            {
                var cursor = CursorMessage.Read(payload.Span, out var shape);
                CursorUpdated?.Invoke(cursor, shape.IsEmpty ? null : shape.ToArray());
                break;
            }
            case Channels.TypeClipboard:
                var text = Channels.Text(payload.Span);
                Clipboard.ApplyRemote(text);
                ClipboardReceived?.Invoke(text);
                break;
            case Channels.TypeChat:
                ChatReceived?.Invoke(Channels.Text(payload.Span));
                break;
            case Channels.TypeAudio: _sound?.Push(payload.Span); break;
            case Channels.TypeVoice: OnVoicePacket(payload.Span); break;
            case Channels.TypeFile:
                await Files.HandleAsync(payload, ct).ConfigureAwait(false);
                break;
        }
    }

    // May run off the UI thread; everything here is the viewer's own state and the decoder's.
    private void DecodeOne(byte type, ReadOnlyMemory<byte> payload)
    {
        if (type == 1)
        {
            ApplyHello(payload.Span);
            return;
        }
        if (Decoder is null) return;
        int minX, minY, maxX, maxY;
        if (type == 6)
        {
            var started = Stopwatch.GetTimestamp();
            var videoFrameId = HandleVideo(payload, out minX, out minY, out maxX, out maxY);
            Stats.DecodeMs = (int)Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            // Acknowledge the frame, as for lossless frames below.
            if (!_playback)
            {
                var ack = InputMessage.FrameAck(videoFrameId);
                SendInput(in ack);
            }
            Stats.FrameId = videoFrameId;
            _frames++;
            _videoFrames++;
        }
        else
        {
            var decodeStarted = Stopwatch.GetTimestamp();
            // H.264 holds the previous frame in the decoder; a lossless frame must not
            // land on top of a staler video picture.
            CatchUpVideo();
            var header = Decoder.Apply(payload.Span, out minX, out minY, out maxX, out maxY);
            Stats.DecodeMs = (int)Stopwatch.GetElapsedTime(decodeStarted).TotalMilliseconds;
            if (!_playback)
            {
                var ack = InputMessage.FrameAck(header.FrameId);
                SendInput(in ack);
            }
            Stats.FrameId = header.FrameId;
            Stats.TilesLastFrame = header.TileCount;
            _frames++;
        }
        if (_second.Elapsed >= TimeSpan.FromSeconds(1))
        {
            Stats.Fps = _frames;
            Stats.VideoFps = _videoFrames;
            Stats.BytesPerSecond = Interlocked.Exchange(ref _bytes, 0);
            _frames = 0;
            _videoFrames = 0;
            _second.Restart();
        }
        // maxX stays at -1 when no tile changed, and in that case no update is raised.
        if (maxX > 0) FrameUpdated?.Invoke(minX, minY, maxX, maxY);
    }

    /// <summary>Decoding is stateful, so this runs in arrival order on the decode worker.</summary>
    private uint HandleVideo(ReadOnlyMemory<byte> payload, out int minX, out int minY, out int maxX, out int maxY)
    {
        minX = minY = int.MaxValue; maxX = maxY = -1;
        // Payload layout: an 8-byte header, then MaskBytes of tile mask, then the encoded
        // bitstream.
        var span = payload.Span;
        var header = VideoHeader.Read(span);
        var mask = span.Slice(VideoHeader.Size, (int)header.MaskBytes);
        var data = span.Slice(VideoHeader.Size + (int)header.MaskBytes);
        var frame = Decoder!;
        if (!VideoOk)
        {
            // No video decoder here: ask for lossless frames instead.
            AskLossless();
            return header.FrameId;
        }
        // 2 = H.265, 1 = H.264
        var wantCodec = header.CodecId == VideoHeader.CodecH265 ? VideoHeader.CodecH265 : VideoHeader.CodecH264;
        // Decode exactly what was sent, or count the frame as dropped.
        var wantHalf = header.Half && CanShowHalfVideo
                       && frame.Width % 2 == 0 && frame.Height % 2 == 0 && frame.TileSize % 2 == 0;
        if (header.Half && !wantHalf) return header.FrameId;
        if (wantCodec == VideoHeader.CodecH265 && _h265Broken) return header.FrameId;
        if (_video is not null && (_videoCodec != wantCodec || _videoHalf != wantHalf))
        {
            // The host switched codec or tile size. The outgoing decoder must finish the
            // previous frame before it is destroyed.
            CatchUpVideo();
            try { _video.Dispose(); } catch { }
            _video = null;
            _videoError = "";
        }
        if (_video is null && _videoError.Length == 0)
        {
            try
            {
                var width = wantHalf ? frame.Width / 2 : frame.Width;
                var height = wantHalf ? frame.Height / 2 : frame.Height;
                _video = VideoDecoderFactory is not null
                    ? VideoDecoderFactory(width, height, wantCodec)
                    : AppleVideoDecoder.Available
                        ? new AppleVideoDecoder(width, height, wantCodec)
                        : new VideoDecoder(width, height, wantCodec);
                _videoCodec = wantCodec;
                _videoHalf = wantHalf;
                ClearDeferred();
                if (wantHalf)
                {
                    // BGRA is 4 bytes per pixel. For example, a 1920×1080 screen gives a 960×540
                    // half frame of 2 073 600 bytes.
                    _halfFrame = new byte[width * height * 4];
                    // This is a ceiling division for the tile count, with one mask bit per tile.
                    // For example, 1920×1080 with 64-pixel tiles gives 30×17 = 510 tiles, which
                    // needs 64 bytes of mask.
                    var tiles = ((frame.Width + frame.TileSize - 1) / frame.TileSize) *
                                ((frame.Height + frame.TileSize - 1) / frame.TileSize);
                    _halfAll = new byte[(tiles + 7) / 8];
                    Array.Fill(_halfAll, (byte)0xFF);
                }
                else { _halfFrame = null; _halfAll = null; }
                Stats.VideoInfo = _video.Info + (wantHalf ? " · smart resolution" : "");
                Log?.Invoke($"video decoder: {_video.Info} · {width}×{height}" +
                            (wantHalf ? $" (smart resolution, screen {frame.Width}×{frame.Height})" : ""));
            }
            catch (Exception ex) when (wantCodec == VideoHeader.CodecH265)
            {
                H265Failed(ex.Message);
                return header.FrameId;
            }
            catch (Exception ex) when (!OperatingSystem.IsWindows() || VideoDecoderFactory is not null)
            {
                // This platform's decoder failed to come up — ask for lossless instead of
                // dropping every H.264 frame for the rest of the session.
                FallBackToLossless(ex.Message);
                return header.FrameId;
            }
            catch (Exception ex)
            {
                // Stay a viewer: lossless frames still work, only the video is lost to it.
                _videoError = ex.Message;
                // A non-empty _videoError stops further attempts to create a decoder until a hello
                // or a codec switch clears it.
                Log?.Invoke("video decoder unavailable: " + ex.Message);
            }
        }
        if (_video is null)
        {
            // No decoder: nothing to paint.
            return header.FrameId;
        }
        var fullSizePending = false;
        bool got;
        try
        {
            var yuv = _video as IYuvSource;
            // A CPU-painting decoder may still hold the previous picture. It is flushed into the
            // full frame first, and if that happens the whole screen is reported as changed.
            fullSizePending = yuv is not null && yuv.CpuPaint && CatchUpVideo();
            var gpuDraws = _video is IYuvSource source && !source.CpuPaint;
            if (_videoHalf && _halfFrame is not null && _halfAll is not null)
            {
                // The row stride is half the screen width times 4 bytes. The all-ones mask makes
                // the decoder paint every half tile.
                got = _video.Decode(data, _halfAll, frame.TileSize / 2, _halfFrame, frame.Width / 2 * 4);
                var halfPending = _video is IDeferredPaint halfDeferred && halfDeferred.PaintPending;
                // The tiles are recorded so that CatchUpVideo can later copy only these into the
                // frame when the paint was deferred.
                if (gpuDraws || halfPending) RememberDeferred(mask);
                if (got && !halfPending)
                {
                    // The quarter picture must become whole before the upscale reads it.
                    if (_video is IDeferredPaint halfPaint && halfPaint.PaintPending)
                        halfPaint.Materialize(_halfFrame, frame.Width / 2 * 4);
                }
                // The upscale runs only when the half picture is complete. A pending paint is
                // upscaled later in CatchUpVideo.
                if (got && !halfPending)
                    HalfVideo.Upscale(_halfFrame!, frame.Width / 2, frame.Height / 2, mask,
                                      frame.TileSize, frame.Frame, frame.Stride, frame.Width, frame.Height);
            }
            else
            {
                got = _video.Decode(data, mask, frame.TileSize, frame.Frame, frame.Stride);
                var fullPending = _video is IDeferredPaint fullDeferred && fullDeferred.PaintPending;
                if (gpuDraws || fullPending) RememberDeferred(mask);
            }
        }
        catch (Exception ex) when (wantCodec == VideoHeader.CodecH265)
        {
            H265Failed(ex.Message);
            return header.FrameId;
        }
        catch (Exception ex) when (!OperatingSystem.IsWindows() || VideoDecoderFactory is not null)
        {
            FallBackToLossless(ex.Message);
            return header.FrameId;
        }
        if (!got && fullSizePending)
        {
            // A pending paint was caught up: report the whole picture.
            minX = 0;
            minY = 0;
            maxX = frame.Width;
            maxY = frame.Height;
            return header.FrameId;
        }
        if (!got)
        {
            // Decoded nothing: a P-frame against a reference the decoder has not got yet,
            // which is what every frame after a dropped one looks like until the next
            // keyframe arrives.
            _videoUnpainted++;
            // The log fires at 30 unpainted frames and then every 300, so a stream that stays
            // undecodable doesn't flood the log.
            if (_videoUnpainted == 30 || _videoUnpainted % 300 == 0)
                Log?.Invoke($"video: {_videoUnpainted} frames decoded without a picture (key={header.Keyframe}, {data.Length} B) — host stream not decodable here");
            // After 30 frames with no picture, H.265 is marked broken and H.264 is advertised for
            // the rest of the session.
            if (wantCodec == VideoHeader.CodecH265 && _videoUnpainted >= 30)
            {
                // An H.265 decoder that paints nothing: fall back to H.264.
                _videoUnpainted = 0;
                H265Failed("no picture from 30 frames");
            }
            return header.FrameId;
        }
        _videoUnpainted = 0;
        if (fullSizePending)
        {
            minX = 0; minY = 0; maxX = frame.Width; maxY = frame.Height;
            return header.FrameId;
        }

        // The changed region is the bounding box of the frame's tiles.
        var tilesX = (frame.Width + frame.TileSize - 1) / frame.TileSize;
        var tilesY = (frame.Height + frame.TileSize - 1) / frame.TileSize;
        // Bit i of the mask covers tile i, counted row by row and least significant bit first. The
        // loop also stops at the end of the mask, so a short mask can't index past it.
        for (var i = 0; i < tilesX * tilesY && (i >> 3) < mask.Length; i++)
        {
            if ((mask[i >> 3] & (1 << (i & 7))) == 0) continue;
            var x = (i % tilesX) * frame.TileSize;
            var y = (i / tilesX) * frame.TileSize;
            minX = Math.Min(minX, x);
            minY = Math.Min(minY, y);
            // The edges are clamped to the screen, because the last row and column of tiles may
            // extend past it.
            maxX = Math.Max(maxX, Math.Min(frame.Width, x + frame.TileSize));
            maxY = Math.Max(maxY, Math.Min(frame.Height, y + frame.TileSize));
        }
        return header.FrameId;
    }

    /// <summary>Refresh the frame with whatever the video decoder last painted.</summary>
    /// <returns>True when the decoder still had a picture to paint.</returns>
    private bool CatchUpVideo()
    {
        var deferred = _video as IDeferredPaint;
        if (deferred == null || !deferred.PaintPending)
        {
            ClearDeferred();
            return false;
        }
        var frame = Decoder;
        if (frame is null) return false;
        try
        {
            // An empty span stands for the whole picture. That covers the case where a frame with
            // an empty mask was deferred, or where no mask was recorded.
            var deferredMask = _deferAll || _deferMask is null ? ReadOnlySpan<byte>.Empty : _deferMask;
            if (_videoHalf && _halfFrame is not null)
            {
                deferred.Materialize(_halfFrame, frame.Width / 2 * 4);
                HalfVideo.Upscale(_halfFrame, frame.Width / 2, frame.Height / 2, deferredMask,
                                  frame.TileSize, frame.Frame, frame.Stride, frame.Width, frame.Height);
            }
            else if (deferredMask.IsEmpty)
            {
                deferred.Materialize(frame.Frame, frame.Stride);
            }
            else
            {
                // Only the tiles that changed are copied over.
                if (_catchFrame is null || _catchFrame.Length != frame.Frame.Length)
                    _catchFrame = new byte[frame.Frame.Length];
                deferred.Materialize(_catchFrame, frame.Stride);
                HalfVideo.CopyTiles(_catchFrame, frame.Frame, frame.Stride, deferredMask,
                                    frame.TileSize, frame.Width, frame.Height);
            }
        }
        catch { /* the next decode retries */ }
        ClearDeferred();
        return true;
    }

    private void RememberDeferred(ReadOnlySpan<byte> mask)
    {
        if (mask.IsEmpty) { _deferAll = true; return; }
        // The mask only grows, and the old bits are kept. Masks from several deferred frames are
        // OR-ed together until the next catch-up.
        if (_deferMask is null || _deferMask.Length < mask.Length)
        {
            var grown = new byte[mask.Length];
            _deferMask?.CopyTo(grown, 0);
            _deferMask = grown;
        }
        for (var i = 0; i < mask.Length; i++) _deferMask[i] |= mask[i];
    }

    private void ClearDeferred()
    {
        if (_deferMask is not null) Array.Clear(_deferMask);
        _deferAll = false;
    }

    /// <summary>Ask for H.265 only when this device decodes it, and always offer H.264.</summary>
    private void AdvertiseCodecs()
    {
        if (_playback || !VideoOk) return;
        var list = new List<int>();
        // H.265 goes first, and only when this device decodes it and it hasn't failed here. H.264
        // is always listed as the fallback.
        if (PreferH265 && !_h265Broken && CanDecodeH265) list.Add(VideoHeader.CodecH265);
        list.Add(VideoHeader.CodecH264);
        SendSession(new SessionMessage { T = SessionMessage.Codecs, CodecList = list,
                                         HalfVideo = PreferSmartResolution && CanShowHalfVideo ? true : (bool?)null });
    }

    private bool VideoOk => CanDecodeVideo && !_noVideo;

    /// <summary>The screen renderer may attach to this.</summary>
    public IVideoDecoder? Video => _video;

    /// <summary>Without a decoder, the host is asked for lossless frames, once.</summary>
    private bool _losslessAsked;
    private void AskLossless()
    {
        // Replays never send requests, and the request is made at most once per session.
        if (_losslessAsked || _playback) return;
        _losslessAsked = true;
        SendSession(new SessionMessage { T = SessionMessage.Quality, Index = 2 });
        // And the full picture now.
        SendInput(InputMessage.Command(InputCommand.ForceKeyframe));
        Log?.Invoke("no video decoder on this device: lossless picture requested");
    }

    private void H265Failed(string why)
    {
        Log?.Invoke("H.265 decoder failed, asking the PC for H.264: " + why);
        // The outgoing decoder finishes its pending paint before it is disposed. Otherwise the
        // last picture would be lost.
        CatchUpVideo();
        _h265Broken = true;
        try { _video?.Dispose(); } catch { }
        _video = null;
        _videoError = "";
        AdvertiseCodecs();
        // And a keyframe to start the new codec from.
        SendInput(InputMessage.Command(InputCommand.ForceKeyframe));
    }

    private void FallBackToLossless(string why)
    {
        Log?.Invoke("video decoder failed, switching to lossless: " + why);
        CatchUpVideo();
        _noVideo = true;
        try { _video?.Dispose(); } catch { }
        _video = null;
        AskLossless();
    }

    public bool IsRecording
    {
        get { lock (_recLock) return _rec is not null; }
    }

    /// <summary>The file in progress, or last made.</summary>
    public string? RecordingPath { get; private set; }

    /// <summary>Write what this session shows to a file, at its original pace.</summary>
    public void StartRecording(string path)
    {
        lock (_recLock)
        {
            // One recording at a time.
            if (_rec is not null) return;
            // This assumes the path includes a directory part. The call creates any missing
            // folders.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The writer task owns the file. A snapshot of the current picture opens the
            // recording, so it plays even before the next frame arrives.
            var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read,
                                    1 << 20, FileOptions.Asynchronous);
            // Each record after this 8-byte magic has a 9-byte header: a 4-byte little-endian
            // millisecond offset, 1 type byte, and a 4-byte little-endian length, followed by the
            // payload.
            fs.Write("HLXREC1\n"u8);
            _rec = fs;
            _recClock = Stopwatch.StartNew();
            RecordingPath = path;
            var queue = Channel.CreateUnbounded<(uint Ms, byte Type, byte[] Data)>(new UnboundedChannelOptions
            {
                SingleReader = true,
            });
            _recQueue = queue;
            var frame = Decoder;
            // The current picture is cloned under the lock, so the writer's snapshot doesn't
            // change while later frames are decoded.
            byte[]? frameCopy = frame is null ? null : (byte[])frame.Frame.Clone();
            int width = frame?.Width ?? 0,
                height = frame?.Height ?? 0,
                tile = frame?.TileSize ?? 0,
                stride = frame?.Stride ?? 0;
            _recWriter = Task.Run(() =>
                RecordWriterAsync(fs, queue.Reader, frameCopy, width, height, tile, stride));
            // This only attaches error reporting. The task is also kept in _recWriter.
            Safe.Fire(_recWriter, "recording writer");
        }
    }

    public void StopRecording()
    {
        lock (_recLock)
        {
            _recQueue?.Writer.TryComplete();
            _recQueue = null;
            // Setting these to null stops Record at once. The writer drains what is already queued
            // and then closes the file.
            _rec = null; _recClock = null;
        }
    }

    private void Record(byte type, ReadOnlySpan<byte> payload)
    {
        if (_playback) return;
        var queue = _recQueue;
        if (queue is null) return;
        uint ms;
        lock (_recLock)
        {
            // The clock is read under the lock, so a concurrent StopRecording can't null it
            // between the check and the read.
            if (_recClock is null) return;
            ms = (uint)_recClock.ElapsedMilliseconds;
        }
        // The payload is copied, because the caller's buffer is reused once this returns.
        queue.Writer.TryWrite((ms, type, payload.ToArray()));
    }

    private async Task RecordWriterAsync(FileStream stream,
                                         ChannelReader<(uint Ms, byte Type, byte[] Data)> reader,
                                         byte[]? frame, int width, int height, int tile, int stride)
    {
        var header = new byte[9];
        try
        {
            try
            {
                if (frame is not null && width > 0 && height > 0)
                {
                    var hello = new byte[HelloMessage.Size];
                    new HelloMessage((ushort)width, (ushort)height, (ushort)tile).Write(hello);
                    // The synthetic hello and snapshot use offset 0, so playback starts with a
                    // full picture.
                    await WriteRecordAsync(stream, header, 0, 1, hello).ConfigureAwait(false);
                    await WriteRecordAsync(stream, header, 0, 2,
                        SnapshotFrame(frame, width, height, tile, stride)).ConfigureAwait(false);
                }
                await foreach (var (ms, type, data) in reader.ReadAllAsync().ConfigureAwait(false))
                    await WriteRecordAsync(stream, header, ms, type, data).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log?.Invoke("recording stopped: " + ex.Message);
                // A write failure must not orphan `_rec`: a live handle with no consumer
                // swallows every later frame while the menu still reads "recording".
                lock (_recLock)
                {
                    // The fields are cleared only when they still belong to this writer's file, so
                    // a newer recording started meanwhile is left alone.
                    if (ReferenceEquals(_rec, stream))
                    {
                        _rec = null; _recQueue = null; _recClock = null;
                    }
                }
            }
        }
        finally
        {
            try { await stream.FlushAsync().ConfigureAwait(false); } catch { }
            try { await stream.DisposeAsync().ConfigureAwait(false); } catch { }
        }
    }

    private static async ValueTask WriteRecordAsync(FileStream stream, byte[] header, uint ms,
                                                    byte type, byte[] data)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(header, ms);
        header[4] = type;
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(5), (uint)data.Length);
        await stream.WriteAsync(header).ConfigureAwait(false);
        await stream.WriteAsync(data).ConfigureAwait(false);
    }

    private static byte[] SnapshotFrame(byte[] frame, int width, int height, int tile, int stride)
    {
        using var encoder = new FrameEncoder(width, height, tile);
        var packet = encoder.Encode(frame, stride).Data;
        return packet.ToArray();
    }

    /// <summary>A client that renders frames from a file instead of a socket.</summary>
    public static ViewerClient ForPlayback() => new(false, playback: true);

    /// <summary>Replay a recording through this client exactly as a session would.</summary>
    public async Task PlayAsync(string path, double speed, CancellationToken ct)
    {
        if (!_playback) throw new InvalidOperationException("Use ViewerClient.ForPlayback().");
        Route = "Recording"; HostName = Path.GetFileNameWithoutExtension(path);
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024,
            FileOptions.SequentialScan);
        var magic = new byte[8];
        if (await fs.ReadAsync(magic, ct).ConfigureAwait(false) != 8 ||
            !magic.AsSpan().SequenceEqual("HLXREC1\n"u8))
            throw new InvalidDataException("Not a TaltaVo recording.");
        var clock = Stopwatch.StartNew();
        var h = new byte[9];
        var buf = new byte[64 * 1024];
        while (!ct.IsCancellationRequested)
        {
            var got = 0;
            while (got < 9)
            {
                var n = await fs.ReadAsync(h.AsMemory(got, 9 - got), ct).ConfigureAwait(false);
                // An end of file partway through a record header or body ends the playback
                // quietly.
                if (n <= 0) return;
                got += n;
            }
            var ms = BinaryPrimitives.ReadUInt32LittleEndian(h);
            var type = h[4];
            var len = (int)BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(5));
            // The buffer at least doubles, so a run of growing records doesn't reallocate each
            // time.
            if (buf.Length < len) buf = new byte[Math.Max(len, buf.Length * 2)];
            got = 0;
            while (got < len)
            {
                var n = await fs.ReadAsync(buf.AsMemory(got, len - got), ct).ConfigureAwait(false);
                if (n <= 0) return;
                got += n;
            }
            // The record's offset is scaled by speed, which is clamped to at least 0.1. For
            // example, a record at 4000 ms played at speed 2 is due at 2000 ms. A wait over 2 s is
            // capped, and the next record's timing catches up.
            var wait = ms / Math.Max(0.1, speed) - clock.Elapsed.TotalMilliseconds;
            if (wait > 1) await Task.Delay((int)Math.Min(wait, 2000), ct).ConfigureAwait(false);
            await ProcessAsync(type, buf.AsMemory(0, len), ct).ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel(); StopRecording(); _pingTimer?.Dispose(); Clipboard.Dispose(); Files.Dispose();
        Interlocked.Exchange(ref _sound, null)?.Dispose();
        Interlocked.Exchange(ref _talk, null)?.Dispose();
        Interlocked.Exchange(ref _voiceIn, null)?.Dispose();
        // Closing the transports unblocks a receive that cancellation alone can't interrupt.
        _client?.Dispose(); try { _ownedTransport?.Dispose(); } catch { } try { _relayKeep?.Dispose(); } catch { }
        // The receive loop is awaited before the decode queue is completed, so no frame is written
        // after completion.
        if (_loop is not null) try { await _loop.ConfigureAwait(false); } catch { }
        _decodeQueue?.Writer.TryComplete();
        // The decode worker is joined only after the receive loop has finished and the queue is
        // completed, so no new frame can arrive after the join starts.
        if (_decodeTask is not null)
            try { await _decodeTask.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false); } catch { }
        // A worker that outlived its join budget still holds the frame and the decoder:
        // they are left to it.
        if (_decodeTask is null || _decodeTask.IsCompleted)
        {
            _video?.Dispose();
            Decoder?.Dispose();
        }
        _cts.Dispose();
    }

    public static bool DirectFirstUdp { get; set; } = true;
    public static bool PreferH265 { get; set; } = true;
    public static bool PreferSmartResolution { get; set; } = true;
}
