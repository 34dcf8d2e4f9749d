using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using TaltaVo.Services.Mac;

namespace TaltaVo.Services.Daemon;

/// <summary>
/// `TaltaVo --host [--session N]`: shares this computer from a console process. The Windows
/// service starts it with --session in the session to share, where it uses the machine's data
/// folder. It carries ShareService and RelayClient, and serves the "TaltaVo.Host" pipe that the
/// window's DaemonClient drives (status, log, offers and answers, chat, voice, reload).
/// </summary>
public static class HostDaemon
{
    public const string PipeName = "TaltaVo.Host";

    public static async Task<int> RunAsync(string[] args, CancellationToken ct)
    {
        // This must run before anything loads, so settings, identity and the pid file all come
        // from the machine folder.
        if (args.Any(a => a.Equals("--session", StringComparison.OrdinalIgnoreCase))) HlxPaths.DataDir = HlxPaths.MachineDir;
        FileLog.Prefix = "host";
        var host = new Host(AppSettings.Load(), LocalIdentity.Load());
        var pidFile = Path.Combine(HlxPaths.DataDir, "host.pid");
        try
        {
            Directory.CreateDirectory(HlxPaths.DataDir);
            // The pid file is written before Start, so it exists for the whole run. Finally
            // removes it even when startup fails.
            await File.WriteAllTextAsync(pidFile, Environment.ProcessId.ToString(), ct).ConfigureAwait(false);
            host.Start();
            await host.ServePipeAsync(ct).ConfigureAwait(false);
            return 0;
        }
        catch (OperationCanceledException) { return 0; }
        catch (Exception ex) { host.Print("host stopped: " + ex.Message); return 1; }
        finally
        {
            // Runs however the host ends, including when Start threw partway.
            await host.DisposeAsync().ConfigureAwait(false);
            try { File.Delete(pidFile); } catch { }
        }
    }

    sealed class Host(AppSettings settings, LocalIdentity identity) : IAsyncDisposable
    {
        AppSettings _settings = settings;
        readonly ShareService _share = new(settings.LanPort, fps: 60);
        RelayClient? _relay;
        /// <summary>
        /// A concurrent set of the connected windows' writers; only the keys are used.
        /// </summary>
        readonly ConcurrentDictionary<StreamWriter, byte> _windows = new();
        /// <summary>
        /// Pending offers, keyed by session id, each completed by the first window that answers.
        /// </summary>
        readonly ConcurrentDictionary<string, TaskCompletionSource<DaemonMessage>> _offers = new();

        public void Print(string line)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {line}");
            FileLog.Write(line);
            // Every log line also reaches all connected windows as a "log" message.
            Broadcast(new DaemonMessage { T = "log", Line = line });
        }

        public void Start()
        {
            RelayDefaults.ConfigureTls(_settings);
            HostPipeline.UseHardwareEncoder = _settings.UseHardwareEncoder;
            // On macOS, as the window's host does: the Mac's own screen pipeline, no App Nap
            // coalescing of the capture loop, and the permissions reported in the log.
            if (OperatingSystem.IsMacOS())
            {
                HostPipeline.PlatformFactory = (index, log) => new MacPipeline(index, log);
                MacAppNap.Disable();
                foreach (var line in MacPermissions.Ensure()) Print(line);
            }
            // A console host on Linux reaches no desktop clipboard; the stand-in keeps sync working.
            if (!OperatingSystem.IsWindows()) ClipboardSync.Backend ??= new StandInClipboard();
            // Options are applied before approval and the listeners are set up, so the first
            // connection already sees the policy-narrowed values.
            Apply();
            _share.Approve = ApproveAsync;
            _share.EnableRemotePrint();
            _share.Log += Print;
            _share.ChatReceived += (who, text) =>
            {
                Console.WriteLine($"{DateTime.Now:HH:mm:ss} chat from {who}: {text}");
                Broadcast(new DaemonMessage { T = "chat", FromName = who, Line = text });
            };
            _share.VoiceChanged += (who, on) => Broadcast(new DaemonMessage { T = "voice", FromName = who, On = on });
            // A learned viewer key is saved at once, so the trust survives a restart.
            _share.ViewerKeyLearned += (id, key) => { _settings.Trust(id, key); Save(); };
            // The window leaves publishing the device key to the service while it answers: the
            // service's host enrolls with a saved deployment token and applies the team policy.
            if (OperatingSystem.IsWindows())
            {
                TeamDevice.Log += Print;
                // A policy change re-applies the options, so a newly forbidden feature is
                // withdrawn from the share.
                TeamDevice.PolicyChanged += _ => Apply();
                TeamDevice.Start(() => identity, AccountSession.DeviceInfo, CancellationToken.None);
            }
            Print($"TaltaVo host {AppVersion.Informational} · ID {LocalIdentity.Formatted(identity.TaltaVoId)} · {identity.DeviceName}");
            if (_settings.LanListener)
            {
                try { _share.StartLan(); } catch (Exception e) { Print("LAN listener failed: " + e.Message); }
            }
            if (_settings.UseRelay)
            {
                _relay = new RelayClient(identity, _share) { Approve = ApproveAsync };
                _relay.Log += Print;
                _relay.StateChanged += _ => Print($"relay {_relay.State}" + (_relay.State == RelayState.Online ? $" · ID {LocalIdentity.Formatted(identity.TaltaVoId)}" : ""));
                _relay.Start(_settings.EffectiveRelayHost, _settings.EffectiveRelayPort);
            }
            else Print("relay off in settings: only LAN connections reach this computer");
        }

        /// <summary>The sharing options from the settings, narrowed by the team policy.</summary>
        void Apply()
        {
            var p = TeamDevice.Policy;
            _share.AllowInput = _settings.AllowInput;
            _share.DisplayIndex = _settings.DisplayIndex;
            _share.Quality = _settings.Quality;
            // The policy can only narrow a setting: a feature is on only when the setting allows
            // it and the policy doesn't forbid it.
            _share.AllowClipboard = _settings.AllowClipboard && !p.NoClipboard;
            _share.AllowFileTransfer = _settings.AllowFileTransfer && !p.NoFiles;
            // The terminal has no setting and follows the policy alone.
            _share.AllowTerminal = !p.NoTerminal;
            // A negative idle time from the policy becomes 0.
            _share.IdleMinutes = Math.Max(0, p.IdleMinutes);
            _share.AllowSound = _settings.ShareSound;
            _share.AllowRestart = _settings.AllowRestart;
            _share.AllowBlockInput = _settings.AllowBlockInput;
            _share.AllowPrivacy = _settings.AllowPrivacy;
            _share.DownloadDir = _settings.DownloadDir;
            _share.HostName = identity.DeviceName;
            _share.RelayHost = _settings.UseRelay ? _settings.EffectiveRelayHost : "";
            _share.RelayPort = _settings.EffectiveRelayPort;
            _share.AllowUdpDirect = _settings.DirectUdp;
            _share.AllowQuicDirect = _settings.QuicDirect;
            // H.265 is allowed only when the hardware encoder is enabled too.
            _share.AllowH265 = _settings.UseH265 && _settings.UseHardwareEncoder;
        }

        void Save()
        {
            try { _settings.Save(); } catch (Exception e) { Print("could not save settings: " + e.Message); }
        }

        /// <summary>The same rules as the window's host: account, trusted device, invite, unattended password; else the window asks.</summary>
        async Task<bool> ApproveAsync(SessionOffer offer)
        {
            var myId = identity.TaltaVoId;
            // With AlwaysAsk, none of the automatic approvals apply, and every offer goes to a
            // window.
            if (!TeamDevice.Policy.AlwaysAsk)
            {
                if (AccountTrust.Accepts(offer, _settings)) { _share.ExpectViewerKey(offer.FromId, offer.ViewerKey); Print($"{offer.AccountName ?? offer.FromName} connected (same TaltaVo account)"); return true; }
                if (_settings.IsTrusted(offer.FromId, out var key)) { _share.ExpectViewerKey(offer.FromId, key); Print($"trusted device {LocalIdentity.Formatted(offer.FromId)} connecting"); return true; }
                if (_share.TryUseInvite(offer.Nonce, offer.Proof, myId, out var inviter)) { Print($"{offer.FromName} connected ({inviter})"); return true; }
                if (_settings.AcceptsUnattended(offer, myId)) { Print($"{offer.FromName} connected with the unattended password"); return true; }
                // The two-step case is refused for now without asking a window.
                if (offer.DenyCode == "totp") { Print($"{offer.FromName}: password OK, waiting for the two-step code"); return false; }
                if (!string.IsNullOrEmpty(offer.Proof)) Print($"{offer.FromName} sent a wrong password");
                // With AskBeforeControl off, an offer none of the rules above matched is accepted
                // without asking, even after a wrong password.
                if (!_settings.AskBeforeControl) return true;
            }
            // With no window connected, the offer is refused at once rather than left waiting out
            // the minute.
            if (_windows.IsEmpty) { Print($"{offer.FromName} refused: nobody is at this computer to accept"); return false; }
            // Asynchronous continuations keep TrySetResult in a window's read loop from running
            // the rest of this approval inline on that loop.
            var answer = new TaskCompletionSource<DaemonMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            _offers[offer.SessionId] = answer;
            Broadcast(new DaemonMessage { T = "offer", Sid = offer.SessionId, FromId = offer.FromId, FromName = offer.FromName, Via = offer.ViaRelay });
            // The answer times out after one minute, and a timeout counts as a refusal.
            var done = await Task.WhenAny(answer.Task, Task.Delay(TimeSpan.FromMinutes(1))).ConfigureAwait(false);
            // The entry is removed before offerDone, so a late answer finds nothing and is
            // dropped. Every window is told the offer ended either way.
            _offers.TryRemove(offer.SessionId, out _);
            Broadcast(new DaemonMessage { T = "offerDone", Sid = offer.SessionId });
            if (done != answer.Task || !answer.Task.Result.Accept) return false;
            var a = answer.Task.Result;
            // Control and Files are nullable on the wire. Only an explicit false withholds the
            // right.
            _share.GrantRights(offer.FromId, a.Control != false, a.Files != false);
            if (a.Always) _share.LearnViewerKey(offer.FromId);
            return true;
        }

        DaemonMessage Status()
        {
            var st = _share.Stats;
            return new DaemonMessage
            {
                T = "status", Id = identity.TaltaVoId, Name = identity.DeviceName,
                // The window reads the state's name: Online, Connecting, Unreachable or Off.
                Relay = (_relay?.State ?? RelayState.Off).ToString(),
                Devices = _relay?.DevicesOnline ?? 0, Viewers = st.Viewers, Fps = st.Fps, VideoFps = st.VideoFps,
                LinkKbps = st.LinkKbps, Bps = st.BytesPerSecond, CaptureMs = st.CaptureMs, EncodeMs = st.EncodeMs,
                Tiles = st.TilesLastFrame, Lan = _settings.LanListener, LanPort = _share.LanPort,
            };
        }

        void Broadcast(DaemonMessage m)
        {
            var line = m.Serialize();
            // Each window is written separately, so one stalled pipe doesn't hold up the others.
            // Write swallows failures.
            foreach (var w in _windows.Keys) Safe.Fire(Write(w, line), "host pipe write");
        }

        static async Task Write(StreamWriter w, string line)
        {
            try { await w.WriteLineAsync(line).ConfigureAwait(false); } catch { }
        }

        /// <summary>Accepts windows on the pipe until the token ends, with a status line to each every two seconds.</summary>
        public async Task ServePipeAsync(CancellationToken ct)
        {
            // The first status goes out at once, then every 2000 ms. The timer stops when serving
            // ends.
            using var status = new Timer(_ => Broadcast(Status()), null, 0, 2000);
            while (!ct.IsCancellationRequested)
            {
                // On Windows the window runs as another user than this process: the pipe lets
                // authenticated users read and write, as DaemonClient opens it.
                var pipe = OperatingSystem.IsWindows()
                    ? NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, PipeAccess())
                    : new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                // On cancellation, the waiting instance is disposed and the exception rethrown.
                // RunAsync treats that as a clean exit.
                try { await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false); }
                catch { await pipe.DisposeAsync().ConfigureAwait(false); throw; }
                // Not awaited, so the loop immediately opens the next instance for another window.
                Safe.Fire(ServeWindowAsync(pipe, ct), "host pipe client");
            }
        }

        /// <summary>Read/write for authenticated users; full control for this process's own account.</summary>
        [SupportedOSPlatform("windows")]
        static PipeSecurity PipeAccess()
        {
            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                PipeAccessRights.ReadWrite, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl, AccessControlType.Allow));
            return security;
        }

        async Task ServeWindowAsync(NamedPipeServerStream pipe, CancellationToken ct)
        {
            // Disposing the pipe here ends the session. The writer and reader need no other
            // cleanup.
            await using var owned = pipe;
            var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
            using var reader = new StreamReader(pipe, Encoding.UTF8);
            // The writer is registered before the hello, so it gets broadcasts from now on.
            // Finally removes it whatever ends the loop.
            _windows[writer] = 0;
            try
            {
                await Write(writer, new DaemonMessage { T = "hello", Version = AppVersion.Short, Engine = OperatingSystem.IsMacOS() ? "macOS screen pipeline" : "stand-in screen" }.Serialize()).ConfigureAwait(false);
                // An immediate status spares the window the wait for the two-second timer.
                await Write(writer, Status().Serialize()).ConfigureAwait(false);
                while (!ct.IsCancellationRequested && await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
                {
                    if (DaemonMessage.Parse(line) is not { } m) continue;
                    switch (m.T)
                    {
                        case "answer" when m.Sid is not null:
                            // An answer with an unknown or expired session id does nothing.
                            // TrySetResult lets only the first answer count.
                            if (_offers.TryGetValue(m.Sid, out var tcs)) tcs.TrySetResult(m);
                            break;
                        case "reload":
                            // Only the options in Apply change. The LAN listener and relay keep
                            // what Start set up.
                            _settings = AppSettings.Load();
                            Apply();
                            Print("settings reloaded");
                            break;
                        case "chatSend" when m.Line is not null:
                            _share.SendChat(m.Line);
                            break;
                        case "talkBack":
                            // On is reported only when it was requested and SetTalkBack succeeded.
                            // A request to turn it off always reports false.
                            var on = _share.SetTalkBack(m.On == true) && m.On == true;
                            // The reply goes only to the window that asked.
                            await Write(writer, new DaemonMessage { T = "talkBackState", On = on }.Serialize()).ConfigureAwait(false);
                            break;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException) { }
            finally { _windows.TryRemove(writer, out _); }
        }

        public async ValueTask DisposeAsync()
        {
            // The relay is disposed before the share it carries.
            if (_relay is not null) await _relay.DisposeAsync().ConfigureAwait(false);
            await _share.DisposeAsync().ConfigureAwait(false);
        }
    }
}
