namespace TaltaVo.Services;

using TaltaVo.Capture.Windows;

/// <summary>
/// Polls the OS clipboard (event-free — see <see cref="Win32Clipboard"/>) and emits changed text. The caller
/// (ViewerClient or ShareService) gates delivery by the clipboard scope + connection state; this class only
/// detects authorship (local change vs a value it just applied from the peer) and the size cap, so nothing loops
/// and nothing big travels.
/// </summary>
public sealed class ClipboardSync : IDisposable
{
    /// <summary>
    /// 4 MiB cap, compared against two bytes per char in Offer.
    /// </summary>
    public const int MaxBytes = 4 * 1024 * 1024;

    /// <summary>The non-Windows clipboard bridge, injected by the client (Avalonia). Null on the headless host / a pure
    /// machine-to-machine context where no local OS clipboard is reachable.</summary>
    public static IClipboardBackend? Backend { get; set; }

    private readonly System.Threading.Timer _timer;
    private uint _lastSeq;       // Windows sequence-number gate (avoids an Open()/poll when nothing changed)
    private string? _lastApplied;
    private string? _lastSent;
    private string? _lastSeen;   // backend dedupe — last text observed (local poll or remote apply)
    private volatile bool _enabled;
    private int _polling;

    /// <summary>Raised (possibly on a background thread) with the new local clipboard text to send.</summary>
    public event Action<string>? LocalChanged;

    public bool Enabled { get => _enabled; set => _enabled = value; }

    public ClipboardSync(bool enabled)
    {
        _enabled = enabled;
        if (OperatingSystem.IsWindows())
        {
            try { _lastSeq = Win32Clipboard.SequenceNumber; } catch { }
        }
        else if (Backend is not null)
        {
            // Priming fills _lastSeen with the current text, so the first backend poll skips it
            // unless it changed.
            Safe.Fire(PrimeAsync(), "clipboard prime"); // don't re-send the existing clipboard on connect
        }
        // First poll after 500 ms; Windows polls every 250 ms because the sequence check is cheap,
        // backend polls every 1000 ms.
        _timer = new System.Threading.Timer(_ => Safe.Invoke(Poll, "clipboard poll"), null, 500, OperatingSystem.IsWindows() ? 250 : 1000);
    }

    private async Task PrimeAsync()
    {
        try { _lastSeen = await Backend!.GetTextAsync().ConfigureAwait(false); } catch { }
    }

    private void Poll()
    {
        if (!_enabled) return;
        if (!OperatingSystem.IsWindows())
        {
            // Non-Windows: there's no sequence-number gate, so check the backend, but never overlap two
            // RPC round-trips if one hangs (a slow guest agent shouldn't queue more behind it).
            if (Backend is not null && Interlocked.Exchange(ref _polling, 1) == 0)
                Safe.Fire(PollBackendAsync(), "clipboard poll");
            return;
        }
        try
        {
            var seq = Win32Clipboard.SequenceNumber;
            // An unchanged sequence number means no clipboard write since the last look, so the
            // text is not read at all.
            if (seq == _lastSeq) return;
            _lastSeq = seq;
            var text = Win32Clipboard.GetText();
            Offer(text);
        }
        catch { }
    }

    private async Task PollBackendAsync()
    {
        try
        {
            var text = await Backend!.GetTextAsync().ConfigureAwait(false);
            if (text is null || text == _lastSeen) return; // nothing, or unchanged since we last saw it (incl. right after applying the peer's)
            _lastSeen = text;
            Offer(text); // applied-echo dedupe happens in Offer/_lastApplied
        }
        catch { }
        finally { Interlocked.Exchange(ref _polling, 0); }
    }

    private void Offer(string? text)
    {
        // Length counts UTF-16 chars, so 2 bytes each; a 2,097,152-char string is exactly MaxBytes
        // and passes, one more char is dropped.
        if (string.IsNullOrEmpty(text) || text.Length * 2 > MaxBytes) return; // rough UTF-16 size; spare the hot path a UTF-8 encode
        // Text equal to what we last applied from the peer or last sent is not raised again, so
        // a peer's value does not bounce back. Each side's value holds only until the other side
        // changes the clipboard.
        if (text == _lastApplied || text == _lastSent) return;
        _lastSent = text;
        _lastApplied = null;
        LocalChanged?.Invoke(text);
    }

    /// <summary>Apply a peer's clipboard (from their host) to ours, recording it so our next poll doesn't echo it back.</summary>
    public void ApplyRemote(string? text)
    {
        if (!_enabled || string.IsNullOrEmpty(text)) return;
        try
        {
            // Set before the write so a poll firing between SetText and the sequence update
            // already treats the new text as the peer's.
            _lastApplied = text; // visible to the poller's Offer BEFORE we write — covers the immediate change
            _lastSent = null;
            if (OperatingSystem.IsWindows())
            {
                if (Win32Clipboard.SetText(text))
                    _lastSeq = Win32Clipboard.SequenceNumber; // adopt our own write so the poll doesn't flag it as local
            }
            else if (Backend is not null)
            {
                // The backend write is fire-and-forget, so marking it seen here keeps the next
                // backend poll from reporting it as local.
                _lastSeen = text;
                Safe.Fire(Backend.SetTextAsync(text), "clipboard write");
            }
        }
        catch { }
    }

    public void Dispose() => _timer.Dispose();
}
