using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using TaltaVo.Capture;

namespace TaltaVo.Services.Mac;

/// <summary>
/// Static so the renderer and the poller share one reader; Latest only ever moves to a fresh
/// successful read, so a failed read leaves the previous shape in place.
/// </summary>
[SupportedOSPlatform("macos")]
public static class MacCursor
{
    /// <summary>Points-to-pixel factor for the renderer (2 on Retina) — the arrow is returned at device sharpness.</summary>
    public static double Scale = 1;

    /// <summary>The latest cursor read.</summary>
    public static volatile CursorShape? Latest;

    private const string ObjC = "/usr/lib/libobjc.A.dylib";
    private static readonly IntPtr NSCursorClass;
    private static readonly IntPtr SelCurrentSystem;
    private static readonly IntPtr SelImage, SelHotSpot, SelSize, SelCGImage;

    [DllImport(ObjC, EntryPoint = "objc_getClass")]
    private static extern IntPtr objc_getClass(string name);
    [DllImport(ObjC, EntryPoint = "sel_registerName")]
    private static extern IntPtr sel_registerName(string name);
    [DllImport(ObjC, EntryPoint = "objc_autoreleasePoolPush")]
    private static extern IntPtr objc_autoreleasePoolPush();
    [DllImport(ObjC, EntryPoint = "objc_autoreleasePoolPop")]
    private static extern void objc_autoreleasePoolPop(IntPtr pool);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr msg(IntPtr target, IntPtr sel);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern CGPoint msg_point(IntPtr target, IntPtr sel);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr msg_ptr3(IntPtr target, IntPtr sel, IntPtr a, IntPtr b, IntPtr c);

    /// <summary>Re-read the cursor and publish it when it could be read.</summary>
    public static void Refresh()
    {
        var shape = Read(Scale);
        // A null read keeps the old shape published rather than blanking the cursor on a transient
        // failure.
        if (shape is not null)
        {
            Latest = shape;
        }
    }

    /// <summary>
    /// If the class can't be resolved, NSCursorClass stays zero and every Read returns null instead
    /// of throwing.
    /// </summary>
    static MacCursor()
    {
        try
        {
            NSCursorClass = objc_getClass("NSCursor");
            if (NSCursorClass == IntPtr.Zero)
            {
                // NSCursor lives in AppKit, which a non-GUI process may not have loaded yet;
                // loading it registers the class so the second lookup can succeed.
                NativeLibrary.TryLoad("/System/Library/Frameworks/AppKit.framework/AppKit", out _);
                NSCursorClass = objc_getClass("NSCursor");
            }
            SelCurrentSystem = sel_registerName("currentSystemCursor");
            SelImage = sel_registerName("image");
            SelHotSpot = sel_registerName("hotSpot");
            SelSize = sel_registerName("size");
            SelCGImage = sel_registerName("CGImageForProposedRect:context:hints:");
        }
        catch
        {
            NSCursorClass = IntPtr.Zero;
        }
    }

    private static unsafe CursorShape? Read(double scale)
    {
        if (NSCursorClass == IntPtr.Zero)
        {
            return null;
        }
        // The Objective-C calls return autoreleased objects; the pool is popped in finally so they
        // are drained on every exit path, including the early nulls.
        var pool = objc_autoreleasePoolPush();
        try
        {
            var cursor = msg(NSCursorClass, SelCurrentSystem);
            if (cursor == IntPtr.Zero)
            {
                return null;
            }
            var image = msg(cursor, SelImage);
            if (image == IntPtr.Zero)
            {
                return null;
            }
            var hot = msg_point(cursor, SelHotSpot);
            // NSSize has the same two-double layout as CGPoint, so the point-returning send is
            // reused for the image size.
            var size = msg_point(image, SelSize);
            // Sizes outside 1..256 points are treated as bogus and rejected before any buffer is
            // sized from them.
            if (size.X is < 1 or > 256 || size.Y is < 1 or > 256)
            {
                return null;
            }
            // Null rect, context and hints ask for the image's own representation at its natural
            // size.
            var cg = msg_ptr3(image, SelCGImage, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            if (cg == IntPtr.Zero)
            {
                return null;
            }

            // Rasterised at device scale (Retina 2×) so it stays sharp.
            scale = Math.Clamp(scale, 0.5, 3);
            // Example: a 16×16 point arrow at scale 2 gives a 32×32 bitmap of 4096 bytes; the
            // Max(1, …) keeps a tiny scale from producing a zero dimension.
            int w = Math.Max(1, (int)Math.Round(size.X * scale)), h = Math.Max(1, (int)Math.Round(size.Y * scale));
            var pixels = new byte[w * h * 4];
            var space = MacNative.CGColorSpaceCreateDeviceRGB();
            fixed (byte* p = pixels)
            {
                // The context writes straight into the pinned managed array, so it must be
                // released before the fixed block ends and the pin is dropped.
                var ctx = MacNative.CGBitmapContextCreate(p, w, h, 8, w * 4, space, MacNative.BitmapBgra);
                if (ctx != IntPtr.Zero)
                {
                    MacNative.CGContextSetInterpolationQuality(ctx, 3);   // high
                    MacNative.CGContextDrawImage(ctx, new CGRect(0, 0, w, h), cg);
                    MacNative.CGContextRelease(ctx);
                }
            }
            MacNative.CGColorSpaceRelease(space);

            // CoreGraphics hands the pixels back premultiplied — restored to straight alpha.
            for (int i = 0; i < pixels.Length; i += 4)
            {
                int a = pixels[i + 3];
                // Fully transparent and fully opaque pixels need no change; skipping a = 0 also
                // avoids dividing by zero.
                if (a > 0 && a < 255)
                {
                    // Example: a premultiplied 64 with alpha 128 becomes 64*255/128 = 127; Min
                    // guards rounding that would exceed 255.
                    pixels[i] = (byte)Math.Min(255, pixels[i] * 255 / a);
                    pixels[i + 1] = (byte)Math.Min(255, pixels[i + 1] * 255 / a);
                    pixels[i + 2] = (byte)Math.Min(255, pixels[i + 2] * 255 / a);
                }
            }

            // FNV-1a over the pixels gives a cheap identity for spotting a changed shape.
            uint hash = 2166136261;
            foreach (var b in pixels)
            {
                hash = (hash ^ b) * 16777619;
            }
            hash ^= (uint)(w << 16 | h);   // fold the size in so a cursor that differs only in size reads as a change
            // Setting the low bit keeps the id non-zero, so zero can never be mistaken for a real
            // shape. The hot spot is scaled the same way as the pixels.
            return new CursorShape(hash | 1, w, h, (int)Math.Round(hot.X * scale), (int)Math.Round(hot.Y * scale), pixels);
        }
        catch
        {
            return null;
        }
        finally
        {
            objc_autoreleasePoolPop(pool);
        }
    }
}

internal struct CGPoint { public double X, Y; public CGPoint(double x, double y) { X = x; Y = y; } }
internal struct CGRect { public double X, Y, Width, Height; public CGRect(double x, double y, double w, double h) { X = x; Y = y; Width = w; Height = h; } }
