// Stands in for the VideoToolbox decompression session of the Apple hardware video decoder, which
// is not in this build: the first keyframe throws, and an Apple viewer falls back to lossless frames.
namespace TaltaVo.Services;

public sealed partial class AppleVideoDecoder
{
    void CreateSession(byte[] sps, byte[] pps, byte[]? vps) =>
        throw new PlatformNotSupportedException("the VideoToolbox decoder session is not in this build");
}
