using System.Runtime.InteropServices;
using System.IO.Hashing;

namespace TaltaVo.Core.Tiles;

/// <summary>
/// Splits a Width×Height BGRA frame (4 bytes per pixel) into TileSize squares. Tiles on the right
/// and bottom edges are cut short to fit.
/// </summary>
public sealed unsafe class TileGrid
{
    public const int DefaultTileSize = 64;

    private readonly ulong[] _hashes;
    private readonly ulong[] _scratch;
    private bool _hasPrevious;

    public int Width { get; }
    public int Height { get; }
    public int TileSize { get; }
    public int Columns { get; }
    public int Rows { get; }
    public int TileCount => Columns * Rows;

    public TileGrid(int width, int height, int tileSize = DefaultTileSize)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (tileSize <= 0) throw new ArgumentOutOfRangeException(nameof(tileSize));
        Width = width;
        Height = height;
        TileSize = tileSize;
        // Ceiling division, so a partial tile still gets its own column. For example, 1000 pixels
        // with tiles of 64 gives 16, and the last one is 40 wide.
        Columns = (width + tileSize - 1) / tileSize;
        Rows = (height + tileSize - 1) / tileSize;
        _hashes = new ulong[TileCount];
        _scratch = new ulong[TileCount];
    }

    /// <summary>
    /// Reset the previous-frame state to force the next Diff to return a full
    /// set of dirty tiles.
    /// </summary>
    public void Invalidate() => _hasPrevious = false;

    public TileRect GetRect(int tileIndex)
    {
        var tx = tileIndex % Columns;
        var ty = tileIndex / Columns;
        var x = tx * TileSize;
        var y = ty * TileSize;
        // Clips edge tiles. With Width 100 and TileSize 64, tile column 1 starts at x 64 and is 36
        // wide.
        var w = Math.Min(TileSize, Width - x);
        var h = Math.Min(TileSize, Height - y);
        return new TileRect(tx, ty, x, y, w, h);
    }

    /// <summary>
    /// Compute the set of tile indices that differ from the previous frame.
    /// Returns true if there was no previous frame (every tile is dirty).
    /// </summary>
    public bool Diff(ReadOnlySpan<byte> bgra, int stride, List<int> dirty)
    {
        dirty.Clear();
        bool forceFull = !_hasPrevious;
        // A span cannot be captured by a lambda, so the buffer is pinned and the pointer is shared
        // with the parallel workers instead.
        fixed (byte* pinned = bgra)
        {
            var bp = pinned;
            var cols = Columns;
            var size = TileSize;
            var w = Width;
            var h = Height;
            var scratch = _scratch;
            // Each worker writes only its own row's slots in scratch, so no locking is needed.
            // _hashes is not touched until every tile is hashed.
            Parallel.For(0, Rows, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, ty =>
            {
                var y = ty * size;
                var th = Math.Min(size, h - y);
                for (var tx = 0; tx < cols; tx++)
                {
                    var x = tx * size;
                    var tw = Math.Min(size, w - x);
                    scratch[ty * cols + tx] = HashTile(bp, stride, x, y, tw, th);
                }
            });
        }
        // This serial pass keeps the dirty list in ascending tile order.
        for (var i = 0; i < TileCount; i++)
        {
            var hash = _scratch[i];
            // A forced full pass still stores every hash, so the next call has a baseline to
            // compare against.
            if (forceFull || hash != _hashes[i])
            {
                _hashes[i] = hash;
                dirty.Add(i);
            }
        }
        _hasPrevious = true;
        return forceFull;
    }

    /// <summary>
    /// Only w*4 bytes of each row are read, so padding bytes beyond the pixels in the stride never
    /// change the hash.
    /// </summary>
    private static ulong HashTile(byte* bgra, int stride, int x, int y, int w, int h)
    {
        // Hash each row contiguously, accumulating into one XxHash64 state.
        var hash = new XxHash64();
        var rowBytes = w * 4;
        for (var r = 0; r < h; r++)
        {
            // The offset is computed as long so that large frames cannot overflow int.
            var src = bgra + (long)(y + r) * stride + (long)x * 4;
            hash.Append(new ReadOnlySpan<byte>(src, rowBytes));
        }
        return hash.GetCurrentHashAsUInt64();
    }

    /// <summary>Pack a rectangle's BGRA bytes into a contiguous destination buffer.</summary>
    public static int CopyTile(ReadOnlySpan<byte> bgra, int stride, in TileRect r, Span<byte> dest)
    {
        var rowBytes = r.Width * 4;
        for (var row = 0; row < r.Height; row++)
        {
            var src = (r.Y + row) * stride + r.X * 4;
            bgra.Slice(src, rowBytes).CopyTo(dest.Slice(row * rowBytes, rowBytes));
        }
        // dest must hold Width*4*Height bytes. A full 64×64 tile needs 16384.
        return rowBytes * r.Height;
    }

    /// <summary>Pack a rectangle's BGRA bytes into a contiguous destination buffer using an unsafe byte pointer.</summary>
    public static int CopyTile(byte* bgra, int stride, in TileRect r, Span<byte> dest)
    {
        var rowBytes = r.Width * 4;
        for (var row = 0; row < r.Height; row++)
        {
            var src = (long)(r.Y + row) * stride + r.X * 4;
            new ReadOnlySpan<byte>(bgra + src, rowBytes).CopyTo(dest.Slice(row * rowBytes, rowBytes));
        }
        return rowBytes * r.Height;
    }

    /// <summary>Write a tile image back into a larger frame buffer at the rectangle's offset.</summary>
    public static void PasteTile(ReadOnlySpan<byte> tile, in TileRect r, Span<byte> frame, int stride)
    {
        var rowBytes = r.Width * 4;
        for (var row = 0; row < r.Height; row++)
        {
            var dst = (r.Y + row) * stride + r.X * 4;
            tile.Slice(row * rowBytes, rowBytes).CopyTo(frame.Slice(dst, rowBytes));
        }
    }

    /// <summary>Write a tile image back into a larger frame buffer at the rectangle's offset using an unsafe byte pointer.</summary>
    public static void PasteTile(ReadOnlySpan<byte> tile, in TileRect r, byte* frame, int stride)
    {
        var rowBytes = r.Width * 4;
        for (var row = 0; row < r.Height; row++)
        {
            var dst = (long)(r.Y + row) * stride + r.X * 4;
            tile.Slice(row * rowBytes, rowBytes).CopyTo(new Span<byte>(frame + dst, rowBytes));
        }
    }

    /// <summary>XOR a packed tile delta into a larger frame buffer at the rectangle's offset.</summary>
    public static void XorTile(ReadOnlySpan<byte> delta, in TileRect r, Span<byte> frame, int stride)
    {
        var rowBytes = r.Width * 4;
        for (var row = 0; row < r.Height; row++)
        {
            var dst = (r.Y + row) * stride + r.X * 4;
            var f = frame.Slice(dst, rowBytes);
            // XOR is its own inverse, so applying the same delta twice restores the frame.
            Xor(delta.Slice(row * rowBytes, rowBytes), f);
        }
    }

    /// <summary>XOR src into dst, length = min of both. Full 8-byte blocks are XORed as 64-bit words.</summary>
    public static void Xor(ReadOnlySpan<byte> src, Span<byte> dst)
    {
        var total = Math.Min(src.Length, dst.Length);
        var i = 0;
        fixed (byte* sp = &MemoryMarshal.GetReference(src))
        fixed (byte* dp = &MemoryMarshal.GetReference(dst))
        {
            const int Step = 8;
            for (; i + Step <= total; i += Step)
            {
                *(ulong*)(dp + i) ^= *(ulong*)(sp + i);
            }
            // Handles the bytes left after the 8-byte blocks. A length of 13 gives one word plus 5
            // single bytes.
            for (; i < total; i++) dp[i] = (byte)(dp[i] ^ sp[i]);
        }
    }
}
