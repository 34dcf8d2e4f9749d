// Stands in for the VideoToolbox compression session of the Apple hardware video encoder, which is
// not in this build: Open throws, so AppleVideoEncoder.Create returns null and the host shares lossless.
namespace TaltaVo.Services.Mac;

sealed partial class AppleVideoEncoder
{
    void Open(int kbps) =>
        throw new PlatformNotSupportedException("the VideoToolbox encoder session is not in this build");
}
