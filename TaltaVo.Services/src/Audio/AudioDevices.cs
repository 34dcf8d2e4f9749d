namespace TaltaVo.Services.Audio;

/// <summary>Plays PCM: 16-bit interleaved stereo at <see cref="AudioPlatform.Rate"/>.</summary>
public interface IAudioPlayer : IDisposable
{
    void Play(ReadOnlySpan<short> pcm);
}

/// <summary>Records PCM in the player's format; Start hands each block to the callback, on the
/// device's own thread.</summary>
public interface IAudioCapture : IDisposable
{
    void Start(Action<ReadOnlySpan<short>> pcm);
}

/// <summary>A bounded PCM queue between a writer and a device that pulls; when full, the oldest
/// samples go, so playback never lags further behind than the ring holds.</summary>
public sealed class PcmRing(int capacity)
{
    readonly short[] _buf = new short[capacity];
    int _read, _count;

    public void Write(ReadOnlySpan<short> pcm)
    {
        lock (_buf)
        {
            if (pcm.Length > _buf.Length) pcm = pcm[^_buf.Length..];
            int drop = _count + pcm.Length - _buf.Length;
            if (drop > 0) { _read = (_read + drop) % _buf.Length; _count -= drop; }
            int at = (_read + _count) % _buf.Length, first = Math.Min(pcm.Length, _buf.Length - at);
            pcm[..first].CopyTo(_buf.AsSpan(at));
            pcm[first..].CopyTo(_buf);
            _count += pcm.Length;
        }
    }

    /// <summary>Fills dst, with silence past what is queued. Returns the samples that were queued.</summary>
    public int Read(Span<short> dst)
    {
        lock (_buf)
        {
            int n = Math.Min(dst.Length, _count), first = Math.Min(n, _buf.Length - _read);
            _buf.AsSpan(_read, first).CopyTo(dst);
            _buf.AsSpan(0, n - first).CopyTo(dst[first..]);
            dst[n..].Clear();
            _read = (_read + n) % _buf.Length; _count -= n;
            return n;
        }
    }
}
