using System.Runtime.InteropServices;
using TaltaVo.Core.Protocol;

namespace TaltaVo.Services.Mac;

// The Mac's and iPhone's own hardware (VideoToolbox) H.264 / H.265 encoder,
// called directly, without FFmpeg.
//
// Two ways in: Encode takes BGRA pixels and copies them into a CVPixelBuffer;
// EncodePixelBuffer takes a CVPixelBuffer the screen capture already holds, so
// the pixels are not copied at all. Per-frame CPU cost is the bitstream copy out.
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
[System.Runtime.Versioning.SupportedOSPlatform("ios")]
sealed partial class AppleVideoEncoder : IDisposable
{
    const string CF =
        "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    const string CM =
        "/System/Library/Frameworks/CoreMedia.framework/CoreMedia";
    const string VT =
        "/System/Library/Frameworks/VideoToolbox.framework/VideoToolbox";
    const string CV =
        "/System/Library/Frameworks/CoreVideo.framework/CoreVideo";

    [DllImport(VT)] static extern int VTSessionSetProperty(nint session, nint key, nint value);
    [DllImport(VT)] static extern int VTCompressionSessionPrepareToEncodeFrames(nint session);
    [DllImport(VT)] static extern unsafe int VTCompressionSessionEncodeFrame(nint session,
        nint imageBuffer, CMTime pts, CMTime duration, nint frameProps, nint frameRefCon, uint* infoFlags);
    [DllImport(VT)] static extern int VTCompressionSessionCompleteFrames(nint session, CMTime until);
    [DllImport(VT)] static extern void VTCompressionSessionInvalidate(nint session);

    [DllImport(CV)] static extern unsafe int CVPixelBufferCreate(nint allocator, nint width, nint height,
        uint format, nint attrs, nint* buffer);
    [DllImport(CV)] static extern int CVPixelBufferLockBaseAddress(nint buffer, ulong flags);
    [DllImport(CV)] static extern int CVPixelBufferUnlockBaseAddress(nint buffer, ulong flags);
    [DllImport(CV)] static extern nint CVPixelBufferGetBaseAddress(nint buffer);
    [DllImport(CV)] static extern nint CVPixelBufferGetBytesPerRow(nint buffer);

    [DllImport(CM)] static extern nint CMSampleBufferGetSampleAttachmentsArray(nint sample, byte create);
    [DllImport(CM)] static extern nint CMSampleBufferGetFormatDescription(nint sample);
    [DllImport(CM)] static extern nint CMSampleBufferGetDataBuffer(nint sample);
    [DllImport(CM)] static extern nuint CMBlockBufferGetDataLength(nint block);
    [DllImport(CM)] static extern unsafe int CMBlockBufferCopyDataBytes(nint block, nuint offset, nuint length, byte* dest);
    [DllImport(CM)] static unsafe extern int CMVideoFormatDescriptionGetH264ParameterSetAtIndex(
        nint fmt, nuint index, byte** set, nuint* size, nuint* count, int* nalHeaderLength);
    [DllImport(CM)] static unsafe extern int CMVideoFormatDescriptionGetHEVCParameterSetAtIndex(
        nint fmt, nuint index, byte** set, nuint* size, nuint* count, int* nalHeaderLength);

    [DllImport(CF)] static extern void CFRelease(nint cf);
    [DllImport(CF)] static unsafe extern nint CFNumberCreate(nint allocator, nint type, void* value);
    [DllImport(CF)] static unsafe extern nint CFDictionaryCreate(nint allocator,
        nint* keys, nint* values, nint count, nint keyCallbacks, nint valueCallbacks);
    [DllImport(CF)] static extern byte CFDictionaryContainsKey(nint dict, nint key);
    [DllImport(CF)] static extern nint CFArrayGetCount(nint array);
    [DllImport(CF)] static extern nint CFArrayGetValueAtIndex(nint array, nint index);

    struct CMTime
    {
        public long Value;
        public int Timescale;
        public uint Flags;
        public long Epoch;
    }

    static readonly byte[] StartCode = [0, 0, 0, 1];

    readonly int _w, _h;
    nint _session;                 // VTCompressionSessionRef
    nint _pixels;                  // CVPixelBufferRef that Encode copies into
    GCHandle _self;                // pins this object for the C callback
    int _kbps;
    long _frameNo;

    // Filled in by the VideoToolbox callback, on its thread, during the
    // synchronous CompleteFrames call.
    byte[] _out;
    bool _outKey;

    public string Info => _hevc ? "VideoToolbox H.265 Main (hardware)" : "VideoToolbox H.264 " + Profile + " (hardware)";
    public byte Codec => _hevc ? VideoHeader.CodecH265 : VideoHeader.CodecH264;
    public string Profile { get; private set; } = "High";
    readonly bool _hevc;
    AppleVideoEncoder(int w, int h, bool hevc) { _w = w; _h = h; _hevc = hevc; }

    public static AppleVideoEncoder Create(int w, int h, int kbps, Action<string> log,
        byte codec = VideoHeader.CodecH264)
    {
        var e = new AppleVideoEncoder(w, h, codec == VideoHeader.CodecH265);
        try { e.Open(kbps); log?.Invoke($"video: {e.Info} · {w}×{h} · {kbps} kbps"); return e; }
        catch (Exception x)
        {
            // A failed open returns null rather than throwing, so the caller can fall back to
            // H.264 or to lossless.
            log?.Invoke(codec == VideoHeader.CodecH265 ? "H.265 unavailable here, staying on H.264: " + x.Message : "video unavailable, lossless only: " + x.Message);
            // Disposing here releases whatever Open had created before it failed.
            e.Dispose();
            return null;
        }
    }

    // kCFBoolean* and the session property keys are exported globals; their
    // values are read at run time, never compiled in.
    static nint Sym(nint lib, string name) =>
        Marshal.ReadIntPtr(NativeLibrary.GetExport(lib, name));

    /// <summary>
    /// The key is a CFString exported by VideoToolbox, read at run time for each set.
    /// </summary>
    void Set(string key, nint value) => VTSessionSetProperty(_session, Sym(_vt, key), value);

    unsafe void SetInt(string key, int v)
    {
        // CFNumberCreate copies the value out of the local, so the number can be released once the
        // property is set.
        var n = CFNumberCreate(0, 3 /* kCFNumberIntType */, &v);
        try { Set(key, n); } finally { CFRelease(n); }
    }

    void SetBitrate(int kbps)
    {
        // The rate is held between 300 and 30000 kbps before being set; VideoToolbox takes bits
        // per second, so 2500 becomes 2500000.
        _kbps = Math.Clamp(kbps, 300, 30000);
        SetInt("kVTCompressionPropertyKey_AverageBitRate", _kbps * 1000);
    }

    static unsafe nint Dict(nint key, nint value)
    {
        var keyCb = NativeLibrary.GetExport(_cf, "kCFTypeDictionaryKeyCallBacks");
        var valCb = NativeLibrary.GetExport(_cf, "kCFTypeDictionaryValueCallBacks");
        // Both callbacks retain the key and value, so the dictionary keeps them alive on its own.
        return CFDictionaryCreate(0, &key, &value, 1, keyCb, valCb);
    }

    static nint _vt, _cf, _cm;

    /// <summary>Encode one BGRA frame. Returns the Annex B access unit.</summary>
    public unsafe byte[] Encode(byte[] bgra, bool forceKeyframe, int kbps, out bool keyframe)
    {
        keyframe = false;

        // The CVPixelBuffer is created once, on the first frame.
        if (_pixels == 0)
        {
            nint p;
            int rc = CVPixelBufferCreate(0, _w, _h, 0x42475241 /* BGRA */, 0, &p);
            if (rc != 0) throw new InvalidOperationException($"CVPixelBufferCreate {rc}");
            _pixels = p;
        }

        // The rows stay locked while they are copied. This is the only copy
        // this path makes of the pixels.
        CVPixelBufferLockBaseAddress(_pixels, 0);
        try
        {
            byte* rows = (byte*)CVPixelBufferGetBaseAddress(_pixels);
            nint stride = CVPixelBufferGetBytesPerRow(_pixels);
            // At 1920 wide a source row is 7680 bytes; the destination stride can be larger.
            int pitch = _w * 4;
            fixed (byte* src = bgra)
                for (int y = 0; y < _h; y++)
                    Buffer.MemoryCopy(src + y * pitch, rows + (long)y * stride, stride, pitch);
        }
        finally { CVPixelBufferUnlockBaseAddress(_pixels, 0); }

        return EncodePixelBuffer(_pixels, forceKeyframe, kbps, out keyframe);
    }

    /// <summary>Encode a CVPixelBufferRef directly, without copying its pixels.
    /// Returns the Annex B access unit.</summary>
    public unsafe byte[] EncodePixelBuffer(nint pixelBuffer, bool forceKeyframe,
        int kbps, out bool keyframe)
    {
        keyframe = false;
        // The bitrate is only pushed to the session when the request drifts more than a sixth from
        // the current value; at 6000 kbps, anything from 5000 to 7000 is ignored, so small swings
        // do not reconfigure the encoder every frame.
        if (Math.Abs(kbps - _kbps) > _kbps / 6) SetBitrate(kbps);

        nint props = forceKeyframe
            ? Dict(Sym(_vt, "kVTEncodeFrameOptionKey_ForceKeyFrame"), Sym(_cf, "kCFBooleanTrue")) : 0;
        // Cleared first so a frame the encoder drops returns null instead of the previous frame's
        // output.
        _out = null;
        try
        {
            // Timestamps are frame counts on a 30-per-second clock, so frame 45 is stamped 1.5 s
            // whatever the real capture time was.
            var pts = new CMTime { Value = _frameNo++, Timescale = 30, Flags = 1 /* valid */ };
            uint flags = 0;
            int rc = VTCompressionSessionEncodeFrame(_session, pixelBuffer, pts,
                default(CMTime), props, 0, &flags);
            if (rc != 0) throw new InvalidOperationException($"encode {rc}");
            // Waiting for all pending frames makes the callback run before this returns, so _out
            // holds this frame's output; it stays null when the callback skipped the frame.
            VTCompressionSessionCompleteFrames(_session, default(CMTime));
        }
        finally { if (props != 0) CFRelease(props); }

        keyframe = _outKey;
        return _out;
    }

    // ---------------------------------------------------------------------
    // Output sample → one Annex B access unit
    // ---------------------------------------------------------------------
    //
    // The parameter sets are stored once, in the format description, and must
    // ride in front of every keyframe or a viewer that joins late cannot start.
    // They are copied out of the format description on every keyframe rather
    // than remembered, because the description is the only thing that is always
    // correct.

    [UnmanagedCallersOnly]
    static void OnEncoded(nint refCon, nint frameRefCon, int status, uint flags, nint sample)
    {
        try
        {
            // Failed or dropped frames leave _out unset. Exceptions are swallowed because none may
            // unwind through native code from an UnmanagedCallersOnly method.
            if (status != 0 || sample == 0) return;
            // The refCon is the GCHandle of this encoder; if it is already freed, Target is null
            // and the frame is ignored.
            var me = GCHandle.FromIntPtr(refCon).Target as AppleVideoEncoder;
            me?.Collect(sample);
        }
        catch { }
    }

    void Collect(nint sample)
    {
        // A sample counts as a keyframe unless its first attachment dictionary carries NotSync, so
        // a sample with no attachments is treated as a keyframe.
        bool key = true;
        var attach = CMSampleBufferGetSampleAttachmentsArray(sample, 0);
        if (attach != 0 && CFArrayGetCount(attach) > 0)
        {
            var d = CFArrayGetValueAtIndex(attach, 0);
            if (d != 0 && CFDictionaryContainsKey(d, Sym(_cm, "kCMSampleAttachmentKey_NotSync")) != 0)
                key = false;
        }

        var ms = new MemoryStream();
        int nalLen = 4;

        if (key)
        {
            var fmt = CMSampleBufferGetFormatDescription(sample);
            unsafe
            {
                // H.264 has two parameter sets (SPS, PPS); HEVC has three (VPS,
                // SPS, PPS). Both need to be in front of every keyframe.
                uint n = _hevc ? 3u : 2u;
                for (nuint i = 0; i < n; i++)
                {
                    byte* set; nuint size, count; int hdr;
                    int rc = _hevc
                        ? CMVideoFormatDescriptionGetHEVCParameterSetAtIndex(fmt, i, &set, &size, &count, &hdr)
                        : CMVideoFormatDescriptionGetH264ParameterSetAtIndex(fmt, i, &set, &size, &count, &hdr);
                    // A set that cannot be read is skipped and the rest are still written.
                    if (rc != 0) continue;
                    // The first query also reports how many sets exist, so the loop widens when
                    // the description holds more than the usual two or three.
                    if ((nint)i == 0 && count > n) n = (uint)count;
                    // The length-prefix size used to split the NALs below comes from the format
                    // description; 4 bytes is kept when it gives none.
                    if (hdr > 0) nalLen = hdr;
                    ms.Write(StartCode);
                    ms.Write(new ReadOnlySpan<byte>(set, (int)size));
                }
            }
        }

        var block = CMSampleBufferGetDataBuffer(sample);
        nuint len = CMBlockBufferGetDataLength(block);
        var data = new byte[len];
        unsafe { fixed (byte* p = data) CMBlockBufferCopyDataBytes(block, 0, len, p); }

        // The encoder writes AVCC: each NAL is preceded by its length, and the
        // length size came from the format description. The output is Annex B —
        // a 4-byte start code per NAL — so the whole access unit is rewritten
        // here, once, on the way out.
        int pos = 0;
        while (pos + nalLen <= data.Length)
        {
            int n = 0;
            // The length prefix is big-endian: with a 4-byte prefix, 00 00 01 2C means a 300-byte
            // NAL.
            for (int k = 0; k < nalLen; k++) n = (n << 8) | data[pos + k];
            pos += nalLen;
            // A zero length or one running past the end stops parsing; the NALs already copied are
            // still returned.
            if (n <= 0 || pos + n > data.Length) break;
            ms.Write(StartCode);
            ms.Write(data, pos, n);
            pos += n;
        }

        _out = ms.ToArray();
        _outKey = key;
    }

    public void Dispose()
    {
        if (_session != 0)
        {
            try { VTCompressionSessionInvalidate(_session); } catch { }
            // Invalidate first so no callback can arrive after the session is released.
            CFRelease(_session);
            _session = 0;
        }
        if (_pixels != 0) { CFRelease(_pixels); _pixels = 0; }
        // The handle is freed last, once no callback can reach this object any more.
        if (_self.IsAllocated) _self.Free();
    }
}
