/*
 * Measures a remote session's speed for a fixed run and shows a localized report. Start clears all
 * samples, hooks OnFrame to the client's FrameUpdated event and starts a one-second timer. Each
 * tick runs Sample, which appends the client's current stats; once Seconds ticks have passed it
 * calls Stop and then Report. OnFrame and Report share the gap list and the last frame time under
 * _gapLock. Report turns the samples into averages, percentiles, a verdict and hints, and keeps
 * the text for the copy button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using TaltaVo.App.Localization;

namespace TaltaVo.App;

public sealed class SpeedTestWindow : Window
{
    /// <summary>
    /// Number of one-second ticks in a run. It is also the progress bar's maximum, so the bar is
    /// full exactly when Sample ends the run.
    /// </summary>
    private const int Seconds = 15;
    private readonly TaltaVo.Services.ViewerClient _client;
    private readonly string _pcName;
    private readonly TextBlock _status;
    private readonly ProgressBar _bar;
    private readonly TextBlock _report;
    private readonly Button _start;
    private readonly Button _copy;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Each list gets one value per timer tick, except _rtt, which skips ticks whose round trip is
    /// negative.
    /// </summary>
    private readonly List<int> _fps = new(), _videoFps = new(), _rtt = new(), _decode = new(),
        _hostCapture = new(), _hostEncode = new();
    private readonly List<long> _bytes = new();
    // Frame presentation gaps, from the client's FrameUpdated event: the
    // median is the picture's judder, the p95 its worst moments.
    private readonly List<double> _gaps = new();
    private readonly object _gapLock = new();
    /// <summary>
    /// Zero means no frame has arrived yet in this run, so the first frame records no gap.
    /// </summary>
    private long _lastFrameTicks;
    private int _elapsed;
    private bool _running;
    private string _text = "";

    /// <summary>
    /// Picks the French text when L10n.Lang is "fr" and the English text for any other language.
    /// </summary>
    private static string F(string en, string fr) => L10n.Lang == "fr" ? fr : en;

    public SpeedTestWindow(TaltaVo.Services.ViewerClient client, string pcName)
    {
        _client = client;
        _pcName = pcName;
        Title = F("Speed test", "Test de vitesse") + " — " + pcName;
        Width = 560;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        Background = new SolidColorBrush(Color.Parse("#0E1626"));
        _status = new TextBlock { FontSize = 13, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
        _status.Text = F(
            "For 15 seconds, drag a window around on the remote PC or play a video there, the way you normally work. Then compare with another app by doing the same.",
            "Pendant 15 secondes, déplacez une fenêtre sur le PC distant ou faites-y jouer une vidéo, comme vous travaillez d'habitude. Comparez ensuite avec une autre application en faisant la même chose.");
        _bar = new ProgressBar { Minimum = 0, Maximum = Seconds, Height = 6 };
        _report = new TextBlock
        {
            FontFamily = new FontFamily("Consolas, Menlo, monospace"),
            FontSize = 12.5,
            Foreground = new SolidColorBrush(Color.Parse("#CFE0F7")),
            TextWrapping = TextWrapping.Wrap,
        };
        _start = new Button { Content = F("Start the test", "Lancer le test"), MinWidth = 130 };
        _start.Classes.Add("primary");
        _copy = new Button { Content = F("Copy results", "Copier les résultats"), MinWidth = 130, IsEnabled = false };
        var stack = new StackPanel { Margin = new Thickness(20), Spacing = 14 };
        stack.Children.Add(new TextBlock
        {
            Text = F("Speed test", "Test de vitesse"),
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
        });
        stack.Children.Add(_status);
        stack.Children.Add(_bar);
        stack.Children.Add(_report);
        stack.Children.Add(new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8,
            Children = { _copy, _start },
        });
        Content = stack;
        _start.Click += (_, _) => Start();
        // Copies the text of the last report. The button stays disabled until Report has filled
        // _text, and clipboard failures are ignored.
        _copy.Click += async (_, _) =>
        {
            try { if (Clipboard is { } board) await board.SetTextAsync(_text); }
            catch { }
        };
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => TaltaVo.Services.Safe.Invoke(Sample, "speed test sample");
        // Closing the window during a run stops the timer and detaches OnFrame from the client.
        Closed += (_, _) => Stop();
    }

    /// <summary>
    /// Records the time since the previous frame update in milliseconds; the rectangle arguments
    /// are not used. For example, two updates 16.7 ms apart add 16.7 to _gaps.
    /// </summary>
    private void OnFrame(int x0, int y0, int x1, int y1)
    {
        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        lock (_gapLock)
        {
            if (_lastFrameTicks != 0)
                _gaps.Add(System.Diagnostics.Stopwatch.GetElapsedTime(_lastFrameTicks, now).TotalMilliseconds);
            _lastFrameTicks = now;
        }
    }

    private void Start()
    {
        // A click during a run is ignored; the button is also disabled until Stop.
        if (_running) return;
        _fps.Clear(); _videoFps.Clear(); _rtt.Clear(); _decode.Clear();
        _hostCapture.Clear(); _hostEncode.Clear(); _bytes.Clear();
        // Clearing _lastFrameTicks keeps the first gap of a new run from being measured against
        // the last frame of the previous run.
        lock (_gapLock) { _gaps.Clear(); _lastFrameTicks = 0; }
        _elapsed = 0;
        _bar.Value = 0;
        _report.Text = "";
        _copy.IsEnabled = false;
        _running = true;
        _start.IsEnabled = false;
        _status.Text = F(
            "Measuring… keep moving things on the remote PC.",
            "Mesure en cours… continuez de faire bouger l'écran du PC distant.");
        // Stays subscribed only for the length of the run; Stop detaches it.
        _client.FrameUpdated += OnFrame;
        _timer.Start();
    }

    private void Stop()
    {
        _timer.Stop();
        // Unsubscribes only while a run is active, because Stop runs both at the end of Sample and
        // on Closed.
        if (_running) { try { _client.FrameUpdated -= OnFrame; } catch { } }
        _running = false;
        _start.IsEnabled = true;
    }

    private void Sample()
    {
        if (!_running) return;
        var s = _client.Stats;
        _fps.Add(s.Fps); _videoFps.Add(s.VideoFps); _bytes.Add(s.BytesPerSecond);
        // Ticks that report a negative round trip are left out, so they do not lower the average.
        if (s.RttMs >= 0) _rtt.Add(s.RttMs);
        _decode.Add(s.DecodeMs); _hostCapture.Add(s.HostCaptureMs); _hostEncode.Add(s.HostEncodeMs);
        _bar.Value = ++_elapsed;
        // On the 15th tick the bar reaches 15, the run stops, and the report is built from exactly
        // 15 samples.
        if (_elapsed >= Seconds) { Stop(); Report(); }
    }

    /// <summary>
    /// An empty list averages to 0 instead of throwing.
    /// </summary>
    private static double Avg(List<int> l) => l.Count == 0 ? 0 : l.Average();

    /// <summary>
    /// Nearest-rank percentile over a sorted copy: the index is ceil(p·n)−1, clamped to the list's
    /// bounds. With 20 gaps, p=.95 gives ceil(19)−1 = 18, the 19th smallest, and p=.5 gives 9. An
    /// empty list returns 0.
    /// </summary>
    private static double Percentile(List<double> l, double p)
    {
        if (l.Count == 0) return 0;
        var s = l.OrderBy(x => x).ToList();
        return s[Math.Clamp((int)Math.Ceiling(p * s.Count) - 1, 0, s.Count - 1)];
    }

    private void Report()
    {
        List<double> gaps;
        // Takes a copy under the lock so that the gaps are read while OnFrame cannot change them.
        lock (_gapLock) { gaps = new List<double>(_gaps); }
        // Gaps of a second or more are nobody moving anything, not judder,
        // and would make the p95 / hitch count lie.
        var active = gaps.Where(g => g < 1000).ToList();

        // Converts average bytes per second into megabits; for example 2,500,000 B/s × 8 / 1e6
        // gives 20.0 Mb/s.
        double fps = Avg(_fps), vfps = Avg(_videoFps), mbps = _bytes.Count == 0 ? 0 : _bytes.Average() * 8 / 1e6;
        double rtt = Avg(_rtt), decode = Avg(_decode), capture = Avg(_hostCapture), encode = Avg(_hostEncode);
        double gap50 = Percentile(active, .5), gap95 = Percentile(active, .95);
        // Counts only active gaps longer than 100 ms.
        int hitches = active.Count(g => g > 100);
        string OrDash(string s) => s.Length > 0 ? s : "—";

        // "Delay" is what a finger adds from this PC's screen to that one's,
        // split along the pipeline: network (half the round trip each way),
        // the far side capturing and encoding, and decoding here.
        double delay = rtt / 2 + capture + encode + decode + 16; // ~16 ms render/present on a 60 Hz screen
        // Both limits must hold for a grade. For example, delay 59 with gap95 60 misses Excellent
        // and gets Very good. With no frames gap95 is 0, so the verdict rests on delay alone.
        string verdict = delay < 60 && gap95 < 50 ? F("Excellent", "Excellent")
            : delay < 100 && gap95 < 80 ? F("Very good", "Très bon")
            : delay < 160 && gap95 < 130 ? F("Good", "Bon")
            : F("Slow — see the hints below", "Lent — voir les conseils plus bas");

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"TaltaVo {TaltaVo.Services.AppVersion.Short} · {F("speed test", "test de vitesse")} · {DateTime.Now:yyyy-MM-dd HH:mm}");
        sb.AppendLine($"{F("PC", "PC")}: {_pcName} · {F("route", "chemin")}: {(_client.Route.Length > 0 ? _client.Route : "?")}");
        // When Decoder is null, the width and height print as empty.
        sb.AppendLine($"{F("Video", "Vidéo")}: {OrDash(_client.Stats.VideoInfo)} · {F("screen", "écran")} {_client.Decoder?.Width}×{_client.Decoder?.Height}");
        sb.AppendLine();
        sb.AppendLine($"{F("Result", "Résultat")}                 {verdict}");
        sb.AppendLine($"{F("Delay (screen to screen)", "Délai (écran à écran)")}  ≈ {delay:0} ms");
        sb.AppendLine($"{F("Frames per second", "Images par seconde")}      {fps:0.0}  ({F("video", "vidéo")} {vfps:0.0})");
        sb.AppendLine($"{F("Smoothness (gap p50/p95)", "Fluidité (écart p50/p95)")}  {gap50:0} / {gap95:0} ms · {hitches} {F("hitches over 100 ms", "saccades de plus de 100 ms")}");
        sb.AppendLine($"{F("Round trip", "Aller-retour")}             {rtt:0} ms");
        sb.AppendLine($"{F("PC capture / encode", "Capture / encodage du PC")}   {capture:0} / {encode:0} ms");
        sb.AppendLine($"{F("Decode here", "Décodage ici")}             {decode:0} ms");
        sb.AppendLine($"{F("Data", "Données")}                   {mbps:0.0} Mb/s");

        // Each hint is checked on its own, so any number of them can appear.
        var hints = new List<string>();
        if (_client.Route == "Relay")
            hints.Add(F("Going through a relay: a direct connection (same network, or routers that allow it) is faster.",
                "Passage par un relais : une connexion directe (même réseau, ou routeurs qui le permettent) est plus rapide."));
        if (encode > 25)
            hints.Add(F("The PC takes long to encode: it probably has no graphics encoder — Smart resolution helps most there.",
                "Le PC met du temps à encoder : il n'a sans doute pas d'encodeur graphique — la résolution intelligente aide le plus dans ce cas."));
        if (decode > 20)
            hints.Add(F("This computer takes long to decode: turn on 'Draw video with the graphics card' in Settings → Codec.",
                "Cet ordinateur met du temps à décoder : activez « Afficher la vidéo avec la carte graphique » dans Paramètres → Codec."));
        if (rtt > 120)
            hints.Add(F("The connection itself is slow (high round trip).",
                "La connexion elle-même est lente (aller-retour élevé)."));
        // Shown when frames came in but video frames averaged under one per second.
        if (vfps < 1 && fps > 0)
            hints.Add(F("No video was used: nothing moved enough, or video is unavailable on that PC.",
                "Aucune vidéo utilisée : rien n'a assez bougé, ou la vidéo n'est pas disponible sur ce PC."));
        if (hints.Count > 0)
        {
            sb.AppendLine();
            foreach (var h in hints) sb.AppendLine("• " + h);
        }

        // The text is kept for the copy button and is also written to the file log.
        _text = sb.ToString();
        _report.Text = _text;
        _copy.IsEnabled = true;
        _status.Text = F(
            "Done. Run it again with another app on the same PC to compare.",
            "Terminé. Refaites-le avec une autre application sur le même PC pour comparer.");
        // The button is relabelled so that a second run is offered; Start resets all samples
        // first.
        _start.Content = F("Run again", "Recommencer");
        try { TaltaVo.Services.FileLog.Write("Speed test:\n" + _text); } catch { }
    }
}
