using System.Threading.Channels;
using System.Runtime.Versioning;
using TaltaVo.Capture;
using TaltaVo.Core;
using TaltaVo.Core.Protocol;

namespace TaltaVo.Services.Mac;

/// <summary>The whole iPhone extension, in one class the extension's attribute
/// can reach. ReplayKit screens must inherit RPBroadcastSampleHandler, whose
/// methods are selector-resolved via ObjC attributes — so that class stays a
/// few lines and just delegates here.</summary>
[SupportedOSPlatform("ios")]
public sealed class BroadcastHost
{
    readonly string _group;
    ShareService _share;
    RelayClient _relay;
    System.Threading.Timer _status;
    public event Action StopRequested;
    string _peer = "", _line = "";
    public BroadcastHost(string groupDir) => _group = groupDir;

    /// <summary>Reads the configuration the app left behind and starts sharing
    /// this screen through the relay.</summary>
    public void Start()
    {
        var config = BroadcastConfig.Read(_group)
            ?? throw new InvalidOperationException("Open TaltaVo and start sharing from there.");
        // A stop file left from an earlier run would otherwise end this broadcast on the first
        // tick.
        try { File.Delete(BroadcastConfig.StopFile(_group)); } catch { }
        // Set before settings and identity load, so both are read from the shared app-group
        // folder.
        HlxPaths.DataDir = BroadcastConfig.DataDir(_group);
        var settings = AppSettings.Load();
        var identity = LocalIdentity.Load();
        RelayDefaults.ConfigureTls(settings);
        HostPipeline.PlatformFactory = (_, log) => new IosBroadcastPipeline(log);
        var share = new ShareService(48810, 30)
        {
            AllowInput = false, Quality = 1, AllowClipboard = false,
            AllowFileTransfer = false, AllowSound = false, AllowRestart = false,
            AllowBlockInput = false,
            HostName = config.DeviceName.Length > 0 ? config.DeviceName : identity.DeviceName,
            RelayHost = config.RelayHost, RelayPort = config.RelayPort,
            AllowUdpDirect = settings.DirectUdp, AllowQuicDirect = settings.QuicDirect,
        };
        share.Log += Log;
        // Every viewer goes through Approve again, none is readmitted quietly.
        share.SilentReadmit = false;
        var relay = new RelayClient(identity, share)
        {
            DirectFirstEnabled = false,
            Approve = offer =>
            {
                // Viewers on the same account get in without a code, and their viewer key is
                // registered before they are admitted.
                if (AccountTrust.Accepts(offer, settings))
                {
                    share.ExpectViewerKey(offer.FromId, offer.ViewerKey);
                    _peer = offer.AccountName ?? offer.FromName;
                    Log($"{_peer} is watching (same TaltaVo account)");
                    return Task.FromResult(true);
                }
                // Code viewers must send a nonce and proof that match the code token and this
                // device's id; with no token this check always fails.
                bool ok = config.CodeToken.Length > 0 && !string.IsNullOrEmpty(offer.Nonce) &&
                          !string.IsNullOrEmpty(offer.Proof) &&
                          PasswordProof.Verify(config.CodeToken, offer.Nonce,
                              identity.TaltaVoId, offer.Proof);
                // The unattended password is tried only when the code check fails and one is set.
                if (!ok && settings.HasUnattendedPassword)
                    ok = settings.AcceptsUnattended(offer, identity.TaltaVoId);
                if (ok) _peer = offer.FromName;
                Log(ok ? $"{offer.FromName} is watching" : $"{offer.FromName} refused (no valid code)");
                return Task.FromResult(ok);
            },
        };
        relay.Log += Log;

        relay.Start(config.RelayHost, config.RelayPort);
        _share = share; _relay = relay;
        _status = new System.Threading.Timer(_ =>
            Safe.Invoke(Tick, "broadcast status tick"), null, 0, 2000);
    }

    void Tick()
    {
        // Once no viewers remain the peer name is cleared, so the status file no longer names
        // anyone.
        if (_share is not null && _share.Stats.Viewers == 0) _peer = "";
        try
        {
            File.WriteAllText(BroadcastConfig.StatusFile(_group),
                System.Text.Json.JsonSerializer.Serialize(new BroadcastStatus
                    { AtUtc = DateTime.UtcNow, Peer = _peer, Line = _line }));
        }
        catch { }
        // The app asks the extension to stop by leaving the stop file behind.
        if (File.Exists(BroadcastConfig.StopFile(_group)))
        {
            try { File.Delete(BroadcastConfig.StopFile(_group)); } catch { }
            // The stop file is deleted before the event fires so the request is handled only once.
            StopRequested?.Invoke();
        }
    }

    /// <summary>Keeps the latest line for the status file and writes it to the log.</summary>
    void Log(string line)
    {
        _line = line;
        try { FileLog.Write("[broadcast] " + line); } catch { }
    }

    public void Stop()
    {
        // The timer stops first so a late tick cannot write the status file again after it has
        // been deleted.
        _status?.Dispose();
        // The status file goes first, so the app stops reporting a live broadcast.
        try { File.Delete(BroadcastConfig.StatusFile(_group)); } catch { }
        var relay = _relay; var share = _share;
        _relay = null; _share = null;
        // Each dispose gets at most 2 s, because iOS may kill the extension if stopping takes too
        // long.
        try { relay?.DisposeAsync().AsTask().Wait(2000); } catch { }
        try { share?.DisposeAsync().AsTask().Wait(2000); } catch { }
        // Releases the last retained screen buffer once nothing can ask for frames.
        BroadcastFrames.Clear();
    }
}
