// Stands in for a Linux sound device: a player that takes the PCM and counts it, and a capture
// (for the microphone and the PC's own sound) that yields a quiet 440 Hz tone in 20 ms blocks.
namespace TaltaVo.Services.Audio;

public static class LinuxAudio
{
    /// <summary>Plugs the stand-ins into AudioPlatform on Linux; called where the program starts.</summary>
    public static void Install()
    {
        if (!OperatingSystem.IsLinux()) return;
        AudioPlatform.PlayerFactory ??= () => new CountingPlayer();
        AudioPlatform.MicFactory ??= () => new ToneCapture();
        AudioPlatform.CaptureFactory ??= () => new ToneCapture();
    }
}

public sealed class CountingPlayer : IAudioPlayer
{
    long _samples;

    /// <summary>Samples played so far (both channels counted).</summary>
    public long Samples => Interlocked.Read(ref _samples);

    public void Play(ReadOnlySpan<short> pcm) => Interlocked.Add(ref _samples, pcm.Length);
    public void Dispose() { }
}

public sealed class ToneCapture : IAudioCapture
{
    readonly short[] _block = new short[AudioPlatform.FrameSamples * AudioPlatform.Channels];
    Timer? _timer;
    long _t;

    public void Start(Action<ReadOnlySpan<short>> pcm) =>
        _timer = new Timer(_ => Safe.Invoke(() => pcm(Next()), "tone capture"), null, 0, 20);

    short[] Next()
    {
        for (int i = 0; i < AudioPlatform.FrameSamples; i++, _t++)
            _block[2 * i] = _block[2 * i + 1] = (short)(1000 * Math.Sin(2 * Math.PI * 440 * _t / AudioPlatform.Rate));
        return _block;
    }

    public void Dispose() => _timer?.Dispose();
}
