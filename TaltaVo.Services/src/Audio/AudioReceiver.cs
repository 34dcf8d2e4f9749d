using Concentus;
using TaltaVo.Core.Protocol;

namespace TaltaVo.Services.Audio;

/// <summary>Plays the packets of an audio (13) or voice (14) channel: each is a codec byte
/// (<see cref="Channels.AudioOpus"/>) and one Opus packet.</summary>
public sealed class AudioReceiver : IDisposable
{
    const int MaxFrame = 5760;   // 120 ms, the longest Opus frame

    readonly IAudioPlayer _player;
    readonly IOpusDecoder _decoder = OpusCodecFactory.CreateDecoder(AudioPlatform.Rate, AudioPlatform.Channels);
    readonly short[] _pcm = new short[MaxFrame * AudioPlatform.Channels];
    bool _disposed;

    AudioReceiver(IAudioPlayer player) => _player = player;

    /// <summary>Null when this machine has nothing to play on.</summary>
    public static AudioReceiver? TryCreate() => AudioPlatform.CreatePlayer() is { } p ? new AudioReceiver(p) : null;

    public void Push(ReadOnlySpan<byte> packet)
    {
        if (packet.Length < 2 || packet[0] != Channels.AudioOpus) return;
        lock (_pcm)
        {
            if (_disposed) return;
            int samples;
            // A damaged packet is dropped; the next one decodes on its own.
            try { samples = _decoder.Decode(packet[1..], _pcm, MaxFrame); }
            catch (OpusException) { return; }
            _player.Play(_pcm.AsSpan(0, samples * AudioPlatform.Channels));
        }
    }

    public void Dispose()
    {
        lock (_pcm)
        {
            if (_disposed) return;
            _disposed = true;
            _player.Dispose();
            _decoder.Dispose();
        }
    }
}
