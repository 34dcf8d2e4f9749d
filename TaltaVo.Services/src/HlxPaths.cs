namespace TaltaVo.Services;

/// <summary>
/// Where TaltaVo keeps its files. The user's folder holds the window's own state; the machine's
/// folder is shared by the service, the host it starts and the installer. DataDir is the one this
/// process reads settings and identity from: the user's, unless the role switches it.
/// </summary>
public static class HlxPaths
{
    public static string UserDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "TaltaVo");

    /// <summary>%ProgramData%\TaltaVo on Windows, /Library/Application Support/TaltaVo on macOS, /var/lib/taltavo elsewhere.</summary>
    public static string MachineDir { get; } =
        OperatingSystem.IsWindows() ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TaltaVo")
        : OperatingSystem.IsMacOS() ? "/Library/Application Support/TaltaVo"
        : "/var/lib/taltavo";

    public static string DataDir { get; set; } = UserDir;

    public static string LogDir => Path.Combine(DataDir, "logs");

    public static string SettingsFile => Path.Combine(DataDir, "settings.json");

    /// <summary>Set when a data folder was carried over from an older location; "" otherwise.</summary>
    public static string MigrationNote { get; private set; } = "";

    /// <summary>Process names of the TaltaVo program, for the updater and the service.</summary>
    public static IEnumerable<string> AppProcessNames { get; } = ["TaltaVo"];

    /// <summary>
    /// Brings older machine data into MachineDir once nothing holds it. Returns "" when done or
    /// when there is nothing to carry, otherwise what went wrong. No older location is known to
    /// this build, so only the folder itself is made.
    /// </summary>
    public static string RetryMachineMigration()
    {
        try { Directory.CreateDirectory(MachineDir); return ""; }
        catch (Exception ex) { return ex.Message; }
    }
}
