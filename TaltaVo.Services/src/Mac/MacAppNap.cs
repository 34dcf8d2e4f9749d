/*
 * Starts one Foundation process activity by sending Objective-C messages through objc_msgSend, so
 * App Nap leaves the process alone, and keeps a retained reference to it in a static field.
 * Disable may be called repeatedly; it starts at most one activity.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TaltaVo.Services.Mac;

/// <summary>Keeps a minimized or hidden Mac reachable. This asks the system for a
/// user-initiated activity, which keeps App Nap from throttling the process while
/// still allowing idle system sleep.</summary>
[SupportedOSPlatform("macos")]
public static class MacAppNap
{
    const string ObjC = "/usr/lib/libobjc.A.dylib";
    const ulong UserInitiatedAllowingIdleSystemSleep = 0x00EF_FFFFUL;

    /// <summary>
    /// Zero until an activity has been started and retained; once nonzero, Disable returns early.
    /// </summary>
    static nint _activity;

    [DllImport(ObjC)] static extern nint objc_getClass(string name);
    [DllImport(ObjC)] static extern nint sel_registerName(string name);
    /// <summary>
    /// objc_msgSend is imported once per argument shape, because each selector's arguments must be
    /// passed with their exact types.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern nint Send(nint receiver, nint selector);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern nint SendStr(nint receiver, nint selector,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string text);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern nint SendActivity(nint receiver, nint selector,
        ulong options, nint reason);

    public static void Disable()
    {
        // A failed attempt leaves this at zero, so a later call tries again.
        if (!OperatingSystem.IsMacOS() || _activity != 0) return;
        try
        {
            NativeLibrary.TryLoad("/System/Library/Frameworks/Foundation.framework/Foundation", out _);
            var info = Send(objc_getClass("NSProcessInfo"), sel_registerName("processInfo"));
            var reason = SendStr(objc_getClass("NSString"),
                sel_registerName("stringWithUTF8String:"),
                "TaltaVo keeps this Mac reachable for remote access");
            var activity = SendActivity(info,
                sel_registerName("beginActivityWithOptions:reason:"),
                UserInitiatedAllowingIdleSystemSleep, reason);
            // The retain gives this class its own reference to the activity object.
            if (activity != 0) _activity = Send(activity, sel_registerName("retain"));
            FileLog.Write(_activity != 0
                ? "App Nap off: this Mac stays reachable while TaltaVo is minimized or hidden"
                : "App Nap: could not start the background activity");
        }
        catch (Exception e) { FileLog.Write("App Nap: " + e.Message); }
    }
}
