using TaltaVo.Services;

namespace TaltaVo.App
{
    /// <summary>
    /// Snapshot of the host's live state: service mode, relay state, online devices,
    /// connected viewers, frame rates, link bandwidth, capture/encode timings,
    /// throughput, tile count and round-trip time.
    /// </summary>
    public sealed record HostStatus(
        bool ServiceMode,
        RelayState Relay,
        int DevicesOnline,
        int Viewers,
        int Fps,
        int VideoFps,
        int LinkKbps,
        int CaptureMs,
        int EncodeMs,
        long Bps,
        int Tiles,
        int RttMs);
}
