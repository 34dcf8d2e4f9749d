// Stand-in for the operating system's screen, input devices and machine actions, used by the
// host wherever no platform pipeline is set (Linux here; the Windows capture is not on these
// machines). A screen of fixed size that draws its own picture, changing over time, with a mark
// where the last pointer input put it and the strokes viewers drew on it; it records every input
// and action it is given and logs all but pointer moves.
using System.Buffers.Binary;
using System.Globalization;
using TaltaVo.Capture;
using TaltaVo.Core.Protocol;

namespace TaltaVo.Services;

public class StandInScreen : IHostPipeline
{
    public const int ScreenWidth = 1280, ScreenHeight = 720;
    readonly Action<string> _log;
    readonly int _index;
    int _x = ScreenWidth / 2, _y = ScreenHeight / 2;
    // The drawn strokes, one 0xAARRGGBB a pixel (0: none); made at the first stroke.
    uint[]? _ink;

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
        lock (Received)
            if (_ink is { } ink)
                for (int i = 0; i < ink.Length; i++)
                    if (ink[i] != 0) BinaryPrimitives.WriteUInt32LittleEndian(bgra.AsSpan(i * 4), ink[i]);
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
        if (input.Kind != InputKind.MouseMove)
            _log("stand-in screen: " + input.Kind switch
            {
                InputKind.Key => $"key 0x{input.VirtualKey:X2} {(input.Pressed ? "down" : "up")}",
                InputKind.Text => $"text '{(char)input.Unicode}'",
                InputKind.MouseButton => $"button {input.Button} {(input.Pressed ? "down" : "up")}",
                InputKind.MouseWheel => $"wheel {input.WheelV},{input.WheelH}",
                _ => input.Kind.ToString(),
            });
    }

    public bool CanDraw => true;

    /// <summary>Paints each segment of the stroke into the picture, a square brush of the width at every step.</summary>
    public void Draw(int stroke, string color, int width, List<int> points)
    {
        uint argb = 0xFF000000 | (uint.TryParse(color.TrimStart('#'), NumberStyles.HexNumber, null, out var rgb) ? rgb & 0xFFFFFF : 0xFF0000);
        int r = Math.Clamp(width, 1, 32) / 2;
        lock (Received)
        {
            var ink = _ink ??= new uint[ScreenWidth * ScreenHeight];
            for (int i = 0; i + 3 < points.Count; i += 2)
            {
                int x0 = At(i), y0 = At(i + 1), dx = At(i + 2) - x0, dy = At(i + 3) - y0;
                int steps = Math.Max(Math.Max(Math.Abs(dx), Math.Abs(dy)), 1);
                for (int s = 0; s <= steps; s++)
                {
                    int cx = x0 + dx * s / steps, cy = y0 + dy * s / steps;
                    for (int y = Math.Max(cy - r, 0); y <= Math.Min(cy + r, ScreenHeight - 1); y++)
                        for (int x = Math.Max(cx - r, 0); x <= Math.Min(cx + r, ScreenWidth - 1); x++)
                            ink[y * ScreenWidth + x] = argb;
                }
            }
        }
        // Points off the screen are drawn at its edge.
        int At(int k) => Math.Clamp(points[k], 0, k % 2 == 0 ? ScreenWidth - 1 : ScreenHeight - 1);
    }

    public void ClearDrawing()
    {
        lock (Received) _ink = null;
    }

    public void Act(string action, bool on)
    {
        lock (Received) Actions.Add(action + ":" + on);
        _log($"stand-in screen: {action}{(on ? "" : " off")} (not carried out on this machine)");
    }

    public virtual void Dispose() { }
}
