/*
 * Holds one screen image at 4 bytes per pixel and updates it tile by tile as frames arrive. The
 * constructor sizes the image and one reusable tile buffer from the hello message. Apply then
 * decodes each tile into that buffer, checks that it fits the screen, pastes or XORs it into
 * Frame, and returns the bounding box it touched. The codec and the tile buffer are shared by
 * every call, so Apply calls must not run at the same time.
 */
using TaltaVo.Core.Codec;
using TaltaVo.Core.Tiles;

namespace TaltaVo.Core.Protocol;

/// <summary>
/// Keeps the latest decoded screen and updates it in place from frames.
/// Delta tiles are XORed onto the existing picture rather than needing a second buffer.
/// </summary>
public sealed class FrameDecoder : IDisposable
{
    public int Width { get; }
    public int Height { get; }
    public int TileSize { get; }
    public int Stride => Width * 4;
    public byte[] Frame { get; }

    private readonly TileCodec _codec = new TileCodec(1);
    private readonly byte[] _tileRaw;

    public FrameDecoder(HelloMessage hello)
    {
        if (hello.Width <= 0 || hello.Height <= 0 || hello.TileSize <= 0)
        {
            throw new InvalidDataException("Invalid screen geometry.");
        }
        Width = hello.Width;
        Height = hello.Height;
        TileSize = hello.TileSize;
        // With checked, a geometry too large for int throws OverflowException instead of
        // allocating a wrapped-around size.
        Frame = new byte[checked(Width * Height * 4)];
        _tileRaw = new byte[checked(TileSize * TileSize * 4)];
    }

    /// <summary>Applies a frame and reports the changed rectangle, if any.</summary>
    public FrameHeader Apply(ReadOnlySpan<byte> payload, out int minX, out int minY, out int maxX, out int maxY)
    {
        var header = FrameHeader.Read(payload);
        var cursor = FrameHeader.Size;
        // A frame with no tiles leaves maxX below minX, which marks an empty change rectangle.
        minX = minY = int.MaxValue;
        maxX = maxY = -1;

        for (var i = 0; i < header.TileCount; i++)
        {
            var tileHeader = TileHeader.Read(payload[cursor..]);
            cursor += TileHeader.Size;
            var compressed = payload.Slice(cursor, (int)tileHeader.CompressedLength);
            cursor += (int)tileHeader.CompressedLength;

            var rawLength = _codec.Decode(compressed, _tileRaw);
            // A decoded length that differs from the announced one means the tile data is corrupt,
            // so the frame is refused.
            if (rawLength != tileHeader.RawBytes)
            {
                throw new InvalidDataException("Tile size mismatch.");
            }

            // Positions are computed as long so that a huge tile index cannot overflow past the
            // bounds test. With TileSize 64 and TileX 3, the tile starts at 192, so on a 200-wide
            // screen its width must be 8 or less.
            var tileLeft = (long)tileHeader.TileX * TileSize;
            var tileTop = (long)tileHeader.TileY * TileSize;
            if (tileHeader.Width > TileSize || tileHeader.Height > TileSize
                || tileLeft + tileHeader.Width > Width
                || tileTop + tileHeader.Height > Height
                || (long)tileHeader.Width * tileHeader.Height * 4 > rawLength)
            {
                // Tiles already applied earlier in this frame stay in Frame when this throws.
                throw new InvalidDataException("Tile outside the screen.");
            }

            var r = new TileRect(tileHeader.TileX, tileHeader.TileY,
                                 tileHeader.TileX * TileSize, tileHeader.TileY * TileSize,
                                 tileHeader.Width, tileHeader.Height);
            if (tileHeader.IsDelta)
            {
                TileGrid.XorTile(_tileRaw.AsSpan(0, rawLength), r, Frame, Stride);
            }
            else
            {
                TileGrid.PasteTile(_tileRaw.AsSpan(0, rawLength), r, Frame, Stride);
            }

            minX = Math.Min(minX, r.X);
            minY = Math.Min(minY, r.Y);
            maxX = Math.Max(maxX, r.X + r.Width);
            maxY = Math.Max(maxY, r.Y + r.Height);
        }
        return header;
    }

    public void Dispose() => _codec.Dispose();
}
