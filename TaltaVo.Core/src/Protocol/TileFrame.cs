using System.Buffers.Binary;

namespace TaltaVo.Core.Protocol;

/// <summary>One tile record inside a video frame: geometry plus payload sizes. 16 bytes.</summary>
public readonly record struct TileHeader(ushort TileX, ushort TileY, ushort Width, ushort Height,
                                         uint RawLength, uint CompressedLength)
{
    public const int Size = 16;

    /// <summary>Top bit of RawLength: set when the tile's payload is a delta rather than a keyframe.</summary>
    public const uint DeltaFlag = 0x8000_0000;

    /// <summary>True if RawLength's top bit is set, i.e. this tile's payload is a delta rather than a keyframe.</summary>
    public bool IsDelta => (RawLength & DeltaFlag) != 0;

    /// <summary>The payload's decompressed length, with the <see cref="DeltaFlag"/> bit masked off.</summary>
    public int RawBytes => (int)(RawLength & ~DeltaFlag);

    public void Write(Span<byte> dest)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(dest, TileX);
        BinaryPrimitives.WriteUInt16LittleEndian(dest[2..], TileY);
        BinaryPrimitives.WriteUInt16LittleEndian(dest[4..], Width);
        BinaryPrimitives.WriteUInt16LittleEndian(dest[6..], Height);
        // Written as given, so a delta tile must already carry DeltaFlag in RawLength.
        BinaryPrimitives.WriteUInt32LittleEndian(dest[8..], RawLength);
        BinaryPrimitives.WriteUInt32LittleEndian(dest[12..], CompressedLength);
    }

    /// <summary>
    /// src must hold at least Size bytes; the last read throws otherwise.
    /// </summary>
    public static TileHeader Read(ReadOnlySpan<byte> src) => new(
        BinaryPrimitives.ReadUInt16LittleEndian(src),
        BinaryPrimitives.ReadUInt16LittleEndian(src[2..]),
        BinaryPrimitives.ReadUInt16LittleEndian(src[4..]),
        BinaryPrimitives.ReadUInt16LittleEndian(src[6..]),
        BinaryPrimitives.ReadUInt32LittleEndian(src[8..]),
        BinaryPrimitives.ReadUInt32LittleEndian(src[12..]));
}

/// <summary>One video frame's header. 7 bytes.</summary>
public readonly record struct FrameHeader(uint FrameId, bool Keyframe, ushort TileCount)
{
    /// <summary>
    /// 4 + 1 + 2 bytes, not padded to an aligned size.
    /// </summary>
    public const int Size = 7;

    public void Write(Span<byte> dest)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(dest, FrameId);
        // Read treats any nonzero byte as true, so only 0 and 1 are ever written.
        dest[4] = (byte)(Keyframe ? 1 : 0);
        BinaryPrimitives.WriteUInt16LittleEndian(dest[5..], TileCount);
    }

    public static FrameHeader Read(ReadOnlySpan<byte> src) => new(
        BinaryPrimitives.ReadUInt32LittleEndian(src),
        src[4] != 0,
        BinaryPrimitives.ReadUInt16LittleEndian(src[5..]));
}

/// <summary>Latency probe + per-frame diagnostics. 12 bytes.</summary>
/// <param name="PingToken">Token used to measure round-trip latency.</param>
/// <param name="CaptureMs">Capture time, in milliseconds.</param>
/// <param name="EncodeMs">Encode time, in milliseconds.</param>
/// <param name="HostFps">Frames per second on the host side.</param>
/// <param name="InFlight">Frames sent but not yet acknowledged.</param>
public readonly record struct StatsMessage(uint PingToken, ushort CaptureMs, ushort EncodeMs,
                                           ushort HostFps, ushort InFlight)
{
    /// <summary>
    /// 4-byte token followed by four 2-byte fields.
    /// </summary>
    public const int Size = 12;

    public void Write(Span<byte> d)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(d, PingToken);
        BinaryPrimitives.WriteUInt16LittleEndian(d[4..], CaptureMs);
        BinaryPrimitives.WriteUInt16LittleEndian(d[6..], EncodeMs);
        BinaryPrimitives.WriteUInt16LittleEndian(d[8..], HostFps);
        BinaryPrimitives.WriteUInt16LittleEndian(d[10..], InFlight);
    }

    public static StatsMessage Read(ReadOnlySpan<byte> s) => new(
        BinaryPrimitives.ReadUInt32LittleEndian(s),
        BinaryPrimitives.ReadUInt16LittleEndian(s[4..]),
        BinaryPrimitives.ReadUInt16LittleEndian(s[6..]),
        BinaryPrimitives.ReadUInt16LittleEndian(s[8..]),
        BinaryPrimitives.ReadUInt16LittleEndian(s[10..]));
}

/// <summary>Cursor state+shape: a 21-byte header followed by the cursor's BGRA pixels (Width × Height × 4 bytes).</summary>
/// <param name="ShapeId">Identity of the cursor shape.</param>
/// <param name="HotspotX">Horizontal pixel offset of the cursor's click point from the bitmap's top-left.</param>
/// <param name="HotspotY">Vertical pixel offset of the cursor's click point from the bitmap's top-left.</param>
public readonly record struct CursorMessage(bool Visible, int X, int Y, uint ShapeId, ushort Width,
                                            ushort Height, ushort HotspotX, ushort HotspotY)
{
    public const int HeaderSize = 21;

    /// <summary>
    /// Total bytes Write fills: a 32×32 cursor takes 21 + 4096 = 4117.
    /// </summary>
    public int Size => HeaderSize + Width * Height * 4;

    public void Write(Span<byte> d, ReadOnlySpan<byte> bgra)
    {
        // Offsets 0, 1, 5, 9, 13, 15, 17, 19 pack the fields with no padding, adding up to
        // HeaderSize; X and Y are signed, unlike the other fields.
        d[0] = (byte)(Visible ? 1 : 0);
        BinaryPrimitives.WriteInt32LittleEndian(d[1..], X);
        BinaryPrimitives.WriteInt32LittleEndian(d[5..], Y);
        BinaryPrimitives.WriteUInt32LittleEndian(d[9..], ShapeId);
        BinaryPrimitives.WriteUInt16LittleEndian(d[13..], Width);
        BinaryPrimitives.WriteUInt16LittleEndian(d[15..], Height);
        BinaryPrimitives.WriteUInt16LittleEndian(d[17..], HotspotX);
        BinaryPrimitives.WriteUInt16LittleEndian(d[19..], HotspotY);
        // Only width is tested, so a nonzero width with zero height copies nothing; bgra must hold
        // at least Width × Height × 4 bytes and d at least Size, or the slice throws.
        if (Width > 0) bgra[..(Width * Height * 4)].CopyTo(d[HeaderSize..]);
    }

    public static CursorMessage Read(ReadOnlySpan<byte> s, out ReadOnlySpan<byte> bgra)
    {
        var c = new CursorMessage(
            s[0] != 0,
            BinaryPrimitives.ReadInt32LittleEndian(s[1..]),
            BinaryPrimitives.ReadInt32LittleEndian(s[5..]),
            BinaryPrimitives.ReadUInt32LittleEndian(s[9..]),
            BinaryPrimitives.ReadUInt16LittleEndian(s[13..]),
            BinaryPrimitives.ReadUInt16LittleEndian(s[15..]),
            BinaryPrimitives.ReadUInt16LittleEndian(s[17..]),
            BinaryPrimitives.ReadUInt16LittleEndian(s[19..]));
        // Computed in int from two ushorts, so the largest cursor (65535 × 65535 × 4) overflows
        // and goes negative, which the check below treats as no pixels.
        var pixels = c.Width * c.Height * 4;
        // A short or truncated buffer, or a zero width or height, yields an empty pixel span
        // rather than throwing, so callers must check bgra's length. With 32×32 the header needs
        // 21 + 4096 = 4117 bytes.
        bgra = pixels > 0 && s.Length >= HeaderSize + pixels ? s.Slice(HeaderSize, pixels) : ReadOnlySpan<byte>.Empty;
        return c;
    }
}
