using System.Net.Sockets;
using TaltaVo.Capture;
using TaltaVo.Services.Audio;

namespace TaltaVo.Services;

internal sealed class SessionContext
{
    public required Outbox Outbox;
    public required CancellationTokenSource Cts;
    public IHostPipeline? Pipe;
    public int DisplayIndex;
    public bool InputBlocked, PrivacyOn;
    public FileTransferEngine? Files;
    public ClipboardSync? Clipboard;
    public RemoteTerminal? Terminal;
    /// <summary>
    /// Int rather than bool, so it can be used as a flag for Interlocked exchange to run cleanup
    /// once.
    /// </summary>
    public int CleanedUp;
    public UdpClient? Punch;
    public string? PunchTicket;
    public bool LockOnEnd;
    public int Pid;
    public bool Browser;
    public volatile bool ConnectionLost, PingSeen, EndedByHost;
    /// <summary>A direct connection of the same viewer took this relayed one's place.</summary>
    public volatile bool Moved;
    /// <summary>1 once one of this relayed session's direct tickets was used; its other one is no longer good.</summary>
    public int DirectTaken;
    /// <summary>The viewer asked for the whole picture (refresh, new quality).</summary>
    public volatile bool KeyframeWanted;
    public LinkEstimator? Link;
    public long LastPointerMs;
    public long LastInputTicks;
    public volatile bool HalfVideo;
    public Action<byte[]>? AudioSink;
    public AudioReceiver? VoiceIn;
    /// <summary>
    /// Guards swapping Pipe, for example on a display switch, against concurrent use.
    /// </summary>
    public readonly object PipeLock = new();
    /// <summary>
    /// -1 means no pending display switch and QualityOverride -1 means no override.
    /// </summary>
    public int SwitchDisplayRequest = -1;
    public int QualityOverride = -1;
    public string PeerName = "", Name = "";
    public string ViewerId = "", ViewerKey = "";
    public DateTime Joined = DateTime.UtcNow;
    public bool InputOk = true, FilesOk = true;
    /// <summary>The codec the viewer asked for (1 H.264, 2 H.265); 0 until it asks: lossless.</summary>
    public int WantCodec;
    public readonly long StartedTicks = Environment.TickCount64;
    public volatile bool LowBwAuto = true;
}
