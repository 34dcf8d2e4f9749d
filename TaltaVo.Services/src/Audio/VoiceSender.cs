using Concentus;
using Concentus.Enums;
using TaltaVo.Core.Protocol;

namespace TaltaVo.Services.Audio;

/// <summary>Sends a capture device as audio packets: 20 ms Opus frames, each behind the codec
/// byte <see cref="Channels.AudioOpus"/>. The microphone by default; the host passes the PC's
/// own sound.</summary>
public sealed class VoiceSender : IDisposable
{
    const int FrameLength = AudioPlatform.FrameSamples * AudioPlatform.Channels;

    readonly Func<byte[], ValueTask> _send;
    readonly IAudioCapture _source;
    readonly IOpusEncoder _encoder = OpusCodecFactory.CreateEncoder(AudioPlatform.Rate, AudioPlatform.Channels, OpusApplication.OPUS_APPLICATION_AUDIO);
    readonly short[] _frame = new short[FrameLength];
    readonly byte[] _out = new byte[1275];   // the largest Opus packet
    int _fill;
    volatile bool _stopped;

    /// <summary>Peak of the last frame, 0 to 1, for a level meter.</summary>
    public float Level { get; private set; }

    VoiceSender(Func<byte[], ValueTask> send, IAudioCapture source) { _send = send; _source = source; }

    /// <summary>Records from source, or the microphone when source is null. Null when there is
    /// nothing to record from.</summary>
    public static VoiceSender? Start(Func<byte[], ValueTask> send, IAudioCapture? source = null)
    {
        source ??= AudioPlatform.CreateMic();
        if (source is null) return null;
        var v = new VoiceSender(send, source);
        try { source.Start(v.OnPcm); }
        catch (Exception e)
        {
            FileLog.Write("audio capture did not start: " + e.Message);
            v.Dispose();
            return null;
        }
        return v;
    }

    void OnPcm(ReadOnlySpan<short> pcm)
    {
        lock (_frame)
        {
            while (!pcm.IsEmpty && !_stopped)
            {
                int n = Math.Min(pcm.Length, FrameLength - _fill);
                pcm[..n].CopyTo(_frame.AsSpan(_fill));
                pcm = pcm[n..];
                if ((_fill += n) < FrameLength) return;
                _fill = 0;
                int peak = 0;
                foreach (var s in _frame) peak = Math.Max(peak, Math.Abs((int)s));
                Level = peak / 32768f;
                int len = _encoder.Encode(_frame, AudioPlatform.FrameSamples, _out, _out.Length);
                var packet = new byte[len + 1];
                packet[0] = Channels.AudioOpus;
                _out.AsSpan(0, len).CopyTo(packet.AsSpan(1));
                Safe.Fire(_send(packet).AsTask(), "audio send");
            }
        }
    }

    public void Dispose()
    {
        _stopped = true;
        _source.Dispose();
        lock (_frame) _encoder.Dispose();
        Level = 0;
    }
}
