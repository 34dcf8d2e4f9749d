// Stands in for the Windows (WASAPI loopback, microphone, output) and macOS (microphone) sound
// devices, which are not in this build: each fails to open, and AudioPlatform logs it.
namespace TaltaVo.Services.Audio;

public sealed class WasapiLoopbackCapture : IAudioCapture
{
    public WasapiLoopbackCapture(bool input) => throw new PlatformNotSupportedException("WASAPI capture is not in this build");
    public void Start(Action<ReadOnlySpan<short>> pcm) { }
    public void Dispose() { }
}

public sealed class WasapiPlayer : IAudioPlayer
{
    public WasapiPlayer() => throw new PlatformNotSupportedException("WASAPI playback is not in this build");
    public void Play(ReadOnlySpan<short> pcm) { }
    public void Dispose() { }
}

public sealed class AppleMicCapture : IAudioCapture
{
    public AppleMicCapture() => throw new PlatformNotSupportedException("the Apple microphone is not in this build");
    public void Start(Action<ReadOnlySpan<short>> pcm) { }
    public void Dispose() { }
}
