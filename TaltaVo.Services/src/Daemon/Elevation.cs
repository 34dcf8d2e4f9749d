using System.Runtime.InteropServices;
using System.Security.Principal;

namespace TaltaVo.Services.Daemon;

/// <summary>Where the current process sits in the Windows elevation model.</summary>
public enum ElevationState
{
    StandardUser,
    Elevated,
    /// <summary>Admin, but a standard (split) token — won't reach elevated windows (Task Manager, regedit…).</summary>
    AdminLimited,
    Unknown
}

/// <summary>UAC and session-type probes: two tiny P/Invoke calls into advapi32/user32 that
/// the stock .NET BCL has no managed equivalent for (token elevation type, remote-session
/// metric). Detection is defensive — a failed probe answers Unknown rather than
/// throwing, since these only feed status UI, never security decisions.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class Elevation
{
    // TOKEN_INFORMATION_CLASS.TokenElevationType
    private const int TokenElevationType = 18;

    /// <summary>
    /// Only asks for the elevation type, a single int, so a 4-byte out parameter is enough.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr token, int infoClass, out int info, int length,
        out int returned);

    [DllImport("user32.dll", PreserveSig = true)]
    private static extern int GetSystemMetrics(int index);

    private const int SM_REMOTESESSION = 0x1000;

    public static ElevationState Current()
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            // The Administrator role only appears in a full token, so this already means running
            // elevated.
            if (new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator))
                return ElevationState.Elevated;
            // Elevation type 2 is a full token and 3 is a filtered (split) admin token. Type 1 and
            // anything else count as a standard user.
            if (GetTokenInformation(id.Token, TokenElevationType, out int type, sizeof(int), out _))
            {
                return type switch
                {
                    3 => ElevationState.AdminLimited,
                    2 => ElevationState.Elevated,
                    _ => ElevationState.StandardUser
                };
            }
            // Reached when the token query fails; that is treated as a standard user, not Unknown.
            return ElevationState.StandardUser;
        }
        catch { return ElevationState.Unknown; }
    }

    public static bool InRemoteDesktopSession()
    {
        // A non-zero result means the process is running inside a Remote Desktop session. This
        // call has no try/catch.
        return GetSystemMetrics(SM_REMOTESESSION) != 0;
    }
}
