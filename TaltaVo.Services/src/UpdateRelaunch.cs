using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace TaltaVo.Services;

/// <summary>Brings the window back after an update, wherever it was when the copy changed.</summary>
public static class UpdateRelaunch
{
    /// <summary>One "session|show" line per session that had a window open:
    /// show is 1 when the window should come back shown, 0 for minimised.</summary>
    public static string NoteFile => Path.Combine(HlxPaths.MachineDir, "reopen.txt");

    /// <summary>Writes the note before a copy is replaced: shown for an update
    /// the user asked for, minimised for one installed in the background.
    /// When no window is open, nothing is written.</summary>
    public static void Remember(bool show)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            // Distinct keeps one line per session even when several window processes share one.
            var sessions = WindowSessions().Distinct().ToList();
            if (sessions.Count == 0) { FileLog.Write("update: no window open, nothing to reopen afterwards"); return; }
            Directory.CreateDirectory(HlxPaths.MachineDir);
            File.WriteAllLines(NoteFile, sessions.Select(s => $"{s}|{(show ? 1 : 0)}"));
            FileLog.Write("update: the window will reopen " + (show ? "" : "minimized ") +
                          "in session(s) " + string.Join(", ", sessions));
        }
        catch (Exception ex) { FileLog.Write("update: reopen note not written: " + ex.Message); }
    }

    static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(30);

    /// <summary>The sessions that were holding a window, and whether each one's
    /// was shown (false: it comes back minimised). The note is removed once read.
    /// Empty when there is no note, or the note is stale: a note left behind by
    /// a restart that failed must not open a window on a later launch.</summary>
    public static List<(int session, bool show)> Take()
    {
        var list = new List<(int session, bool show)>();
        try
        {
            if (!File.Exists(NoteFile)) return list;
            // A note older than thirty minutes is deleted without being used.
            var fresh = DateTime.UtcNow - File.GetLastWriteTimeUtc(NoteFile) < MaxAge;
            var lines = File.ReadAllLines(NoteFile);
            // The note is deleted before parsing, so even a malformed note is acted on at most
            // once.
            File.Delete(NoteFile);
            if (!fresh) { FileLog.Write("update: old reopen note ignored"); return list; }
            foreach (var line in lines)
            {
                var p = line.Split('|');
                // Session 0 and unparsable lines are skipped; a missing or unknown show value
                // means minimised.
                if (p.Length >= 1 && int.TryParse(p[0], out var s) && s > 0)
                    list.Add((s, p.Length > 1 && p[1] == "1"));
            }
        }
        catch (Exception ex) { FileLog.Write("update: reopen note unreadable: " + ex.Message); }
        return list;
    }

    /// <summary>Whether a copy of the window is open in this session.</summary>
    public static bool WindowOpenIn(int session) => WindowSessions().Contains(session);

    /// <summary>The sessions holding a copy of the window.</summary>
    static IEnumerable<int> WindowSessions()
    {
        // The service knows which process is its own; it never draws a window.
        int hostPid = 0;
        // A missing or unreadable host.pid leaves hostPid at 0, which matches no real process.
        try { int.TryParse(File.ReadAllText(Path.Combine(HlxPaths.MachineDir, "host.pid")).Trim(), out hostPid); } catch { }
        // When this process is itself the service, its own entry is skipped as well as the one
        // named in host.pid.
        bool iAmHost = HlxPaths.DataDir == HlxPaths.MachineDir && Environment.UserName.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase);

        foreach (var p in HlxPaths.AppProcessNames.SelectMany(n =>
        {
            try { return Process.GetProcessesByName(n); } catch { return Array.Empty<Process>(); }
        }))
        using (p)
        {
            int s;
            // Processes that exit or deny access while being listed are skipped.
            try { s = p.SessionId; } catch { continue; }
            if (s == 0) continue;                       // services run in session 0
            if (p.Id == hostPid) continue;              // this is the service
            if (iAmHost && p.Id == Environment.ProcessId) continue;
            if (QuickSupportProcess(p)) continue;      // not the control window
            yield return s;
        }
    }

    /// <summary>Whether a window process runs from outside the installed program
    /// folders, which makes it the Quick Support program rather than the
    /// control window.</summary>
    static bool QuickSupportProcess(Process p)
    {
        try
        {
            var path = p.MainModule?.FileName;
            return path is not null &&
                   !path.StartsWith(@"C:\Program Files\TaltaVo", StringComparison.OrdinalIgnoreCase) &&
                   !path.StartsWith(@"C:\Program Files\HyperLinx", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
