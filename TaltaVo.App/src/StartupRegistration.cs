using Microsoft.Win32;

namespace TaltaVo.App;

public static class StartupRegistration
{
    private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "TaltaVo";
    // Predecessor's name: left behind, the old entry keeps booting the old
    // build.
    private const string LegacyName = "JalreLin";

    public static void Apply(bool enabled)
    {
        if (OperatingSystem.IsMacOS())
        {
            try
            {
                if (enabled && !MacLaunchAgent.Installed) MacLaunchAgent.Install();
                else if (!enabled && MacLaunchAgent.Installed) MacLaunchAgent.Remove();
            }
            catch { }
            return;
        }
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            // Per-user Run key: no admin rights are needed, and it affects only the current user's
            // logon.
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: true);
            // A missing Run key is left alone: nothing is created, so enabling does nothing then.
            if (key is null) return;
            string? exe = Environment.ProcessPath;
            // The legacy entry is removed whether startup is being enabled or disabled, so the old
            // build never boots alongside the new one.
            key.DeleteValue(LegacyName, throwOnMissingValue: false);
            if (enabled && !string.IsNullOrEmpty(exe))
                // --tray: hidden to tray, never a window at logon.
                key.SetValue(Name, "\"" + exe + "\" --tray");
            else
                key.DeleteValue(Name, throwOnMissingValue: false);
        }
        catch { }
    }
}
