// Stand-in for the Windows separate-desktop driver (a virtual display the service can show
// instead of the physical one): it exists only on Windows.
namespace TaltaVo.App;

/// <summary>The Windows separate-desktop driver.</summary>
public static class SeparateDesktop
{
    public static bool Installed => false;
    public static bool IsSupported => false;

    /// <summary>Null on success, else the reason.</summary>
    public static string? Install() => "the separate desktop needs Windows";
}
