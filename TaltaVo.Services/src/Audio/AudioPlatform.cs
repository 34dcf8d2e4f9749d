/*
 * Decides which capture, microphone and playback implementations the app gets. A host-set factory
 * wins; otherwise Windows gets the WASAPI classes, and Apple platforms get a player and a mic but
 * no desktop capture. The Can properties report whether a device could be made without building
 * one. The Create methods log any construction failure and return null, so null means no audio.
 * Rate, Channels and FrameSamples fix the PCM format shared by players and rings.
 */
using System;

namespace TaltaVo.Services.Audio;

/// <summary>Platform seam for audio: factories a host can set, with Windows and Apple
/// defaults behind them.</summary>
public static class AudioPlatform
{
    public static Func<IAudioCapture?>? CaptureFactory { get; set; }
    public static Func<IAudioPlayer?>? PlayerFactory { get; set; }

    /// <summary>Does this machine offer a capture device, without building one?</summary>
    public static Func<bool>? CaptureAvailable { get; set; }
    /// <summary>
    /// Because || binds tighter than ??, a set CaptureAvailable answers alone; only without it do a
    /// factory or Windows count.
    /// </summary>
    public static bool CanCapture => CaptureAvailable?.Invoke()
        ?? CaptureFactory != null || OperatingSystem.IsWindows();
    public static bool CanPlay => PlayerFactory != null
        || OperatingSystem.IsWindows() || AppleAudioPlayer.Available;

    /// <summary>The microphone, built separately from the desktop capture.</summary>
    public static Func<IAudioCapture?>? MicFactory { get; set; }
    public static bool CanTalk => MicFactory != null
        || OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();

    /// <summary>
    /// A set MicFactory decides alone, even if it returns null; otherwise Windows gets WASAPI in
    /// input mode, and Apple platforms the Apple mic.
    /// </summary>
    public static IAudioCapture? CreateMic()
    {
        try
        {
            if (MicFactory != null) return MicFactory();
            if (OperatingSystem.IsWindows()) return new WasapiLoopbackCapture(input: true);
            if (AppleAudioPlayer.Available) return new AppleMicCapture();
        }
        catch (Exception e) { FileLog.Write("microphone unavailable: " + e.Message); }
        return null;
    }

    /// <summary>
    /// No Apple branch: without a factory, desktop capture exists only on Windows.
    /// </summary>
    public static IAudioCapture? CreateCapture()
    {
        try
        {
            if (CaptureFactory != null) return CaptureFactory();
            if (OperatingSystem.IsWindows()) return new WasapiLoopbackCapture(input: false);
        }
        catch (Exception e) { FileLog.Write("audio capture unavailable: " + e.Message); }
        return null;
    }

    public const int Rate = 48_000;
    public const int Channels = 2;
    /// <summary>
    /// Counted per channel, so one 20 ms frame holds 960 × 2 = 1920 interleaved samples.
    /// </summary>
    public const int FrameSamples = 960;   // 20 ms at 48 kHz

    public static IAudioPlayer? CreatePlayer()
    {
        try
        {
            if (PlayerFactory != null) return PlayerFactory();
            if (OperatingSystem.IsWindows()) return new WasapiPlayer();
            if (AppleAudioPlayer.Available) return new AppleAudioPlayer();
        }
        catch (Exception e) { FileLog.Write("audio playback unavailable: " + e.Message); }
        return null;
    }
}
