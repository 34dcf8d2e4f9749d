/*
 * A Windows service loop keeps one host process alive in the chosen session and, after an update,
 * restarts the desktop app where it was open. RunAsync ticks every two seconds. PickSession
 * chooses the console session, or a lone Remote Desktop session when nobody is signed in at the
 * console. Tick compares that choice with the running host's session and stops or launches as
 * needed. Launch starts the host from a copy of the service's own token moved into that session,
 * while LaunchWindow uses the signed-in user's token. ServiceInstaller drives sc.exe, reg.exe,
 * netsh.exe and icacls.exe to replace the executable and register the service.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TaltaVo.Services.Daemon;

/// <summary>The SYSTEM service's watchdog (Windows). It keeps one host process running in the
/// session to share, normally the console session, and restarts it when that session changes
/// or the host exits. After an update it also reopens the TaltaVo windows the update closed.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class SessionLauncher
{
    private readonly string _exe;
    private Process? _host;
    /// <summary>
    /// uint.MaxValue means no host is running; Stop resets to it and Launch sets the real session
    /// only on success.
    /// </summary>
    private uint _hostSession = uint.MaxValue;
    /// <summary>
    /// Holds the last Remote Desktop session logged, so the pick is logged once per change instead
    /// of every two seconds.
    /// </summary>
    private uint _lastPickLogged = uint.MaxValue;

    // --- Win32 ---
    private const int WTSActive = 0;
    private const int WTSUserName = 5;
    private const int STARTF_USESHOWWINDOW = 1;
    private const short SW_SHOWMINNOACTIVE = 7, SW_SHOWNORMAL = 1;
    private const uint TOKEN_ALL_ACCESS = 0xF01FF;
    private const uint MAXIMUM_ALLOWED = 0x02000000;
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x400;
    private const uint CREATE_NO_WINDOW = 0x08000000;
    private const uint CREATE_BREAKAWAY_FROM_JOB = 0x01000000;

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSEnumerateSessions(nint server, int reserved, int version,
        out nint sessions, out int count);
    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformation(nint server, uint session, int infoClass,
        out nint buffer, out int bytes);
    [DllImport("wtsapi32.dll")] private static extern void WTSFreeMemory(nint memory);
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out nint token);
    [DllImport("kernel32.dll")] private static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("kernel32.dll")] private static extern nint GetCurrentProcess();
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(nint h);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(nint token, uint access, nint attrs,
        SECURITY_IMPERSONATION_LEVEL level, TOKEN_TYPE type, out nint newToken);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(nint token, TOKEN_INFORMATION_CLASS cls,
        ref uint info, int len);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(nint token, string? app, string cmd,
        nint procAttrs, nint threadAttrs, bool inherit, uint flags, nint env, string? dir,
        ref STARTUPINFO si, out PROCESS_INFORMATION pi);
    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out nint env, nint token, bool inherit);
    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(nint env);

    public SessionLauncher(string exePath) => _exe = exePath;

    // one tick every 2 s: keep exactly one host running, in the session to share

    public async Task RunAsync(CancellationToken ct)
    {
        FileLog.Write("service started · exe " + _exe);
        SasBridge.Start(ct);

        // after an update, reopen the windows the update closed once the new host has settled
        var reopen = UpdateRelaunch.Take();
        // Start time for ReopenWindows, which waits 4 s before trying and gives up after 3
        // minutes.
        var started = DateTime.UtcNow;
        while (!ct.IsCancellationRequested)
        {
            try { Tick(); }
            catch (Exception e) { FileLog.Write("service tick: " + e.Message); }
            // ReopenWindows removes entries as windows return; when it throws, the whole list is
            // cleared so a failing launch is not retried every tick.
            if (reopen.Count > 0)
                try { ReopenWindows(reopen, DateTime.UtcNow - started); }
                catch (Exception e) { FileLog.Write("reopen window: " + e.Message); reopen.Clear(); }
            // Cancellation during the delay breaks out of the loop, and Stop then kills the host.
            try { await Task.Delay(2000, ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
        }
        Stop();
        FileLog.Write("service stopped");
    }

    /// <summary>
    /// Example: host alive in session 1 and the pick becomes 3; Stop clears _host, so the
    /// exited-host branch is skipped and the host is launched in session 3.
    /// </summary>
    private void Tick()
    {
        var session = PickSession();
        var alive = _host != null && !_host.HasExited;

        // Steady state: a live host already sits in the chosen session.
        if (alive && session == _hostSession) return;

        if (alive && session != _hostSession)
        {
            FileLog.Write($"session to share changed {_hostSession} → {session}: restarting host");
            Stop();
        }

        // With no session, an exited host object is left as is and is disposed on a later tick
        // that finds a session.
        if (session == uint.MaxValue) return;       // nothing to show

        if (!alive && _host != null)
        {
            FileLog.Write("host exited (code " + SafeExitCode(_host) + "), restarting");
            _host.Dispose();
            _host = null;
        }

        // Launch logs its own failures and leaves _host null, so the next tick tries again.
        Launch(session);
    }

    /// <summary>When nobody is signed in at the console and exactly one remote user is signed in
    /// over Remote Desktop, that user's desktop is the one TaltaVo carries.
    ///
    /// The console session wins whenever someone is signed in there. A file 'no-rdp-follow'
    /// in the machine folder turns this off.</summary>
    private uint PickSession()
    {
        // Returns uint.MaxValue when no session is attached to the console, the same value this
        // launcher uses for nothing to show.
        var console = WTSGetActiveConsoleSessionId();
        try
        {
            if (console == uint.MaxValue) return console;               // nothing to show at all
            if (File.Exists(Path.Combine(HlxPaths.MachineDir, "no-rdp-follow"))) return console;
            if (!string.IsNullOrEmpty(SessionUser(console))) return console;    // someone is here

            uint pick = uint.MaxValue;
            int remoteUsers = 0;
            foreach (var (id, name, state) in Sessions())
            {
                // Session 0 holds the services and never has a desktop to share; inactive sessions
                // and the console itself are skipped.
                if (state != WTSActive || id == console || id == 0) continue;
                // Only stations named after the Remote Desktop listener count as remote sessions.
                if (!name.StartsWith("RDP-Tcp", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.IsNullOrEmpty(SessionUser(id))) continue;            // nobody signed in here
                pick = id; remoteUsers++;
            }
            // Example: with two signed-in remote sessions, remoteUsers is 2 and the empty console
            // is returned instead, where Tick still launches the host.
            if (remoteUsers == 1)
            {
                if (_lastPickLogged != pick)
                    FileLog.Write($"nobody at the console: sharing the Remote Desktop session {pick} of {SessionUser(pick)}");
                _lastPickLogged = pick;
                return pick;
            }
        }
        catch (Exception e) { FileLog.Write("session pick: " + e.Message); }
        // Also the result after any exception in the pick.
        return console;
    }

    /// <summary>Who is signed in there; "" for a session nobody is using.</summary>
    private static string SessionUser(uint session)
    {
        // A failed query counts as nobody signed in.
        if (!WTSQuerySessionInformation(nint.Zero, session, WTSUserName, out var buf, out _)) return "";
        // The buffer belongs to WTS and is freed with WTSFreeMemory after the string has been
        // copied out.
        try { return Marshal.PtrToStringUni(buf) ?? ""; }
        finally { WTSFreeMemory(buf); }
    }

    private static List<(uint id, string station, int state)> Sessions()
    {
        var list = new List<(uint, string, int)>();
        // On failure the list is empty, so PickSession finds no remote user and keeps the console.
        if (!WTSEnumerateSessions(nint.Zero, 0, 1, out var buf, out var count)) return list;
        try
        {
            int size = Marshal.SizeOf<WTS_SESSION_INFO>();
            for (int i = 0; i < count; i++)
            {
                // The sessions form one array; entry i starts at buf + i × size, e.g. with a
                // 24-byte struct the third entry is at buf + 48.
                var s = Marshal.PtrToStructure<WTS_SESSION_INFO>(buf + i * size);
                list.Add((s.SessionId, Marshal.PtrToStringUni(s.pWinStationName) ?? "", s.State));
            }
        }
        finally { WTSFreeMemory(buf); }
        return list;
    }

    /// <summary>
    /// ExitCode throws when the Process cannot report it; the log then shows "?".
    /// </summary>
    private static string SafeExitCode(Process p)
    { try { return p.ExitCode.ToString(); } catch { return "?"; } }
    public void Stop()
    {
        // Killing the whole tree removes anything the host started; failures are ignored because
        // the host may already be exiting.
        try { if (_host is { HasExited: false }) _host.Kill(entireProcessTree: true); }
        catch { }
        _host?.Dispose();
        _host = null;
        _hostSession = uint.MaxValue;
    }

    /// <summary>
    /// Mirrors the Win32 STARTUPINFOW layout; cb must carry its marshaled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb; public string? lpReserved; public string? lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2; public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION { public nint hProcess, hThread; public uint dwProcessId, dwThreadId; }
    private enum SECURITY_IMPERSONATION_LEVEL { SecurityAnonymous, SecurityIdentification, SecurityImpersonation, SecurityDelegation }
    private enum TOKEN_TYPE { TokenPrimary = 1, TokenImpersonation }
    private enum TOKEN_INFORMATION_CLASS { TokenSessionId = 12 }
    [StructLayout(LayoutKind.Sequential)]
    private struct WTS_SESSION_INFO { public uint SessionId; public nint pWinStationName; public int State; }
    /// <summary>
    /// Read by KillStrayHost to find a host left over from an earlier run.
    /// </summary>
    public static string HostPidFile => Path.Combine(HlxPaths.MachineDir, "host.pid");

    /// <summary>Stops a host left from an earlier launch: the pid in host.pid, if it is not the
    /// host this launcher runs and is still one of our processes.</summary>
    private void KillStrayHost()
    {
        try
        {
            // A missing file or a non-numeric content means there is nothing to stop.
            if (!File.Exists(HostPidFile)
                || !int.TryParse(File.ReadAllText(HostPidFile).Trim(), out var pid)) return;
            // The pid belongs to the host this launcher is tracking, so it is left alone.
            if (_host is { } mine && pid == mine.Id) return;
            using var p = Process.GetProcessById(pid);
            if (!HlxPaths.AppProcessNames.Any(n => p.ProcessName.Equals(n, StringComparison.OrdinalIgnoreCase)))
                return;                                 // the pid was reused by something else
            FileLog.Write($"stray host pid {pid} found: stopping it");
            p.Kill(entireProcessTree: true);
            // Waits up to 3 s so the old host is gone before the new one starts.
            p.WaitForExit(3000);
        }
        catch (ArgumentException) { }                   // not running any more
        catch (Exception e) { FileLog.Write("stray host check: " + e.Message); }
    }

    private void Launch(uint session)
    {
        // Runs before every launch, so a host from an earlier service run never overlaps a new
        // one.
        KillStrayHost();
        nint userToken = nint.Zero, dupToken = nint.Zero, env = nint.Zero;
        try
        {
            // The host runs under the service's own account, not the user's: its token is
            // duplicated as a primary token for CreateProcessAsUser.
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ALL_ACCESS, out userToken))
                throw new InvalidOperationException("OpenProcessToken " + Marshal.GetLastWin32Error());
            if (!DuplicateTokenEx(userToken, MAXIMUM_ALLOWED, nint.Zero,
                    SECURITY_IMPERSONATION_LEVEL.SecurityIdentification, TOKEN_TYPE.TokenPrimary, out dupToken))
                throw new InvalidOperationException("DuplicateTokenEx " + Marshal.GetLastWin32Error());
            var sid = session;
            // Moving the copy into the target session makes the host start there; the length 4 is
            // the size of the uint.
            if (!SetTokenInformation(dupToken, TOKEN_INFORMATION_CLASS.TokenSessionId, ref sid, 4))
                throw new InvalidOperationException("SetTokenInformation " + Marshal.GetLastWin32Error());

            // The environment block is built for the duplicated token and freed in finally.
            CreateEnvironmentBlock(out env, dupToken, false);

            // Puts the host on the interactive window station's default desktop of that session.
            var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            // Example: session 2 gives the quoted exe path followed by --host --session 2.
            var cmd = $"\"{_exe}\" --host --session {session}";

            // Breakaway, so the host is not part of the service's job object
            if (!CreateProcessAsUser(dupToken, null, cmd, nint.Zero, nint.Zero, false,
                    CREATE_UNICODE_ENVIRONMENT | CREATE_NO_WINDOW | CREATE_BREAKAWAY_FROM_JOB, env,
                    Path.GetDirectoryName(_exe), ref si, out var pi))
                throw new InvalidOperationException("CreateProcessAsUser " + Marshal.GetLastWin32Error());

            // GetProcessById opens its own handle, so both raw handles are closed; it is taken
            // before hProcess is closed, while the process is still held open.
            CloseHandle(pi.hThread);
            _host = Process.GetProcessById((int)pi.dwProcessId);
            CloseHandle(pi.hProcess);
            // Set only after a successful start, so Tick sees the host in this session from the
            // next tick on.
            _hostSession = session;
            FileLog.Write($"host launched in session {session}, pid {pi.dwProcessId}");
        }
        catch (Exception e) { FileLog.Write("launch failed: " + e.Message); }
        finally
        {
            // Runs on success and failure alike, releasing whatever was acquired.
            if (env != nint.Zero) DestroyEnvironmentBlock(env);
            if (dupToken != nint.Zero) CloseHandle(dupToken);
            if (userToken != nint.Zero) CloseHandle(userToken);
        }
    }
    // ============================ after an update ============================
    // The user's window is gone (the installer closed it): bring it back

    private void ReopenWindows(List<(int session, bool show)> pending, TimeSpan sinceStart)
    {
        // give the new host a few seconds first
        if (sinceStart < TimeSpan.FromSeconds(4)) return;
        // With 2 s ticks, attempts start after about 4 s and are retried each tick until the
        // 3-minute limit, which drops all remaining entries.
        if (sinceStart > TimeSpan.FromMinutes(3)) { FileLog.Write("update: window not reopened (nobody signed in)"); pending.Clear(); return; }

        // Walks backwards so RemoveAt does not shift entries not yet visited.
        for (int i = pending.Count - 1; i >= 0; i--)
        {
            var (session, show) = pending[i];
            if (UpdateRelaunch.WindowOpenIn(session)) { pending.RemoveAt(i); continue; }  // it came back itself
            // A false result keeps the entry for the next tick; an exception propagates to
            // RunAsync, which clears the list.
            if (LaunchWindow((uint)session, show)) pending.RemoveAt(i);
        }
    }

    private bool LaunchWindow(uint session, bool show)
    {
        nint userToken = nint.Zero, env = nint.Zero;
        try
        {
            // Unlike Launch, the window runs as the signed-in user, with that user's own token.
            if (!WTSQueryUserToken(session, out userToken)) return false;    // nobody signed in any more
            CreateEnvironmentBlock(out env, userToken, false);

            var si = new STARTUPINFO
            {
                cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default",
                dwFlags = STARTF_USESHOWWINDOW, wShowWindow = show ? SW_SHOWNORMAL : SW_SHOWMINNOACTIVE
            };
            var cmd = show ? $"\"{_exe}\"" : $"\"{_exe}\" --minimized";

            // Breakaway, so the window is not part of the service's job object
            if (!CreateProcessAsUser(userToken, null, cmd, nint.Zero, nint.Zero, false,
                    CREATE_UNICODE_ENVIRONMENT | CREATE_BREAKAWAY_FROM_JOB, env,
                    Path.GetDirectoryName(_exe), ref si, out var pi))
                throw new InvalidOperationException("CreateProcessAsUser " + Marshal.GetLastWin32Error());

            // The window is not tracked, so both handles are closed at once.
            CloseHandle(pi.hThread); CloseHandle(pi.hProcess);
            FileLog.Write($"update: window reopened {(show ? "" : "minimized ")}in session {session}, pid {pi.dwProcessId}");
            return true;
        }
        finally
        {
            if (env != nint.Zero) DestroyEnvironmentBlock(env);
            if (userToken != nint.Zero) CloseHandle(userToken);
        }
    }
}

/// <summary>Installs, removes and queries the hlxd service through sc.exe.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class ServiceInstaller
{
    /// <summary>
    /// Returns the exit code of sc start, or of sc create if that fails; any exception, including a
    /// copy that keeps failing, returns 1.
    /// </summary>
    public static int Install(string sourceExe, string? migrateFromDir)
    {
        try
        {
            Directory.CreateDirectory(@"C:\Program Files\TaltaVo");
            Directory.CreateDirectory(HlxPaths.MachineDir);
            var installed = Path.Combine(@"C:\Program Files\TaltaVo", "TaltaVo.exe");

            // Stop the service first and wait until it has stopped, so its executable can be replaced
            Sc("stop hlxd");
            // Polls up to 40 × 500 ms = 20 s; it ends early on STOPPED, UNKNOWN or "" (not
            // installed).
            for (int i = 0; i < 40; i++)
            {
                var s = Status();
                if (s is "STOP_PENDING" or "RUNNING" or "START_PENDING") { Thread.Sleep(500); continue; }
                break;
            }
            // The old install folder is dropped further down, once nothing runs from it
            var oldInstalled = Path.Combine(@"C:\Program Files\HyperLinx", "HyperLinx.exe");
            var killed = new List<Process>();
            // When the installer is itself the installed executable, no copy is made and no other
            // copies are stopped.
            bool different = !string.Equals(Path.GetFullPath(sourceExe),
                Path.GetFullPath(installed), StringComparison.OrdinalIgnoreCase);
            var me = Environment.ProcessId;
            foreach (var p in different
                ? HlxPaths.AppProcessNames.SelectMany(Process.GetProcessesByName)
                : System.Linq.Enumerable.Empty<Process>())
            {
                try
                {
                    // The current process is never stopped, even when it runs from one of the
                    // install folders.
                    if (p.Id == me) continue;
                    var path = p.MainModule?.FileName;
                    // Only copies running from the installed or the old install folder
                    if (string.Equals(path, installed, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(path, oldInstalled, StringComparison.OrdinalIgnoreCase))
                    { p.Kill(entireProcessTree: true); killed.Add(p); }
                }
                catch { /* not ours to stop, or already gone */ }
            }
            // Each stopped copy gets up to 5 s to exit so its executable is no longer in use
            // before the copy below.
            foreach (var p in killed) { try { p.WaitForExit(5000); } catch { } }
            System.Threading.Thread.Sleep(300);

            // now that nothing holds a resource, bring legacy data and settings across
            var dataError = HlxPaths.RetryMachineMigration();
            // A non-empty result is only logged; installation carries on.
            if (dataError.Length > 0) FileLog.Write("data folder: " + dataError);

            if (different)
            {
                // Up to 20 attempts 500 ms apart while the file is in use; the 20th IOException
                // reaches the outer catch and returns 1.
                for (int attempt = 1; ; attempt++)
                {
                    try { File.Copy(sourceExe, installed, true); break; }
                    catch (IOException) when (attempt < 20) { System.Threading.Thread.Sleep(500); }
                }
            }

            // Existing machine files are never overwritten; only missing ones are copied from the
            // given folder.
            if (migrateFromDir != null)
                foreach (var f in new[] { "identity.json", "settings.json" })
                {
                    var src = Path.Combine(migrateFromDir, f);
                    var dst = Path.Combine(HlxPaths.MachineDir, f);
                    if (File.Exists(src) && !File.Exists(dst)) File.Copy(src, dst);
                }
            // A failure here is logged and does not stop the installation.
            try { SessionCrypto.CopyUserKeyToMachine(migrateFromDir); }
            catch (Exception ex) { FileLog.Write("device key not carried over: " + ex.Message); }

            // Allow software to generate the Secure Attention Sequence (Ctrl+Alt+Del)
            Run("reg.exe", @"add HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System /v SoftwareSASGeneration /t REG_DWORD /d 3 /f");

            // Allow direct TCP to the installed program on private and domain networks; old rules go first
            Run("netsh.exe", $"advfirewall firewall delete rule name=\"HyperLinx direct\"");
            // Deleting both names first leaves exactly one rule after the add; the exit codes of
            // the deletes are not checked.
            Run("netsh.exe", $"advfirewall firewall delete rule name=\"TaltaVo direct\"");
            Run("netsh.exe", $"advfirewall firewall add rule name=\"TaltaVo direct\" dir=in action=allow program=\"{installed}\" protocol=TCP profile=private,domain");

            // Remote printing, installed before the service starts
            RemotePrint.Install(FileLog.Write);

            // The client app (current user, unelevated) writes its identity and settings into the
            // shared folder; the SYSTEM service reads them from there
            Run("icacls.exe", $"\"{HlxPaths.MachineDir}\" /grant *S-1-5-11:(OI)(CI)M /T /Q");

            // The service is recreated each time so its settings come only from the commands
            // below.
            Sc("delete hlxd");       // clean slate (upgrade or fresh install)
            Thread.Sleep(500);
            // The escaped quotes keep the installed path, which contains spaces, quoted inside
            // binPath, followed by --service.
            var createResult = Sc($"create hlxd binPath= \"\\\"{installed}\\\" --service\" start= auto obj= LocalSystem DisplayName= \"TaltaVo Remote Access (hlxd)\"");
            if (createResult != 0) return createResult;
            Sc("description hlxd \"Keeps this PC reachable with TaltaVo before login, through UAC prompts and on the lock screen.\"");
            // Restarts after 3 s, 5 s and 10 s on failures; the failure count resets after 86400 s
            // of running.
            Sc("failure hlxd reset= 86400 actions= restart/3000/restart/5000/restart/10000");
            var startResult = Sc("start hlxd");
            // Nothing runs out of the old folder any more: remove its executable, and the
            // folder itself if that leaves it empty.
            try
            {
                if (File.Exists(oldInstalled)) File.Delete(oldInstalled);
                // The old folder is removed only once it is empty.
                if (Directory.Exists(@"C:\Program Files\HyperLinx") && !Directory.EnumerateFileSystemEntries(@"C:\Program Files\HyperLinx").Any())
                    Directory.Delete(@"C:\Program Files\HyperLinx");
            }
            catch (Exception e) { FileLog.Write("old install folder not removed: " + e.Message); }
            return startResult;
        }
        catch (Exception e) { FileLog.Write("install failed: " + e); return 1; }
    }

    /// <summary>
    /// Stops app processes running in another session or from either install folder; copies in this
    /// session run from elsewhere are left.
    /// </summary>
    public static int Uninstall()
    {
        Sc("stop hlxd");
        System.Threading.Thread.Sleep(800);
        foreach (var p in HlxPaths.AppProcessNames.SelectMany(Process.GetProcessesByName))
            try
            {
                var path = p.MainModule?.FileName ?? "";
                var mine = p.SessionId != Process.GetCurrentProcess().SessionId
                           || path.StartsWith(@"C:\Program Files\TaltaVo", StringComparison.OrdinalIgnoreCase)
                           || path.StartsWith(@"C:\Program Files\HyperLinx", StringComparison.OrdinalIgnoreCase);
                if (mine) p.Kill(entireProcessTree: true);
            }
            catch { }
        RemotePrint.Uninstall();
        // Returns the exit code of sc delete.
        return Sc("delete hlxd");
    }

    public static string Status()
    {
        try
        {
            var psi = new ProcessStartInfo("sc.exe", "query hlxd") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(psi)!;
            var o = p.StandardOutput.ReadToEnd();
            p.WaitForExit(3000);
            if (o.Contains("1060")) return "";                // not installed
            foreach (var s in new[] { "RUNNING", "STOPPED", "START_PENDING", "STOP_PENDING" })
                if (o.Contains(s)) return s;
            // "" covers not installed and a failed query; UNKNOWN means a STATE line showing none
            // of the four states.
            return o.Contains("STATE") ? "UNKNOWN" : "";
        }
        catch { return ""; }
    }

    public static bool TryStart() => Sc("start hlxd") == 0;

    private static int Sc(string args) => Run("sc.exe", args);
    /// <summary>
    /// Returns the tool's exit code, or 1 if it cannot be started; the log shows only the first
    /// word of the arguments plus standard output on one line.
    /// </summary>
    private static int Run(string file, string args)
    {
        try
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi)!;
            var o = p.StandardOutput.ReadToEnd();
            p.WaitForExit(15000);
            FileLog.Write($"{file} {args.Split(' ')[0]} → {p.ExitCode} {o.Trim().Replace("\r\n", " | ")}");
            return p.ExitCode;
        }
        catch (Exception e) { FileLog.Write($"{file} {args}: {e.Message}"); return 1; }
    }
}
