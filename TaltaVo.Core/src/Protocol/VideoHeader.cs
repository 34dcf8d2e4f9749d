using System;
using System.Buffers.Binary;

namespace TaltaVo.Core.Protocol;

/// <summary>
/// Video packet header.
///	Codec byte: low 7 bits = codec id; high bit = half-resolution flag.
/// </summary>
/// <param name="FrameId">Frame number within the stream.</param>
/// <param name="Keyframe">True if this frame is independently decodable.</param>
/// <param name="Codec">Codec id (bits 0-6) | half flag (bit 7).</param>
/// <param name="MaskBytes">Length of the changed-tile mask in the payload. 0 = full-frame coding.</param>
public readonly record struct VideoHeader(uint FrameId, bool Keyframe, byte Codec, ushort MaskBytes)
{
	/// <summary>
	/// Bytes 0-3 frame id, 4 keyframe, 5 codec, 6-7 mask length; both Write and Read assume spans
	/// of at least this many bytes.
	/// </summary>
	public const int Size = 8;

	public const byte CodecH264 = 1;
	public const byte CodecH265 = 2;
	/// <summary>Bit 7 of Codec: frame scaled to half resolution.</summary>
	public const byte HalfFlag    = 0x80;

	/// <summary>
	/// Masks off the half flag, so 0x81 reads as H264 at half resolution.
	/// </summary>
	public byte CodecId => (byte)(Codec & 0x7F);
	public bool Half    => (Codec & HalfFlag) != 0;

	public void Write(Span<byte> d)
	{
		BinaryPrimitives.WriteUInt32LittleEndian(d, FrameId);
		// Read treats any nonzero byte as a keyframe, so only 0 and 1 are written.
		d[4] = Keyframe ? (byte)1 : (byte)0;
		d[5] = Codec;
		// Mask length is capped at 65535 bytes by the ushort field.
		BinaryPrimitives.WriteUInt16LittleEndian(d[6..], MaskBytes);
	}

	public static VideoHeader Read(ReadOnlySpan<byte> s) => new(
		BinaryPrimitives.ReadUInt32LittleEndian(s),
		s[4] != 0,
		s[5],
		BinaryPrimitives.ReadUInt16LittleEndian(s[6..]));
}
