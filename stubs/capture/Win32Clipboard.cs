// Stands in for the Win32 clipboard (text, file lists, the change sequence number); callers reach
// it only on Windows, and other systems go through ClipboardSync.Backend.
namespace TaltaVo.Capture.Windows;

public static class Win32Clipboard
{
    static PlatformNotSupportedException Missing => new("the Win32 clipboard is not in this build");

    public static uint SequenceNumber => throw Missing;
    public static bool HasFiles => throw Missing;
    public static string? GetText() => throw Missing;
    public static bool SetText(string text) => throw Missing;
    public static List<string> GetFiles() => throw Missing;
    public static bool SetFiles(List<string> paths) => throw Missing;
}
