// Stands in for two Windows service pieces: the bridge that lets a remote Ctrl+Alt+Del reach the
// secure desktop, and the remote printer driver's install and removal and the folder it prints
// files into. Neither is in this build.
namespace TaltaVo.Services.Daemon;

public static class SasBridge
{
    public static void Start(CancellationToken ct) => FileLog.Write("Ctrl+Alt+Del bridge: not in this build");
}

public static class RemotePrint
{
    /// <summary>Where the remote printer writes each printed document as a file.</summary>
    public static string OutputDir => Path.Combine(HlxPaths.MachineDir, "print");
    public static void Install(Action<string> log) => log("remote printing: not in this build");
    public static void Uninstall() { }
}
