using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using TaltaVo.App.Controls;
using TaltaVo.Capture;
using TaltaVo.Core.Protocol;
using TaltaVo.Services;

namespace TaltaVo.App.Views;

/// <summary>
/// The remote session screen: decodes received frames, draws them in a
/// WriteableBitmap, and captures local input.
/// </summary>
public partial class SessionView : UserControl
{
    private readonly MainWindow _shell;
    private readonly FilesView _files;
    private Window? _filesWindow;

    // How to reconnect this session from scratch if it drops unexpectedly.
    private readonly string _targetId;
    private string _auth;
    private string _name;
    private readonly string _recordingPath;
    private ViewerClient _client;
    private readonly AppSettings _settings;

    private WriteableBitmap? _bitmap;
    private FrameDecoder? _decoder;

    // Smoothed latency/fps readout, refreshed a few times a second.
    private readonly DispatcherTimer _statsTimer;
    private long _firstPaintMs;
    private long _lastThumbMs;

    private readonly DispatcherTimer _toolbarTimer;
    private bool _fit = true;     // "fit" scales the picture to the window
    private bool _stretch;        // "stretch" fills the window, ignoring aspect
    private bool _control = true; // false = watch only, input is not sent
    private bool _reverseWheel;   // swap scroll direction when controlling
    private bool _swapButtons;    // swap left/right mouse buttons when controlling
    private bool _statsVisible;   // connection stats pill over the image
    private bool _toolbarPinned;  // always show the toolbar instead of auto-hiding it
    private bool _active;          // false while another session is in front
    private bool _closed;
    private bool _blockInput;    // block the host's keyboard and mouse
    private bool _restartPending;
    private bool _connected;
    private bool _autoReconnect; // on until the user Disconnects or Restarts
    private string? _pendingHostKey; // the key a refused host presented, until the user trusts it
    private readonly SemaphoreSlim _switchGate = new(1, 1);
    private DateTime _connectedAt;

    // Dirty rows accumulated since the last blit, shared with the
    // decoder callback (which runs off the UI thread) under _pendingLock.
    private int _pendingMinY;
    private int _pendingMaxY;
    private readonly object _pendingLock = new();
    private bool _blitQueued;

    // GPU video path; null when unavailable.
    private IYuvSource? _yuv;
    private long _yuvSeq;
    private volatile bool _gpuShowing;

    private readonly bool _gpuVideo;

    // The last mouse position sent, in remote-screen coordinates, so a
    // hotkey/action can work on the current pointer spot.
    private int _lastX;
    private int _lastY;
    private bool _pointerInside;

    // The remote mouse cursor, drawn as an overlay. Bitmap and hot spot are
    // cached so a position-only update is a single Canvas operation.
    private Bitmap? _cursorBitmap;
    private Cursor? _remoteCursor;
    private CursorMessage _cursorState;
    private int _cursorHotX, _cursorHotY;

    // The selected quality setting.
    private int _quality = 1;

    // Which dock panel is open, or null.
    private string? _dock;
    private int _unreadChat;

    // Cancels an in-flight "play recording" when the view goes away.
    private CancellationTokenSource? _playCts;

    // Cancelled when the view goes away, so a direct-path attempt still under way stops with it.
    private readonly CancellationTokenSource _closing = new();

    // The connecting card.
    private ConnectingCard? _card;

    private ViewerClient? _stageWatched;

    // Remote keys currently held down, so tearing the session down can
    // release them all — the host must never be left with a stuck modifier.
    private readonly HashSet<ushort> _keysDown = new();
    private readonly HashSet<MouseButtonId> _buttonsDown = new();

    private TaskCompletionSource<string?>? _filesTicket;

    // Mouse moves arrive much faster than a remote screen changes, so they
    // are coalesced down to a steady rate.
    private const int MoveIntervalMs = 8;
    private long _lastMoveTicks;
    private bool _moveScheduled;

    // Type characters mode: printable-key presses are sent as the characters
    // they produce.
    private bool _typeChars;

    private int _charKeysWithoutText;

    // Privacy mode: the host's screen is blanked locally.
    private bool _privacy;

    private bool _timeUp;

    // Draw-on-screen: a hex color while drawing, null while not.
    private string _penColor = PenColors[0];   // the first swatch until one is picked
    private int _strokeId;
    private Avalonia.Controls.Shapes.Polyline? _localStroke;

    private readonly List<int> _strokePoints = new();
    private long _lastDrawSend;

    private bool _hostService;

    // The monitor menu entries.
    private readonly List<MenuItem> _displayItems = new();

    // Whether the host lets this viewer paste files into its machine.
    private bool _hostClipFiles;
    private bool _swallowVUp;

    // A dedicated connection for file paste.
    private ViewerClient? _pasteClient;
    private readonly SemaphoreSlim _pasteGate = new(1, 1);

    // Zoom-to-area selection drag, in both view and remote coordinates.
    private bool _selecting;
    private Point _selStartView;
    private Point _selStartRemote;

    // connection health card — opened from the toolbar, or once by itself when the user
    // asked for it on connect; it refreshes while open
    private bool _healthShownOnce;
    private DispatcherTimer? _healthTimer;
    private SpeedTestWindow? _speedTest;

    // lock the host when the session ends
    private bool _lockOnEnd;

    // terminal command history (Up/Down recall)
    private readonly List<string> _termHistory = new();
    private int _termHistoryPos;

    // team admin — roster, controller/ask state, invite codes for our session
    private bool _teamKnown;     // server reported a Coordinator
    private bool _teamInit;      // first notice processed: apply auto hints
    private bool _lowBwAuto;     // low-bandwidth mode was switched on by a Hint
    private int _myPid;
    private int _controllerPid;
    private int _askPid;         // the member asking for control, 0 = none
    private List<TeamMember> _members = new();
    private string? _inviteCode; // live code for our own session, if any

    // Remote pointers shown on the local overlay, keyed by pointer id: the
    // dot, the last position in remote coordinates, and the time of its last report.
    private readonly Dictionary<int, (Control Marker, int X, int Y, long Last)> _pointers = new();
    private long _lastPtrSentMs;
    private long _lastNoControlHintMs;
    private bool _ptrShown;

    /// <summary>
    /// Tries one host address with a 1.5 second limit. Never throws: a failed attempt is disposed
    /// and comes back as a null client, still paired with its address so the caller can build the
    /// endpoint text.
    /// </summary>
    private async Task<(ViewerClient? Client, string Address)> TryLanAddressAsync(
        string address, int port, string? ticket, string expectedKey)
    {
        var attempt = new ViewerClient(_settings.AllowClipboard);
        // Wired before connecting, so the attempt is set up like any other client by the time it
        // might be promoted to the live session.
        Wire(attempt);
        try
        {
            await attempt.ConnectDirectAsync(address, port, _closing.Token, ticket, expectedKey,
                1500);
            return (attempt, address);
        }
        catch
        {
            // The half-open connection is released here, so a losing or failed address holds
            // nothing open against the host.
            await attempt.DisposeAsync();
            return (null, address);
        }
    }

    /// <summary>
    /// Race a direct connection to each candidate data port over every
    /// plausible address of the host, and switch over from the relay to the
    /// first one that answers with the right key. The relay session stays in
    /// charge until then — frames flow either way — and a failed attempt
    /// leaves it untouched.
    /// </summary>
    private async Task TryDirectAsync(List<string> addresses, int port, string? ticket)
    {
        // The relay session's host key is the identity a direct link must prove; an empty key
        // gives nothing to check against, so no switch is tried.
        var expectedKey = _client.HostKey;
        // Only a live relay session is a candidate. An already direct route, a closed view or a
        // dropped connection gives up at once and leaves the session as it is.
        if (expectedKey.Length == 0 || _client.Route != "Relay" || _closed || !_connected)
            return;
        // Duplicate addresses are dropped and at most eight are tried, so one host announcing many
        // interfaces cannot start an unbounded burst of connections. All attempts start together
        // here, since the list is built eagerly.
        var pending = addresses.Distinct().Take(8)
            .Select(a => TryLanAddressAsync(a, port, ticket, expectedKey)).ToList();
        while (pending.Count > 0)
        {
            // Results are taken in completion order, so the fastest working address wins rather
            // than the first one listed.
            var finished = await Task.WhenAny(pending);
            pending.Remove(finished);
            // The task has already finished, so this await only unpacks its result; it does not
            // throw, because each attempt catches its own failures.
            var (candidate, address) = await finished;
            // A failed address is skipped and the race goes on with the rest; if every one fails
            // the loop ends and the relay session continues untouched.
            if (candidate is null) continue;
            // First responder wins; the slower attempts are abandoned so no
            // stray data connection lingers against the host's worker slots.
            foreach (var p in pending)
                p.ContinueWith(t => { _ = t.Result.Client?.DisposeAsync().AsTask(); },
                    TaskScheduler.Default);
            await SwitchIfStillOnRelayAsync(candidate, $"{address}:{port}", "LAN");
            return;
        }
    }
}
