/*
 * Runs the host side of a browser session handshake. HostAsync reads the viewer's fixed-size hello
 * and answers with a fresh P-256 point, the certificate and an RSA signature. It then checks the
 * viewer's ECDSA proof and derives one AES-GCM key per direction, and wraps the transport in
 * WebSecureStream. Both sides keep a sequence counter per direction that starts at zero, so
 * records must be read in the order they were written. ReadExactAsync is shared by the handshake
 * and by the record reader.
 */
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TaltaVo.Services;

/// <summary>Server side of zlw1-ws/1. One exchange:
///   viewer: ZLW1 | 1 byte | client_point(65) | client_id_pub(65) | 32 bytes (167 in all)
///   host:   server_point(65) | cert_len:u16 | cert | sig_len:u16 | sig
///   viewer: sig2_len:u16 | sig2
/// keys = HKDF(ECDH secret, salt = SHA256(hello || serverHello), info = direction label).
/// sig is the device key's signature over the hello, the server point
/// and the certificate, so the browser can check it is talking to the
/// holder of that key. sig2 is the browser's ECDSA signature over both
/// hellos with client_id_pub, whose hash is returned as its fingerprint.</summary>
public static class WebSessionCrypto
{
	public static readonly byte[] Magic = "ZLW1"u8.ToArray();
	/// <summary>
	/// 4 magic + 1 + 65 + 65 + 32 = 167.
	/// </summary>
	public const int HelloSize = 167;
	private const int PointSize = 65;

	/// <summary>
	/// The caller has already read the first byte from the transport and passes it in, so only the
	/// remaining 166 bytes are read here.
	/// </summary>
	public static async Task<(Stream Stream, string DeviceFingerprint, string ClientFingerprint)> HostAsync(
		Stream transport, byte first, X509Certificate2 cert, CancellationToken ct)
	{
		var hello = new byte[HelloSize];
		hello[0] = first;
		await ReadExactAsync(transport, hello.AsMemory(1), ct).ConfigureAwait(false);
		// The magic is checked only after all 167 bytes arrive, so a peer that sends fewer bytes
		// ends in EndOfStreamException instead.
		if (!hello.AsSpan(0, 4).SequenceEqual(Magic))
			throw new IOException("Not a TaltaVo browser session.");
		// Byte 4 and the trailing 32 bytes are never parsed on their own. They still bind the
		// session because the whole hello is hashed into both transcripts and the salt.
		var browserPoint = hello.AsSpan(5, PointSize).ToArray();
		var browserId = hello.AsSpan(70, PointSize).ToArray();

		using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
		var serverPoint = Point(ecdh.ExportParameters(false).Q);
		var certDer = cert.RawData;
		// Only an RSA private key is accepted, and this check runs before anything is sent to the
		// peer.
		using var rsa = cert.GetRSAPrivateKey() ?? throw new IOException("This device's key can't sign.");
		// The "ZLW1-host" and "ZLW1-viewer" labels keep the two transcripts distinct even though
		// both cover the hello.
		var transcript = SHA256.HashData(Concat("ZLW1-host"u8.ToArray(), hello, serverPoint, certDer));
		var sig = rsa.SignHash(transcript, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		// These exact bytes feed the browser transcript and the salt, so any change to this layout
		// changes the keys on both sides.
		var serverHello = Concat(serverPoint, U16(certDer.Length), certDer, U16(sig.Length), sig);
		await transport.WriteAsync(serverHello, ct).ConfigureAwait(false);
		await transport.FlushAsync(ct).ConfigureAwait(false);

		var lenBuf = new byte[2];
		await ReadExactAsync(transport, lenBuf, ct).ConfigureAwait(false);
		var sigLength = BinaryPrimitives.ReadUInt16LittleEndian(lenBuf);
		// This bounds the allocation. A P-256 signature in P1363 form is 64 bytes, and any other
		// length in range simply fails verification.
		if (sigLength < 32 || sigLength > 256) throw new IOException("Bad browser signature.");
		var browserSig = new byte[sigLength];
		await ReadExactAsync(transport, browserSig, ct).ConfigureAwait(false);
		// ToEcPoint throws IOException unless the key is a 65-byte uncompressed point.
		using (var browserIdKey = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = ToEcPoint(browserId) }))
		{
			var browserTranscript = SHA256.HashData(Concat("ZLW1-viewer"u8.ToArray(), hello, serverHello));
			if (!browserIdKey.VerifyHash(browserTranscript, browserSig, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
				throw new IOException("The browser could not prove its key.");
		}
		using var clientKey = ECDiffieHellman.Create(new ECParameters
			{ Curve = ECCurve.NamedCurves.nistP256, Q = ToEcPoint(browserPoint) });
		var shared = ecdh.DeriveRawSecretAgreement(clientKey.PublicKey);
		// The salt ties the keys to this exact exchange. The host reads with the "c2s" key and
		// writes with the "s2c" key, so the viewer must use them the other way round.
		var salt = SHA256.HashData(Concat(hello, serverHello));
		var readKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, salt, "zlw1 c2s"u8.ToArray());
		var writeKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, salt, "zlw1 s2c"u8.ToArray());
		// The derived keys are zeroed later, by the WebSecureStream constructor.
		CryptographicOperations.ZeroMemory(shared);
		return (new WebSecureStream(transport, readKey, writeKey),
			SessionCrypto.Fingerprint(cert),
			Convert.ToHexString(SHA256.HashData(browserId)));
	}

	/// <summary>
	/// Splits at the first ":k:". For example, proof "abc:k:" plus 64 hex digits gives nonce +
	/// "|k:" + key, proof "abc" and that key. With no marker, the inputs come back unchanged. A
	/// malformed key drops the proof, and an empty part before the marker gives a null proof.
	/// </summary>
	public static (string Nonce, string? Proof, string? KeyFingerprint) UnbindProof(string nonce, string? proof)
	{
		if (proof == null) return (nonce, proof, null);
		var at = proof.IndexOf(":k:", StringComparison.Ordinal);
		if (at < 0) return (nonce, proof, null);
		var key = proof[(at + 3)..];
		if (key.Length != 64 || !key.All(Uri.IsHexDigit)) return (nonce, null, null);
		var rest = proof[..at];
		return (nonce + "|k:" + key, rest.Length > 0 ? rest : null, key);
	}

	private static ECPoint ToEcPoint(byte[] raw)
	{
		// An uncompressed point is 0x04, then X and then Y, at 32 bytes each.
		if (raw.Length != PointSize || raw[0] != 4) throw new IOException("Bad browser key.");
		return new ECPoint
		{
			X = raw[1..33],
			Y = raw[33..]
		};
	}

	private static byte[] Point(ECPoint q)
	{
		var p = new byte[PointSize];
		p[0] = 4;
		// Right-aligns each coordinate in its 32-byte slot. A 31-byte X lands at offset 2 and
		// leaves byte 1 zero.
		q.X.CopyTo(p, 33 - q.X.Length);
		q.Y.CopyTo(p, PointSize - q.Y.Length);
		return p;
	}

	private static byte[] U16(int v)
	{
		var b = new byte[2];
		BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)v);
		return b;
	}

	private static byte[] Concat(params byte[][] parts)
	{
		var b = new byte[parts.Sum(p => p.Length)];
		int o = 0;
		foreach (var p in parts) { p.CopyTo(b, o); o += p.Length; }
		return b;
	}

	/// <summary>
	/// ReadAsync may return fewer bytes than asked, so this loops until the buffer is full. A
	/// zero-byte read means the peer closed.
	/// </summary>
	internal static async Task ReadExactAsync(Stream s, Memory<byte> buf, CancellationToken ct)
	{
		int read = 0;
		while (read < buf.Length)
		{
			var n = await s.ReadAsync(buf[read..], ct).ConfigureAwait(false);
			if (n <= 0) throw new EndOfStreamException("Peer disconnected.");
			read += n;
		}
	}
}

/// <summary>Encrypted framing over the transport: u32 length + AES-GCM
/// record with a sequence number as the nonce. Replays and reordering
/// fail the tag; so does anything a middlebox does to the bytes.</summary>
public sealed class WebSecureStream : Stream
{
	/// <summary>
	/// Plaintext bytes per record. On the wire a record length is at most 65552, counting the
	/// 16-byte tag.
	/// </summary>
	private const int MaxRecord = 64 * 1024;
	private readonly Stream _inner;
	private readonly AesGcm _read;
	private readonly AesGcm _write;
	private ulong _readSeq, _writeSeq;
	/// <summary>
	/// _plain holds one decrypted record; the bytes from _plainPos up to _plainLen are not yet
	/// returned.
	/// </summary>
	private int _plainPos, _plainLen;
	private byte[] _plain = Array.Empty<byte>();
	private readonly byte[] _hdr = new byte[4];
	private readonly SemaphoreSlim _writeLock = new(1, 1);

	public WebSecureStream(Stream inner, byte[] readKey, byte[] writeKey)
	{
		_inner = inner;
		_read = new AesGcm(readKey, 16);
		_write = new AesGcm(writeKey, 16);
		CryptographicOperations.ZeroMemory(readKey);
		CryptographicOperations.ZeroMemory(writeKey);
	}

	/// <summary>
	/// The nonce is four zero bytes followed by the big-endian sequence number, so sequence 1 ends
	/// in 01.
	/// </summary>
	private static byte[] Nonce(ulong seq)
	{
		var n = new byte[12];
		BinaryPrimitives.WriteUInt64BigEndian(n.AsSpan(4), seq);
		return n;
	}

	public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
	{
		// At most 64 records are read per call, and if all of them are empty the call throws.
		int empty = 0;
		while (_plainPos >= _plainLen)
		{
			if (++empty > 64) throw new IOException("Too many empty browser session records.");
			await WebSessionCrypto.ReadExactAsync(_inner, _hdr, ct).ConfigureAwait(false);
			var len = (int)BinaryPrimitives.ReadUInt32LittleEndian(_hdr);
			// The length counts ciphertext plus the 16-byte tag, so anything under 16 cannot hold
			// a tag.
			if (len < 16 || len > MaxRecord + 16) throw new IOException("Bad encrypted record.");
			var rec = new byte[len];
			await WebSessionCrypto.ReadExactAsync(_inner, rec, ct).ConfigureAwait(false);
			int pn = len - 16;
			// The buffer only grows, to at least 4096 bytes, and is reused for later records.
			if (_plain.Length < pn) _plain = new byte[Math.Max(pn, 4096)];
			try
			{
				_read.Decrypt(Nonce(_readSeq++), rec.AsSpan(0, pn), rec.AsSpan(pn, 16), _plain.AsSpan(0, pn));
			}
			catch (CryptographicException)
			{
				throw new IOException("A browser session record failed its integrity check.");
			}
			_plainPos = 0;
			_plainLen = pn;
		}
		// Returns bytes from the current record only, so a result can be shorter than the request.
		var n = Math.Min(buffer.Length, _plainLen - _plainPos);
		_plain.AsSpan(_plainPos, n).CopyTo(buffer.Span);
		_plainPos += n;
		return n;
	}

	public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
	{
		// Empty writes send nothing, so this side never produces empty records.
		if (buffer.Length == 0) return;
		// Serializes writers so records don't interleave and each sequence number is used once.
		await _writeLock.WaitAsync(ct).ConfigureAwait(false);
		try
		{
			int off = 0;
			while (off < buffer.Length)
			{
				// 150000 bytes go out as 65536, 65536 and 18928.
				var n = Math.Min(MaxRecord, buffer.Length - off);
				var rec = new byte[4 + n + 16];
				BinaryPrimitives.WriteUInt32LittleEndian(rec, (uint)(n + 16));
				_write.Encrypt(Nonce(_writeSeq++), buffer.Span.Slice(off, n), rec.AsSpan(4, n), rec.AsSpan(4 + n, 16));
				// Nothing is flushed here; FlushAsync forwards to the inner stream.
				await _inner.WriteAsync(rec, ct).ConfigureAwait(false);
				off += n;
			}
		}
		finally { _writeLock.Release(); }
	}

	/// <summary>
	/// The synchronous overloads block on the async paths.
	/// </summary>
	public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
	public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
	public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) => ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();
	public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) => WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();
	public override Task FlushAsync(CancellationToken ct) => _inner.FlushAsync(ct);
	public override void Flush() => _inner.Flush();
	public override bool CanRead => true;
	public override bool CanWrite => true;
	public override bool CanSeek => false;
	public override long Length => throw new NotSupportedException();
	public override long Position
	{
		get => throw new NotSupportedException();
		set => throw new NotSupportedException();
	}
	public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
	public override void SetLength(long value) => throw new NotSupportedException();
	protected override void Dispose(bool disposing)
	{
		// Disposing this stream also disposes the transport it wraps.
		if (disposing) { _inner.Dispose(); _read.Dispose(); _write.Dispose(); _writeLock.Dispose(); }
		base.Dispose(disposing);
	}
}
