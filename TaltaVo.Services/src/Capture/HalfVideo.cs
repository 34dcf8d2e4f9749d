namespace TaltaVo.Capture;

/// <summary>Tile work for video: the half-size picture brought up to the screen, and tiles copied
/// between frames. Bit i of a mask (least significant first) is tile i, counted row by row; an
/// empty mask means every tile.</summary>
public static class HalfVideo
{
    /// <summary>Doubles the half-size BGRA picture (row stride hw × 4) into the selected tiles of
    /// the w × h frame.</summary>
    public static void Upscale(byte[] half, int hw, int hh, ReadOnlySpan<byte> mask, int tile,
                               byte[] frame, int stride, int w, int h)
    {
        var src = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(half.AsSpan());
        int tx = (w + tile - 1) / tile, count = tx * ((h + tile - 1) / tile);
        for (int i = 0; i < count; i++)
        {
            if (!Selects(mask, i)) continue;
            int x0 = i % tx * tile, y0 = i / tx * tile;
            int x1 = Math.Min(w, x0 + tile), y1 = Math.Min(h, y0 + tile);
            for (int y = y0; y < y1; y++)
            {
                var row = src.Slice(Math.Min(y >> 1, hh - 1) * hw);
                var dst = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(frame.AsSpan(y * stride, w * 4));
                for (int x = x0; x < x1; x++) dst[x] = row[Math.Min(x >> 1, hw - 1)];
            }
        }
    }

    /// <summary>Copies the selected tiles of a w × h BGRA frame from src to dst (same stride).</summary>
    public static void CopyTiles(byte[] src, byte[] dst, int stride, ReadOnlySpan<byte> mask, int tile, int w, int h)
    {
        int tx = (w + tile - 1) / tile, count = tx * ((h + tile - 1) / tile);
        for (int i = 0; i < count; i++)
        {
            if (!Selects(mask, i)) continue;
            int x0 = i % tx * tile, y0 = i / tx * tile;
            int bytes = (Math.Min(w, x0 + tile) - x0) * 4;
            for (int y = y0; y < Math.Min(h, y0 + tile); y++)
                Buffer.BlockCopy(src, y * stride + x0 * 4, dst, y * stride + x0 * 4, bytes);
        }
    }

    /// <summary>Whether the mask selects tile i; bits past the mask's end select nothing.</summary>
    internal static bool Selects(ReadOnlySpan<byte> mask, int i) =>
        mask.IsEmpty || ((i >> 3) < mask.Length && (mask[i >> 3] & (1 << (i & 7))) != 0);
}
