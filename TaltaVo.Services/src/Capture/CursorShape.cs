namespace TaltaVo.Capture;

/// <summary>A pointer image: BGRA pixels, width × height, with its hotspot.</summary>
public sealed class CursorShape(uint id, int w, int h, int hotX, int hotY, byte[] bgra)
{
    public uint Id { get; } = id;
    public int Width { get; } = w;
    public int Height { get; } = h;
    public int HotX { get; } = hotX;
    public int HotY { get; } = hotY;
    public byte[] Bgra { get; } = bgra;
}
