using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Avalonia.Threading;
using TaltaVo.Capture;
using TaltaVo.Core.Protocol;
using TaltaVo.Services;
using TaltaVo.Services.Daemon;
using TaltaVo.Services.Mac;

namespace TaltaVo.App;

/// <summary>Rides in the running host: owns the share/relay services and exposes UI-friendly events.</summary>
public sealed class HostController : IAsyncDisposable
{
    /// <summary>
    /// The unattended-access state of this PC, as one label/colour on the Sharing cards.
    /// </summary>
    public enum ServiceHealth
    {
        /// <summary>The TaltaVo service is running (or no service is needed here).</summary>
        Ok,
        /// <summary>Installed but not running.</summary>
        Stopped,
        /// <summary>No service: reachable only while a TaltaVo window stays open.</summary>
        NotInstalled,
        /// <summary>The service is starting, or being started or installed from this window.</summary>
        Starting
    }

    /// <summary>Sharing runs from this window alone, without the service (QuickSupport).</summary>
    public static bool Standalone { get; set; }
    public AppSettings Settings { get; private set; }
    public LocalIdentity Identity { get; private set; } = LocalIdentity.Load();
    ShareService _share;
    RelayClient _relay;

    public event Action<string>? Log;
    public event Action? Changed;
    public event Action<string, string>? ChatReceived;
    public event Action<string, bool>? VoiceChanged;
    public event Action<TransferItem>? TransferChanged;

    /// <summary>The temporary support code this host accepts, once enabled.</summary>
    public string? SupportCode { get; private set; }

    /// <summary>This PC's unattended state, refreshed on every host timer tick: the Sharing badge.</summary>
    public ServiceHealth ServiceState { get; private set; }

    public event Action? SupportCodeChanged;

    /// <summary>Hands out a fresh support code.</summary>
    public void EnableSupportCode()
    {
        SupportCode = _share.NewSupportCode();
        SupportCodeChanged?.Invoke();
    }

    /// <summary>The service's state as Windows last reported it ("RUNNING", "STOPPED", …; empty: not installed).</summary>
    public string ServiceStatus { get; private set; } = "";

    /// <summary>True while the service answers and runs this PC's sharing.</summary>
    public bool ServiceOk => ServiceMode && ServiceState == ServiceHealth.Ok;

    /// <summary>This window's version, which the service should not be older than.</summary>
    public string ClientVersion => typeof(HostController).Assembly.GetName().Version?.ToString() ?? "";

    /// <summary>What the service reports about its engine.</summary>
    public string ServiceEngine { get; private set; } = "";

    readonly DispatcherTimer? _cursorTimer;
    bool _serviceActionRunning;
    static int _installRunning;
    bool _updateTried;
    bool _starting = true;

    async Task RefreshServiceStateAsync()
    {
        var before = ServiceState;
        if (!OperatingSystem.IsWindows() || Standalone || Portable || ServiceMode)
        {
            ServiceState = ServiceHealth.Ok;
        }
        else if (!_serviceActionRunning)
        {
            var status = await Task.Run(() =>
                OperatingSystem.IsWindows() ? ServiceInstaller.Status() : "RUNNING");
            ServiceStatus = status;
            ServiceState = status.Length == 0 ? ServiceHealth.NotInstalled
                : status == "RUNNING" ? ServiceHealth.Ok
                : status.Contains("PENDING") ? ServiceHealth.Starting
                : ServiceHealth.Stopped;
        }
        if (ServiceState != before) Changed?.Invoke();
    }

    /// <summary>
    /// Installs the TaltaVo service on a PC that never had one, or starts it when it is stopped
    /// (the badge's button): sharing continues from this window either way. Returns true when the
    /// service runs, was started, or was installed.
    /// </summary>
    public async Task<bool> StartOrInstallServiceAsync()
    {
        // Only one service action runs at a time, and none while an install from the startup
        // proposal holds the install flag. The caller gets false in those cases and nothing
        // changes.
        if (!OperatingSystem.IsWindows() || _serviceActionRunning || Volatile.Read(ref _installRunning) != 0) return false;
        _serviceActionRunning = true;
        // The badge shows Starting at once. RefreshServiceStateAsync leaves the state alone while
        // _serviceActionRunning is set, so this value stays until the finally block.
        ServiceState = ServiceHealth.Starting;
        Changed?.Invoke();
        try
        {
            // A service that is installed but stopped only needs starting: no install, no prompt.
            var status = await Task.Run(() => OperatingSystem.IsWindows()
                ? ServiceInstaller.Status() : "");
            // TryStart is tried only on an installed service that is not running. If it fails, the
            // code falls through to the install path below, which is how a refused start turns
            // into a repair.
            if (status.Length > 0 && status != "RUNNING" && await Task.Run(() => OperatingSystem.IsWindows()
                && ServiceInstaller.TryStart()))
            {
                Log?.Invoke("Starting the TaltaVo service…");
                return true;
            }
            // This check comes after the start attempt because a RUNNING status skips that
            // attempt, and it must still return true without prompting.
            if (status == "RUNNING") return true; // already running
            var exe = Environment.ProcessPath ?? "";
            if (exe.Length == 0) return false;
            // The elevation prompt must never be raised twice over the user.
            if (Interlocked.CompareExchange(ref _installRunning, 1, 0) != 0) return false;
            Log?.Invoke("Installing the TaltaVo service — confirm the Windows administrator prompt.");
            // The result has three outcomes. 0 means installed. -1 means an exception, and a
            // dismissed "runas" prompt surfaces that way. null means the installer was still
            // running after 180 s.
            int? code = await Task.Run(() =>
            {
                try
                {
                    var info = new ProcessStartInfo(exe,
                        "--install --migrate \"" + HlxPaths.UserDir + "\"")
                    {
                        UseShellExecute = true,
                        Verb = "runas",
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    using var p = Process.Start(info);
                    // 180000 ms is 3 minutes for the user to answer the prompt and for the install
                    // to finish. A null process is treated like a timeout.
                    p?.WaitForExit(180000);
                    return p is { HasExited: true } ? p.ExitCode : (int?)null;
                }
                catch { return -1; }
                finally { Volatile.Write(ref _installRunning, 0); }
            });
            Log?.Invoke(code == 0 ? "TaltaVo service installed and started"
                : code == -1 ? "Administrator prompt declined: the service was not started"
                : "Service install failed (code " + (code?.ToString() ?? "timeout") + ")");
            // A declined prompt gets no notice; any other failure, a timeout too, does.
            if (code is not (0 or -1))
                Notices.Post(NoticeText.HostProblem(
                    Lf("The TaltaVo service couldn't be installed", "Le service TaltaVo n'a pas pu être installé"),
                    Lf("Unattended access (reaching this PC when nobody is there, the lock screen and administrator prompts) needs it. Error code " + (code?.ToString() ?? "timeout") + ". Try again from Settings → Security.",
                        "L'accès sans surveillance (joindre ce PC quand personne n'est là, l'écran de verrouillage et les invites administrateur) en a besoin. Code d'erreur " + (code?.ToString() ?? "délai dépassé") + ". Réessayez depuis Paramètres → Sécurité.")));
            // Only a confirmed install clears the decline flag. After a failure or a dismissal the
            // flag keeps whatever AutoInstallCore last saved.
            if (code == 0)
            {
                // Said yes at the prompt: the service it installs is wanted again from now on.
                Settings.ServiceInstallDeclined = false;
                // A failed save is ignored. The install already happened, and only the flag is
                // lost for the next launch.
                try { Settings.Save(); } catch { }
            }
            return code == 0;
        }
        finally
        {
            _serviceActionRunning = false;
            // The refresh must run after _serviceActionRunning is cleared. Otherwise it would skip
            // the status query and the badge would stay on Starting.
            await RefreshServiceStateAsync();
        }
    }

    public HostController(AppSettings settings)
    {
        Settings = settings;
        // TLS defaults are configured before Build, so the ShareService and RelayClient created
        // next pick them up.
        RelayDefaults.ConfigureTls(settings); // before any service object exists
        HostPipeline.UseHardwareEncoder = settings.UseHardwareEncoder;
        (_share, _relay) = Build();
        // Start-up runs fire-and-forget. Until it finishes, _starting keeps the timer from
        // entering service mode or nudging the service at the same time.
        Safe.Fire(StartupAsync(), "sharing start-up");

        // A standalone window publishes no device key.
        if (!Standalone)
        {
            TeamDevice.Log += line => Post(() => Log?.Invoke(line));
            // Policy changes arrive off the UI thread. They are posted so that _share, which Build
            // may have replaced, is only touched from the UI thread.
            TeamDevice.PolicyChanged += _ => Post(ApplyTeamPolicy);
            ApplyTeamPolicy();
            // While the service serves this identity, it publishes the device key itself.
            if (!OperatingSystem.IsWindows() || !DaemonClient.IsAvailable(300))
                TeamDevice.Start(() => Identity, AccountSession.DeviceInfo, CancellationToken.None);
        }
        var ticks = 0;
        // Every 3 s the timer refreshes the badge and looks for the service to answer. ticks
        // counts only the ticks where the service did not answer.
        _modeTimer = new DispatcherTimer(TimeSpan.FromSeconds(3), DispatcherPriority.Background,
            async (_, _) => { await Safe.Guard(async () =>
            {
                await RefreshServiceStateAsync();
                if (OperatingSystem.IsWindows() && !Standalone && !ServiceMode && !_starting)
                {
                    // Join the service as soon as it answers; meanwhile nudge a stopped one.
                    if (DaemonClient.IsAvailable(300)) await EnterServiceModeAsync();
                    else if (++ticks % 10 == 0 && !Portable)
                        Safe.Run(() =>
                        {
                            if (OperatingSystem.IsWindows() && ServiceInstaller.Status() == "STOPPED")
                                ServiceInstaller.TryStart(); // every ~30 s while waiting
                        }, "service restart");
                }
            }, "service mode check"); });
        _modeTimer.Start();
        // On macOS the cursor overlay is refreshed from this process while viewers watch, ~7 times a second.
        if (OperatingSystem.IsMacOS())
        {
            // 150 ms is about 6.7 refreshes a second. The refresh only happens while this window
            // shares and has viewers.
            _cursorTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(150), DispatcherPriority.Background,
                (_, _) => Safe.Invoke(() =>
                {
                    if (OperatingSystem.IsMacOS() && !ServiceMode && _share.Stats.Viewers > 0)
                    {
                        try { MacCursor.Refresh(); } catch { }
                    }
                }, "mac cursor timer"));
            _cursorTimer.Start();
        }
    }

    (ShareService, RelayClient) Build()
    {
        // Every sharing option is copied from Settings at build time. ApplySettingsAsync repeats
        // most of these assignments, so a new option belongs in both places.
        var share = new ShareService(Settings.LanPort, fps: 60)
        {
            AllowInput = Settings.AllowInput,
            DisplayIndex = Settings.DisplayIndex,
            Quality = Settings.Quality,
            AllowClipboard = Settings.AllowClipboard,
            AllowFileTransfer = Settings.AllowFileTransfer,
            AllowSound = Settings.ShareSound,
            AllowRestart = Settings.AllowRestart,
            AllowBlockInput = Settings.AllowBlockInput,
            AllowPrivacy = Settings.AllowPrivacy,
            DownloadDir = Settings.DownloadDir,
            HostName = Identity.DeviceName,
            RelayHost = Settings.UseRelay ? Settings.EffectiveRelayHost : "",
            RelayPort = Settings.EffectiveRelayPort,
            AllowUdpDirect = Settings.DirectUdp,
            AllowQuicDirect = Settings.QuicDirect,
            AllowH265 = Settings.UseH265 && Settings.UseHardwareEncoder
        };
        if (!Standalone) share.EnableRemotePrint(); // host only; connect builds never serve print
        // SilentReadmit is on for every non-standalone host.
        share.SilentReadmit = !Standalone;
        var rc = new RelayClient(Identity, share) { Approve = ApproveAsync };
        rc.IdChanged += _ => Post(() => Changed?.Invoke());
        share.Log += l => Post(() => Log?.Invoke(l));
        rc.Log += l => Post(() => Log?.Invoke(l));
        rc.StateChanged += _ => Post(() => Changed?.Invoke());
        share.ChatReceived += (w, t) => Post(() => ChatReceived?.Invoke(w, t));
        share.VoiceChanged  += (w, on) => Post(() => VoiceChanged?.Invoke(w, on));
        share.TransferChanged += t => Post(() => TransferChanged?.Invoke(t));
        // A viewer key learned during a session becomes a trusted device at once and is saved. A
        // failed save leaves the trust in memory for this run only.
        share.ViewerKeyLearned += (id, key) => Post(() =>
        {
            Settings.Trust(id, key);
            try { Settings.Save(); } catch (Exception e) { Log?.Invoke("Could not save settings: " + e.Message); }
            Log?.Invoke(LocalIdentity.Formatted(id) + " added to trusted devices (recognised by its device key)");
        });
        return (share, rc);
    }

    /// <summary>
    /// All service and relay events are raised on other threads. This marshals each one to the UI
    /// thread before UI handlers run.
    /// </summary>
    static void Post(Action a) => Avalonia.Threading.Dispatcher.UIThread.Post(() => Safe.Invoke(a, "sharing event"));

    /// <summary>--portable (and standalone windows): never the machine-wide service.</summary>
    static bool Portable => Standalone || Environment.GetCommandLineArgs()
        .Any(a => string.Equals(a, "--portable", StringComparison.OrdinalIgnoreCase));

    async Task StartupAsync()
    {
        try
        {
        // On macOS the pipeline factory must be set before StartServices creates any capture.
        if (OperatingSystem.IsMacOS())
        {
            // Own the pipeline assembly from here on: HostPipeline stays platform-agnostic and
            // this factory is the only place that names the mac implementation of it.
            HostPipeline.PlatformFactory = (index, log) => new MacPipeline(index, log);
            // The capture/send loops must not be timer-coalesced by App Nap.
            MacAppNap.Disable();
            // The permissions are checked up front and reported in the log. Like every line
            // before the first await, they are posted, so the window that subscribes after
            // construction still gets them.
            foreach (var line in MacPermissions.Ensure()) Post(() => Log?.Invoke(line));
            StartServices();
            return;
        }
        if (!OperatingSystem.IsWindows())
        {
            Post(() => Log?.Invoke("This computer can connect to and control your PCs. Being controlled from "
                        + "another computer is not available on this platform yet."));
            return;
        }
        // Standalone: this window alone carries sharing.
        if (Standalone) { StartServices(); return; }

        // A service that already answers wins.
        if (DaemonClient.IsAvailable(300)) { await EnterServiceModeAsync(); return; }

        // Is the service already installed? Give it up to 25 s to answer, starting it when stopped.
        var installedStatus = await Task.Run(() => OperatingSystem.IsWindows() ? ServiceInstaller.Status() : "");
        // Portable runs skip waiting for an installed service and share from this window.
        if (installedStatus.Length > 0 && !Portable)
        {
            var startDenied = false;
            if (installedStatus != "RUNNING" && installedStatus != "START_PENDING")
                Log?.Invoke("Starting the TaltaVo service…");
            // The wait is capped at 25 s. Each pass costs up to a 300 ms probe, a status query and
            // a 1 s delay, so it makes roughly 18–20 attempts.
            var until = DateTime.UtcNow.AddSeconds(25);
            while (DateTime.UtcNow < until)
            {
                if (DaemonClient.IsAvailable(300)) { await EnterServiceModeAsync(); return; }
                var status = await Task.Run(() => OperatingSystem.IsWindows() ? ServiceInstaller.Status() : "");
                // Only STOPPED triggers a start. START_PENDING and other states are waited out. A
                // refused start ends the wait early.
                if (status == "STOPPED"
                    && !await Task.Run(() => OperatingSystem.IsWindows() && ServiceInstaller.TryStart()))
                {
                    // Windows refused the start: repair the service instead of waiting.
                    startDenied = true;
                    break;
                }
                await Task.Delay(1000);
            }
            if (startDenied)
            {
                Log?.Invoke("Windows did not let this window start the TaltaVo service — repairing it.");
                // repair bypasses both the earlier decline and the STOPPED shortcut, so the
                // install prompt is raised.
                AutoInstallService(repair: true);
            }
            else
            {
                Log?.Invoke("The TaltaVo service did not answer — sharing from this window meanwhile.");
            }
            // Sharing starts here even when a repair is under way, because AutoInstallService
            // returns immediately and its work runs on its own.
            StartServices();
            return;
        }

        StartServices();            // unattended access unavailable for now: sharing from THIS window
        AutoInstallService(); // a proposal, never a wall: host the whole PC from now on
        }
        finally
        {
            // Clearing this lets the mode timer take over joining and nudging the service,
            // whichever branch start-up left through.
            _starting = false;
        }
    }

    /// <summary>LAN listener + relay signaling in this process (the fallback when there is no service).</summary>
    void StartServices()
    {
        if (Settings.LanListener)
        {
            // A failed LAN listener is only logged, so relay signaling still starts.
            try { _share.StartLan(); } catch (Exception e) { Post(() => Log?.Invoke("LAN listener failed: " + e.Message)); }
        }
        if (Settings.UseRelay)
        {
            _relay.Start(Settings.EffectiveRelayHost, Settings.EffectiveRelayPort);
        }
        else
        {
            Post(() => Log?.Invoke("Network disabled: only direct IP connections work."));
        }
    }

    /// <summary>
    /// Sharing now lives in the TaltaVo service. The UI keeps its status display and its
    /// Settings toggles — forwarded over the daemon pipe.
    /// </summary>
    async Task EnterServiceModeAsync()
    {
        // This is re-entrancy protection. The timer can call this again while a service connection
        // already exists.
        if (ServiceMode) return;
        var client = new DaemonClient();
        // If the pipe does not connect within 1 s, this window keeps sharing, and the next tick
        // tries again.
        if (!await client.ConnectAsync(1000)) { await client.DisposeAsync(); return; }
        _daemon = client;
        // This window never listens or talks to the relay while the service lives.
        await _relay.DisposeAsync();
        await _share.DisposeAsync();
        // Settings and identity now come from the machine-wide folder, keeping this window's
        // viewer-side settings.
        HlxPaths.DataDir = HlxPaths.MachineDir;
        try { Settings = MergeViewerSide(AppSettings.Load(), Settings); } catch { }
        try { Identity = LocalIdentity.Load(); } catch { }
        RelayDefaults.ConfigureTls(Settings);
        (_share, _relay) = Build();
        client.StatusReceived += st => Post(() =>
        {
            _daemonStatus = st;
            // The service generates its own ID on first run: adopt it here (tray + Sharing header show the number).
            if (st.Id is not null && st.Id != Identity.TaltaVoId) Identity.TaltaVoId = st.Id;
            // The service's device name is shown here too.
            if (st.Name is not null) Identity.DeviceName = st.Name;
            Changed?.Invoke();
        });
        client.LogLine += l => Post(() => Log?.Invoke(l));
        client.OfferReceived += m => Post(() => Safe.Fire(HandleDaemonOfferAsync(m), "service offer"));
        client.OfferDone += sid => Post(() =>
        {
            // Resolved in the service: close the pending dialog here.
            if (_daemonOffers.Remove(sid, out var w)) w.TrySetResult((false, false));
        });
        // Chat and voice come from the service.
        client.ChatReceived += (who, text) => Post(() => ChatReceived?.Invoke(who, text));
        client.VoiceChanged += (who, on) => Post(() => VoiceChanged?.Invoke(who, on));
        client.TalkBackState += on => Post(() => _talkBackAnswer?.TrySetResult(on));
        // A dropped pipe returns this window to its own sharing.
        client.Disconnected += () => Post(() => Safe.Fire(LeaveServiceModeAsync(), "leave service mode"));

        // Remember the service's version, from its hello or as already known.
        client.ServiceVersion += v => Post(() => OnServiceHello(client, v));
        // The version may have arrived before the handler above was attached. Both paths go
        // through OnServiceHello.
        if (client.KnownServiceVersion is { } known)
            Post(() => OnServiceHello(client, known));
        Log?.Invoke("Unattended access active: sharing runs in the TaltaVo service");
        Changed?.Invoke();
    }


    /// <summary>
    /// One administrator prompt installs the TaltaVo service. A dismissed prompt means "declined":
    /// never prompt again, except to repair (Settings → Security has the button).
    /// </summary>
    void AutoInstallService(bool repair = false)
    {
        // A decline blocks only the proposal. repair always proceeds.
        if (!OperatingSystem.IsWindows() || (Settings.ServiceInstallDeclined && !repair)) return;
        if (Portable) return; // whole-install mode: no machine-wide service
        var exe = Environment.ProcessPath ?? "";
        if (exe.Length == 0) return;
        Safe.Run(() => { if (OperatingSystem.IsWindows())
        {
        // Never two installs racing (a manual button press vs the startup proposal):
        // the second prompt would either dialog twice or undo the first.
        if (Interlocked.CompareExchange(ref _installRunning, 1, 0) != 0) return;
        try { AutoInstallCore(repair, exe); }
        finally { Volatile.Write(ref _installRunning, 0); }
        } }, "service auto-install");
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    void AutoInstallCore(bool repair, string exe)
    {
        // STOPPED needs no prompt: the service is only started. repair skips this
        // (the window itself never managed to start the service).
        var state = repair ? "" : ServiceInstaller.Status();
        if (state == "STOPPED")
        {
            var kicked = ServiceInstaller.TryStart();
            Post(() => Log?.Invoke(kicked
                    ? "Starting the TaltaVo service…"
                    : "The TaltaVo service is installed but stopped, and Windows did not let this window start it (Settings → Security → Install service repairs it)."));
            return;
        }
        // Any non-empty state other than STOPPED, for example RUNNING or a pending state, means
        // the service exists, so nothing is done.
        if (state.Length > 0) return;

        // The elevation state decides whether a prompt is announced, or whether installing needs the manual path.
        var elevation = Elevation.Current();
        // Already elevated: the install runs without a prompt to confirm.
        var noPrompt = elevation == ElevationState.Elevated;
        // A standard user cannot confirm a prompt with their own account, so no install is
        // attempted. The manual button is the way forward.
        if (elevation == ElevationState.StandardUser)
        {
            Post(() => Log?.Invoke("Unattended access needs an administrator once: Settings → Security → Install service (sharing works from this window meanwhile)."));
            return;
        }
        Post(() => Log?.Invoke(noPrompt
            ? "Setting up unattended access (TaltaVo service)…"
            : "Setting up unattended access (TaltaVo service) — confirm the Windows administrator prompt on this PC's screen."));
        try
        {
            var info = new ProcessStartInfo(exe, "--install --migrate \"" + HlxPaths.UserDir + "\"") { UseShellExecute = true, Verb = "runas" };
            info.WindowStyle = ProcessWindowStyle.Hidden;
            using var p = Process.Start(info);
            p?.WaitForExit(180000);
            // null means the installer was still running after 3 minutes. A non-zero exit is
            // reported but does not set the decline flag.
            var code = p is { HasExited: true } ? p.ExitCode : (int?)null;
            Post(() =>
            {
                if (Log is null) return;
                Log(code == 0 ? "Unattended access installed: TaltaVo now runs as a Windows service on this PC"
                    : "Service install failed (code " + (code?.ToString() ?? "timeout") + ") — sharing continues from this window");
            });
        }
        catch (Exception)
        {
            // Prompt declined: the true standalone fallback. No nagging, ever.
            Settings.ServiceInstallDeclined = true;
            try { Settings.Save(); } catch { }
            Post(() => Log?.Invoke("Administrator prompt dismissed — sharing continues from this window (UAC prompts and the lock screen won't be reachable). Settings → Security → Install service to enable it later."));
        }
    }

    /// <summary>
    /// Remembers what the service reported and updates a service that is older than this window.
    /// </summary>
    void OnServiceHello(DaemonClient client, string version)
    {
        ServiceVersion = version;
        ServiceEngine = client.ServiceEngine;
        Changed?.Invoke();
        CheckServiceVersion(version);
    }

    void CheckServiceVersion(string serviceVersion)
    {
        // A service older than this window is reinstalled from it.
        var mine = typeof(HostController).Assembly.GetName().Version;
        // Only a service strictly older than this window triggers an update. An unparsable
        // version, or an equal or newer one, is left alone.
        if (mine is null || !Version.TryParse(serviceVersion, out var theirs) || theirs >= mine) return;
        var exe = Environment.ProcessPath ?? "";
        // Never from an installed (Program Files) build; once per process:
        // the next start tries again rather than nagging per incident.
        if (exe.Length == 0 || exe.StartsWith("C:\\Program Files\\TaltaVo", StringComparison.OrdinalIgnoreCase) || _updateTried) return;
        _updateTried = true;
        Log?.Invoke($"The TaltaVo service runs {theirs.ToString(3)}, this window is {mine.ToString(3)}: updating the service");
        Safe.Run(() =>
        {
            try
            {
                var info = new ProcessStartInfo(exe, "--install --migrate \"" + HlxPaths.UserDir + "\"") { UseShellExecute = true, Verb = "runas" };
                info.WindowStyle = ProcessWindowStyle.Hidden;
                using var p = Process.Start(info);
                // Updating allows 2 minutes, against 3 for a first install.
                p?.WaitForExit(120000);
                var code = p is { HasExited: true } ? p.ExitCode : (int?)null;
                Post(() =>
                {
                    Log?.Invoke(code == 0 ? "Service updated"
                        : "Service update failed (code " + (code?.ToString() ?? "timeout") + ")");
                    // Any failure, a timeout too, is said; the next start tries again.
                    if (code != 0)
                        Notices.Post(NoticeText.HostProblem(
                            Lf("The TaltaVo service couldn't be updated", "Le service TaltaVo n'a pas pu être mis à jour"),
                            Lf("The service still runs the older version. TaltaVo keeps working and tries again at next start.",
                                "Le service exécute encore l'ancienne version. TaltaVo continue de fonctionner et réessaie au prochain démarrage.")));
                });
            }
            catch
            {
                // The UAC prompt was dismissed.
                Post(() => Log?.Invoke("Service update cancelled — TaltaVo keeps working; it asks again at next start"));
            }
        }, "service update");
    }


    /// <summary>
    /// Takes the machine settings file but keeps this window's viewer-side settings, which belong
    /// to the logged-in user.
    /// </summary>
    static AppSettings MergeViewerSide(AppSettings machine, AppSettings user)
    {
        // Devices, recent IDs and the keys of the hosts this user connects to.
        machine.Locations = user.Locations;
        machine.RecentIds = user.RecentIds;
        machine.DefaultFit = user.DefaultFit;
        machine.HostKeys = user.HostKeys;
        machine.ShowHealthOnConnect = user.ShowHealthOnConnect;
        // Viewing preferences.
        machine.ViewScale = user.ViewScale;
        machine.PinToolbar = user.PinToolbar;
        machine.LowBwAuto = user.LowBwAuto;
        machine.ShowStats = user.ShowStats;
        machine.ViewQuality = user.ViewQuality;
        // Recording of outgoing sessions.
        machine.RecordOutgoing = user.RecordOutgoing;
        machine.RecordingDir = user.RecordingDir;
        // Log visibility and UI language.
        machine.ShowLog = user.ShowLog;
        machine.Language = user.Language;
        // Startup behaviour.
        machine.MinimizeToTray = user.MinimizeToTray;
        machine.StartWithWindows = user.StartWithWindows;
        return machine;
    }


    async Task LeaveServiceModeAsync()
    {
        if (_daemon is null) return;
        var old = _daemon;
        // _daemon is cleared first so ServiceMode turns false, and a second Disconnected event
        // returns at the guard above.
        _daemon = null;
        _daemonStatus = null;
        await old.DisposeAsync();
        // Back to this window's own folder, keeping the viewer-side settings.
        HlxPaths.DataDir = HlxPaths.UserDir;
        try { Settings = MergeViewerSide(AppSettings.Load(), Settings); } catch { }
        try { Identity = LocalIdentity.Load(); } catch { }
        RelayDefaults.ConfigureTls(Settings);
        (_share, _relay) = Build();
        ApplyTeamPolicy();
        Log?.Invoke("TaltaVo service stopped: sharing from this window again");
        StartServices();
        Changed?.Invoke();
    }

    async Task HandleDaemonOfferAsync(DaemonMessage m)
    {
        // Offers are tracked by Sid, so an offer without one cannot be matched with a later
        // OfferDone.
        if (m.Sid is null || _daemon is null) return;   // no Sid: the daemon cannot hold this offer
        var offer = new SessionOffer
        {
            SessionId = m.Sid,
            FromId = m.FromId ?? "", FromName = m.FromName ?? "?",
            ViaRelay = m.Via ?? ""
        };
        // Continuations run asynchronously, so completing this from the OfferDone handler does not
        // run the rest of this method inline on that call.
        var pending = new TaskCompletionSource<(bool, bool)>(TaskCreationOptions.RunContinuationsAsynchronously);
        _daemonOffers[m.Sid] = pending;
        // With no dialog handler, the default tuple refuses the offer, but the refusal is still
        // sent to the service.
        var dialog = Approve is not null ? Approve(offer) : Task.FromResult((false, false, true, true));
        var finished = await Task.WhenAny(dialog, pending.Task);
        _daemonOffers.Remove(m.Sid);
        // The service resolved the offer first, so answering would be for a session it no longer
        // waits on.
        if (finished != dialog) return; // resolved remotely first: nothing to answer
        var (accept, alsoTrust, allowInput, allowFiles) = await dialog;
        if (_daemon is not null)
            await _daemon.AnswerAsync(m.Sid, accept, accept && alsoTrust, allowInput, allowFiles);
    }

    /// <summary>Team enforcement for THIS window's session.</summary>
    void ApplyTeamPolicy()
    {
        if (Standalone) return;
        var p = TeamDevice.Policy;
        // Team policy can only narrow the user's own settings, never widen them.
        _share.AllowClipboard = Settings.AllowClipboard && !p.NoClipboard;
        _share.AllowFileTransfer = Settings.AllowFileTransfer && !p.NoFiles;
        _share.AllowTerminal = !p.NoTerminal;
        // A negative idle value from the policy is clamped to 0.
        _share.IdleMinutes = Math.Max(0, p.IdleMinutes);
    }

    static string Lf(string en, string fr) =>
        Localization.L10n.Lang == "fr" ? fr : en;

    void Tell(string who, string how) => Post(() =>
        Notices.Post(NoticeText.Incoming(
            string.IsNullOrWhiteSpace(who) ? Lf("Someone", "Quelqu'un") : who, how)));


    async Task<bool> ApproveAsync(SessionOffer offer)
    {
        // Automatic admission, unless the team policy asks about every connection.
        if (Standalone || !TeamDevice.Policy.AlwaysAsk)
        {
            // An account-aware peer proved the SAME TaltaVo account: accepted without asking, like a
            // trusted device. The proof is the dedicated signing key, not the display name.
            if (AccountTrust.Accepts(offer, Settings))
            {
                // The viewer must then present this key. The trusted path does the same with the
                // stored key.
                _share.ExpectViewerKey(offer.FromId, offer.ViewerKey);
                Post(() => Log?.Invoke((offer.AccountName ?? offer.FromName) + " connected (same TaltaVo account)"));
                Tell(offer.AccountName ?? offer.FromName, Lf("Signed in to your TaltaVo account.", "Connecté à votre compte TaltaVo."));
                return true;
            }
            // A trusted device is recognised by its device key and accepted without asking.
            if (Settings.IsTrusted(offer.FromId, out var trustedKey))
            {
                _share.ExpectViewerKey(offer.FromId, trustedKey);
                Post(() => Log?.Invoke("Trusted device " + LocalIdentity.Formatted(offer.FromId) + " connecting"));
                Tell(offer.FromName, Lf("A trusted device (" + LocalIdentity.Formatted(offer.FromId) + "), let in without asking.",
                    "Un appareil de confiance (" + LocalIdentity.Formatted(offer.FromId) + "), accepté sans demander."));
                return true;
            }
            // A valid invite lets the peer in.
            if (_share.TryUseInvite(offer.Nonce, offer.Proof, Identity.TaltaVoId, out var inviter))
            {
                Post(() => Log?.Invoke(offer.FromName + " connected (" + inviter + ")"));
                Tell(offer.FromName, inviter);
                return true;
            }
            // Support codes ride the same proof mechanism as invites.
            if (SupportCode is not null && _share.TryUseSupportCode(offer.Nonce, offer.Proof, Identity.TaltaVoId))
            {
                Post(() => Log?.Invoke(offer.FromName + " connected with the support code"));
                Tell(offer.FromName, Lf("With this computer's support code.", "Avec le code d'assistance de cet ordinateur."));
                // Used once: a fresh code replaces it.
                Post(EnableSupportCode);
                return true;
            }
            // Unattended password, with the two-step code when that is enabled.
            if (Settings.AcceptsUnattended(offer, Identity.TaltaVoId))
            {
                Post(() => Log?.Invoke(offer.FromName + " connected with the unattended password" + (Settings.UnattendedTwoStep ? " and two-step code" : "")));
                Tell(offer.FromName, Lf("With the unattended password" + (Settings.UnattendedTwoStep ? " and two-step code." : "."),
                    "Avec le mot de passe sans surveillance" + (Settings.UnattendedTwoStep ? " et le code en deux étapes." : ".")));
                return true;
            }
            // Password right, two-step code still to come.
            if (offer.DenyCode == "totp")
            {
                Post(() => Log?.Invoke(offer.FromName + ": password OK, waiting for the two-step code"));
                return false;
            }
            // A wrong password or code is only logged. The request still goes on to the automatic
            // admission or the dialog below.
            if (offer.DenyCode == "badcode")
            {
                Post(() => Log?.Invoke(offer.FromName + " sent a wrong password or two-step code"));
            }
            if (!string.IsNullOrEmpty(offer.Proof))
            {
                Post(() => Log?.Invoke(offer.FromName + " sent a wrong password"));
            }
            // Asking is off in Settings: let in, and said by a notice.
            if (!Settings.AskBeforeControl)
            {
                Tell(offer.FromName, Lf("Asking before each connection is off in Settings.", "La demande avant chaque connexion est désactivée dans les paramètres."));
                return true;
            }
        }
        if (Approve is null) return false;
        var (accept, alsoTrust, allowInput, allowFiles) =
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => Approve(offer));
        if (accept)
        {
            // The rights chosen in the dialog (control, files) apply to this viewer.
            _share.GrantRights(offer.FromId, allowInput, allowFiles);
            Tell(offer.FromName, Lf("You accepted the request.", "Vous avez accepté la demande."));
        }
        // The key is learned only when the user accepted and asked for trust. ViewerKeyLearned in
        // Build then persists it.
        if (accept && alsoTrust) _share.LearnViewerKey(offer.FromId);
        return accept;
    }

    /// <summary>
    /// Live status of this host: either this window's own sharing, or what the TaltaVo
    /// service reports while it is running this PC.
    /// </summary>
    public HostStatus Status
    {
        get
        {
            if (ServiceMode)
            {
                var status = _daemonStatus;
                // Any relay text the service sends other than these three shows as Off.
                var relay = status?.Relay switch { "Online" => RelayState.Online, "Connecting" => RelayState.Connecting,
                    "Unreachable" => RelayState.Unreachable, _ => RelayState.Off };
                return new HostStatus(true, relay, status?.Devices ?? 0, status?.Viewers ?? 0,
                    status?.Fps ?? 0, status?.VideoFps ?? 0, status?.LinkKbps ?? 0, status?.CaptureMs ?? 0, status?.EncodeMs ?? 0, status?.Bps ?? 0, status?.Tiles ?? 0, -1);
            }
            var st = _share.Stats;
            return new HostStatus(false, _relay.State, _relay.DevicesOnline, st.Viewers, st.Fps, st.VideoFps,
                st.LinkKbps, st.CaptureMs, st.EncodeMs, st.BytesPerSecond, st.TilesLastFrame, st.RttMs);
        }
    }

    /// <summary>Name of the resolved relay.</summary>
    public string RelayName => _relay.RelayName;

    /// <summary>Apply settings changed from the window (sharing options + connection).</summary>
    public async Task ApplySettingsAsync()
    {
        _share.AllowInput = Settings.AllowInput;
        _share.DisplayIndex = Settings.DisplayIndex;
        _share.Quality = Settings.Quality;
        _share.AllowClipboard = Settings.AllowClipboard;
        _share.AllowFileTransfer = Settings.AllowFileTransfer;
        _share.AllowSound = Settings.ShareSound;
        _share.AllowH265 = Settings.UseH265 && Settings.UseHardwareEncoder;
        // The viewer preferences are static, so they apply to outgoing connections from this
        // process in either mode.
        ViewerClient.PreferH265 = Settings.UseH265;
        ViewerClient.PreferSmartResolution = Settings.SmartResolution;
        if (OperatingSystem.IsWindows()) HostPipeline.UseHardwareEncoder = Settings.UseHardwareEncoder;
        _share.AllowRestart = Settings.AllowRestart;
        _share.AllowBlockInput = Settings.AllowBlockInput;
        _share.AllowPrivacy = Settings.AllowPrivacy;
        _share.DownloadDir = Settings.DownloadDir;
        _share.HostName = Identity.DeviceName;
        ApplyTeamPolicy();
        if (ServiceMode)
        {
            // In service mode the service reloads its own settings. The assignments above only
            // update the local objects.
            if (_daemon is not null) await _daemon.ReloadAsync();
        }
        else if (Settings.UseRelay && _relay.State == RelayState.Off)
        {
            _relay.Start(Settings.EffectiveRelayHost, Settings.EffectiveRelayPort);
        }
        Changed?.Invoke();
    }

    public void SendChat(string text)
    {
        if (ServiceMode) { Safe.Fire(_daemon?.ChatAsync(text), "chat to service"); return; }
        _share.SendChat(text);
    }

    public async ValueTask DisposeAsync()
    {
        _modeTimer.Stop();
        _cursorTimer?.Stop();
        if (_daemon is not null) await _daemon.DisposeAsync();
        await _relay.DisposeAsync();
        await _share.DisposeAsync();
    }

    // --- Service mode (the engine of the TaltaVo Windows service) -------
    DaemonClient? _daemon;
    DaemonMessage? _daemonStatus;  // last status message from the daemon
    readonly DispatcherTimer _modeTimer;   // checks the service every 3 s (UI thread)
    /// <summary>Is this window currently driving the service's sharing over the daemon pipe?</summary>
    public bool ServiceMode => _daemon is not null;
    public bool ServiceStatusKnown => _daemonStatus is not null;

    /// <summary>The version the service reports it runs.</summary>
    public string? ServiceVersion { get; private set; }

    /// <summary>Asks the local user about a connection request. Null: requests that need asking are refused.</summary>
    public Func<SessionOffer, Task<(bool Accept, bool AlsoTrust, bool AllowInput, bool AllowFiles)>>? Approve;
    readonly Dictionary<string, TaskCompletionSource<(bool, bool)>> _daemonOffers = new();
    TaskCompletionSource<bool>? _talkBackAnswer;

    /// <summary>Enable or disable audio talk-back from this host window. True when talk-back is on.</summary>
    public async Task<bool> SetTalkBackAsync(bool on)
    {
        // Locally, true means talk-back is now on and the share accepted the change. Turning it
        // off always returns false.
        if (!ServiceMode) return _share.SetTalkBack(on) && on;
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only the latest request is awaited. An earlier pending one is simply no longer
        // completed.
        _talkBackAnswer = tcs;
        if (_daemon is not null) await _daemon.TalkBackAsync(on);
        // This waits 5 s for the service's TalkBackState. No answer in time counts as off.
        return await Task.WhenAny(tcs.Task, Task.Delay(5000)) == tcs.Task && tcs.Task.Result;
    }
}
