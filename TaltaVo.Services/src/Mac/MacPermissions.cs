using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TaltaVo.Services.Mac;

/// <summary>How live the two macOS capabilities are (Screen Recording and Accessibility), and how to ask for them.
///
/// Both are privacy grants. macOS will not prompt again once denied, so after a denial the settings pane is opened for the user.</summary>
public static class MacPermissions
{
    private const string BundleId = "com.melnedex.taltavo";

    private const uint kCGWindowListOptionOnScreenOnly = 1, kCGWindowListExcludeDesktopElements = 16;
    private const int kCFNumberSInt32Type = 3;
    private const uint kCFStringEncodingUTF8 = 0x08000100;

    public static bool Available => OperatingSystem.IsMacOS();

    /// <summary>Ask for whatever this Mac is still missing, and return one line of copy per thing that's still outstanding.</summary>
    public static IEnumerable<string> Ensure()
    {
        if (!OperatingSystem.IsMacOS())
        {
            yield break;
        }

        bool screen = true, control = true;
        try
        {
            // Requesting is only done when preflight fails; the request shows the system prompt at
            // most once, and its result isn't used here.
            screen = MacNative.CGPreflightScreenCaptureAccess();
            if (!screen)
            {
                MacNative.CGRequestScreenCaptureAccess();
            }
        }
        catch { }
        // If both calls throw, the flags stay true, so the message shown is the ready line rather
        // than a false request.
        try { control = MacNative.RequestAccessibility(); } catch { }   // AX prompts itself when asked like this

        if (!screen)
        {
            // Screen Recording only takes effect after a relaunch, hence the quit-and-reopen
            // advice.
            yield return "To be seen from another computer, allow TaltaVo in System Settings → Privacy & Security → Screen Recording, then quit and reopen TaltaVo.";
        }
        if (!control)
        {
            yield return "To be controlled from another computer, allow TaltaVo in System Settings → Privacy & Security → Accessibility.";
        }
        if (screen && control)
        {
            yield return "This Mac can be viewed and controlled from your other devices (each connection is approved here first).";
        }
    }
    /// <summary>
    /// A throw from the native check counts as not trusted.
    /// </summary>
    public static bool CanControl => OperatingSystem.IsMacOS() && SafeTrusted();

    /// <summary>A screen that is actually capturable: the preflight check must pass, and when other apps' windows are on screen
    /// at least one of their titles must be readable — a stale grant reports access but hides the titles.</summary>
    public static bool CanRecord
    {
        get
        {
            if (!OperatingSystem.IsMacOS())
            {
                return false;
            }

            bool preflight;
            try { preflight = MacNative.CGPreflightScreenCaptureAccess(); }
            catch { preflight = true; }
            if (!preflight)
            {
                return false;
            }
            // Null means no other app's window was there to test; that counts as capturable, as
            // does any failure of the title probe.
            try { return OtherWindowTitlesVisible() ?? true; }
            catch { return true; }
        }
    }

    /// <summary>Wipes this app's grant record for one privacy service, so the next request prompts afresh.</summary>
    private static void ResetStale(string service)
    {
        try
        {
            var psi = new ProcessStartInfo("/usr/bin/tccutil", "reset " + service + " " + BundleId)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using var p = Process.Start(psi);
            p?.WaitForExit(5000);
        }
        catch { }
    }

    /// <summary>Ask for recording access, resetting a grant that doesn't work first, then open the settings pane.</summary>
    public static void AskScreenRecording()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }

        // The reset is only done when the grant isn't working, so a good grant is never wiped.
        if (!CanRecord)
        {
            ResetStale("ScreenCapture");
        }
        try { MacNative.CGRequestScreenCaptureAccess(); } catch { }
        OpenPane("Privacy_ScreenCapture");
    }

    /// <summary>Ask for accessibility, with the same stale-grant reset as <see cref="AskScreenRecording"/>, then open the settings pane.</summary>
    public static void AskAccessibility()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }

        if (!CanControl)
        {
            ResetStale("Accessibility");
        }
        try { MacNative.RequestAccessibility(); } catch { }
        OpenPane("Privacy_Accessibility");
    }

    private static void OpenPane(string anchor)
    {
        // The anchor picks the Privacy subsection the settings app opens on.
        try { Process.Start("/usr/bin/open", "x-apple.systempreferences:com.apple.preference.security?" + anchor)?.Dispose(); }
        catch { }
    }

    /// <summary>Whether any other app's normal-layer window shows its title — the Dock, the window server and WindowManager are skipped.
    /// Null when no such window is on screen.</summary>
    private static unsafe bool? OtherWindowTitlesVisible()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return null;
        }

        var cg = NativeLibrary.Load("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics");
        var kTitle = ReadCFStringConstant("kCGWindowName", cg);
        var kPid = ReadCFStringConstant("kCGWindowOwnerPID", cg);
        var kOwner = ReadCFStringConstant("kCGWindowOwnerName", cg);
        var kLayer = ReadCFStringConstant("kCGWindowLayer", cg);
        // The list comes from a Copy function, so it is owned here and released in finally.
        var list = MacNative.CGWindowListCopyWindowInfo(kCGWindowListOptionOnScreenOnly | kCGWindowListExcludeDesktopElements, 0);
        if (list == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            int self = Environment.ProcessId;
            bool othersPresent = false;
            // Walks the array from the end down to index 0; a missing number leaves the pid or
            // layer at 0.
            for (nint i = MacNative.CFArrayGetCount(list); i > 0; i--)
            {
                var w = MacNative.CFArrayGetValueAtIndex(list, i - 1);
                int pid = 0, layer = 0;
                var n = MacNative.CFDictionaryGetValue(w, kPid);
                if (n != IntPtr.Zero) { MacNative.CFNumberGetValue(n, kCFNumberSInt32Type, &pid); }
                if (pid == self)
                {
                    continue;
                }
                n = MacNative.CFDictionaryGetValue(w, kLayer);
                if (n != IntPtr.Zero) { MacNative.CFNumberGetValue(n, kCFNumberSInt32Type, &layer); }
                if (layer != 0)
                {
                    continue;   // only normal-layer windows count
                }
                string owner = "";
                n = MacNative.CFDictionaryGetValue(w, kOwner);
                if (n != IntPtr.Zero)
                {
                    // Owner names longer than the buffer fail to convert and leave the owner
                    // empty, so that window is treated as belonging to another app.
                    Span<byte> buf = stackalloc byte[256];
                    fixed (byte* p = buf)
                    {
                        if (MacNative.CFStringGetCString(n, p, buf.Length, kCFStringEncodingUTF8))
                        {
                            owner = Marshal.PtrToStringUTF8((nint)p) ?? "";
                        }
                    }
                }
                if (owner is "Dock" or "Window Server" or "WindowManager")
                {
                    continue;   // system surfaces, not another app's windows
                }
                othersPresent = true;
                // A window owned by another app that has no name key means titles are hidden, but
                // any single titled window is enough to report true.
                if (MacNative.CFDictionaryGetValue(w, kTitle) != IntPtr.Zero)
                {
                    return true;
                }
            }
            return othersPresent ? false : null;   // no other app's window at all — nothing to judge by
        }
        finally
        {
            MacNative.CFRelease(list);
        }
    }

    private static bool SafeTrusted()
    {
        try { return OperatingSystem.IsMacOS() && MacNative.AXIsProcessTrusted(); }
        catch { return false; }
    }

    private static IntPtr ReadCFStringConstant(string name, IntPtr cg)
    {
        var p = NativeLibrary.GetExport(cg, name);
        // The export is the address of the variable, so the constant's value has to be read
        // through it.
        return Marshal.ReadIntPtr(p);   // the exports are CFStringRef constants — the value lives behind the pointer
    }
}
