/*
 * Hooks unhandled AppDomain exceptions and unobserved task exceptions, writing each report to a
 * crash file in the log directory and noting it in the main log. Install hooks the handlers once
 * per process. Task failures made up only of cancellations, disposals or socket errors are marked
 * observed and not written. Non-fatal reports are capped at 20 per process; fatal ones bypass the
 * cap.
 */
namespace TaltaVo.Services;

using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;

/// <summary>
/// Persists unhandled exceptions to <c>crash-*.log</c> files in the log directory so a failure on a
/// remote/headless box can be retrieved.
/// </summary>
public static class CrashLog
{
    private static int _written;   // non-fatal exception storms must not flood the disk
    private static int _installed;
    private static string _role = "app";

    public static void Install(string role)
    {
        // The role is set before the once-only check, so a repeat call still changes the role
        // shown in later reports.
        _role = role;
        if (Interlocked.Exchange(ref _installed, 1) == 1) return;
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Write(e.ExceptionObject as Exception, "AppDomain.UnhandledException", e.IsTerminating);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // Flatten unwraps nested aggregates, so one unexpected inner exception among expected
            // aborts still gets written.
            if (e.Exception.Flatten().InnerExceptions.All(IsExpectedAbort)) { e.SetObserved(); return; }
            Write(e.Exception, "TaskScheduler.UnobservedTaskException", fatal: false);
            e.SetObserved(); // a stray fire-and-forget failure must not take the process down
        };
    }

    private static bool IsExpectedAbort(Exception x) =>
        x is OperationCanceledException or ObjectDisposedException or SocketException or
        IOException { InnerException: SocketException or ObjectDisposedException };

    public static void Write(Exception? ex, string source, bool fatal)
    {
        try
        {
            // The 21st non-fatal report returns here; fatal reports skip the check and do not
            // advance the counter.
            if (!fatal && Interlocked.Increment(ref _written) > 20)
                return;
            Directory.CreateDirectory(HlxPaths.LogDir);
            var asm = typeof(CrashLog).Assembly.GetName();
            // The name has one-second resolution plus the process id, so reports in the same
            // second share a file, which the append keeps.
            var path = Path.Combine(HlxPaths.LogDir, $"crash-{DateTime.Now:yyyyMMdd-HHmmss}-{Environment.ProcessId}.log");
            var body = $"TaltaVo {asm.Version} · role={_role} · {(fatal ? "FATAL" : "non-fatal")} · {source}{Environment.NewLine}"
                     + $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} · {RuntimeInformation.OSDescription} · {RuntimeInformation.ProcessArchitecture} · .NET {Environment.Version}{Environment.NewLine}"
                     + $"user={Environment.UserName} · session={Process.GetCurrentProcess().SessionId} · machine={Environment.MachineName}{Environment.NewLine}{Environment.NewLine}";
            File.AppendAllText(path, body + (ex?.ToString() ?? "(no exception object)") + Environment.NewLine);
            FileLog.Write($"CRASH ({source}{(fatal ? ", fatal" : "")}): {ex?.GetType().Name}: {ex?.Message} → {Path.GetFileName(path)}");
        }
        catch { }
    }
}
