namespace TaltaVo.Services;

/// <summary>Counters for the session's statistics bar.</summary>
public sealed class ViewerStats
{
    public int Fps;                // frames the picture shows, per second
    public long BytesPerSecond;    // what the desktop costs to send
    public int TilesLastFrame;     // tiles resent in the last picture
    /// <summary>
    /// Unsigned, so it wraps to 0 after 4,294,967,295 pictures instead of going negative.
    /// </summary>
    public uint FrameId;           // counts up once per picture sent
    public int HostCaptureMs;      // host: grab + tile, per frame
    public int HostEncodeMs;       // host: compression, per frame
    public int HostFps;            // host: frames captured per second
    public int HostInFlight;       // host: still waiting on the viewer's ack
    public int DecodeMs;           // viewer: decompression
    public int VideoFps;           // frames shown per second
    /// <summary>
    /// Readers must treat -1 as not yet measured, not as a zero delay.
    /// </summary>
    public int RttMs = -1;         // round trip time; -1 until measured
    public string VideoInfo = "";  // a description of the video stream, set once it runs
}
