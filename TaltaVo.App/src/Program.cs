using System.Runtime.Versioning;
using Avalonia;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TaltaVo.Services;
using TaltaVo.Services.Daemon;

namespace TaltaVo.App;

/// <summary>
/// Picks one of five roles from the command line; flags are matched case-insensitively and checked
/// in a fixed order, so --host wins over --service, and both win over --install.
/// </summary>
internal static class Program
{
    [STAThread]
    [SupportedOSPlatform("windows")]
    public static int Main(string[] args)
    {
        HighResTimer.Enable();
        // Linux has no sound device code of its own: the stand-in player and capture plug in.
        TaltaVo.Services.Audio.LinuxAudio.Install();
        // The crash log is tagged with the same role that the branches below select, so the order
        // of these tests must match theirs.
        CrashLog.Install(Has(args, "--host") ? "host" :
            Has(args, "--service") ? "service" : Has(args, "--install") || Has(args, "--uninstall") ? "install" : "window");
        if (Has(args, "--host"))
            return HostDaemon.RunAsync(args, ConsoleCancel()).GetAwaiter().GetResult();

        if (Has(args, "--service"))
            return RunService();

        // Elevated installer/uninstaller: logs go to the machine data dir.
        if (Has(args, "--install"))
        {
            // The data dir is switched before anything logs or saves, so the install log and the
            // deploy token land in the machine-wide store.
            HlxPaths.DataDir = HlxPaths.MachineDir;
            FileLog.Prefix = "install";
            // Best effort: a token that can't be saved must never fail the install itself.
            var deployToken = ArgValue(args, "--deploy-token");
            if (!string.IsNullOrEmpty(deployToken))
            {
                try { TeamDevice.SaveDeployToken(deployToken); }
                catch (Exception e) { FileLog.Write($"deployment token not saved: {e.Message}"); }
            }
            // With no --migrate value, ArgValue gives null; the value must be the argument after
            // the flag.
            return ServiceInstaller.Install(Environment.ProcessPath ?? "TaltaVo.exe", ArgValue(args, "--migrate"));
        }
        if (Has(args, "--uninstall"))
        {
            HlxPaths.DataDir = HlxPaths.MachineDir;
            FileLog.Prefix = "install";
            return ServiceInstaller.Uninstall();
        }

        // QuickSupport build: its own data dir, and no single-instance claim.
        if (QuickSupport.IsActive)
        {
            // Set before the window starts, so every later path resolves under QuickSupport's own
            // directory. No SingleInstance claim is made, so a QuickSupport copy can run beside
            // the agent.
            HlxPaths.DataDir = QuickSupport.DataDir;
            FileLog.Prefix = "quicksupport";
            HostController.Standalone = true;
            try { BuildAvaloniaApp().StartWithClassicDesktopLifetime(args); }
            catch (Exception e) { CrashLog.Write(e, "quick support main loop", true); throw; }
            return 0;
        }

        // A protocol link on the command line is stashed rather than dropped.
        var link = args.FirstOrDefault(a => a.StartsWith("taltavo:", StringComparison.OrdinalIgnoreCase));
        if (link is not null) Links.Stash(link);

        // A second launch returns 0 here. The link is stashed first so that it is not lost when
        // this process exits.
        if (!SingleInstance.Claim(Has(args, "--minimized"))) return 0;

        try { BuildAvaloniaApp().StartWithClassicDesktopLifetime(args); }
        catch (Exception e) { CrashLog.Write(e, "window main loop", true); throw; }
        return 0;
    }

    /// <summary>The Windows Service-hosted agent. `--host` is the console entry; this is the SCM path.</summary>
    [SupportedOSPlatform("windows")]
    static int RunService()
    {
        HlxPaths.DataDir = HlxPaths.MachineDir;
        FileLog.Prefix = "hlxd";
        var builder = Host.CreateApplicationBuilder();
        // Only the SCM path registers the Windows-service lifetime, which ties host shutdown to
        // service stop.
        builder.Services.AddWindowsService(o => o.ServiceName = "hlxd");
        builder.Services.AddHostedService<LauncherService>();
        builder.Build().Run();
        return 0;
    }

    /// <summary>Runs the session launcher under the service host.</summary>
    [SupportedOSPlatform("windows")]
    sealed class LauncherService : BackgroundService
    {
        protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
            new SessionLauncher(Environment.ProcessPath ?? "TaltaVo.exe").RunAsync(stoppingToken);
    }

    /// <summary>A console host has no message pump; Ctrl+C / SIGTERM must cancel the loop.</summary>
    static CancellationToken ConsoleCancel()
    {
        var cts = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive so the host loop can wind down through the
        // token.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };  // Ctrl+C
        AppDomain.CurrentDomain.ProcessExit += (_, _) => cts.Cancel();
        return cts.Token;
    }

    static bool Has(string[] a, string flag) => a.Any(x => string.Equals(x, flag, StringComparison.OrdinalIgnoreCase));

    /// <summary>The value following <paramref name="flag"/>, or null.</summary>
    static string? ArgValue(string[] a, string flag)
    {
        // Stops one short of the end, so a flag given as the last argument has no value and yields
        // null.
        for (var i = 0; i < a.Length - 1; i++)
            if (string.Equals(a[i], flag, StringComparison.OrdinalIgnoreCase)) return a[i + 1];
        return null;
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        .LogToTrace();
}
