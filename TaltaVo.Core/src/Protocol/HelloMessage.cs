using System.Buffers.Binary;

namespace TaltaVo.Core.Protocol;

/// <summary>
/// The host's first message after the secure handshake (type 1): screen geometry and tile size.
/// 10 bytes: width, height, tile size, 4 reserved.
/// </summary>
public readonly record struct HelloMessage(ushort Width, ushort Height, ushort TileSize)
{
    public const int Size = 10;

    public void Write(Span<byte> dest)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(dest, Width);
        BinaryPrimitives.WriteUInt16LittleEndian(dest[2..], Height);
        BinaryPrimitives.WriteUInt16LittleEndian(dest[4..], TileSize);
        // Reserved bytes are written as zero and ignored on read.
        dest[6..Size].Clear();
    }

    public static HelloMessage Read(ReadOnlySpan<byte> src) => new(
        BinaryPrimitives.ReadUInt16LittleEndian(src),
        BinaryPrimitives.ReadUInt16LittleEndian(src[2..]),
        BinaryPrimitives.ReadUInt16LittleEndian(src[4..]));
}
