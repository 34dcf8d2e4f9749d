using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace TaltaVo.Services;

/// <summary>Checks for a new version, and if there is one, downloads and runs it.</summary>
public static class Updater
{
    /// <summary>Raised when a newer build is about to take this one's place on disk
    /// and the program should exit, so that the new build can start.</summary>
    public static event Action? RestartRequired;

    /// <summary>
    /// The twenty-minute timeout covers the whole installer download as well as the small update
    /// checks, since both share this client.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(20) };
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// 1 while an install is in progress, 0 otherwise; flipped only with Interlocked so two callers
    /// cannot both see 0.
    /// </summary>
    static int _installing;

    /// <summary>Which installer to ask for.</summary>
    public static string Platform =>
        OperatingSystem.IsWindows() ? "windows"
        : OperatingSystem.IsMacOS() ? RuntimeInformation.OSArchitecture == Architecture.Arm64
            ? "mac-arm64" : "mac-x64"
        : OperatingSystem.IsAndroid() ? "android" : "unknown";

    /// <summary>Asks the server for the latest release for this platform.</summary>
    public static async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            // The running version goes along as a query value, escaped so any character in it
            // survives the URL.
            var url = AccountSession.Server + "/api/v1/updates/" + Platform +
                      "?v=" + Uri.EscapeDataString(AppVersion.Short);
            return await Http.GetFromJsonAsync<UpdateInfo>(url, Json, ct)
                             .ConfigureAwait(false);
        }
        catch { return null; }   // offline, or no server to ask: not an error
    }

    /// <summary>Downloads the new version, checks it, and starts it.
    /// Returns null on success, or a short reason when it could not.</summary>
    public static async Task<string?> DownloadAndInstallAsync(
        UpdateInfo u,
        Action<int>? progress = null,
        CancellationToken ct = default,
        bool background = false)
    {
        // An empty Url would make the Uri below throw, so it is turned away here with the same
        // answer as no update.
        if (!u.Available || u.Url.Length == 0) return "No update available.";

        // Never run a file that did not come over HTTPS.
        if (!u.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return "Refused: the update is not served over HTTPS.";

        if (OperatingSystem.IsAndroid() || OperatingSystem.IsIOS())
            return "Updates come from the store.";

        // One installer at a time. A second caller must not overwrite the first
        // one's downloaded file while it is running, and must not run it twice.
        if (Interlocked.Exchange(ref _installing, 1) == 1)
            return "An update is already being installed.";
        try
        {
            var dir = Path.Combine(Path.GetTempPath(), "TaltaVo-update");
            Directory.CreateDirectory(dir);
            // The file keeps the name from the URL path, which the Windows install later checks
            // for "Setup"; a URL ending in "/" has an empty name and falls back to "update.bin".
            var file = Path.Combine(dir, Path.GetFileName(new Uri(u.Url).LocalPath) is { Length: > 0 } n ? n : "update.bin");

            await DownloadAsync(u.Url, file, u.Size, progress, ct).ConfigureAwait(false);

            // An update without a checksum is refused outright, and this runs
            // whether the update is wanted by the user or installed silently.
            if (u.Sha256.Length != 64) return "Refused: the update has no checksum.";
            await using (var fs = File.OpenRead(file))
            {
                // ToHexString gives upper case, so the comparison ignores case to accept a server
                // that sends lower-case hex.
                var got = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct).ConfigureAwait(false));
                if (!got.Equals(u.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // A file that fails the check is closed and removed so nothing later can pick
                    // it up and run it.
                    await fs.DisposeAsync().ConfigureAwait(false);
                    TryDelete(file);
                    return "Refused: the download is damaged (checksum mismatch).";
                }
            }

            if (OperatingSystem.IsWindows())
                return InstallWindows(file, background);
            if (OperatingSystem.IsMacOS())
                return await InstallMacAsync(file, background, ct).ConfigureAwait(false);
            return "Updates are not supported on this system.";
        }
        catch (Exception ex) { return "Update failed: " + ex.Message; }
        finally { Interlocked.Exchange(ref _installing, 0); }
    }

    static async Task DownloadAsync(string url, string file, long size,
        Action<int>? progress, CancellationToken ct)
    {
        // ResponseHeadersRead lets the body stream straight to disk instead of being held in
        // memory first.
        using var res = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)
                                  .ConfigureAwait(false);
        res.EnsureSuccessStatusCode();
        // The server's Content-Length wins; the size from the update info is only a fallback, and
        // when both are missing or zero no progress is reported.
        var total = res.Content.Headers.ContentLength ?? size;

        await using var input = await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var output = File.Create(file);
        var buf = new byte[64 * 1024];
        long done = 0;
        var last = -1;
        int n;
        while ((n = await input.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
            done += n;
            if (total > 0)
            {
                // For example 3,200,000 of 6,400,000 bytes gives 50; the callback fires only when
                // the whole percent changes, so at most about 101 times.
                var pct = (int)(done * 100 / total);
                if (pct != last) { last = pct; progress?.Invoke(pct); }
            }
        }
    }

    static string? InstallWindows(string installer, bool background)
    {
        if (!OperatingSystem.IsWindows()) return "Windows only.";

        // When this program is signed, the installer must be signed too,
        // or it is not run.
        var here = Environment.ProcessPath;
        // An unsigned build of this program accepts an unsigned installer; the signature check
        // applies only when this copy is signed.
        if (here is not null && Authenticode.IsSigned(here) && !Authenticode.IsSigned(installer))
        {
            TryDelete(installer);
            return "Refused: the installer is not signed.";
        }

        // Only a Setup program is run.
        if (!Path.GetFileName(installer).Contains("Setup", StringComparison.OrdinalIgnoreCase))
        {
            TryDelete(installer);
            return "This build has no installer yet: download it from downloads.example/download.";
        }

        // Under SYSTEM there is no user to answer an elevation prompt, so Setup is started
        // directly; otherwise the shell is needed for the "runas" verb.
        var silent = Environment.UserName.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase);
        var psi = new ProcessStartInfo(installer,
            "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS /SP- /LOG")
        {
            UseShellExecute = !silent,     // outside the SYSTEM account, Setup is started elevated
            Verb = silent ? "" : "runas",
            CreateNoWindow = true,
        };
        // Note which sessions hold a window, so the new build can reopen them.
        UpdateRelaunch.Remember(show: !background);
        try { Process.Start(psi); }
        catch (System.ComponentModel.Win32Exception)
        {
            // The note was written just before the start; left behind after a refused elevation,
            // it could reopen windows on a later launch.
            TryDelete(UpdateRelaunch.NoteFile);   // not restarting: no one to say where to reopen
            return "The update needs administrator permission.";
        }
        FileLog.Write("update: started " + Path.GetFileName(installer));
        return null;
    }

    static async Task<string?> InstallMacAsync(string zip, bool background, CancellationToken ct)
    {
        // Inside the .app's Contents/MacOS, so the bundle is two levels up.
        var here = Environment.ProcessPath;
        // For example /Applications/TaltaVo.app/Contents/MacOS/TaltaVo gives
        // /Applications/TaltaVo.app.
        var bundle = here is null ? null : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", ".."));
        if (bundle is null || !bundle.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
            return "Run TaltaVo from its .app to update it.";

        var stage = Path.Combine(Path.GetTempPath(), "TaltaVo-update", "stage");
        // A stage left by an earlier attempt is cleared, or its old .app could be the one picked
        // below.
        if (Directory.Exists(stage)) Directory.Delete(stage, recursive: true);
        Directory.CreateDirectory(stage);
        if (await RunAsync("/usr/bin/ditto", ["-x", "-k", zip, stage], ct) != 0)
            return "Could not unpack the update.";

        var app = Directory.GetDirectories(stage, "*.app").FirstOrDefault();
        if (app is null) return "The update contains no app.";

        // Check the signature before anything replaces the running copy.
        var signed = await RunAsync("/usr/bin/codesign", ["--verify", bundle], ct) == 0;
        if (signed && await RunAsync("/usr/bin/codesign", ["--verify", "--deep", "--strict", app], ct) != 0)
            return "Refused: the update's signature is not valid.";

        // A process cannot replace itself: start a small script that waits for
        // us to exit, swaps the bundle, and starts the new one.
        var script = Path.Combine(Path.GetTempPath(), "TaltaVo-update", "swap.sh");
        // Every path goes through Sh so spaces or quotes in it cannot split or break the shell
        // commands.
        await File.WriteAllTextAsync(script, $"""
            #!/bin/sh
            while kill -0 {Environment.ProcessId} 2>/dev/null; do sleep 0.5; done
            rm -rf {Sh(bundle + ".old")}
            mv {Sh(bundle)} {Sh(bundle + ".old")} && mv {Sh(app)} {Sh(bundle)} && rm -rf {Sh(bundle + ".old")}
            xattr -dr com.apple.quarantine {Sh(bundle)} 2>/dev/null
            {(background ? "open -g " + Sh(bundle) + " --args --minimized" : "open " + Sh(bundle))}

            """, ct);
        // The script is run through /bin/sh below, so this mode change is not what lets it start.
        await RunAsync("/bin/chmod", ["+x", script], ct);
        Process.Start(new ProcessStartInfo("/bin/sh") { ArgumentList = { script }, UseShellExecute = false, CreateNoWindow = true });
        FileLog.Write("update: swapping the app bundle and restarting");
        // The script waits for this process to exit, so ask for the exit.
        RestartRequired?.Invoke();
        return null; // the caller exits; the script then swaps and restarts
    }

    /// <summary>
    /// Wraps in single quotes and turns each ' into '\'' , so "it's" becomes 'it'\''s'.
    /// </summary>
    static string Sh(string s) => "'" + s.Replace("'", "'\\''") + "'";

    static async Task<int> RunAsync(string file, string[] args, CancellationToken ct)
    {
        try
        {
            var psi = new ProcessStartInfo(file) { UseShellExecute = false,
                CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in args) psi.ArgumentList.Add(a);
            // Output is redirected but never read, so a tool that writes much output could block
            // before it exits.
            using var p = Process.Start(psi)!;
            await p.WaitForExitAsync(ct).ConfigureAwait(false);
            return p.ExitCode;
        }
        catch { return -1; }
    }

    /// <summary>Checks for a new version two minutes after the start and then
    /// every six hours, while the program lives, and reports each new one
    /// through <paramref name="found"/>.
    /// With <paramref name="autoInstall"/>, a release is installed in the
    /// background when <paramref name="idle"/> says the user is away, and
    /// either the server marks it mandatory or it has been seen for twelve hours.
    /// A failed install is logged and handed to <paramref name="failed"/>.</summary>
    public static void StartBackground(Func<bool> idle, Action<UpdateInfo>? found = null,
        bool autoInstall = true, CancellationToken ct = default, Action<string>? failed = null)
    {
        Safe.Fire(Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromMinutes(2), ct).ConfigureAwait(false);
            // Reset whenever a different version appears, so the twelve hours count from when that
            // version was first seen.
            DateTime? firstSeen = null;   // a non-mandatory release waits out a grace period
            var seenVersion = "";
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var u = await CheckAsync(ct).ConfigureAwait(false);
                    if (u is { Available: true })
                    {
                        if (u.Version != seenVersion)
                        {
                            seenVersion = u.Version;
                            firstSeen = DateTime.UtcNow;
                            found?.Invoke(u);
                        }
                        // While firstSeen is null the subtraction is null and the comparison is
                        // false, but a set version always sets firstSeen first.
                        var due = u.Mandatory || (DateTime.UtcNow - firstSeen) > TimeSpan.FromHours(12);
                        if (autoInstall && due && idle())
                        {
                            var err = await DownloadAndInstallAsync(u, ct: ct, background: true).ConfigureAwait(false);
                            FileLog.Write(err is null ? "update: installing " + u.Version : "update: " + err);
                            // A throwing failure handler must not end the loop, so its exceptions
                            // are swallowed.
                            if (err is not null) try { failed?.Invoke(err); } catch { }
                        }
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { FileLog.Write("update check failed: " + ex.Message); }
                // Cancellation during the wait leaves the loop rather than surfacing as an error.
                try { await Task.Delay(TimeSpan.FromHours(6), ct).ConfigureAwait(false); }
                catch { break; }
            }
        }, ct), "background update check");
    }

    static void TryDelete(string f) { try { File.Delete(f); } catch { } }
}

/// <summary>Checks Authenticode signatures, to the depth a program needs:
/// this either is signed and the signature is intact, or is not.</summary>
public static class Authenticode
{
    /// <summary>
    /// The WINTRUST_ACTION_GENERIC_VERIFY_V2 policy GUID passed to WinVerifyTrust.
    /// </summary>
    static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>True when the program at <paramref name="path"/> carries a
    /// signature that still matches its bytes.</summary>
    public static bool IsSigned(string path)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try { return Verify(path) == 0; }         // ERROR_SUCCESS: signed and valid
        catch { return false; }                   // no signature, or it does not check out
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action,
        ref WINTRUST_DATA data);

    // wintrust.dll's structure of this name.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Fields follow the native structure's order exactly; a reordered or missing field shifts
    /// everything after it and corrupts the call.
    /// </summary>
    struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData, pSIPClientData;
        public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice;
        public IntPtr pFile;            // a WINTRUST_FILE_INFO, since dwUnionChoice is 1
        public uint dwStateAction;
        public IntPtr hWVTStateData, pwszURLReference;
        public uint dwProvFlags, dwUIContext;
        public IntPtr pSignatureSettings;
    }

    static int Verify(string path)
    {
        var fi = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = path,
        };
        var pFi = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(fi, pFi, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2,                  // WTD_UI_NONE: never pop a dialog
                fdwRevocationChecks = 0,         // WTD_REVOKE_NONE
                dwUnionChoice = 1,               // WTD_CHOICE_FILE
                pFile = pFi,
                dwStateAction = 1,               // WTD_STATEACTION_VERIFY
                dwProvFlags = 0x80,              // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
            };

            // Any non-zero result, including a missing signature, counts as not signed.
            var rc = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
            // Close the state the verify allocated.
            data.dwStateAction = 2;              // WTD_STATEACTION_CLOSE
            // The close call runs even when verify failed, so the state it holds is always
            // released.
            WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
            return rc;
        }
        finally { Marshal.FreeHGlobal(pFi); }
    }
}
