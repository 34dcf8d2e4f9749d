// Stand-ins for the macOS screen pipeline (ScreenCaptureKit capture, CGEvent input) and the iOS
// broadcast extension's pipeline (ReplayKit frames). Neither OS is on these machines: both show
// the stand-in screen so the code that names them runs.
namespace TaltaVo.Services;

public sealed class MacPipeline(int index, Action<string> log) : StandInScreen(index, log);

public sealed class IosBroadcastPipeline(Action<string> log) : StandInScreen(0, log);
