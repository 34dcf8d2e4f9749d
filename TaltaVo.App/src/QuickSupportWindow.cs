/*
 * Builds a fixed-size window that shows this machine's ID and a support code, and wires a
 * HostController whose approval callback, chat, voice and code-change events feed back into it. A
 * 700 ms timer calls Refresh, which reads the host's status to pick the dot colour and status
 * text. Once the relay is online and a support invite is configured, Refresh also reports the ID
 * and code to the reseller's site in the background, attempting this at most once. Opening the
 * window enables the support code and loads an optional brand that replaces the name, title,
 * accent colour and logo. Closing it stops the timer and disposes the host.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using TaltaVo.App.Localization;
using TaltaVo.Services;
using System;
using System.IO;
using System.Threading.Tasks;

namespace TaltaVo.App;

/// <summary>
/// The QuickSupport window — the thing a customer is handed by a reseller.
///
/// It shows what matters and nothing else: this computer's ID, a support
/// code, and the reseller's own logo and name. There is no meeting to
/// start, no profile to keep, no list of machines, no account: the customer
/// opens it, reads two lines to their technician, and waits to be called.
///
/// A session asks first. An approval window pops to the front and shows
/// who is asking; nothing gets into the machine until the person here
/// accepts.
/// </summary>
public sealed class QuickSupportWindow : Window
{
    /// <summary>
    /// The palette is static, so every window shares the same brush instances.
    /// </summary>
    private static readonly IBrush Bg = new SolidColorBrush(Color.Parse("#070B14"));
    private static readonly IBrush Card = new SolidColorBrush(Color.Parse("#0D1424"));
    private static readonly IBrush Line = new SolidColorBrush(Color.Parse("#1E2A44"));
    private static readonly IBrush Fg = new SolidColorBrush(Color.Parse("#EEF3FB"));
    private static readonly IBrush Mute = new SolidColorBrush(Color.Parse("#A9B6CE"));
    private static readonly IBrush Green = new SolidColorBrush(Color.Parse("#2EE59D"));
    private static readonly IBrush Amber = new SolidColorBrush(Color.Parse("#FFB224"));
    /// <summary>
    /// A comma-separated list of font families; the first one installed on the machine is used for
    /// the ID and code digits.
    /// </summary>
    private static readonly FontFamily Mono = new("Cascadia Mono, Consolas, Menlo, monospace");

    /// <summary>
    /// The host is created here and is disposed only in the Closed handler.
    /// </summary>
    private readonly HostController _host;
    private readonly TextBlock _id;
    private readonly TextBlock _code;
    private readonly TextBlock _status;
    private readonly TextBlock _brandName;
    private readonly TextBlock _subtitle;
    private readonly Ellipse _dot;
    private readonly Image _logo;
    private readonly Border _accentBar;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Created lazily by Chat and then reused. Its title comes from whichever viewer caused it to
    /// be created first.
    /// </summary>
    private ChatWindow? _chat;
    /// <summary>
    /// Used in the status strings. It stays "TaltaVo" unless ApplyBrand replaces it.
    /// </summary>
    private string _brand = "TaltaVo";
    /// <summary>
    /// Set before the report task runs, so a slow or failing report is not started again on the
    /// next timer tick.
    /// </summary>
    private bool _reportStarted;
    /// <summary>
    /// Set only after the reseller's site accepts the report. While the relay is online, it
    /// switches the status text from "ready" to "notified".
    /// </summary>
    private bool _notified;
    /// <summary>
    /// Holds whatever line the host logged last. It is shown only while the relay is Off.
    /// </summary>
    private string? _lastHostLogLine;

    public QuickSupportWindow(AppSettings settings)
    {
        Title = "TaltaVo Quick Support";
        Width = 420;
        Height = 560;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Bg;

        try
        {
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://TaltaVo/Assets/taltavo.ico")));
        }
        catch
        {
            /* the window works without its icon */
        }

        // The host calls Approve for each incoming offer, so every session passes through
        // ApproveAsync before anything is shared.
        _host = new HostController(settings)
        {
            Approve = ApproveAsync,
        };
        _host.ChatReceived += OnChat;
        // While the relay is off, the host's last line (e.g. sharing not available on this
        // platform) shows in place of "Getting ready…".
        _host.Log += line => _lastHostLogLine = line;
        // Only a viewer switching voice on opens and raises the chat window; switching it off
        // changes nothing here.
        _host.VoiceChanged += (who, on) => Safe.Invoke(() =>
        {
            if (!on)
            {
                return;
            }
            var chat = Chat(who);
            chat.AddNote(string.Format(L10n.T("ViewerTalking"), who));
            chat.BringToFront();
        }, "quick support: voice");
        // Re-reads the code on every change. A null code shows as an empty string, and an
        // 8-character code is split in two by Group.
        _host.SupportCodeChanged += () => Safe.Invoke(() =>
            _code.Text = Group(_host.SupportCode ?? ""), "quick support: code");

        _accentBar = new Border { Height = 4, Background = new SolidColorBrush(Color.Parse("#2F8BFF")) };

        _logo = new Image { Width = 56, Height = 56, Stretch = Stretch.Uniform };
        try
        {
            _logo.Source = new Bitmap(AssetLoader.Open(new Uri("avares://TaltaVo/Assets/mark.png")));
        }
        catch
        {
        }

        _brandName = new TextBlock { Text = "TaltaVo", FontSize = 20, FontWeight = FontWeight.Bold, Foreground = Fg };
        _subtitle = new TextBlock { Text = L10n.T("QsSubtitle"), FontSize = 12.5, Foreground = Mute };

        var brandStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        brandStack.Children.Add(_brandName);
        brandStack.Children.Add(_subtitle);

        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        head.Children.Add(_logo);
        head.Children.Add(brandStack);

        // ── The two things the customer reads out ───────────────────────
        _id = new TextBlock { Text = "··· ··· ···", FontFamily = Mono, FontSize = 34, FontWeight = FontWeight.Bold, Foreground = Fg, HorizontalAlignment = HorizontalAlignment.Center };
        _code = new TextBlock { Text = "····  ····", FontFamily = Mono, FontSize = 26, FontWeight = FontWeight.SemiBold, Foreground = new SolidColorBrush(Color.Parse("#3FD4FF")), HorizontalAlignment = HorizontalAlignment.Center };

        var copy = new Button
        {
            Content = L10n.T("QsCopy"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(16, 8),
        };
        // The clipboard gets the formatted ID, a space, and the raw ungrouped code. The label
        // still flips to "copied" when there is no clipboard, and it reverts after 1.6 seconds.
        copy.Click += async (_, _) => await Safe.Guard(async () =>
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null)
            {
                await clipboard.SetTextAsync(LocalIdentity.Formatted(_host.Identity.TaltaVoId) + " " + _host.SupportCode);
            }
            copy.Content = L10n.T("QsCopied");
            DispatcherTimer.RunOnce(
                () => copy.Content = L10n.T("QsCopy"),
                TimeSpan.FromSeconds(1.6));
        }, "quick support: copy");

        var codeCard = new Border
        {
            Background = Card,
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(20, 18),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    Label(L10n.T("QsYourId")),
                    _id,
                    new Border { Height = 1, Background = Line, Margin = new Thickness(0, 10) },
                    Label(L10n.T("QsCode")),
                    _code,
                    new Border { Height = 10 },
                    copy,
                },
            },
        };

        // ── Status and the one control the customer keeps ───────────────
        _dot = new Ellipse { Width = 9, Height = 9, Fill = Amber, VerticalAlignment = VerticalAlignment.Center };
        _status = new TextBlock
        {
            Text = L10n.T("QsStarting"),
            Foreground = Mute,
            FontSize = 13,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 330,
        };

        var statusRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        statusRow.Children.Add(_dot);
        statusRow.Children.Add(_status);

        var hint = new TextBlock
        {
            Text = L10n.T("QsHint"),
            Foreground = Mute,
            FontSize = 12,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        };

        var close = new Button
        {
            Content = L10n.T("QsClose"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(0, 10),
        };
        close.Click += (_, _) => Close();

        Content = new DockPanel
        {
            Children =
            {
                Dock(_accentBar, Avalonia.Controls.Dock.Top),
                new StackPanel
                {
                    Margin = new Thickness(24, 22),
                    Spacing = 18,
                    Children = { head, codeCard, statusRow, hint, close },
                },
            },
        };

        // The status is polled rather than pushed: Refresh runs every 700 ms at background
        // priority, so changes show within about that interval.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(700), DispatcherPriority.Background, (_, _) => Safe.Invoke(Refresh, "quick support status"));
        _timer.Start();

        // The support code is enabled before the first Refresh. The brand loads afterwards, so the
        // default name shows until it arrives; a null brand keeps the defaults.
        Opened += async (_, _) => await Safe.Guard(async () =>
        {
            _host.EnableSupportCode();

            Refresh();
            var brand = await QuickSupport.LoadBrandAsync();
            if (brand is not null)
            {
                ApplyBrand(brand);
            }
        }, "quick support: open");

        // The timer is stopped first so Refresh no longer reads the host while it is being
        // disposed. Disposal errors are reported instead of thrown, because nothing awaits this
        // handler.
        Closed += async (_, _) =>
        {
            _timer.Stop();
            try
            {
                await _host.DisposeAsync();
            }
            catch (Exception ex)
            {
                Safe.Report(ex, "quick support: close");
            }
        };
    }

    /// <summary>
    /// Sets the attached Dock property and returns the same control, so it can be used inline
    /// inside a collection initializer.
    /// </summary>
    private static Control Dock(Control c, Dock d)
    {
        DockPanel.SetDock(c, d);
        return c;
    }

    /// <summary>
    /// Builds the small caps-style caption above the ID and above the code; the text is upper-cased
    /// with invariant culture.
    /// </summary>
    private static TextBlock Label(string t) => new()
    {
        Text = t.ToUpperInvariant(),
        FontSize = 11,
        FontWeight = FontWeight.Bold,
        LetterSpacing = 1.2,
        Foreground = Mute,
        HorizontalAlignment = HorizontalAlignment.Center,
    };

    /// <summary>
    /// Only an 8-character code is split, for example "12345678" becomes "1234  5678" with two
    /// spaces. Any other length, including an empty string, is returned unchanged.
    /// </summary>
    private static string Group(string code) =>
        code.Length == 8 ? code[..4] + "  " + code[4..] : code;

    /// <summary>
    /// Stores the name for later status strings, then recolours the accent bar from the brand's
    /// colour string.
    /// </summary>
    private void ApplyBrand(QuickSupport.Brand b)
    {
        _brand = b.Name;
        _brandName.Text = b.Name;
        _subtitle.Text = L10n.T("QsPoweredBy");
        Title = b.Name + " · Quick Support";
        _accentBar.Background = new SolidColorBrush(Color.Parse(b.Color));

        // If the logo bytes cannot be decoded, the previous image (the bundled mark, if it loaded)
        // stays in place.
        if (b.Logo is not null)
        {
            try
            {
                using var stream = new MemoryStream(b.Logo);
                _logo.Source = new Bitmap(stream);
            }
            catch
            {
                /* A reseller's badly-sized logo must not break the window. */
            }
        }

        // Called so the status line picks up the new brand name immediately instead of on the next
        // tick.
        Refresh();
    }

    /// <summary>
    /// The ID is re-read on every tick, so it appears as soon as the host has one.
    /// </summary>
    private void Refresh()
    {
        _id.Text = LocalIdentity.Formatted(_host.Identity.TaltaVoId);
        var s = _host.Status;

        // Who is connected matters more than whether telling them is working.
        if (s.Viewers > 0)
        {
            _dot.Fill = Green;
            _status.Text = string.Format(L10n.T("QsConnected"), _brand);
            return;
        }

        switch (s.Relay)
        {
            case RelayState.Online:
                _dot.Fill = Green;
                _status.Text = _notified ? string.Format(L10n.T("QsNotified"), _brand) : string.Format(L10n.T("QsReady"), _brand);
                // Once, only while nobody has connected yet: tell the reseller's
                // site this machine's ID and its current support code, so a
                // customer who was told the website address gets dropped into
                // a session without reading two long numbers aloud.
                if (!_reportStarted && QuickSupport.SupportInvite.Length > 0)
                {
                    var code = _host.SupportCode;
                    // Only a complete 8-character code is reported. A null or shorter code leaves
                    // _reportStarted false, so a later tick tries again.
                    if (code is { Length: 8 })
                    {
                        _reportStarted = true;
                        // The ID and code are copied into locals so the background task works with
                        // the values seen on this tick.
                        var id = _host.Identity.TaltaVoId;
                        Safe.Fire(Task.Run(async () =>
                        {
                            // On success, the flag update and redraw are posted back to the UI
                            // thread. On failure, only a log line is written; _notified stays
                            // false and no retry happens.
                            if (await QuickSupport.ReportReadyAsync(id, code))
                            {
                                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                                    Safe.Invoke(() => { _notified = true; Refresh(); }, "quick support: notified"));
                            }
                            else
                            {
                                FileLog.Write("quick support: the support link has expired or was already used");
                            }
                        }), "quick support: report ready");
                    }
                }
                break;
            case RelayState.Unreachable:
                _dot.Fill = Amber;
                _status.Text = L10n.T("QsOffline");
                break;
            // When the relay is Off and the host has logged something, that line replaces the
            // generic "starting" text. Without a log line, Off falls through to the default case,
            // like any other state.
            case RelayState.Off when _lastHostLogLine is not null:
                _dot.Fill = Amber;
                _status.Text = _lastHostLogLine;
                break;
            default:
                _dot.Fill = Amber;
                _status.Text = L10n.T("QsStarting");
                break;
        }
    }

    /// <summary>
    /// Shows the approval window for an incoming session and waits for the
    /// local user's answer.
    /// </summary>
    private async Task<(bool, bool, bool, bool)>
        ApproveAsync(SessionOffer offer)
    {
        // The approval window is owned by this window and activated so it comes to the front.
        var window = new ApprovalWindow(offer);
        window.Show(this);
        window.Activate();
        var accepted = await window.Result;
        // The answer is passed back as four flags: whether the session was accepted, a second flag
        // that is always false here, and the local user's choices for control and for files.
        return (accepted, false, window.AllowControl, window.AllowFiles);
    }

    /// <summary>
    /// A single chat window serves every viewer. Its send callback forwards typed lines to the
    /// host.
    /// </summary>
    private ChatWindow Chat(string who)
    {
        if (_chat is null)
        {
            _chat = new ChatWindow(who, line => _host.SendChat(line), true);
            // Talk-back toggles from the chat window are forwarded to the host.
            _chat.EnableTalkBack(on => _host.SetTalkBackAsync(on));
        }
        return _chat;
    }

    /// <summary>
    /// Incoming chat goes through Chat, so the first message creates the window if it does not
    /// exist yet.
    /// </summary>
    private void OnChat(string who, string text) => Safe.Invoke(() => Chat(who).AddIncoming(who, text), "quick support: chat");
}
