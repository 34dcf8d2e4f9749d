// Stands in for the Windows hardware video decoder (Media Foundation H.264/H.265), which is not in
// this build: it never comes up, so a viewer falls back to lossless frames.
namespace TaltaVo.Capture;

public sealed class VideoDecoder : IVideoDecoder, IYuvSource
{
    public VideoDecoder(int w, int h, byte codec) =>
        throw new NotSupportedException("the Windows video decoder is not in this build");

    public static bool SupportsH265 => false;
    public bool PublishForGpu { get; set; }
    public string Info => "";
    public bool CpuPaint { get; set; } = true;
    public YuvFrame? Latest => null;
    public object Gate { get; } = new();
    public bool Decode(ReadOnlySpan<byte> accessUnit, ReadOnlySpan<byte> tileMask, int tile, byte[] frame, int stride) => false;
    public void Dispose() { }
}
