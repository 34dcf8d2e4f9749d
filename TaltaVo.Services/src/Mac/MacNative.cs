using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TaltaVo.Services.Mac;

/// <summary>P/Invoke declarations for the macOS frameworks TaltaVo uses — CoreGraphics (capture + input), CoreFoundation (memory)
/// and ApplicationServices / CoreGraphics preflight (the two privacy permissions).</summary>
[SupportedOSPlatform("macos")]
internal static class MacNative
{
    private const string CG = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const string CF = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string AS = "/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices";

    /// <summary>
    /// Premultiplied-first in a little-endian 32-bit word lands in memory as B, G, R, A, which is
    /// the byte order the cursor code reads, with alpha at offset 3.
    /// </summary>
    public const uint BitmapBgra = 8194;          // kCGImageAlphaPremultipliedFirst (2) | 32-bit little-endian (8192) — 8-bit BGRA

    // ---- CoreGraphics: capture ----
    [DllImport(CG)] public static extern uint CGMainDisplayID();
    [DllImport(CG)] public static extern unsafe int CGGetActiveDisplayList(uint max, uint* displays, uint* count);
    /// <summary>
    /// Bounds are in points, not pixels, so on a Retina screen they are half the captured image
    /// size.
    /// </summary>
    [DllImport(CG)] public static extern CGRect CGDisplayBounds(uint display);                 // global point space
    [DllImport(CG)] public static extern IntPtr CGDisplayCreateImage(uint display);
    [DllImport(CG)] public static extern void CGImageRelease(IntPtr image);

    // ---- CoreGraphics: bitmap contexts (the cursor glyph) ----
    [DllImport(CG)] public static extern IntPtr CGColorSpaceCreateDeviceRGB();
    [DllImport(CG)] public static extern void CGColorSpaceRelease(IntPtr space);
    [DllImport(CG)] public static extern unsafe IntPtr CGBitmapContextCreate(void* data, nint width, nint height, nint bitsPerComponent, nint bytesPerRow, IntPtr space, uint bitmapInfo);
    [DllImport(CG)] public static extern void CGContextRelease(IntPtr ctx);
    [DllImport(CG)] public static extern void CGContextDrawImage(IntPtr ctx, CGRect rect, IntPtr image);
    [DllImport(CG)] public static extern void CGContextSetInterpolationQuality(IntPtr ctx, int quality);

    // ---- CoreGraphics: input ----
    [DllImport(CG)] public static extern IntPtr CGEventCreate(IntPtr source);                 // for location
    [DllImport(CG)] public static extern CGPoint CGEventGetLocation(IntPtr ev);
    [DllImport(CG)] public static extern IntPtr CGEventCreateMouseEvent(IntPtr source, int type, CGPoint position, int button);
    [DllImport(CG)] public static extern IntPtr CGEventCreateKeyboardEvent(IntPtr source, ushort keycode, [MarshalAs(UnmanagedType.U1)] bool keyDown);
    /// <summary>
    /// The event takes up to three wheel deltas, but wheelCount says how many of them are read.
    /// </summary>
    [DllImport(CG)] public static extern IntPtr CGEventCreateScrollWheelEvent2(IntPtr source, int units, uint wheelCount, int wheel1, int wheel2, int wheel3);
    [DllImport(CG)] public static extern unsafe void CGEventKeyboardSetUnicodeString(IntPtr ev, nint length, char* text);
    [DllImport(CG)] public static extern void CGEventSetIntegerValueField(IntPtr ev, int field, long value);
    [DllImport(CG)] public static extern void CGEventSetFlags(IntPtr ev, ulong flags);
    [DllImport(CG)] public static extern void CGEventSetType(IntPtr ev, int type);
    /// <summary>
    /// Events are posted at the HID tap, so they pass through the whole system as if from real
    /// hardware.
    /// </summary>
    [DllImport(CG)] public static extern void CGEventPost(int tap, IntPtr ev);

    // ---- Mouse event types / fields ----
    public const int EvLeftDown = 1, EvLeftUp = 2, EvRightDown = 3, EvRightUp = 4, EvMoved = 5, EvLeftDragged = 6, EvRightDragged = 7, EvOtherDown = 25, EvOtherUp = 26, EvOtherDragged = 27, EvFlagsChanged = 12;
    public const int FieldClickState = 1;       // kCGMouseEventClickState
    /// <summary>
    /// Posting here needs the Accessibility grant; without it the events are dropped.
    /// </summary>
    public const int HidTap = 0;                // kCGHIDEventTap

    // ---- CoreFoundation ----
    [DllImport(CF)] public static extern void CFRelease(IntPtr cf);

    // ---- Windows: the on-screen window list ----
    [DllImport(CG)] public static extern IntPtr CGWindowListCopyWindowInfo(uint option, uint relativeToWindow);
    [DllImport(CF)] public static extern nint CFArrayGetCount(IntPtr array);
    [DllImport(CF)] public static extern IntPtr CFArrayGetValueAtIndex(IntPtr array, nint index);
    [DllImport(CF)] public static extern IntPtr CFDictionaryGetValue(IntPtr dict, IntPtr key);
    /// <summary>
    /// Marshalled as one byte because these CoreFoundation functions return a C Boolean, not a
    /// 4-byte int.
    /// </summary>
    [DllImport(CF)] [return: MarshalAs(UnmanagedType.U1)] public static extern unsafe bool CFNumberGetValue(IntPtr number, int type, int* value);
    [DllImport(CF)] [return: MarshalAs(UnmanagedType.U1)] public static extern unsafe bool CFStringGetCString(IntPtr str, byte* buffer, nint size, uint encoding);

    // ---- Permissions ----
    [DllImport(CG)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool CGPreflightScreenCaptureAccess();
    [DllImport(CG)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool CGRequestScreenCaptureAccess();

    /// <summary>
    /// Only reports the current state and never prompts; the prompting variant is
    /// RequestAccessibility.
    /// </summary>
    [DllImport(AS)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool AXIsProcessTrusted();
    [DllImport(AS)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool AXIsProcessTrustedWithOptions(IntPtr options);

    // ---- CoreFoundation: build the option dict AXIsProcessTrustedWithOptions(prompt) wants ----
    [DllImport(CF)] private static extern unsafe IntPtr CFDictionaryCreate(IntPtr allocator, IntPtr* keys, IntPtr* values, nint count, IntPtr keyCallbacks, IntPtr valueCallbacks);

    // Asks with kAXTrustedCheckOptionPrompt=true so macOS shows its accessibility prompt; falls back to a plain check.
    public static unsafe bool RequestAccessibility()
    {
        try
        {
            var services = NativeLibrary.Load(AS);
            var cf = NativeLibrary.Load(CF);
            var promptKey = Marshal.ReadIntPtr(NativeLibrary.GetExport(services, "kAXTrustedCheckOptionPrompt"));
            var trueValue = Marshal.ReadIntPtr(NativeLibrary.GetExport(cf, "kCFBooleanTrue"));
            var keyCallbacks = NativeLibrary.GetExport(cf, "kCFTypeDictionaryKeyCallBacks");
            var valueCallbacks = NativeLibrary.GetExport(cf, "kCFTypeDictionaryValueCallBacks");
            // With the type callbacks the dictionary retains its key and value, and the finally
            // releases it once the check has returned.
            var options = CFDictionaryCreate(IntPtr.Zero, &promptKey, &trueValue, 1, keyCallbacks, valueCallbacks);
            try { return AXIsProcessTrustedWithOptions(options); }
            finally { CFRelease(options); }
        }
        catch
        {
            try { return AXIsProcessTrusted(); } catch { return false; }
        }
    }
}
