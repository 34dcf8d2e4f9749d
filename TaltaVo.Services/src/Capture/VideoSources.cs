namespace TaltaVo.Capture;

/// <summary>A video decoder that paints each access unit into the viewer's BGRA frame.</summary>
public interface IVideoDecoder : IDisposable
{
    string Info { get; }

    /// <summary>Decodes one access unit and paints the tiles the mask selects (an empty mask:
    /// all). False when no picture came out.</summary>
    bool Decode(ReadOnlySpan<byte> accessUnit, ReadOnlySpan<byte> tileMask, int tile, byte[] frame, int stride);
}

/// <summary>A decoder that publishes its YUV pictures for a GPU surface to draw.</summary>
public interface IYuvSource
{
    /// <summary>False while a GPU surface draws the pictures, so the decoder skips the CPU paint.</summary>
    bool CpuPaint { get; set; }

    /// <summary>The last published picture; read it under <see cref="Gate"/>.</summary>
    YuvFrame? Latest { get; }

    object Gate { get; }
}

/// <summary>A decoder that can hold a picture back and paint it later.</summary>
public interface IDeferredPaint
{
    bool PaintPending { get; }

    void Materialize(byte[] frame, int stride);
}

/// <summary>One decoded picture in 4:2:0 planes. When <see cref="Interleaved"/>, U holds the
/// CbCr pairs and V is unused.</summary>
public sealed class YuvFrame
{
    public int Width, Height;
    public bool Interleaved;
    public byte[] Y = [], U = [], V = [];
    public int YStride, UStride, VStride;
    /// <summary>Raised on every publish, so a reader can tell a new picture from the last one.</summary>
    public long Seq;
}
