// Stands in for the native capture/encode engine's description line, logged at start.
namespace TaltaVo.Capture.Native;

public static class Engine
{
    public static string Detail => "native engine: none in this build (" + System.Runtime.InteropServices.RuntimeInformation.OSDescription + ")";
}
