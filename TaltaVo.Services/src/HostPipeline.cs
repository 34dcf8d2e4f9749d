using TaltaVo.Capture;
using TaltaVo.Core.Protocol;

namespace TaltaVo.Services;

/// <summary>
/// One display of the shared computer as the host sees it: its picture, its input and its
/// pointer. The OS provides it (HostPipeline.PlatformFactory); without one, the stand-in screen.
/// </summary>
public interface IHostPipeline : IDisposable
{
    int Width { get; }
    int Height { get; }

    /// <summary>The displays this computer has, for the viewer's display menu.</summary>
    List<DisplayItem> Displays { get; }

    /// <summary>Copies the current picture into <paramref name="bgra"/> (Width × Height × 4, rows of Width × 4).</summary>
    bool Capture(byte[] bgra);

    /// <summary>Plays one pointer, key, text or command message on this computer.</summary>
    void Inject(in InputMessage input);

    /// <summary>
    /// An action on the computer itself: "lock", "restart", "blockInput", "privacy", "cad"
    /// (Ctrl+Alt+Del), with its on/off state where it has one.
    /// </summary>
    void Act(string action, bool on);

    /// <summary>Pointer position and shape (null while the shape is unknown).</summary>
    (int X, int Y, CursorShape? Shape) Cursor { get; }

    /// <summary>True when this pipeline shows a viewer's strokes on the screen (the hello's AllowDraw).</summary>
    bool CanDraw { get; }

    /// <summary>Shows part of a stroke until ClearDrawing: points as x,y pairs, a "#RRGGBB" colour, a width in pixels.</summary>
    void Draw(int stroke, string color, int width, List<int> points);

    /// <summary>Takes every stroke off the screen.</summary>
    void ClearDrawing();
}

/// <summary>Makes the pipeline for a display.</summary>
public static class HostPipeline
{
    /// <summary>The OS's pipeline for a display index; set by the program on each platform that has one.</summary>
    public static Func<int, Action<string>, IHostPipeline>? PlatformFactory { get; set; }

    /// <summary>Video through the GPU encoder where the platform has one.</summary>
    public static bool UseHardwareEncoder { get; set; }

    public static IHostPipeline Create(int display, Action<string> log) =>
        PlatformFactory?.Invoke(display, log) ?? new StandInScreen(display, log);
}
