// Stand-in for the operating system's screen, input devices and machine actions, used by the
// host wherever no platform pipeline is set (Linux here; the Windows capture is not on these
// machines). A screen of fixed size that draws its own picture, changing over time, with a mark
// where the last pointer input put it; it records every input and action it is given.
using TaltaVo.Capture;
using TaltaVo.Core.Protocol;

namespace TaltaVo.Services;

public class StandInScreen : IHostPipeline
{
    public const int ScreenWidth = 1280, ScreenHeight = 720;
    readonly Action<string> _log;
    readonly int _index;
    int _x = ScreenWidth / 2, _y = ScreenHeight / 2;

    /// <summary>Everything injected, oldest first.</summary>
    public List<InputMessage> Received { get; } = new();
    /// <summary>Every machine action, as "action:on".</summary>
    public List<string> Actions { get; } = new();

    public StandInScreen(int index, Action<string> log)
    {
        _index = index;
        _log = log;
        log($"stand-in screen {ScreenWidth}×{ScreenHeight} (no screen capture on this platform)");
    }

    public int Width => ScreenWidth;
    public int Height => ScreenHeight;

    public List<DisplayItem> Displays =>
        [new DisplayItem { Index = 0, Name = "Stand-in screen", Width = ScreenWidth, Height = ScreenHeight, Primary = true }];

    public (int X, int Y, CursorShape? Shape) Cursor { get { lock (Received) return (_x, _y, null); } }

    /// <summary>A fixed gradient, a square that moves once a second, and the pointer mark.</summary>
    public bool Capture(byte[] bgra)
    {
        int x0, y0;
        lock (Received) (x0, y0) = (_x, _y);
        long second = Environment.TickCount64 / 1000;
        int sq = (int)(second % 16) * 64;
        for (int y = 0; y < ScreenHeight; y++)
        {
            int row = y * ScreenWidth * 4;
            for (int x = 0; x < ScreenWidth; x++)
            {
                int p = row + x * 4;
                bool mark = Math.Abs(x - x0) < 6 && Math.Abs(y - y0) < 6;
                bool square = y >= 300 && y < 364 && x >= sq && x < sq + 64;
                bgra[p] = mark ? (byte)0 : square ? (byte)255 : (byte)(x * 255 / ScreenWidth);
                bgra[p + 1] = mark ? (byte)0 : square ? (byte)200 : (byte)(y * 255 / ScreenHeight);
                bgra[p + 2] = mark ? (byte)255 : square ? (byte)40 : (byte)(96 + _index * 60);
                bgra[p + 3] = 255;
            }
        }
        return true;
    }

    public void Inject(in InputMessage input)
    {
        lock (Received)
        {
            Received.Add(input);
            if (input.Kind is InputKind.MouseMove or InputKind.MouseButton or InputKind.MouseWheel)
                (_x, _y) = (Math.Clamp(input.X, 0, ScreenWidth - 1), Math.Clamp(input.Y, 0, ScreenHeight - 1));
        }
    }

    public void Act(string action, bool on)
    {
        lock (Received) Actions.Add(action + ":" + on);
        _log($"stand-in screen: {action}{(on ? "" : " off")} (not carried out on this machine)");
    }

    public virtual void Dispose() { }
}
