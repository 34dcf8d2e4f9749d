namespace TaltaVo.Capture;

/// <summary>4:2:0 YUV to BGRA on the CPU, with the coefficients of the GPU surface's shader
/// (BT.601, video range) so both paths give the same colours.</summary>
public static unsafe class YuvPaint
{
    /// <summary>
    /// Paints the region (x, y, w, h) of the picture into the same place of the BGRA frame. Each
    /// plane has a row stride and a step between samples (2 for the interleaved CbCr plane);
    /// chroma is half size both ways. Only the tiles of the frameW × frameH tile grid that the mask
    /// selects are painted; a null or empty mask paints the whole region.
    /// </summary>
    public static void Paint(byte* yP, int yStride, int yStep, byte* uP, int uStride, int uStep,
                             byte* vP, int vStride, int vStep, int x, int y, int w, int h,
                             int frameW, int frameH, byte[] mask, int tile, byte[] frame, int stride)
    {
        int x1 = Math.Min(x + w, frameW), y1 = Math.Min(y + h, frameH);
        fixed (byte* f = frame)
        {
            if (mask is null || mask.Length == 0)
            {
                Rect(yP, yStride, yStep, uP, uStride, uStep, vP, vStride, vStep, x, y, x1, y1, f, stride);
                return;
            }
            int tx = (frameW + tile - 1) / tile, count = tx * ((frameH + tile - 1) / tile);
            for (int i = 0; i < count; i++)
            {
                if (!HalfVideo.Selects(mask, i)) continue;
                int tx0 = i % tx * tile, ty0 = i / tx * tile;
                Rect(yP, yStride, yStep, uP, uStride, uStep, vP, vStride, vStep,
                     Math.Max(x, tx0), Math.Max(y, ty0), Math.Min(x1, tx0 + tile), Math.Min(y1, ty0 + tile), f, stride);
            }
        }
    }

    static void Rect(byte* yP, int yStride, int yStep, byte* uP, int uStride, int uStep,
                     byte* vP, int vStride, int vStep, int x0, int y0, int x1, int y1, byte* f, int stride)
    {
        for (int r = y0; r < y1; r++)
        {
            byte* yr = yP + (long)r * yStride, ur = uP + (long)(r >> 1) * uStride, vr = vP + (long)(r >> 1) * vStride;
            byte* o = f + (long)r * stride + x0 * 4;
            for (int c = x0; c < x1; c++, o += 4)
            {
                int l = 298 * (yr[c * yStep] - 16), d = ur[(c >> 1) * uStep] - 128, e = vr[(c >> 1) * vStep] - 128;
                o[0] = Clip((l + 516 * d + 128) >> 8);
                o[1] = Clip((l - 100 * d - 208 * e + 128) >> 8);
                o[2] = Clip((l + 409 * e + 128) >> 8);
                o[3] = 255;
            }
        }
    }

    static byte Clip(int v) => (byte)Math.Clamp(v, 0, 255);
}
