using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace TaltaVo.Services.Daemon;

/// <summary>Desktop-app side of the service control channel: connects to the service's
/// <c>TaltaVo.Host</c> pipe, says hello, and streams statuses/log lines back. Fire-and-forget
/// from the desktop app's point of view — if the service isn't there the caller falls back to
/// its own in-process host.</summary>
public sealed class DaemonClient : IAsyncDisposable
{
    /// <summary>
    /// Cancelled only by DisposeAsync, which stops the connect wait and the read loop and
    /// suppresses the Disconnected event.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Serializes writers so concurrent sends from UI and event handlers never interleave partial
    /// lines on the pipe.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private NamedPipeClientStream? _pipe;
    private StreamWriter? _writer;
    private Task? _loop;

    /// <summary>
    /// Only reflects the last known pipe state; a broken pipe may still report connected until a
    /// read or write fails.
    /// </summary>
    public bool Connected => _pipe is { IsConnected: true };

    /// <summary>Capture engine reported by the service once connected (empty until then).</summary>
    public string ServiceEngine { get; private set; } = "";

    public event Action<DaemonMessage>? StatusReceived;
    public event Action<string>? LogLine;
    public event Action<DaemonMessage>? OfferReceived;
    public event Action<string>? OfferDone;
    public event Action? Disconnected;
    /// <summary>Fires once the service reports its version (after connecting).</summary>
    public event Action<string>? ServiceVersion;
    /// <summary>The running service's version, once connected (empty until hello arrives).</summary>
    public string? KnownServiceVersion { get; private set; }

    /// <summary>A chat message from the service's user.</summary>
    public event Action<string, string>? ChatReceived;

    /// <summary>Fast probe: is there a TaltaVo.Host service on the local machine at all?
    /// Used by the desktop app to decide whether to delegate. Never throws.</summary>
    public static bool IsAvailable(int timeoutMs = 300)
    {
        try
        {
            if (!Directory.EnumerateFiles(@"\\.\pipe\").Any(p => p.EndsWith(@"\" + HostDaemon.PipeName,
                StringComparison.OrdinalIgnoreCase)))
                return false;
            // Connecting for real confirms that a server instance is actually accepting, not
            // merely that the name exists.
            using var probe = new NamedPipeClientStream(".", HostDaemon.PipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous);
            // Throws TimeoutException after timeoutMs; the catch below turns that into false.
            probe.Connect(timeoutMs);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns false on timeout, cancellation or any I/O failure; the caller then runs its own
    /// host.
    /// </summary>
    public async Task<bool> ConnectAsync(int timeoutMs = 1000)
    {
        try
        {
            var p = new NamedPipeClientStream(".", HostDaemon.PipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous);
            // Honours both the timeout and disposal, so a DisposeAsync during connect aborts the
            // wait.
            await p.ConnectAsync(timeoutMs, _cts.Token).ConfigureAwait(false);
            _pipe = p;
            // No BOM, since the service parses each line as JSON and a leading BOM would break the
            // first message. AutoFlush pushes every line out immediately.
            _writer = new StreamWriter(p, new UTF8Encoding(false)) { AutoFlush = true };
            // The read loop starts before hello is sent so the service's hello reply is never
            // missed.
            _loop = ReadLoopAsync(p, _cts.Token);
            await SendAsync(new DaemonMessage { T = "hello" }).ConfigureAwait(false);  // identifies us to the service
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Runs until the pipe closes, a read fails, or the token is cancelled. Exceptions never escape
    /// it.
    /// </summary>
    private async Task ReadLoopAsync(NamedPipeClientStream p, CancellationToken ct)
    {
        try
        {
            using var reader = new StreamReader(p, Encoding.UTF8);
            while (!ct.IsCancellationRequested)
            {
                string? line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                // A null line means the service closed its end.
                if (line is null) break;
                var m = DaemonMessage.Parse(line);
                // Malformed lines are skipped rather than ending the session.
                if (m is null) continue;
                // A throwing subscriber is reported but keeps the loop alive for later messages.
                try
                {
                    switch (m.T)
                    {
                        case "hello":
                            // Resets to empty when hello carries no engine, so a stale value does
                            // not linger after reconnecting.
                            ServiceEngine = m.Engine ?? "";
                            if (!string.IsNullOrEmpty(m.Version))
                            {
                                KnownServiceVersion = m.Version;
                                ServiceVersion?.Invoke(m.Version);
                            }
                            break;
                        case "status": StatusReceived?.Invoke(m); break;
                        case "log": if (m.Line != null) LogLine?.Invoke(m.Line); break;
                        case "offer": OfferReceived?.Invoke(m); break;
                        case "offerDone": if (m.Sid != null) OfferDone?.Invoke(m.Sid); break;
                        // Missing sender or text falls back to "viewer" and empty text, so
                        // handlers never receive null.
                        case "chat": ChatReceived?.Invoke(m.FromName ?? "viewer", m.Line ?? ""); break;
                        // On is nullable on the wire; anything but an explicit true counts as off.
                        case "voice": VoiceChanged?.Invoke(m.FromName ?? "viewer", m.On == true); break;
                        case "talkBackState": TalkBackState?.Invoke(m.On == true); break;
                    }
                }
                catch (Exception ex) { Safe.Report(ex, "service message handler (" + m.T + ")"); }
            }
        }
        catch { }
        // Disconnected fires only for unexpected loss, never for our own dispose.
        if (!ct.IsCancellationRequested)
            Safe.Invoke(() => Disconnected?.Invoke(), "service pipe disconnected handler");
    }

    /// <summary>Answer the service's pending access offer.</summary>
    public Task AnswerAsync(string sid, bool accept, bool always, bool control = true,
        bool files = true) =>
        SendAsync(new DaemonMessage { T = "answer", Sid = sid, Accept = accept, Always = always,
            Control = control, Files = files });

    /// <summary>Tell the service to rebuild its list (after the user edits it from the GUI).</summary>
    public Task ReloadAsync() => SendAsync(new DaemonMessage { T = "reload" });

    public Task ChatAsync(string text) => SendAsync(new DaemonMessage { T = "chatSend", Line = text });

    // ---- talk-back voice ----
    /// <summary>A level-0 viewer turns their microphone on/off.</summary>
    public event Action<string, bool>? VoiceChanged;
    /// <summary>The service confirms whether the user's own microphone went live.</summary>
    public event Action<bool>? TalkBackState;

    public Task TalkBackAsync(bool on) => SendAsync(new DaemonMessage { T = "talkBack", On = on });

    /// <summary>
    /// Silently does nothing before a successful connect, and swallows write failures on a dead
    /// pipe.
    /// </summary>
    private async Task SendAsync(DaemonMessage m)
    {
        if (_writer == null) return;
        try
        {
            await _sendLock.WaitAsync().ConfigureAwait(false);
            try { await _writer.WriteLineAsync(m.Serialize()).ConfigureAwait(false); }
            finally { _sendLock.Release(); }
        }
        catch { }
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        // Losing the pipe must never be able to crash the desktop app, so both calls stay
        // swallowed.
        try { _pipe?.Dispose(); } catch { }
        // Awaiting the loop after closing the pipe ensures no handler runs once DisposeAsync
        // returns.
        try { if (_loop != null) await _loop.ConfigureAwait(false); } catch { }
    }
}
