// Stand-in for the macOS app-bundle checks (Gatekeeper path translocation, moving the bundle to
// /Applications and relaunching it): they exist only on macOS.
namespace TaltaVo.App;

/// <summary>Where the running macOS bundle lives.</summary>
public static class MacAppBundle
{
    public static bool IsTranslocated => false;

    /// <summary>Null on success, else the reason.</summary>
    public static string? MoveToApplications() => "not a macOS app bundle";

    public static void RelaunchAfterExit() { }
}
