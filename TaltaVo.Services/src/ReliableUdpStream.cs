using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace TaltaVo.Services;

/// <summary>
/// A reliable, ordered byte stream over the punched UDP hole. Bytes go out in numbered
/// segments, at most <see cref="Window"/> unacknowledged at a time, and are sent again when
/// their acknowledgement is late. Every datagram is sealed with AES-GCM; one that does not
/// open (a stray punch packet, another key) is ignored.
/// <para>Each end picks a random id and seals with a key derived from the shared key and that
/// id, so the two directions, and any later stream on the same key, never share a key and a
/// single packet counter per end is a safe nonce.</para>
/// <para>Datagram: id(8) | packet number(8) | sealed body | tag(16). Body: 0, segment(8),
/// bytes — no bytes marks the end of the stream; or 1, next segment expected(8), a bitmap of
/// the segments from there on already held.</para>
/// </summary>
public sealed class ReliableUdpStream : Stream
{
    const int Window = 256, Slots = Window + 1;  // one slot more, so the end mark always fits
    const int Mss = 1150;                        // bytes per segment, a datagram under 1200
    const int Head = 16, Tag = 16;
    const byte DataKind = 0, AckKind = 1;
    const long DeadAfterMs = 15000, LingerMs = 3000, KeepAliveMs = 1000;

    sealed class Segment(byte[] data, long sentAt)
    {
        public readonly byte[] Data = data;
        public long SentAt = sentAt;
        public bool Resent, Acked;
    }

    readonly UdpClient _socket;
    readonly IPEndPoint _peer;
    readonly byte[] _key;
    readonly byte[] _id = RandomNumberGenerator.GetBytes(8);
    readonly AesGcm _seal;
    long _packet;                  // guarded by _seal
    byte[]? _peerId;               // the receive loop's own
    AesGcm? _open;

    readonly object _gate = new();
    TaskCompletionSource _changed = NewSignal();
    readonly CancellationTokenSource _stop = new();
    // Sending: segments [_acked, _next) are in flight.
    readonly Segment?[] _out = new Segment?[Slots];
    long _acked, _next;
    double _srtt, _rttvar, _rto = 300;
    // Receiving: segments from _read on are held until Read takes them; _expect is the first missing.
    readonly byte[]?[] _in = new byte[Window][];
    long _read, _expect;
    int _readAt, _unacked;
    long _heardAt = Environment.TickCount64, _ackedAt = Environment.TickCount64, _lingerUntil;
    bool _closed;
    Exception? _failed;

    /// <summary>Takes sole use of <paramref name="socket"/>, talking to <paramref name="peer"/> only.</summary>
    public ReliableUdpStream(UdpClient socket, IPEndPoint peer, byte[] key)
    {
        _socket = socket;
        _peer = peer;
        _key = key;
        _seal = new AesGcm(Derive(_id), Tag);
        _ = Task.Run(ReceiveLoop);
        _ = Task.Run(Pump);
    }

    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Flush() { }

    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();
    public override void Write(byte[] buffer, int offset, int count) =>
        WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();

    /// <summary>Returns 0 once the peer has ended the stream; throws when the peer went silent.</summary>
    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        if (buffer.Length == 0) return 0;
        while (true)
        {
            Task changed;
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_closed, this);
                if (_in[_read % Window] is { } seg)
                {
                    if (seg.Length == 0) return 0;
                    var n = Math.Min(buffer.Length, seg.Length - _readAt);
                    seg.AsSpan(_readAt, n).CopyTo(buffer.Span);
                    if ((_readAt += n) == seg.Length) { _in[_read++ % Window] = null; _readAt = 0; }
                    return n;
                }
                if (_failed is not null) throw new IOException(_failed.Message, _failed);
                changed = _changed.Task;
            }
            await changed.WaitAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>Sends at once; waits only while the window is full.</summary>
    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
    {
        while (buffer.Length > 0)
        {
            Task changed;
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_closed, this);
                if (_failed is not null) throw new IOException(_failed.Message, _failed);
                while (buffer.Length > 0 && _next - _acked < Window)
                {
                    var n = Math.Min(Mss, buffer.Length);
                    Queue(buffer[..n].ToArray());
                    buffer = buffer[n..];
                }
                if (buffer.Length == 0) return;
                changed = _changed.Task;
            }
            await changed.WaitAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>Sends the end mark; the socket is closed once the peer has everything, or after a few seconds.</summary>
    protected override void Dispose(bool disposing)
    {
        lock (_gate)
        {
            if (_closed) return;
            _closed = true;
            if (_failed is null) Queue([]);
            _lingerUntil = Environment.TickCount64 + LingerMs;
            Signal();
        }
        base.Dispose(disposing);
    }

    static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    // Wakes whoever waits on the state; called under _gate.
    void Signal()
    {
        var was = _changed;
        _changed = NewSignal();
        was.TrySetResult();
    }

    byte[] Derive(ReadOnlySpan<byte> id) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, _key, 32, info: [.. "hlx-udp"u8, .. id]);

    // Under _gate: numbers a segment and sends it.
    void Queue(byte[] data)
    {
        var seg = new Segment(data, Environment.TickCount64);
        _out[_next % Slots] = seg;
        Transmit(_next++, seg);
    }

    void Transmit(long seq, Segment seg)
    {
        var body = new byte[9 + seg.Data.Length];
        body[0] = DataKind;
        BinaryPrimitives.WriteInt64BigEndian(body.AsSpan(1), seq);
        seg.Data.CopyTo(body, 9);
        Send(body);
    }

    // Under _gate: what has arrived, also a keep-alive.
    void SendAck()
    {
        var body = new byte[9 + Window / 8];
        body[0] = AckKind;
        BinaryPrimitives.WriteInt64BigEndian(body.AsSpan(1), _expect);
        for (var i = 0; i < Window; i++)
        {
            var s = _expect + i;
            if (s < _read + Window && _in[s % Window] is not null) body[9 + i / 8] |= (byte)(1 << (i & 7));
        }
        _unacked = 0;
        _ackedAt = Environment.TickCount64;
        Send(body);
    }

    void Send(byte[] body)
    {
        var d = new byte[Head + body.Length + Tag];
        _id.CopyTo(d, 0);
        try
        {
            lock (_seal)
            {
                BinaryPrimitives.WriteInt64BigEndian(d.AsSpan(8), _packet++);
                _seal.Encrypt(Nonce(d), body, d.AsSpan(Head, body.Length), d.AsSpan(d.Length - Tag), d.AsSpan(0, Head));
            }
            _socket.Send(d, d.Length, _peer);
        }
        catch (ObjectDisposedException) { }   // closed meanwhile
        catch (SocketException) { }           // lost like any datagram; resent if it mattered
    }

    static byte[] Nonce(byte[] d)
    {
        var n = new byte[12];
        d.AsSpan(8, 8).CopyTo(n.AsSpan(4));
        return n;
    }

    async Task ReceiveLoop()
    {
        try
        {
            while (true)
            {
                UdpReceiveResult r;
                try { r = await _socket.ReceiveAsync(_stop.Token).ConfigureAwait(false); }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset) { continue; }
                if (Open(r.Buffer) is { } body) Take(body);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException) { }
        catch (Exception e) { lock (_gate) { _failed ??= e; Signal(); } }
        finally { _open?.Dispose(); }
    }

    // The body of a datagram that authenticates, else null. The first id that authenticates is
    // the peer's; others, and our own coming back, are ignored from then on.
    byte[]? Open(byte[] d)
    {
        if (d.Length < Head + 1 + Tag) return null;
        var id = d.AsSpan(0, 8);
        if (id.SequenceEqual(_id) || _peerId is not null && !id.SequenceEqual(_peerId)) return null;
        var open = _open ?? new AesGcm(Derive(id), Tag);
        var body = new byte[d.Length - Head - Tag];
        try { open.Decrypt(Nonce(d), d.AsSpan(Head, body.Length), d.AsSpan(d.Length - Tag), body, d.AsSpan(0, Head)); }
        catch (CryptographicException)
        {
            if (open != _open) open.Dispose();
            return null;
        }
        _peerId ??= id.ToArray();
        _open = open;
        return body;
    }

    void Take(byte[] body)
    {
        if (body.Length < 9) return;
        var n = BinaryPrimitives.ReadInt64BigEndian(body.AsSpan(1));
        var now = Environment.TickCount64;
        lock (_gate)
        {
            _heardAt = now;
            if (body[0] == DataKind)
            {
                // Held when it fits the window and is new; anything else is only acknowledged again.
                if (n >= _read && n < _read + Window && _in[n % Window] is null)
                {
                    _in[n % Window] = body[9..];
                    while (_expect < _read + Window && _in[_expect % Window] is not null) _expect++;
                }
                if (++_unacked >= 8 || _socket.Available == 0) SendAck();
            }
            else if (body[0] == AckKind && body.Length == 9 + Window / 8 && n <= _next)
            {
                for (; _acked < n; _acked++)
                {
                    var seg = _out[_acked % Slots]!;
                    if (_acked == n - 1 && !seg.Resent && !seg.Acked) Sample(now - seg.SentAt);
                    _out[_acked % Slots] = null;
                }
                for (var i = 0; i < Window; i++)
                {
                    var s = n + i;
                    if ((body[9 + i / 8] >> (i & 7) & 1) != 0 && s >= _acked && s < _next) _out[s % Slots]!.Acked = true;
                }
            }
            Signal();
        }
    }

    // Round-trip estimate and retransmission timeout as in RFC 6298, in milliseconds.
    void Sample(double ms)
    {
        if (_srtt == 0) (_srtt, _rttvar) = (ms, ms / 2);
        else
        {
            _rttvar = 0.75 * _rttvar + 0.25 * Math.Abs(_srtt - ms);
            _srtt = 0.875 * _srtt + 0.125 * ms;
        }
        _rto = Math.Clamp(_srtt + 4 * _rttvar, 50, 3000);
    }

    // Resends what is late, keeps the path alive, notices a silent peer and closes the socket
    // after Dispose once the peer has everything.
    async Task Pump()
    {
        using var tick = new PeriodicTimer(TimeSpan.FromMilliseconds(10));
        try
        {
            while (await tick.WaitForNextTickAsync().ConfigureAwait(false))
            {
                lock (_gate)
                {
                    var now = Environment.TickCount64;
                    if (now - _heardAt > DeadAfterMs && _failed is null)
                    {
                        _failed = new IOException("the direct peer stopped answering");
                        Signal();
                    }
                    if (_failed is not null || _closed && (_acked == _next || now > _lingerUntil)) break;
                    var late = false;
                    for (var s = _acked; s < _next; s++)
                    {
                        if (_out[s % Slots] is not { Acked: false } seg || now - seg.SentAt < _rto) continue;
                        seg.SentAt = now;
                        seg.Resent = late = true;
                        Transmit(s, seg);
                    }
                    if (late) _rto = Math.Min(_rto * 2, 3000);
                    if (now - _ackedAt >= KeepAliveMs) SendAck();
                }
            }
        }
        finally
        {
            _stop.Cancel();
            _socket.Dispose();
            lock (_seal) _seal.Dispose();
        }
    }
}
