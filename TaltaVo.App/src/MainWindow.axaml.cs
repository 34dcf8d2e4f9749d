/*
 * Runs the main shell window: a tab strip whose first tab is the Home view and whose other tabs
 * hold remote sessions, file transfers or recordings, plus a watch over this PC's own sharing
 * host. The constructor wires HostController events into Home and the chat windows, sets up the
 * notice center, starts the update and account checks, adds the home tab, and starts a 500 ms
 * timer that drives RefreshStatus. Tabs live in _tabs with _current as the selection: AddTab
 * creates them hidden, SelectTab shows exactly one, and CloseTabAsync takes one off screen before
 * shutting its session or files down. Chats to other PCs each get their own ChatWindow kept in
 * _chats by ID, while chat from viewers of this PC goes to a single lazily built host chat window.
 * Closing hides the window when minimize-to-tray is on, unless a real quit or a shutdown is under
 * way; Closed then shuts every tab down and disposes the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Shapes = Avalonia.Controls.Shapes;
using TaltaVo.App.Views;
using TaltaVo.Services;

namespace TaltaVo.App;

public partial class MainWindow : Window
{
    /// <summary>The running service.</summary>
    public HostController Host { get; }
    /// <summary>
    /// Reads through Host, so it works only after the constructor has assigned Host.
    /// </summary>
    public AppSettings Settings => Host.Settings;

    /// <summary>
    /// Kept in strip order; index 0 is always the home tab, because it is added first and
    /// CloseTabAsync refuses the "home" key. Code that jumps home relies on this by using _tabs[0].
    /// </summary>
    private readonly List<Tab> _tabs = new();
    /// <summary>
    /// The selected tab; it is null only until the constructor's first SelectTab.
    /// </summary>
    private Tab? _current;
    /// <summary>
    /// Polls status every 500 ms; the Closed handler stops it.
    /// </summary>
    private readonly Avalonia.Threading.DispatcherTimer _statsTimer;
    /// <summary>
    /// Set by ExitApplication, AllowQuit and the update restart so that the Closing handler lets
    /// the window really close instead of hiding it to the tray.
    /// </summary>
    private bool _reallyClose;
    /// <summary>
    /// One window for every chat from viewers of this PC, created on first use by HostChat.
    /// </summary>
    private ChatWindow? _hostChat;

    /// <summary>
    /// Shows posted notices in NoticeLayer and drives the bell button, its badge and its count.
    /// </summary>
    private readonly NoticeCenter _notices;
    /// <summary>
    /// The last update reported by the background check; InstallUpdateNowAsync uses it before
    /// asking the updater again.
    /// </summary>
    private UpdateInfo? _update;

    // What we last saw of viewers and the relay, so a change shows once rather than on every poll.
    private int _lastViewers = -1;
    /// <summary>
    /// The UTC time of the first Unreachable reading in the current relay outage; it is null while
    /// online or while the relay isn't being watched.
    /// </summary>
    private DateTime? _relayDownSince;
    /// <summary>
    /// True once the relay-down notice has been posted, so "relay back" is posted only after a
    /// "relay down".
    /// </summary>
    private bool _relayDownSaid;

    // Background work (an update download) waits until nobody is working here.
    private volatile bool _idle = true;

    /// <summary>
    /// Loads the saved settings and hands them to the main constructor.
    /// </summary>
    public MainWindow() : this(AppSettings.Load()) { }

    public MainWindow(AppSettings settings)
    {
        // Must run first: Home, NoticeLayer, BellButton, TabStrip and the other named controls
        // used below come from the XAML.
        InitializeComponent();
        // These are static ViewerClient preferences, so they are set once here from settings,
        // before any client is created.
        ViewerClient.DirectFirstUdp = settings.DirectUdp;
        ViewerClient.PreferH265 = settings.UseH265;
        ViewerClient.PreferSmartResolution = settings.SmartResolution;
        PortMapper.Prepare();

        // Built after InitializeComponent, since its events feed the Home view.
        Host = new HostController(settings) { Approve = ApproveAsync };
        // The host's log lines, status changes, incoming chat and viewer voice all flow into this
        // window through these events.
        Host.Log += Home.AddLog;
        Host.Changed += RefreshStatus;
        Host.ChatReceived += OnHostChat;
        Host.VoiceChanged += OnHostVoice;
        // Passes lambdas rather than values, so AccountSession reads the current identity and
        // settings each time it needs them.
        AccountSession.Configure(() => Host.Identity, () => Settings);

        Home.Attach(this);

        // RunNoticeAction handles a notice's button; Refocus returns keyboard focus to the current
        // session's screen once a notice is dealt with.
        _notices = new NoticeCenter(NoticeLayer, BellButton, BellBadge, BellCount, RunNoticeAction)
        { Refocus = () => _current?.Session?.FocusScreen() };
        // A tunnelling handler with handledEventsToo lets the notice center see every press in the
        // window, even one that a control below has already handled.
        AddHandler(PointerPressedEvent, (_, e) => _notices.PointerPressedAnywhere(e), RoutingStrategies.Tunnel, handledEventsToo: true);
        StartUpdates();
        StartAccountChecks();

        // Home is added first, which makes _tabs[0] the home tab; with isHome set, AddTab does not
        // add Home to ContentHost a second time.
        AddTab("home", "TaltaVo", Home, isHome: true);
        SelectTab(_tabs[0]);

        var build = AppVersion.Informational;
        Home.AddLog($"TaltaVo {build} · log: {FileLog.Directory}");
        Home.AddLog(Capture.Native.Engine.Detail);

        // Background priority keeps the poll behind input and rendering work; each tick runs
        // RefreshStatus under the "status timer" label.
        _statsTimer = new Avalonia.Threading.DispatcherTimer(
            TimeSpan.FromMilliseconds(500), Avalonia.Threading.DispatcherPriority.Background,
            (_, _) => Safe.Invoke(RefreshStatus, "status timer"));
        _statsTimer.Start();

        // Tunnel routing lets Ctrl+Tab and Ctrl+W reach OnShellKey before the focused control,
        // such as a session screen, gets them.
        AddHandler(KeyDownEvent, OnShellKey, RoutingStrategies.Tunnel);

        // With minimize-to-tray on, closing only hides the window; a real quit
        // (ExitApplication, an update restart) or a shutdown closes it.
        Closing += (_, e) =>
        {
            // A close counts as real when it was asked for in code (_reallyClose) or when the
            // application or the OS is shutting down.
            var realClose = _reallyClose || e.CloseReason is WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown;
            if (Settings.MinimizeToTray && !realClose)
            {
                // Cancelling keeps the window object, its tabs and its sessions alive; Hide only
                // takes it off screen.
                e.Cancel = true;
                Hide();
                return;
            }
        };
        // Runs once the close has gone through. It stops the poll, shuts down each tab's session
        // and file transfer in turn, and disposes the sharing host last.
        Closed += async (_, _) =>
        {
            _statsTimer.Stop();
            // Iterates a snapshot, so the loop is unaffected if something removes a tab while it
            // awaits.
            foreach (var tab in _tabs.ToArray())
            {
                if (tab.Session is not null)
                {
                    await Safe.Guard(tab.Session.ShutdownAsync, "window close: session");
                }
                if (tab.Files is not null)
                {
                    await Safe.Guard(tab.Files.CloseAsync, "window close: files");
                }
            }
            await Safe.Guard(async () => await Host.DisposeAsync(), "window close: sharing");
        };
    }

    /// <summary>
    /// A notice's URL takes priority over its command; commands that are not recognised do nothing.
    /// </summary>
    private void RunNoticeAction(NoticeAction a)
    {
        if (!string.IsNullOrEmpty(a.Url))
        {
            SettingsWindow.OpenUrl(a.Url);
            return;
        }
        switch (a.Command)
        {
            case "account":
                Safe.Fire(OpenSettingsAsync(SettingsWindow.AccountPage), "notice: account");
                break;
            case "update":
                Safe.Fire(InstallUpdateNowAsync(), "notice: install update");
                break;
            case "settings:security":
                Safe.Fire(OpenSettingsAsync(SettingsWindow.SecurityPage), "notice: security");
                break;
            case "log":
                // _tabs[0] is always the home tab, which holds the log and the sharing controls.
                SelectTab(_tabs[0]);
                Home.ShowLog();
                break;
            case "fix-sharing":
                SelectTab(_tabs[0]);
                Home.FixSharing();
                break;
            default:
                // For example, "connect:123456789" opens a session to 123456789, with no token and
                // no display name.
                if (a.Command is not null && a.Command.StartsWith("connect:", StringComparison.Ordinal))
                {
                    Safe.Fire(OpenSessionAsync(a.Command["connect:".Length..], null, null), "notice: connect");
                }
                break;
        }
    }

    /// <summary>
    /// Uses the cached update when there is one and otherwise checks now; when nothing is available
    /// it resolves the "update" notice so that it goes away.
    /// </summary>
    private async Task InstallUpdateNowAsync()
    {
        var update = _update ?? await Updater.CheckAsync();
        if (update is null || !update.Available)
        {
            Notices.Resolve("update");
            return;
        }
        // Posted before the download starts; a failure comes back as text and is shown as its own
        // notice.
        Notices.Post(NoticeText.Updating(update.Version));
        var failure = await Updater.DownloadAndInstallAsync(update);
        if (failure is not null)
        {
            Notices.Post(NoticeText.UpdateFailed(failure));
        }
    }

    /// <summary>
    /// Reviews the account shortly after start and complains when unattended
    /// access is not set up.
    /// </summary>
    private void StartAccountChecks()
    {
        // Runs once, four seconds after start. When signed in, it fetches an access token off the
        // UI thread before reviewing the account.
        Avalonia.Threading.DispatcherTimer.RunOnce(() => Safe.Invoke(() =>
        {
            if (AccountSession.SignedIn)
            {
                Safe.Fire(Task.Run(async () =>
                {
                    await AccountSession.AccessTokenAsync();
                    AccountSession.ReviewAccount();
                }), "account review");
            }
            if (!Settings.HasUnattendedPassword && !AccountSession.SignedIn)
            {
                // Posted with a one-day span; it applies only when neither an unattended password
                // nor an account is set up.
                Notices.Post(NoticeText.UnattendedOff(), TimeSpan.FromDays(1));
            }
        }, "start notices"), TimeSpan.FromSeconds(4));
    }

    /// <summary>
    /// Keeps tabs on the line to the relay and says so once when it drops for a
    /// while, and again when it is back.
    /// </summary>
    private void WatchRelay(RelayState state)
    {
        // Runs on every status refresh. Going online clears the outage, and it announces "back"
        // only if "down" was said.
        if (state is RelayState.Online)
        {
            _relayDownSince = null;
            if (_relayDownSaid)
            {
                _relayDownSaid = false;
                Notices.Post(NoticeText.RelayBack());
            }
            return;
        }

        // Not using the relay, or any state other than Connecting or Unreachable, resets the
        // outage timer without posting anything.
        if (!Settings.UseRelay || state is not (RelayState.Connecting or RelayState.Unreachable))
        {
            _relayDownSince = null;
            return;
        }
        if (state is RelayState.Unreachable)
        {
            // Only Unreachable starts the timer, while Connecting keeps one that is already
            // running. For example, Unreachable at 0 s, Connecting at 5 s and still down at 21 s
            // posts "down" once.
            _relayDownSince ??= DateTime.UtcNow;
        }
        // Connecting with no earlier Unreachable reading has not started an outage yet.
        if (_relayDownSince is null)
        {
            return;
        }

        // The outage must be longer than 20 seconds, and the flag makes sure the notice is posted
        // only once per outage.
        if (!_relayDownSaid && DateTime.UtcNow - _relayDownSince is { } down && down > TimeSpan.FromSeconds(20))
        {
            _relayDownSaid = true;
            Notices.Post(NoticeText.RelayDown());
        }
    }

    private void StartUpdates()
    {
        // Marshals to the UI thread; setting _reallyClose first stops the Closing handler from
        // hiding the window instead of letting the desktop lifetime shut down with exit code 0.
        Updater.RestartRequired += () => Avalonia.Threading.Dispatcher.UIThread.Post(() => Safe.Invoke(() =>
        {
            _reallyClose = true;
            if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime c)
            {
                c.Shutdown(0);
            }
        }, "update restart"));

        // Only on macOS does this window install updates itself.
        var selfInstall = OperatingSystem.IsMacOS();
        // The idle probe is read from the updater's background work, which is why _idle is
        // volatile. A found update is handed to the UI thread, and a failure is posted with a
        // 12-hour span.
        Updater.StartBackground(
            () => _idle,
            u => Avalonia.Threading.Dispatcher.UIThread.Post(() => Safe.Invoke(() =>
                {
                    _update = u;
                    // "mine" is true when this process installs the update itself (on macOS, or
                    // when the host runs as a service), which picks the "will install" wording
                    // over "available".
                    var mine = selfInstall || Host.ServiceMode;
                    Home.AddLog(string.Format(Localization.L10n.T(mine ? "UpdateWillInstall" : "UpdateAvailable"), u.Version));
                    Notices.Post(NoticeText.UpdateAvailable(u, mine));
                }, "update found")),
            selfInstall,
            default,
            why => Notices.Post(NoticeText.UpdateFailed(why), TimeSpan.FromHours(12)));
    }

    // --- tabs ---

    private sealed class Tab
    {
        /// <summary>
        /// A unique key used for lookups and duplicate checks: "home", "id:" plus nine digits,
        /// "files:" plus nine digits, or "rec:" plus a path.
        /// </summary>
        public required string Key;
        public required Border Button;
        public required TextBlock Title;
        public required Shapes.Ellipse Dot;
        public required Control View;
        /// <summary>
        /// Set on session and recording tabs; Files is set on file transfer tabs; both stay null on
        /// the home tab.
        /// </summary>
        public SessionView? Session;
        public FilesView? Files;
    }

    /// <summary>
    /// Builds the tab button, registers the tab and puts its view into ContentHost hidden; the
    /// caller selects it. The dot is created even for the home tab, where it stays hidden, so
    /// Tab.Dot is never null.
    /// </summary>
    private Tab AddTab(string key, string title, Control view, bool isHome = false)
    {
        // The little mark at the tab's left is a status dot on a normal tab
        // and the TaltaVo logo on the host tab.
        var dot = new Shapes.Ellipse
        {
            Width = 7,
            Height = 7,
            Fill = Green,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = !isHome,
        };
        var titleText = new TextBlock { Text = title };
        titleText.Classes.Add("title");
        titleText.MaxWidth = 220;
        titleText.TextTrimming = TextTrimming.CharacterEllipsis;

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 9,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (isHome)
        {
            var image = new Border
            {
                Width = 18,
                Height = 18,
                CornerRadius = new CornerRadius(5),
                ClipToBounds = true,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // If the logo cannot be loaded, the tab keeps an empty 18×18 frame instead of failing.
            try
            {
                image.Child = new Avalonia.Controls.Image
                {
                    Source = new Avalonia.Media.Imaging.Bitmap(
                        AssetLoader.Open(new Uri("avares://TaltaVo/Assets/mark.png"))),
                    Stretch = Stretch.UniformToFill,
                };
            }
            catch { }
            content.Children.Add(image);
        }
        else
        {
            content.Children.Add(dot);
        }
        content.Children.Add(titleText);
        if (!isHome)
        {
            var close = new Button
            {
                Content = "×",
                Classes = { "tabclose" },
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0),
            };
            content.Children.Add(close);
            // Marks the click handled and closes the tab by its key, so the close uses the same
            // path as Ctrl+W and middle-click.
            close.Click += (_, e) => { e.Handled = true; Safe.Fire(CloseTabAsync(key), "tab close button"); };
        }

        // The accent bar along the top of the current tab.
        var accent = new Border
        {
            Classes = { "accent" },
            Height = 2,
            VerticalAlignment = VerticalAlignment.Top,
        };
        accent.Background = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.Parse("#2F8BFF"), 0),
                new GradientStop(Color.Parse("#19D3FF"), 1),
            },
        };

        var host = new Grid();
        host.Children.Add(content);
        host.Children.Add(accent);
        var button = new Border { Classes = { "tab" }, Child = host };

        var tab = new Tab { Key = key, Button = button, Title = titleText, Dot = dot, View = view };
        // A middle-click closes any tab except home; any other press selects the tab.
        button.PointerPressed += (_, e) =>
        {
            var point = e.GetCurrentPoint(button).Properties;
            if (point.IsMiddleButtonPressed && !isHome)
            {
                Safe.Fire(CloseTabAsync(key), "tab middle-click close");
                return;
            }
            SelectTab(tab);
        };
        _tabs.Add(tab);
        TabStrip.Children.Add(button);
        // The Home view is already placed in ContentHost by the XAML; every other view is added
        // here hidden, and SelectTab makes it visible.
        if (view != Home)
        {
            view.IsVisible = false;
            ContentHost.Children.Add(view);
        }
        return tab;
    }

    /// <summary>
    /// Shows only the chosen tab's view, tells every session whether it is now in front, focuses
    /// the chosen session's screen, and sets the window title from the tab.
    /// </summary>
    private void SelectTab(Tab tab)
    {
        _current = tab;
        foreach (var each in _tabs)
        {
            var on = each == tab;
            each.Button.Classes.Set("on", on);
            each.View.IsVisible = on;
            each.Session?.SetActive(on);
        }
        if (tab.Session is not null)
        {
            tab.Session.FocusScreen();
        }
        Title = tab.Key == "home" ? "TaltaVo" : $"TaltaVo — {tab.Title.Text}";
    }

    /// <summary>
    /// Takes the tab off screen before awaiting its shutdown, so the strip updates at once. Unknown
    /// keys and the home tab are ignored.
    /// </summary>
    private async Task CloseTabAsync(string key)
    {
        var tab = _tabs.FirstOrDefault(t => t.Key == key);
        if (tab is null || tab.Key == "home")
        {
            return;
        }
        var index = _tabs.IndexOf(tab);
        _tabs.Remove(tab);
        TabStrip.Children.Remove(tab.Button);
        ContentHost.Children.Remove(tab.View);
        if (_current == tab)
        {
            // Selects the tab to the left. For example, closing index 2 of [home, a, b, c] selects
            // a, and closing index 1 selects home; the clamp keeps the index at 0 or above.
            SelectTab(_tabs[Math.Clamp(index - 1, 0, _tabs.Count - 1)]);
        }
        if (tab.Session is not null)
        {
            await tab.Session.ShutdownAsync();
        }
        if (tab.Files is not null)
        {
            await tab.Files.CloseAsync();
        }
        // Lets Home update its location list once the connection has been closed.
        Home.RefreshLocations();
    }

    /// <summary>The session view asking for its header to be refreshed.</summary>
    public void SetTabState(SessionView view, string title, bool online)
    {
        // A view whose tab has already been closed finds nothing here and is ignored.
        var tab = _tabs.FirstOrDefault(t => t.Session == view);
        if (tab is null)
        {
            return;
        }
        tab.Title.Text = title;
        tab.Dot.Fill = online ? Green : Dim;
        // The window title follows only the selected tab.
        if (_current == tab)
        {
            Title = $"TaltaVo — {title}";
        }
    }

    /// <summary>The session view asking for its tab to be closed.</summary>
    public void CloseSessionTab(SessionView view)
    {
        // Goes through CloseTabAsync by key, so the view is shut down the same way a close button
        // shuts it down.
        var tab = _tabs.FirstOrDefault(t => t.Session == view);
        if (tab is not null)
        {
            Safe.Fire(CloseTabAsync(tab.Key), "close session tab");
        }
    }

    /// <summary>
    /// Ctrl+Tab moves through tabs the way a browser does; Ctrl+W closes the
    /// current tab when it holds a session.
    /// </summary>
    private void OnShellKey(object? sender, KeyEventArgs e)
    {
        // Wraps around at both ends: with 3 tabs and the first one selected, Ctrl+Shift+Tab gives
        // (0 − 1 + 3) % 3 = 2, the last tab.
        if (e.Key == Key.Tab && e.KeyModifiers.HasFlag(KeyModifiers.Control) && _tabs.Count > 1)
        {
            var index = _current is null ? 0 : _tabs.IndexOf(_current);
            var step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1;
            SelectTab(_tabs[(index + step + _tabs.Count) % _tabs.Count]);
            e.Handled = true;
        }
        else if (e.Key == Key.W && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // Only session and recording tabs close this way; on home or a file tab the key is
            // left unhandled for others.
            if (_current?.Session is not null)
            {
                Safe.Fire(CloseTabAsync(_current.Key), "ctrl+w close tab");
                e.Handled = true;
            }
        }
    }

    // --- outgoing: sessions, files, chat, recordings ---

    public async Task OpenSessionAsync(string id, string? authToken, string? displayName)
    {
        // Keeps only the digits, so "123 456 789" becomes "123456789"; anything that does not come
        // out at exactly 9 digits is refused.
        id = new string(id.Where(char.IsDigit).ToArray());
        if (id.Length != 9)
        {
            Home.AddLog("A TaltaVo ID has 9 digits.");
            return;
        }
        if (id == Host.Identity.TaltaVoId)
        {
            Home.AddLog("That is this PC's own ID.");
            return;
        }
        // An ID that already has a session tab just brings that tab to the front.
        var open = _tabs.FirstOrDefault(t => t.Key == "id:" + id);
        if (open is not null)
        {
            SelectTab(open);
            return;
        }
        if (!Settings.UseRelay)
        {
            Home.AddLog("Not connected to the TaltaVo network yet; connecting by ID needs it.");
            return;
        }

        // The name comes from the caller first, then from a saved location with this ID, then from
        // the formatted ID.
        var name = displayName
            ?? Settings.Locations.FirstOrDefault(l => l.Id == id)?.Name
            ?? LocalIdentity.Formatted(id);
        var view = new SessionView(this, id, authToken, name);
        var tab = AddTab("id:" + id, name, view);
        tab.Session = view;
        // Amber marks the tab as connecting until the session reports its state through
        // SetTabState.
        tab.Dot.Fill = Amber;
        SelectTab(tab);
        Home.AddLog("Connecting to " + LocalIdentity.Formatted(id));
        await view.ConnectAsync();

        // Moves the ID to the front of the recent list, with no duplicates, and trims the list to
        // 8 entries, dropping the oldest.
        Settings.RecentIds.Remove(id);
        Settings.RecentIds.Insert(0, id);
        while (Settings.RecentIds.Count > 8)
        {
            Settings.RecentIds.RemoveAt(Settings.RecentIds.Count - 1);
        }
        var saved = Settings.Locations.FirstOrDefault(l => l.Id == id);
        if (saved is not null)
        {
            saved.LastConnected = DateTime.Now;
        }
        try
        {
            // A failed save is ignored; the in-memory changes still stand.
            Settings.Save();
        }
        catch { }
        Home.RefreshLocations();
    }

    /// <summary>Opens a session with an ID from the Recent chips, with the password saved for it.</summary>
    public void Connect(string id)
    {
        var saved = Settings.Locations.FirstOrDefault(l => l.Id == id);
        // The saved token is passed only when it is not empty; otherwise the session starts
        // without one.
        Safe.Fire(OpenSessionAsync(id, saved?.AuthToken is { Length: > 0 } token ? token : null, saved?.Name), "connect");
    }

    /// <summary>A files-only connection to <paramref name="id"/>, for a file transfer tab.</summary>
    public async Task<ViewerClient> ConnectFilesAsync(string id, string? auth)
    {
        // On success the caller owns the returned client; if the connection fails, the client is
        // disposed and the exception is rethrown.
        var c = new ViewerClient(filesOnly: true);
        c.Log += line => Avalonia.Threading.Dispatcher.UIThread.Post(() => Safe.Invoke(() => Home.AddLog(line), "files log"));
        try
        {
            // The pinned host key for this ID goes with the connection so that the client can
            // check who answers.
            await c.ConnectViaRelayAsync(Settings.EffectiveRelayHost, Settings.EffectiveRelayPort, Host.Identity, id, auth, default, Settings.PinnedHostKey(id));
        }
        catch { await c.DisposeAsync(); throw; }
        return c;
    }

    /// <summary>The home banner's "install": the host installs the service, or starts it when it is there.</summary>
    public Task HostInstallServiceAsync() => Host.StartOrInstallServiceAsync();

    /// <summary>The home banner's "start": the host starts the service, or repairs it when Windows refuses.</summary>
    public Task HostStartServiceAsync() => Host.StartOrInstallServiceAsync();

    /// <summary>Installs the separate-desktop driver beside a running service; a failure goes to the log.</summary>
    public async Task HostInstallSeparateDesktopAsync()
    {
        // The install runs on the thread pool; a non-null result is error text, which goes to the
        // log.
        if (await Task.Run(SeparateDesktop.Install) is { } why) Home.AddLog(why);
    }

    public void OpenFiles(string id, string? authToken, string? displayName)
    {
        // Checks the input the same way OpenSessionAsync does, but keys the tab "files:" plus the
        // ID so a session and a file tab can be open to the same PC.
        id = new string(id.Where(char.IsDigit).ToArray());
        if (id.Length != 9)
        {
            Home.AddLog("A TaltaVo ID has 9 digits.");
            return;
        }
        if (id == Host.Identity.TaltaVoId)
        {
            Home.AddLog("That is this PC's own ID.");
            return;
        }
        var open = _tabs.FirstOrDefault(t => t.Key == "files:" + id);
        if (open is not null)
        {
            SelectTab(open);
            return;
        }
        if (!Settings.UseRelay)
        {
            Home.AddLog("Not connected to the TaltaVo network yet; connecting by ID needs it.");
            return;
        }

        var name = displayName
            ?? Settings.Locations.FirstOrDefault(l => l.Id == id)?.Name
            ?? LocalIdentity.Formatted(id);
        var files = new FilesView();
        // FilesView is given a factory that opens a files-only connection each time it is called,
        // along with a provider for the name.
        files.Attach(() => ConnectFilesAsync(id, authToken), () => name, null);
        // The ⇅ prefix sets file tabs apart from session tabs to the same PC.
        var tab = AddTab("files:" + id, "⇅ " + name, files);
        tab.Files = files;
        tab.Dot.Fill = Amber;
        SelectTab(tab);
        Home.AddLog("File transfer with " + LocalIdentity.Formatted(id));
        files.Refresh();
    }

    public void OpenChat(string id, string? authToken, string? displayName)
    {
        // Same ID checks as the other openers, but chats live in their own windows, kept in
        // _chats, instead of tabs.
        id = new string(id.Where(char.IsDigit).ToArray());
        if (id.Length != 9)
        {
            Home.AddLog("A TaltaVo ID has 9 digits.");
            return;
        }
        if (id == Host.Identity.TaltaVoId)
        {
            Home.AddLog("That is this PC's own ID.");
            return;
        }
        if (_chats.TryGetValue(id, out var existing))
        {
            existing.BringToFront();
            return;
        }
        if (!Settings.UseRelay)
        {
            Home.AddLog("Not connected to the TaltaVo network yet; connecting by ID needs it.");
            return;
        }

        var name = displayName
            ?? Settings.Locations.FirstOrDefault(l => l.Id == id)?.Name
            ?? LocalIdentity.Formatted(id);
        // Both are captured by the window's callbacks: client stays null until the connection
        // succeeds, and closed tells late background callbacks to leave the window alone.
        ViewerClient? client = null;
        var closed = false;
        var win = new ChatWindow(name, line =>
        {
            if (client is not null && client.IsConnected)
            {
                client.SendChat(line);
                return;
            }
            // Until a client is connected, a typed line is not sent; the window shows a "not
            // connected" note instead.
            _chats.GetValueOrDefault(id)?.AddNote(Localization.L10n.T("ChatNotConnected"));
        }, false);
        _chats[id] = win;
        // Closing the window removes it from _chats and disposes any client that is already
        // connected.
        win.Closed += (_, _) =>
        {
            closed = true;
            _chats.Remove(id);
            if (client is not null)
            {
                Safe.Fire(client.DisposeAsync().AsTask(), "chat close");
            }
        };
        win.Show();
        win.AddNote(Localization.L10n.T("ChatConnecting"));

        // Connects in the background so the window appears at once with its "connecting" note.
        Safe.Run(async () =>
        {
            // Builds a client whose chat, disconnect and log events are posted to the UI thread
            // and dropped once the window has closed.
            ViewerClient NewClient()
            {
                var fresh = new ViewerClient(false, null, false, true);
                fresh.ChatReceived += text => Avalonia.Threading.Dispatcher.UIThread.Post(() => Safe.Invoke(() =>
                {
                    if (!closed)
                    {
                        win.AddIncoming(name, text);
                    }
                }, "chat message"));
                fresh.Disconnected += msg => Avalonia.Threading.Dispatcher.UIThread.Post(() => Safe.Invoke(() =>
                {
                    if (!closed)
                    {
                        win.AddNote(Localization.L10n.T("ChatEnded") + " (" + msg + ")");
                    }
                }, "chat ended"));
                fresh.Log += line => Avalonia.Threading.Dispatcher.UIThread.Post(() => Safe.Invoke(() => Home.AddLog(line), "chat log"));
                return fresh;
            }

            var c = NewClient();
            var pinned = Settings.PinnedHostKey(id);
            try
            {
                try
                {
                    await c.ConnectViaRelayAsync(Settings.EffectiveRelayHost, Settings.EffectiveRelayPort, Host.Identity, id, authToken, default, pinned);
                }
                catch (HostKeyChangedException kex)
                {
                    // Asks on the UI thread whether to trust the new host key; a window that is
                    // already closed counts as a no.
                    var trust = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync<bool>(async () =>
                        !closed && await KeyTrustDialog.AskAsync(win, kex.Message));
                    if (!trust)
                    {
                        // A refusal rethrows to the outer catch, which disposes the client and
                        // shows the failure.
                        throw;
                    }
                    // Once the user accepts, the presented key becomes the pinned one. The first
                    // client is disposed, and a new client connects again, this time with that key
                    // pinned.
                    Settings.TrustHostKey(id, kex.Presented);
                    try
                    {
                        Settings.Save();
                    }
                    catch { }
                    await c.DisposeAsync();
                    c = NewClient();
                    pinned = Settings.PinnedHostKey(id);
                    await c.ConnectViaRelayAsync(Settings.EffectiveRelayHost, Settings.EffectiveRelayPort, Host.Identity, id, authToken, default, pinned);
                }

                Avalonia.Threading.Dispatcher.UIThread.Post(() => Safe.Invoke(() =>
                {
                    // The window may have closed while the connection was being made; in that case
                    // the new client is disposed instead of kept.
                    if (closed)
                    {
                        Safe.Fire(c.DisposeAsync().AsTask(), "chat dispose");
                        return;
                    }
                    client = c;
                    // With no key pinned yet, the key this host presents on the first successful
                    // connection is stored for later checks.
                    if (pinned is null && c.HostKey.Length > 0)
                    {
                        Settings.TrustHostKey(id, c.HostKey);
                        try
                        {
                            Settings.Save();
                        }
                        catch { }
                    }
                    win.AddNote(Localization.L10n.T("ChatConnected"));
                }, "chat connected"));
            }
            catch (Exception ex)
            {
                // The client is disposed before the failure is reported; an error while disposing
                // is reported on its own and does not hide the original failure.
                try
                {
                    await c.DisposeAsync();
                }
                catch (Exception disposeError)
                {
                    Safe.Report(disposeError, "chat dispose");
                }
                Avalonia.Threading.Dispatcher.UIThread.Post(() => Safe.Invoke(() =>
                {
                    if (!closed)
                    {
                        win.AddNote(Localization.L10n.T("ConnectFailed") + ": " + ex.Message);
                    }
                }, "chat failed"));
            }
        }, "chat connect");
        Home.AddLog("Chat with " + LocalIdentity.Formatted(id));
    }

    public void OpenRecording(string path)
    {
        // A recording that is already open is brought to the front, not opened twice.
        var open = _tabs.FirstOrDefault(t => t.Key == "rec:" + path);
        if (open is not null)
        {
            SelectTab(open);
            return;
        }
        var view = SessionView.ForRecording(this, path);
        // The tab is titled with the file name without its extension, and its dim dot marks it as
        // playback.
        var tab = AddTab("rec:" + path, System.IO.Path.GetFileNameWithoutExtension(path), view);
        tab.Session = view;
        tab.Dot.Fill = Dim;
        SelectTab(tab);
        Safe.Fire(view.ConnectAsync(), "open recording");
    }

    // --- host: permission + status + chat ---

    /// <summary>
    /// Puts the question to the person at this PC and waits for an answer,
    /// along with what they chose to allow: control and files.
    /// </summary>
    private async Task<(bool, bool, bool, bool)> ApproveAsync(SessionOffer offer)
    {
        // The tuple holds (allowed, always allow, allow control, allow files), read from the
        // window after its Result completes.
        var window = new ApprovalWindow(offer);
        window.Show();
        window.Activate();
        var allow = await window.Result;
        return (allow, window.AlwaysAllow, window.AllowControl, window.AllowFiles);
    }

    /// <summary>
    /// Open chat windows to other PCs, keyed by their 9-digit ID, so each ID has at most one.
    /// </summary>
    private readonly Dictionary<string, ChatWindow> _chats = new();

    /// <summary>
    /// The ChatWindow for whoever is writing to this PC's owner, made on first use.
    /// </summary>
    private ChatWindow HostChat(string who)
    {
        // Only one window exists; it takes the name of whoever wrote or spoke first, and later
        // viewers share it.
        if (_hostChat is null)
        {
            _hostChat = new ChatWindow(who, line => Host.SendChat(line), true);
            _hostChat.EnableTalkBack(on => Host.SetTalkBackAsync(on));
        }
        return _hostChat;
    }

    private void OnHostVoice(string who, bool on)
    {
        // Only the start of a viewer's voice is announced; the stop is ignored.
        if (!on)
        {
            return;
        }
        var chat = HostChat(who);
        chat.AddNote(string.Format(Localization.L10n.T("ViewerTalking"), who));
        chat.BringToFront();
    }

    private void OnHostChat(string who, string text)
    {
        HostChat(who);
        _hostChat!.AddIncoming(who, text);
        // Only the message length is written to the log file, not its text.
        FileLog.Write($"chat from {who}: {text.Length} chars");
    }

    public async Task OpenSettingsAsync(int page = 0)
    {
        // Opens modally on the requested page; nothing is applied unless the dialog reports that
        // it was saved.
        var dlg = new SettingsWindow(Settings, Host.Identity) { StartPage = page, Host = Host };
        await dlg.ShowDialog(this);
        if (!dlg.Saved)
        {
            return;
        }
        // Host picks up the saved settings before Home is told to refresh.
        await Host.ApplySettingsAsync();
        if (dlg.NeedsRestart)
        {
            Home.AddLog(Localization.L10n.T("RestartToApply"));
        }
        Home.AddLog("Settings saved");
        Home.RefreshAll();
    }

    private void RefreshStatus()
    {
        var status = Host.Status;
        // Idle only when nobody is viewing this PC and no tab holds a session, recording or file
        // transfer; the background update waits on this.
        _idle = status.Viewers == 0 && !_tabs.Any(t => t.Session is not null || t.Files is not null);
        var (relayText, relayBrush) = status.Relay switch
        {
            RelayState.Online => ($"relay {Host.RelayName} · {status.DevicesOnline} online", Green),
            RelayState.Connecting => ("connecting…", Amber),
            RelayState.Unreachable => ("relay unreachable · retrying", Red),
            _ => (Settings.LanListener ? "LAN only" : "sharing off", Dim),
        };
        var text = relayText;
        if (status.ServiceMode)
        {
            text = "service · " + text;
        }
        RelayText.Text = text;
        RelayDot.Fill = relayBrush;

        WatchRelay(status.Relay);

        // Noticing that somebody arrived only means something when this window
        // is the one watching the service, and only once what the service says
        // came from the service: until then every reading here is a guess, and
        // "everyone has left" on a guess is just wrong.
        if (!status.ServiceMode || !Host.ServiceStatusKnown)
        {
            // -1 means there is no trusted baseline yet, so the next reading the service confirms
            // sets one without posting a notice.
            _lastViewers = -1;
        }
        else
        {
            // For example, a change from 1 to 2 posts "2 viewer(s) connected", and a change from 2
            // to 0 posts the quiet "nobody connected" notice.
            if (status.Viewers > _lastViewers && _lastViewers >= 0)
            {
                var unknown = Localization.L10n.Lang == "fr" ? "Quelqu'un" : "Someone";
                var what = Localization.L10n.Lang == "fr"
                    ? $"{status.Viewers} personne(s) connectée(s) à cet ordinateur. Détails dans le journal."
                    : $"{status.Viewers} viewer(s) connected to this computer. Details are in the log.";
                Notices.Post(NoticeText.Incoming(unknown, what));
            }
            else if (status.Viewers == 0 && _lastViewers > 0)
            {
                Notices.Post(new Notice
                {
                    Kind = NoticeKind.Info,
                    Title = Localization.L10n.Lang == "fr"
                        ? "Plus personne n'est connecté à cet ordinateur"
                        : "Nobody is connected to this computer anymore",
                    Quiet = true,
                });
            }
            _lastViewers = status.Viewers;
        }

        Home.RefreshStatus(status);
    }

    public void ToggleFullscreen()
    {
        // Hides the tab bar and collapses its 44-pixel grid row to zero while in full screen, and
        // restores both on the way back.
        var to = WindowState != WindowState.FullScreen;
        WindowState = to ? WindowState.FullScreen : WindowState.Normal;
        TabBar.IsVisible = !to;
        RootGrid.RowDefinitions[0].Height = to ? new GridLength(0) : new GridLength(44);
    }

    /// <summary>Let the next close actually close.</summary>
    public void AllowQuit() => _reallyClose = true;

    /// <summary>
    /// Shuts everything down and exits, running the normal close path (sessions
    /// closed, sharing stopped).
    /// </summary>
    public void ExitApplication()
    {
        // Close still runs the Closing handler, but the flag stops it from hiding to the tray, so
        // the Closed cleanup runs.
        _reallyClose = true;
        Close();
    }

    /// <summary>
    /// Status colours: green for online, amber for connecting, red for unreachable, dim for offline
    /// or playback.
    /// </summary>
    private static readonly IBrush Green = new SolidColorBrush(Color.Parse("#2EE59D"));
    private static readonly IBrush Amber = new SolidColorBrush(Color.Parse("#FFB224"));
    private static readonly IBrush Red = new SolidColorBrush(Color.Parse("#FF5F7A"));
    private static readonly IBrush Dim = new SolidColorBrush(Color.Parse("#5E7290"));
}
