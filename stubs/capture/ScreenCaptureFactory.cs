// Stands in for the Windows screen capture's display list: this build captures no display itself.
namespace TaltaVo.Capture;

public static class ScreenCaptureFactory
{
    /// <summary>The names of the displays this machine can share; none here.</summary>
    public static List<string> ListDisplays() => [];
}
