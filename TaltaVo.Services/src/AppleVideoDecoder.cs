using System.Runtime.InteropServices;
using TaltaVo.Capture;
using TaltaVo.Core.Protocol;

namespace TaltaVo.Services;

/// Hardware H.264/H.265 decode on Apple OSes. Output is the biplanar video-range
/// pixel format, the range the painters convert from.
public sealed partial class AppleVideoDecoder : IVideoDecoder, IYuvSource, IDeferredPaint
{
    const string CF = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    const string CM = "/System/Library/Frameworks/CoreMedia.framework/CoreMedia";
    const string VT = "/System/Library/Frameworks/VideoToolbox.framework/VideoToolbox";
    const string CV = "/System/Library/Frameworks/CoreVideo.framework/CoreVideo";

    /// kCVPixelFormatType_420YpCbCr8BiPlanarVideoRange.
    const uint Format420v = 0x34323076;

    readonly int _w, _h;
    nint _format, _session;
    readonly bool _hevc;
    GCHandle _self;

    // Back-channel for the callback: where to paint, straight into the view's
    // frame buffer. Kept per decode and cleared after.
    byte[]? _mask;
    int _tile, _stride;
    byte[]? _frame;
    bool _painted;
    long _seq;

    // Parameter-set packets come separately from the one that carries the
    // picture (SPS/PPS/VPS out of band, the VCL NAL carrying the slice). Cache
    // what arrives so a packet that only carries the picture can still start a
    // decoder once the keyframe with the headers has gone by.
    byte[] _sps = [], _pps = [], _vps = [];

    const int KindData = 0, KindSps = 1, KindPps = 2, KindVps = 3, KindSkip = 4;

    // ----- the slice of CoreFoundation / CoreVideo / CoreMedia / VideoToolbox we use -----

    [DllImport(CF)] static extern void CFRelease(nint cf);
    [DllImport(CF)] static extern unsafe nint CFNumberCreate(nint allocator, nint type, void* value);
    [DllImport(CF)] static extern unsafe nint CFDictionaryCreate(nint allocator, nint* keys, nint* values, nint count, nint keyCallbacks, nint valueCallbacks);

    [DllImport(CM)]
    static extern unsafe int CMVideoFormatDescriptionCreateFromH264ParameterSets(
        nint allocator, nuint parameterSetCount, byte** sets, nuint* sizes, int nalHeaderLength,
        out nint formatDescription);

    [DllImport(CM)]
    static extern unsafe int CMVideoFormatDescriptionCreateFromHEVCParameterSets(
        nint allocator, nuint parameterSetCount, byte** sets, nuint* sizes, int nalHeaderLength,
        nint extensions, out nint formatDescription);

    // http://developer.apple.com/documentation/videotoolbox/vtishardwaredecodesupported(_:).
    // Reports whether the device has a fixed-function decoder for the codec.
    [DllImport(VT)] [return: MarshalAs(UnmanagedType.U1)]
    static extern bool VTIsHardwareDecodeSupported(uint codecType);

    [DllImport(CM)]
    static extern int CMBlockBufferCreateWithMemoryBlock(
        nint allocator, nint memoryBlock, nuint blockLength, nint blockAllocator, nint customBlockSource,
        nuint offsetToData, nuint dataLength, uint flags, out nint blockBuffer);

    [DllImport(CM)]
    static extern unsafe int CMBlockBufferReplaceDataBytes(void* source, nint destination, nuint offset, nuint length);

    [DllImport(CM)]
    static extern unsafe int CMSampleBufferCreateReady(
        nint allocator, nint dataBuffer, nint formatDescription, nint numSamples,
        nint numTimingEntries, nint timing, nint numSizeEntries, nuint* sizes, out nint sampleBuffer);

    [DllImport(VT)]
    static extern int VTDecompressionSessionDecodeFrame(
        nint session, nint sampleBuffer, uint flags, nint frameRefCon, out uint infoFlags);

    [DllImport(VT)] static extern int VTDecompressionSessionWaitForAsynchronousFrames(nint session);
    [DllImport(VT)] static extern void VTDecompressionSessionInvalidate(nint session);

    [DllImport(CV)] static extern int CVPixelBufferLockBaseAddress(nint buffer, ulong flags);
    [DllImport(CV)] static extern int CVPixelBufferUnlockBaseAddress(nint buffer, ulong flags);
    [DllImport(CV)] static extern nint CVPixelBufferGetBaseAddressOfPlane(nint buffer, nuint plane);
    [DllImport(CV)] static extern nuint CVPixelBufferGetBytesPerRowOfPlane(nint buffer, nuint plane);
    [DllImport(CV)] static extern nuint CVPixelBufferGetWidth(nint buffer);
    [DllImport(CV)] static extern nuint CVPixelBufferGetHeight(nint buffer);
    [DllImport(CV)] static extern nuint CVPixelBufferGetPlaneCount(nint buffer);

    struct CMTime { public long Value; public int Timescale; public uint Flags; public long Epoch; }

    public static bool Available => OperatingSystem.IsMacOS() || OperatingSystem.IsIOS() || OperatingSystem.IsMacCatalyst();

    public string Info => $"VideoToolbox {(_hevc ? "H.265" : "H.264")} (hardware)";

    // Tri-state; probed once.
    static int _h265 = -1;

    /// Whether this device can decode H.265 in hardware.
    public static bool SupportsH265 {
        get {
            if (_h265 < 0)
            {
                try { _h265 = Available && VTIsHardwareDecodeSupported(0x68766331) ? 1 : 0; }  // 'hvc1'
                catch { _h265 = 0; }
            }
            return _h265 == 1;
        }
    }

    public AppleVideoDecoder(int width, int height, byte codec = VideoHeader.CodecH264)
    {
        if (!Available) throw new PlatformNotSupportedException("VideoToolbox is only on Apple systems.");
        if (codec == VideoHeader.CodecH265 && !SupportsH265)
            throw new PlatformNotSupportedException("no H.265 decoder on this device");
        _w = width; _h = height;
        _hevc = codec == VideoHeader.CodecH265;
        _self = GCHandle.Alloc(this);
    }

    public unsafe bool Decode(ReadOnlySpan<byte> accessUnit, ReadOnlySpan<byte> tileMask, int tile,
                              byte[] frame, int stride)
    {
        // Each entry is an offset just past a start code and the NAL length with trailing zero
        // padding removed, so accessUnit[off] is always the NAL header byte.
        var nals = SplitAnnexB(accessUnit);

        // Pull the parameter sets out; they describe the stream and travel apart
        // from the picture. A packet that only carries the picture still gets
        // decoded with what was cached from an earlier keyframe.
        byte[]? sps = null, pps = null, vps = null;
        int total = 0;
        foreach (var (off, len) in nals)
        {
            // Parameter sets are copied out because the span is not kept past this call; only data
            // NALs count toward the AVCC buffer size.
            int kind = Kind(accessUnit[off]);
            if (kind == KindSps) sps = accessUnit.Slice(off, len).ToArray();
            else if (kind == KindPps) pps = accessUnit.Slice(off, len).ToArray();
            else if (kind == KindVps) vps = accessUnit.Slice(off, len).ToArray();
            else if (kind != KindSkip) total += 4 + len;
        }

        // A session is rebuilt only when a full set of parameter sets arrived (H.265 also needs a
        // VPS) and either differs from the cached one or no session exists yet. Identical headers
        // on every keyframe therefore keep the running session.
        if (sps != null && pps != null && (!_hevc || vps != null) &&
            (!sps.AsSpan().SequenceEqual(_sps) || !pps.AsSpan().SequenceEqual(_pps) ||
             (vps != null && !vps.AsSpan().SequenceEqual(_vps)) || _session == nint.Zero))
        {
            CreateSession(sps, pps, vps);
        }
        // Without a session no format description exists, and a packet holding only parameter sets
        // or skipped NALs has nothing to decode. Both report no picture.
        if (_session == nint.Zero || total == 0) return false;

        // AVCC per NAL: 4-byte length then the NAL.
        var avcc = new byte[total];
        int o = 0;
        foreach (var (off, len) in nals)
        {
            // Only KindData NALs are copied, which matches the sum built above, so o ends equal to
            // total.
            if (Kind(accessUnit[off]) != KindData) continue;     // parameter sets live in the format too
            // Big-endian length: a 300-byte NAL is written as 00 00 01 2C.
            avcc[o] = (byte)(len >> 24); avcc[o + 1] = (byte)(len >> 16);
            avcc[o + 2] = (byte)(len >> 8); avcc[o + 3] = (byte)len;
            accessUnit.Slice(off, len).CopyTo(avcc.AsSpan(o + 4));
            o += 4 + len;
        }

        // Passing no memory block with length total has CoreMedia allocate the storage itself. The
        // avcc bytes are then copied in, so the managed array need not stay pinned past the copy.
        Check(CMBlockBufferCreateWithMemoryBlock(0, 0, (nuint)total, 0, 0, 0, (nuint)total, 1, out nint block), "block buffer");
        try
        {
            fixed (byte* p = avcc) Check(CMBlockBufferReplaceDataBytes(p, block, 0, (nuint)total), "block copy");

            nuint sampleSize = (nuint)total;
            // One sample of total bytes with no timing entries, described by the current format.
            Check(CMSampleBufferCreateReady(0, block, _format, 1, 0, 0, 1, &sampleSize, out nint sample), "sample buffer");
            try
            {
                // The callback paints with these values. They are set before the decode call
                // because the picture is delivered through OnDecoded, not returned.
                _mask = tileMask.ToArray();
                _tile = tile; _frame = frame; _stride = stride; _painted = false;

                Check(VTDecompressionSessionDecodeFrame(_session, sample, 0, 0, out _), "decode");
                // The callback lands the picture in the frame before this returns.
                VTDecompressionSessionWaitForAsynchronousFrames(_session);
                return _painted;
            }
            finally { CFRelease(sample); _frame = null; }
        }
        finally { CFRelease(block); }
    }

    // NAL kinds share their numbering per family, so map each codec's into one set.
    int Kind(byte header) => _hevc
        ? ((header >> 1) & 0x3F) switch { 32 => KindVps, 33 => KindSps, 34 => KindPps, 35 => KindSkip, _ => KindData }
        : (header & 0x1F) switch { 7 => KindSps, 8 => KindPps, 9 => KindSkip, _ => KindData };

    /// What VideoToolbox decodes to. Describes the buffer we will point it at.
    static unsafe nint PixelFormatAttributes()
    {
        try
        {
            // The constant is a CFStringRef global; dereference it.
            var coreVideo = NativeLibrary.Load(CV);
            var cf = NativeLibrary.Load(CF);
            // The export is the address of the global, so one read yields the CFStringRef key
            // itself.
            nint key = Marshal.ReadIntPtr(NativeLibrary.GetExport(
                coreVideo, "kCVPixelBufferPixelFormatTypeKey"));
            nint keyCb = NativeLibrary.GetExport(cf, "kCFTypeDictionaryKeyCallBacks");
            nint valCb = NativeLibrary.GetExport(cf, "kCFTypeDictionaryValueCallBacks");

            int f = (int)Format420v;
            nint num = CFNumberCreate(0, 3 /* kCFNumberSInt32Type */, &f);
            // The dictionary retains key and number through the CFType callbacks, so the local
            // number reference can be released straight away.
            nint dict = CFDictionaryCreate(0, &key, &num, 1, keyCb, valCb);
            CFRelease(num);
            return dict;
        }
        catch { return 0; }
    }

    // ----- output -----

    /// The decoded picture is published here and, when painting on the CPU,
    /// painted into the viewer's frame buffer with the tile mask deciding what
    /// survives.
    [UnmanagedCallersOnly]
    static unsafe void OnDecoded(nint refCon, nint frameRefCon, int status, uint infoFlags, nint imageBuffer,
                                 CMTime pts, CMTime duration)
    {
        // Failed or dropped frames leave _painted false, so Decode reports no picture.
        if (status != 0 || imageBuffer == 0) return;
        try
        {
            // refCon is the GCHandle allocated in the constructor. It stays valid until Dispose
            // frees it.
            var self = GCHandle.FromIntPtr(refCon).Target as AppleVideoDecoder;
            self?.OnPicture(imageBuffer);
        }
        catch { /* never let an exception cross the native boundary */ }
    }

    unsafe void OnPicture(nint buf)
    {
        // Anything other than the biplanar layout is ignored, since both plane 0 (Y) and plane 1
        // (interleaved CbCr) are read.
        if (CVPixelBufferGetPlaneCount(buf) < 2) return;

        CVPixelBufferLockBaseAddress(buf, 1);   // kCVPixelBufferLock_ReadOnly
        try
        {
            byte* yP = (byte*)CVPixelBufferGetBaseAddressOfPlane(buf, 0);
            byte* uvP = (byte*)CVPixelBufferGetBaseAddressOfPlane(buf, 1);
            if (yP == null || uvP == null) return;

            int yRow = (int)CVPixelBufferGetBytesPerRowOfPlane(buf, 0);
            int uvRow = (int)CVPixelBufferGetBytesPerRowOfPlane(buf, 1);

            // The picture is padded to macroblock alignment, so its own size can
            // be larger than the advertised stream size. Paint only what we got.
            int w = Math.Min(_w, (int)CVPixelBufferGetWidth(buf)) & ~1;
            int h = Math.Min(_h, (int)CVPixelBufferGetHeight(buf)) & ~1;

            Publish(yP, yRow, uvP, uvRow, w, h);

            if (CpuPaint && _frame != null)
            {
                // The interleaved plane is passed as U at uvP and V at uvP+1, each with a pixel
                // step of 2.
                YuvPaint.Paint(yP, yRow, 1, uvP, uvRow, 2, uvP + 1, uvRow, 2,
                    0, 0, w, h, _w, _h, _mask!, _tile, _frame, _stride);
                // The frame now holds this picture, so a later Materialize has nothing to do for
                // it.
                LastWasVideo = false;
            }
            else PaintPending = true;

            _painted = true;
        }
        finally { CVPixelBufferUnlockBaseAddress(buf, 1); }
    }

    unsafe void Publish(byte* yP, int yRow, byte* uvP, int uvRow, int w, int h)
    {
        var next = _back;
        // Buffers are reallocated only on a size change; otherwise the back frame is overwritten
        // in place.
        if (next.Width != w || next.Height != h)
        {
            next.Width = w; next.Height = h; next.Interleaved = true;
            next.YStride = w; next.Y = new byte[w * h];
            next.UStride = w; next.U = new byte[w * (h / 2)];
            next.VStride = 0; next.V = [];
        }

        fixed (byte* dy = next.Y)
        fixed (byte* dv = next.U)
        {
            for (int r = 0; r < h; r++)
                Buffer.MemoryCopy(yP + (long)r * yRow, dy + (long)r * w, w, w);
            for (int r = 0; r < h / 2; r++)
                Buffer.MemoryCopy(uvP + (long)r * uvRow, dv + (long)r * w, w, w);
        }

        // The swap and sequence bump happen under Gate so readers of Latest holding the lock never
        // see a half-swapped pair.
        lock (Gate) { var t = _front; _front = next; _back = t; next.Seq = ++_seq; }
        LastWasVideo = true;
        FrameReady?.Invoke();
    }

    public event Action? FrameReady;

    /// Set when a picture was published but not painted; Materialize paints it.
    public bool PaintPending { get; private set; }
    public bool CpuPaint { get; set; } = true;

    YuvFrame _front = new(), _back = new();
    /// <summary>
    /// A width of 0 means nothing has been published yet.
    /// </summary>
    public YuvFrame? Latest => _front.Width > 0 ? _front : null;
    public bool LastWasVideo { get; private set; }
    public object Gate { get; } = new object();

    /// Paints the current picture into the viewer's frame buffer. Used when the
    /// picture was not painted on decode.
    public unsafe void Materialize(byte[] frame, int stride)
    {
        // The flag is cleared before painting, so a paint that finds no picture is not retried.
        if (!PaintPending) return;
        PaintPending = false;
        LastWasVideo = false;

        lock (Gate)
        {
            var f = _front;
            if (f.Width <= 0) return;
            fixed (byte* y = f.Y, v = f.U)
            {
                // A null mask paints the whole picture regardless of tiles.
                YuvPaint.Paint(y, f.YStride, 1, v, f.UStride, 2, v + 1, f.UStride, 2,
                    0, 0, f.Width, f.Height, _w, _h, null!, 64, frame, stride);
            }
        }
    }

    // ----- format description and the decoder session -----

    /// Annex-B start codes split into (offset, length) per NAL.
    static List<(int Off, int Len)> SplitAnnexB(ReadOnlySpan<byte> au)
    {
        var nals = new List<(int, int)>();
        int i = 0, start = -1;
        // Stops 3 bytes from the end, since a start code needs three bytes; four-byte start codes
        // leave a zero that the trim below removes.
        while (i + 2 < au.Length)
        {
            if (au[i] == 0 && au[i + 1] == 0 && au[i + 2] == 1)
            {
                if (start >= 0)
                {
                    // Trailing zeros belong to the next start code or to padding and are cut off;
                    // a NAL made only of zeros is dropped.
                    int end = i; while (end > start && au[end - 1] == 0) end--;
                    if (end > start) nals.Add((start, end - start));
                }
                i += 3; start = i;
            }
            else i++;
        }
        // The last NAL runs to the end of the buffer; a start code at the very end adds nothing.
        if (start >= 0 && start < au.Length) nals.Add((start, au.Length - start));
        return nals;
    }

    static void Check(int status, string what)
    {
        if (status != 0) throw new InvalidOperationException($"VideoToolbox {what} failed ({status})");
    }

    void DestroySession()
    {
        if (_session != 0)
        {
            VTDecompressionSessionInvalidate(_session);
            // The session is invalidated before release so no callback runs once the object is
            // gone.
            CFRelease(_session);
            _session = 0;
        }
        if (_format != 0) { CFRelease(_format); _format = 0; }
    }

    // ----- lifecycle -----

    public void Dispose()
    {
        DestroySession();
        // Freeing the handle last keeps refCon valid until the session is torn down.
        if (_self.IsAllocated) _self.Free();
    }
}
