using System.Buffers;
using TaltaVo.Core.Codec;
using TaltaVo.Core.Tiles;

namespace TaltaVo.Core.Protocol;

/// <summary>
/// Host side. Diffs BGRA against the previous frame, zstd's each dirty tile fanned-out across all
/// cores, and packs them into one reusable buffer. Tiles outside a keyframe are also tried as an
/// xor against what was last sent, and the smaller of the two encodings goes out.
///
/// Tile scratch comes out of per-thread Workers, the frame body is a reusable _out buffer, and
/// tile bodies are rented from the shared ArrayPool and returned once packed.
/// </summary>
public sealed class FrameEncoder : IDisposable
{
    readonly TileGrid _grid;
    readonly int _stride, _tileBytes;

    public TileGrid Grid => _grid;

    /// <summary>frameId of the last frame EncodeTiles packed; 0 before the first.</summary>
    public uint LastFrameId => _frameId;
    /// <summary>What was last sent, per pixel: every packed tile is pasted here, and the xor
    /// encoding diffs against it.</summary>
    readonly byte[] _lastSent;

    // One worker per *thread*, not one per tile: codec and scratch scale with the cores rather
    // than with the desktop.
    readonly ThreadLocal<Worker> _worker;
    // Every worker the ThreadLocal creates is listed here, so Dispose reaches all of them.
    readonly List<Worker> _workers = new();
    uint _frameId;
    // zstd level. Set when the encoder is built, not per frame.
    readonly int _zstdLevel;

    readonly List<int> _dirty = new();
    (byte[] Bytes, int Len)[] _parts = Array.Empty<(byte[] Bytes, int Len)>();
    byte[] _out = new byte[4 * 1024 * 1024];

    public FrameEncoder(int width, int height, int tileSize = TileGrid.DefaultTileSize, int zstdLevel = 1)
    {
        _grid = new TileGrid(width, height, tileSize);
        _stride = width * 4;
        _tileBytes = tileSize * tileSize * 4;
        _lastSent = new byte[width * height * 4];
        _zstdLevel = zstdLevel;
        // Each new worker is added under a lock, because Parallel.For may create workers on
        // several threads at once.
        _worker = new ThreadLocal<Worker>(() => { var w = new Worker(_tileBytes, _zstdLevel); lock (_workers) _workers.Add(w); return w; });
    }

    /// <summary>
    /// Invalidating the grid makes the next Diff report every tile and a keyframe.
    /// </summary>
    public void RequestKeyframe() => _grid.Invalidate();

    // Diff against the grid, then encode whatever changed - as a keyframe when Diff says so.
    public (ReadOnlyMemory<byte> Data, int Count, bool Keyframe, long RawBytes) Encode(ReadOnlySpan<byte> bgra, int stride)
    {
        bool keyframe = _grid.Diff(bgra, stride, _dirty);
        return EncodeTiles(bgra, stride, _dirty, keyframe);
    }

    // Sequential diff against the previous frame; call on the capture thread, once per frame.
    public bool Diff(ReadOnlySpan<byte> bgra, int stride, List<int> dirty) =>
        _grid.Diff(bgra, stride, dirty);

    // Compress the given tiles in parallel and pack them into the frame.
    // Returns a span over a buffer reused on the next call.
    //
    // noDelta marks tiles that must go out without the xor encoding.
    public (ReadOnlyMemory<byte> Data, int Count, bool Keyframe, long RawBytes) EncodeTiles(
        ReadOnlySpan<byte> bgra, int stride, IReadOnlyList<int> tiles, bool keyframe,
        Func<int, bool>? noDelta = null)
    {
        int count = tiles.Count;
        // An empty change set produces no frame at all: the data is empty and Keyframe is false
        // even if a keyframe was asked for.
        if (count == 0) return (ReadOnlyMemory<byte>.Empty, 0, false, 0);
        // Both encodes run per tile because the best encoding isn't the same for every
        // tile - motion gets little off xor, while a static UI gets far better off it,
        // and the one that's smaller wins.
        if (_parts.Length < count) _parts = new (byte[], int)[Math.Max(count, _parts.Length * 2)];
        var parts = _parts;
        var grid = _grid;
        var lastStride = _stride;
        unsafe
        {
            long rawTotal = 0;
            fixed (byte* s = &bgra.GetPinnableReference())
            fixed (byte* l = _lastSent)
            {
                var src = s; var last = l;
                Parallel.For(0, count, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
                i =>
                {
                    var w = _worker.Value!;
                    var tr = grid.GetRect(tiles[i]);
                    int rawLen = TileGrid.CopyTile(src, stride, in tr, w.Raw);
                    // rawTotal is shared across the parallel iterations, hence the atomic add.
                    Interlocked.Add(ref rawTotal, rawLen);
                    int sz = w.Codec.Encode(w.Raw.AsSpan(0, rawLen), w.Packed); byte[] best = w.Packed; bool useXor = false;
                    // A keyframe never uses xor, so the viewer can decode it without any earlier
                    // state.
                    if (!keyframe && (noDelta == null || !noDelta(tiles[i])))
                    {
                        // This reads _lastSent for this tile's rect only, and only this iteration
                        // writes that rect, so there is no race with other tiles.
                        TileGrid.CopyTile(last, lastStride, in tr, w.Xor);
                        TileGrid.Xor(w.Raw.AsSpan(0, rawLen), w.Xor.AsSpan(0, rawLen));
                        int sz2 = w.Codec.Encode(w.Xor.AsSpan(0, rawLen), w.PackedXor);
                        if (sz2 < sz) { sz = sz2; best = w.PackedXor; useXor = true; }
                    }
                    // Rent is exact-need: the body goes straight through to _out, then
                    // back to the pool
                    var o = ArrayPool<byte>.Shared.Rent(TileHeader.Size + sz);
                    // The top bit of the raw-length field marks an xor body, so raw lengths must
                    // stay below 2^31. Tile coordinates and sizes are cut to 16 bits.
                    new TileHeader((ushort)tr.TileX, (ushort)tr.TileY, (ushort)tr.Width,
                                   (ushort)tr.Height, (uint)rawLen | (useXor ? TileHeader.DeltaFlag : 0), (uint)sz).Write(o);
                    best.AsSpan(0, sz).CopyTo(o.AsSpan(TileHeader.Size));
                    parts[i] = (o, TileHeader.Size + sz);
                    // Remember what was sent, so the next xor diffs against it.
                    TileGrid.PasteTile(w.Raw.AsSpan(0, rawLen), in tr, last, lastStride);
                });
                long total = 0;
                for (int k = 0; k < count; k++) total += parts[k].Len;
                // The frame body follows a 7-byte frame header, which is written into the first 7
                // bytes of _out once the body is in place.
                EnsureCapacity((int)total + FrameHeader.Size);
                int pos = FrameHeader.Size;
                // Parts are copied in index order, so tiles appear in the frame in the same order
                // as the tiles list, whatever order the parallel loop finished in. Each rented
                // array goes back to the pool here, and its slot is cleared so it can't be
                // returned twice.
                for (int k = 0; k < count; k++) { var p = parts[k]; p.Bytes.AsSpan(0, p.Len).CopyTo(_out.AsSpan(pos)); pos += p.Len; ArrayPool<byte>.Shared.Return(p.Bytes); parts[k] = default; }
                // The id is only advanced for a frame that is actually packed. An empty tile list
                // returns before this and leaves LastFrameId unchanged.
                var id = ++_frameId;
                new FrameHeader(id, keyframe, (ushort)count).Write(_out);
                return (_out.AsMemory(0, (int)total + FrameHeader.Size), count, keyframe, rawTotal);
            }
        }
    }

    // Grows the frame buffer to at least the needed size, at least doubling.
    void EnsureCapacity(int needed)
    {
        if (_out.Length >= needed) return;
        // For example, with a 4 MiB buffer and 5 MiB needed, the buffer grows to 8 MiB. The old
        // contents are not kept, which is fine because the frame is rebuilt from scratch.
        _out = new byte[Math.Max(needed, _out.Length * 2)];
    }

    public void Dispose()
    {
        _worker.Dispose();
        // Disposing the ThreadLocal does not dispose its values, so the codecs are released
        // through this list instead.
        lock (_workers) { foreach (var w in _workers) w.Dispose(); _workers.Clear(); }
    }


    // Everything one encode thread needs: the codec, one raw capture and one xor scratch for
    // whatever tile this thread is working on, and two output buffers for the two encodings.
    sealed class Worker : IDisposable
    {
        public readonly TileCodec Codec;
        public readonly byte[] Raw, Xor, Packed, PackedXor;
        public Worker(int tileBytes, int level)
        {
            Codec = new TileCodec(level);
            Raw = new byte[tileBytes];
            Xor = new byte[tileBytes];
            // Sized to the codec's worst case, so either encoding can go straight in and the
            // caller keeps the better of the two without copying.
            int cap = Codec.MaxCompressedLength(tileBytes);
            Packed = new byte[cap]; PackedXor = new byte[cap];
        }
        public void Dispose() => Codec.Dispose();
    }
}
