using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TaltaVo.Services.Mac;

// The ReplayKit handler is given every screen buffer the system produces.
// Keeping the latest one retained and overwriting it is what makes mirroring
// cheap: the consumer asks for a picture at its own rate, so the broadcast
// never has to be fast, only current.
[SupportedOSPlatform("ios")]
public static class BroadcastFrames
{
    public static readonly object Gate = new();
    internal static IntPtr Latest;
    internal static long Version;
    public static int Width { get; private set; }
    public static int Height { get; private set; }

    const string CM = "/System/Library/Frameworks/CoreMedia.framework/CoreMedia";
    const string CV = "/System/Library/Frameworks/CoreVideo.framework/CoreVideo";
    const string CF = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    [DllImport(CM)] static extern IntPtr CMSampleBufferGetImageBuffer(IntPtr sample);
    [DllImport(CV)] static extern nint CVPixelBufferGetWidth(IntPtr pb);
    [DllImport(CV)] static extern nint CVPixelBufferGetHeight(IntPtr pb);
    [DllImport(CF)] static extern IntPtr CFRetain(IntPtr cf);
    [DllImport(CF)] static extern void CFRelease(IntPtr cf);

    /// <summary>Called from the ReplayKit extension with each captured sample.</summary>
    public static void Push(IntPtr sampleBuffer) => Safe.Invoke(() =>
    {
        var pb = CMSampleBufferGetImageBuffer(sampleBuffer);
        if (pb == 0) return;
        // Retained before taking the lock; the reference belongs to Latest until it is replaced or
        // cleared.
        CFRetain(pb);
        int w = (int)CVPixelBufferGetWidth(pb), h = (int)CVPixelBufferGetHeight(pb);
        lock (Gate)
        {
            // Releases the previous frame so only the newest buffer stays retained.
            if (Latest != 0) CFRelease(Latest);
            Latest = pb;
            Width = w; Height = h;
            // Version increases on every push, so a consumer can tell a new frame from one it has
            // already encoded.
            Version++;
            Monitor.PulseAll(Gate);   // a waiting consumer wakes on the next frame
        }
    }, "broadcast frame push");

    public static void Clear()
    {
        lock (Gate)
        {
            if (Latest != 0) CFRelease(Latest);
            // Version is left as it was; consumers see Latest as 0 and know there is no frame.
            Latest = 0;
            Monitor.PulseAll(Gate);
        }
    }

    /// returns the retained buffer, or 0 if there is none
    internal static IntPtr Take(out long version)
    {
        // Each non-zero buffer returned carries its own retain, so it outlives a later Push; the
        // caller must give it back through Release.
        lock (Gate) { version = Version; if (Latest != 0) CFRetain(Latest); return Latest; }
    }
    internal static void Release(IntPtr p) { if (p != 0) CFRelease(p); }
}
