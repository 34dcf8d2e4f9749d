using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Microsoft.Win32;
using TaltaVo.App.Localization;

namespace TaltaVo.App;

// Makes one instance authoritative. A second launch wakes this instance
// instead of starting its own.
internal static class SingleInstance
{
    /// <summary>
    /// Session-local names: only launches in the same logon session see each other, so another
    /// user's window is never woken or replaced.
    /// </summary>
    private const string MutexName = "Local\\TaltaVo.Window";
    private const string ShowName = "Local\\TaltaVo.Window.Show";
    private const string QuitName = "Local\\TaltaVo.Window.Quit";

    private static System.Threading.Mutex? _mutex;
    public static System.Threading.EventWaitHandle? Show { get; private set; }
    public static System.Threading.EventWaitHandle? Quit { get; private set; }

    // Which build owns the mutex. The mutex cannot say it: it only goes away
    // with its process.
    private static string LockFile => System.IO.Path.Combine(TaltaVo.Services.HlxPaths.UserDir, "window.lock");

    // Path plus last-write time, so an overwritten or relocated build counts
    // as another build.
    private static string MyBuild
    {
        get
        {
            string path = Environment.ProcessPath ?? "";
            long t = 0;
            try { t = System.IO.File.GetLastWriteTimeUtc(path).Ticks; } catch { }
            return $"{path}|{t}";
        }
    }

    // Returns true if this process owns the single window. quiet: do not wake
    // the other instance when it already owns it.
    public static bool Claim(bool quiet = false)
    {
        if (!OperatingSystem.IsWindows()) return ClaimUnix(quiet);
        for (int attempt = 0; attempt < 3; attempt++)
        {
            // initiallyOwned true: when owned comes back true the mutex is already held, so no
            // window exists where a third launch could also win it.
            var m = new System.Threading.Mutex(true, MutexName, out bool owned);
            if (owned)
            {
                _mutex = m;
                // The events exist only while the owner holds them open; they are created after
                // the mutex is won, so Signal finds nothing to set before then.
                Show = new System.Threading.EventWaitHandle(false,
                    System.Threading.EventResetMode.AutoReset, ShowName);
                Quit = new System.Threading.EventWaitHandle(false,
                    System.Threading.EventResetMode.AutoReset, QuitName);
                try
                {
                    System.IO.Directory.CreateDirectory(TaltaVo.Services.HlxPaths.UserDir);
                    // The lock file records the pid on the first line and the build on the second,
                    // the layout the losing branch parses back.
                    System.IO.File.WriteAllText(LockFile, $"{Environment.ProcessId}\n{MyBuild}");
                }
                catch { }
                return true;
            }
            // Only the handle is released here. The mutex stays with the other process, and this
            // loop asks again on its next attempt.
            m.Dispose();
            int pid = 0;
            string build = "";
            try
            {
                var lines = System.IO.File.ReadAllLines(LockFile);
                // A missing, empty or garbled file leaves pid at 0, which is then treated as the
                // same build and woken, never killed.
                pid = int.Parse(lines[0]);
                build = lines.Length > 1 ? lines[1] : "";
            }
            catch { }
            // Same build, or no record to tell: wake it. Different build: ask
            // the old one to quit and take the name over.
            if (build == MyBuild || pid == 0)
            {
                if (!quiet) Signal(ShowName);
                return false;
            }
            Signal(QuitName);
            // Give the old instance six seconds to leave, then kill it.
            try
            {
                using var old = System.Diagnostics.Process.GetProcessById(pid);
                // Kill only runs after six seconds without exit. The second wait of two seconds
                // gives the kill time to land before the name is claimed again.
                if (!old.WaitForExit(6000)) old.Kill(entireProcessTree: true);
                old.WaitForExit(2000);
            }
            catch { }
            // A short pause before the next attempt lets the dying process release its mutex and
            // events.
            System.Threading.Thread.Sleep(300);
        }
        // After three failed attempts this reports ownership anyway, so two windows may then run
        // at once.
        return true; // taking the name over is legitimate
    }

    private static void Signal(string name)
    {
        try
        {
            // OpenExisting throws when the owner has not created the event yet or has already
            // gone. The signal is then silently lost.
            using var e = System.Threading.EventWaitHandle.OpenExisting(name);
            e.Set();
        }
        catch { }
    }

    private static string UnixLockFile => System.IO.Path.Combine(TaltaVo.Services.HlxPaths.UserDir, "window.mac.lock");
    private static string UnixInfoFile => System.IO.Path.Combine(TaltaVo.Services.HlxPaths.UserDir, "window.mac.info");
    private static string UnixSocket => System.IO.Path.Combine(TaltaVo.Services.HlxPaths.UserDir, "window.sock");
    private static System.IO.FileStream? _unixLock;
    private static System.Net.Sockets.Socket? _unixListener;

    // Outside Windows: a file lock is the owner test (the kernel drops it
    // when the process dies, so a crash never strands it); a unix socket
    // in the same folder carries show and quit.
    private static bool ClaimUnix(bool quiet)
    {
        try { System.IO.Directory.CreateDirectory(TaltaVo.Services.HlxPaths.UserDir); } catch { }
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                // FileShare.None makes the open itself the owner test: a second process gets an
                // IOException while the first keeps this stream alive.
                _unixLock = new System.IO.FileStream(UnixLockFile,
                    System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None);
                // The info file is kept apart from the lock file because the locked stream cannot
                // be opened by the process reading it.
                try { System.IO.File.WriteAllText(UnixInfoFile, $"{Environment.ProcessId}\n{MyBuild}"); } catch { }
                try
                {
                    // A socket file left by a crashed owner would make Bind fail, so it is removed
                    // first. This runs only once this process owns the lock.
                    System.IO.File.Delete(UnixSocket);
                    var sock = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.Unix,
                        System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.IP);
                    sock.Bind(new System.Net.Sockets.UnixDomainSocketEndPoint(UnixSocket));
                    sock.Listen(4);
                    _unixListener = sock;
                }
                catch (Exception ex) { TaltaVo.Services.FileLog.Write("single instance: no local socket (" + ex.Message + ")"); }
                return true;
            }
            catch (System.IO.IOException)
            {
                // Held by another process: the one to wake, or to take over when
                // it is another build being replaced.
            }
            catch (UnauthorizedAccessException)
            {
                return true; // nowhere to lock; do not loop or block the launch
            }
            int pid = 0;
            string build = "";
            try
            {
                var lines = System.IO.File.ReadAllLines(UnixInfoFile);
                pid = int.Parse(lines[0]);
                build = lines.Length > 1 ? lines[1] : "";
            }
            catch { }
            if (build == MyBuild || pid == 0)
            {
                if (!quiet) SendUnix("show");
                return false;
            }
            SendUnix("quit");
            try
            {
                using var old = System.Diagnostics.Process.GetProcessById(pid);
                if (!old.WaitForExit(6000)) old.Kill(entireProcessTree: true);
                old.WaitForExit(2000);
            }
            catch { }
            System.Threading.Thread.Sleep(300);
        }
        return true;
    }

    private static void SendUnix(string what)
    {
        try
        {
            using var s = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.Unix,
                System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.IP);
            s.Connect(new System.Net.Sockets.UnixDomainSocketEndPoint(UnixSocket));
            s.Send(System.Text.Encoding.ASCII.GetBytes(what + "\n"));
        }
        catch { }
    }

    // Called once by the instance that wins the mutex.
    public static void Listen(System.Action show, System.Action quit)
    {
        if (_unixListener is { } sock)
        {
            TaltaVo.Services.Safe.Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        using var conn = sock.Accept();
                        // Sixteen bytes fit "show\n" or "quit\n" in one read. A read that returns
                        // zero or a partial word matches neither and is dropped.
                        var buf = new byte[16];
                        int n = conn.Receive(buf);
                        var word = System.Text.Encoding.ASCII
                            .GetString(buf, 0, Math.Max(0, n)).Trim();
                        if (word == "show")
                            Avalonia.Threading.Dispatcher.UIThread.Post(() => TaltaVo.Services.Safe.Invoke(show, "second launch: show"));
                        else if (word == "quit")
                            Avalonia.Threading.Dispatcher.UIThread.Post(() => TaltaVo.Services.Safe.Invoke(quit, "second launch: quit"));
                    }
                    catch (Exception ex) { TaltaVo.Services.FileLog.Write("single instance: " + ex.Message); System.Threading.Thread.Sleep(1000); }
                }
            }, "hlx-single-unix", true).Start();
        }
        // Show and Quit are set only on Windows and the listener only elsewhere, so in practice
        // one wake path runs.
        if (Show is not null)
            TaltaVo.Services.Safe.Thread(() =>
            {
                while (true)
                {
                    // AutoReset: each Set releases one wait, so each second launch posts exactly
                    // one show.
                    Show.WaitOne();
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => TaltaVo.Services.Safe.Invoke(show, "second launch: show"));
                }
            }, "hlx-single-show", true).Start();
        if (Quit is not null)
            TaltaVo.Services.Safe.Thread(() =>
            {
                // Waits once: after quit the app is expected to exit, so the thread does not loop.
                Quit.WaitOne();
                Avalonia.Threading.Dispatcher.UIThread.Post(() => TaltaVo.Services.Safe.Invoke(quit, "second launch: quit"));
            }, "hlx-single-quit", true).Start();
    }
}
