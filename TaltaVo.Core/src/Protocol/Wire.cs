using System.Buffers.Binary;

namespace TaltaVo.Core.Protocol;

/// <summary>
/// The 5-byte message header MessageStream reads back: uint32 little-endian payload length,
/// then the type byte.
/// </summary>
internal static class Wire
{
    public static void WriteHeader(Span<byte> dest, uint length, byte type)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(dest, length);
        dest[4] = type;
    }
}
