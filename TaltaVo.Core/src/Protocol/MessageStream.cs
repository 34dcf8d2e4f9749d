using System.Buffers;
using System.Buffers.Binary;

namespace TaltaVo.Core.Protocol;

/// <summary>
/// Length-prefixed, typed message framing over any stream.
///
/// Wire format: [uint32 length][byte type][length bytes payload].
///
/// Sends are serialised internally by a lock, and ReceiveAsync reuses a growable
/// buffer rather than allocating per message.
/// </summary>
public sealed class MessageStream : IDisposable
{
    const int HeaderSize = 5;
    const uint MaxPayloadBytes = 256 * 1024 * 1024;

    readonly Stream _s;
    readonly bool _ownsStream;
    // Optional receive buffer: coalesces the 5-byte headers and small control reads into
    // fewer stream reads. 64 KiB; a remainder at least that large is read directly.
    readonly byte[]? _in;
    int _inPos, _inLen;
    readonly byte[] _recvHeader = new byte[HeaderSize];
    // Tick at which the current read began; 0 while no read is in flight.
    long _readWaitSinceMs;
    long _lastReadMs = Environment.TickCount64;

    public long LastReadMs => Interlocked.Read(ref _lastReadMs);
    void Touch() => Interlocked.Exchange(ref _lastReadMs, Environment.TickCount64);
    /// <summary>
    /// Millis since the liveness reference - the later of the last byte read and
    /// when the current read began. 0 while no read is in flight.
    /// </summary>
    public long SilentMs
    {
        get
        {
            long waiting = Interlocked.Read(ref _readWaitSinceMs);
            // 0 = not blocked in a read.
            if (waiting == 0) return 0;
            long last = LastReadMs;
            // The later of the two marks counts, so a read that has just started is not reported
            // as a long silence.
            return Environment.TickCount64 - Math.Max(waiting, last);
        }
    }

    async ValueTask<int> NetReadAsync(Memory<byte> into, CancellationToken ct)
    {
        // The start of the read is stamped before awaiting, so SilentMs grows while the read is
        // blocked. The finally block clears it even when the read faults or is cancelled.
        Interlocked.Exchange(ref _readWaitSinceMs, Environment.TickCount64);
        try { int n = await _s.ReadAsync(into, ct).ConfigureAwait(false); if (n > 0) Touch(); return n; }
        finally { Interlocked.Exchange(ref _readWaitSinceMs, 0); }
    }

    readonly SemaphoreSlim _sendLock = new(1, 1);
    byte[] _readBuffer = new byte[1024 * 1024];

    public MessageStream(Stream stream, bool bufferedReads = false, bool ownsStream = true)
    {
        _s = stream;
        _ownsStream = ownsStream;
        if (bufferedReads) _in = new byte[64 * 1024];
    }

    // Header and payload go out in one write, so a small message fits in a single segment.
    public async ValueTask SendAsync(byte type, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        int total = HeaderSize + payload.Length;
        byte[] buf = ArrayPool<byte>.Shared.Rent(total);
        try
        {
            // checked turns an impossibly large payload into an exception instead of a wrapped
            // length.
            Wire.WriteHeader(buf, checked((uint)payload.Length), type);
            payload.Span.CopyTo(buf.AsSpan(HeaderSize));
            // The frame is built before the lock is taken, so the lock covers only the write and
            // flush, and concurrent senders can't interleave bytes.
            await _sendLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await _s.WriteAsync(buf.AsMemory(0, total), ct).ConfigureAwait(false);
                await _s.FlushAsync(ct).ConfigureAwait(false);
            }
            finally { _sendLock.Release(); }
        }
        finally { ArrayPool<byte>.Shared.Return(buf); }
    }

    /// <summary>
    /// Several messages in one write and one flush, header+payload each, in order.
    /// </summary>
    public async ValueTask SendBatchAsync(IReadOnlyList<(byte Type, ReadOnlyMemory<byte> Payload)> messages,
        CancellationToken ct)
    {
        if (messages.Count == 0) return;
        if (messages.Count == 1) { await SendAsync(messages[0].Type, messages[0].Payload, ct).ConfigureAwait(false); return; }
        int total = 0;
        // This sum is not checked, so a batch totalling more than int.MaxValue bytes would
        // overflow.
        foreach (var (_, p) in messages) total += HeaderSize + p.Length;
        byte[] buf = ArrayPool<byte>.Shared.Rent(total);
        try
        {
            int o = 0;
            foreach (var (type, p) in messages)
            {
                Wire.WriteHeader(buf.AsSpan(o), checked((uint)p.Length), type);
                p.Span.CopyTo(buf.AsSpan(o + HeaderSize));
                o += HeaderSize + p.Length;
            }
            await _sendLock.WaitAsync(ct).ConfigureAwait(false);
            try { await _s.WriteAsync(buf.AsMemory(0, total), ct).ConfigureAwait(false); await _s.FlushAsync(ct).ConfigureAwait(false); }
            finally { _sendLock.Release(); }
        }
        finally { ArrayPool<byte>.Shared.Return(buf); }
    }

    /// <summary>
    /// Reads exactly one message. Reuses a growable internal buffer across calls so there
    /// is no per-message allocation in the steady state.
    ///
    /// The returned ReadOnlyMemory points into that reused buffer and is ONLY valid until
    /// the next ReceiveAsync call on this same stream. Callers that need the payload longer
    /// must copy it out themselves.
    /// </summary>
    public async ValueTask<(byte Type, ReadOnlyMemory<byte> Payload)> ReceiveAsync(CancellationToken ct)
    {
        await ReadExactAsync(_recvHeader, HeaderSize, ct).ConfigureAwait(false);
        uint length = BinaryPrimitives.ReadUInt32LittleEndian(_recvHeader);
        byte type = _recvHeader[4];
        // The length is checked before any buffer grows, so a bad header can't force an allocation
        // above 256 MiB.
        if (length > MaxPayloadBytes) throw new InvalidDataException("Message too large.");
        int len = (int)length;
        // The buffer grows by at least doubling and never shrinks, so a single large message keeps
        // its memory for the life of the stream.
        if (_readBuffer.Length < len) _readBuffer = new byte[Math.Max(len, _readBuffer.Length * 2)];
        await ReadExactAsync(_readBuffer, len, ct).ConfigureAwait(false);
        return (type, new ReadOnlyMemory<byte>(_readBuffer, 0, len));
    }

    async ValueTask ReadExactAsync(byte[] buffer, int count, CancellationToken ct)
    {
        int read = 0;
        if (_in is null)
        {
            // Unbuffered: read straight into the destination.
            while (read < count)
            {
                int n = await NetReadAsync(buffer.AsMemory(read, count - read), ct).ConfigureAwait(false);
                // A zero-length read means the peer closed the stream, and that ends the message
                // with an exception rather than a short result.
                if (n <= 0) throw new EndOfStreamException("Peer disconnected.");
                read += n;
            }
            return;
        }
        while (read < count)
        {
            // Bytes already buffered are used first, so any data read ahead for the next message
            // is never skipped.
            if (_inPos < _inLen)
            {
                int take = Math.Min(count - read, _inLen - _inPos);
                Buffer.BlockCopy(_in, _inPos, buffer, read, take);
                _inPos += take; read += take;
            }
            else if (count - read >= _in.Length)
            {
                // Large remainder: read straight into the destination, no point buffering.
                int n = await NetReadAsync(new Memory<byte>(buffer, read, count - read), ct).ConfigureAwait(false);
                if (n <= 0) throw new EndOfStreamException("Peer disconnected.");
                read += n;
            }
            else
            {
                int n = await NetReadAsync(new Memory<byte>(_in, 0, _in.Length), ct).ConfigureAwait(false);
                if (n <= 0) throw new EndOfStreamException("Peer disconnected.");
                // The refill replaces whatever was buffered. This is only reached once the buffer
                // is fully consumed.
                _inPos = 0; _inLen = n;
            }
        }
    }

    /// <summary>
    /// The pooled receive buffer is only valid while the stream lives. Disposing also disposes the
    /// underlying stream, unless it was made with ownsStream false.
    /// </summary>
    public void Dispose() { if (_ownsStream) _s.Dispose(); _sendLock.Dispose(); }
}
