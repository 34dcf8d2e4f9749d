// Stand-in for the macOS LaunchAgent that starts TaltaVo at login (launchd and its plist exist
// only on macOS). Nothing is installed here.
namespace TaltaVo.App;

/// <summary>The per-user login item on macOS.</summary>
public static class MacLaunchAgent
{
    public static bool Installed => false;

    /// <summary>Null on success, else the reason.</summary>
    public static string? Install() => "launchd is not available on this system";

    public static void Remove() { }
}
