using System;
using ZstdSharp;

namespace TaltaVo.Core.Codec;

/// <summary>
/// Lossless per-tile codec for screen sharing: Zstandard over the raw pixel
/// bytes. The underlying compressor and decompressor are not meant for
/// concurrent use — use one instance per encoder/decoder.
/// </summary>
public sealed class TileCodec : IDisposable
{
	/// <summary>
	/// Compression level is fixed per instance; a new TileCodec is needed to change it.
	/// </summary>
	private readonly Compressor _compressor;
	private readonly Decompressor _decompressor;

	/// <summary>
	/// Level 1 favours speed over ratio, suiting per-frame tile work.
	/// </summary>
	public TileCodec(int level = 1)
	{
		_compressor = new Compressor(level);
		_decompressor = new Decompressor();
	}

	/// <summary>zstd worst case for a src of this length (for destination sizing).</summary>
	public int MaxCompressedLength(int srcLength) => Compressor.GetCompressBound(srcLength);

	/// <summary>Compress `src` into `dest`; returns the compressed byte count. dest must be at least MaxCompressedLength(src.Length).</summary>
	public int Encode(ReadOnlySpan<byte> src, Span<byte> dest) => _compressor.Wrap(src, dest);

	/// <summary>Decompress `src` into `dest` (sized to the expected raw tile length); returns raw byte count.</summary>
	public int Decode(ReadOnlySpan<byte> src, Span<byte> dest) => _decompressor.Unwrap(src, dest);

	/// <summary>
	/// Both native contexts are released here; Encode or Decode after Dispose is not valid.
	/// </summary>
	public void Dispose()
	{
		_compressor.Dispose();
		_decompressor.Dispose();
	}
}
