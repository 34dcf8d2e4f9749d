using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using TaltaVo.App.Localization;
using TaltaVo.Services;
using Shape = Avalonia.Controls.Shapes.Shape;

namespace TaltaVo.App.Views;

/// <summary>Home page: this device's ID and the connect-by-ID panel.</summary>
public partial class HomeView : UserControl
{
    /// <summary>Snapshots of last-known thumbnails, one PNG per device id.</summary>
    public static string ThumbDir => System.IO.Path.Combine(HlxPaths.UserDir, "thumbs");
    public static string ThumbPath(string id) => System.IO.Path.Combine(ThumbDir, id + ".png");

    private MainWindow _shell = null!;
    private readonly ObservableCollection<string> _log = [];
    private Avalonia.Threading.DispatcherTimer? _presenceTimer;
    /// <summary>
    /// A guard against overlapping presence refreshes between the timer tick and the initial fire.
    /// </summary>
    private bool _presenceBusy;
    private string _group = "";
    private HashSet<string> _online = new();
    /// <summary>
    /// The leading control character keeps this key distinct from any group name a user could type.
    /// </summary>
    private const string AccountGroup = "\x01account";

    public HomeView()
    {
        InitializeComponent();
        LogList.ItemsSource = _log;
    }

    private AppSettings S => _shell.Settings;

    public void Attach(MainWindow shell)
    {
        _shell = shell;
        LogPanel.IsVisible = S.ShowLog;
        VersionText.Text = "TaltaVo " + AppVersion.Short;
        RefreshAll();
        // presence: who's online, refreshed now and every 12 s
        _presenceTimer = new Avalonia.Threading.DispatcherTimer(TimeSpan.FromSeconds(12), DispatcherPriority.Background, async (_, _) => await Safe.Guard(RefreshPresenceAsync, "presence timer"));
        _presenceTimer.Start();
        Safe.Fire(RefreshPresenceAsync(), "presence refresh");
        // signing in/out refills the account block without a restart
        AccountSession.Changed += () => Dispatcher.UIThread.Post(() => Safe.Invoke(() => { RefreshGroups(); RefreshLocations(); }, "account changed"));
        // the account roster goes stale quietly; poll it while signed in and the window is visible
        new Avalonia.Threading.DispatcherTimer(TimeSpan.FromSeconds(60), DispatcherPriority.Background,
            (_, _) => Safe.Invoke(() => { if (AccountSession.SignedIn && _shell.IsVisible) Safe.Fire(AccountSession.RefreshDevicesAsync(), "account devices refresh"); }, "account timer")).Start();
        if (AccountSession.SignedIn) Safe.Fire(AccountSession.RefreshDevicesAsync(), "account devices refresh");
    }

    /// <summary>Saved locations plus the account's devices that have no saved entry;
    /// an entry is never duplicated.</summary>
    private List<SavedLocation> AllLocations()
    {
        var all = S.Locations.ToList();
        foreach (var d in AccountSession.Devices)
            if (all.All(l => l.Id != d.Id)) all.Add(new SavedLocation { Id = d.Id, Name = d.Name, Macs = d.Macs.ToList(), Order = 10000 });
        return all;
    }
    private static bool IsAccountDevice(string id) => AccountSession.Device(id) is not null;
    /// <summary>
    /// This relies on reference containment, so a synthesized account entry from AllLocations never
    /// counts as saved, even if its values match.
    /// </summary>
    private bool IsSaved(SavedLocation l) => S.Locations.Contains(l);

    public void RefreshAll()
    {
        var id = _shell.Host.Identity;
        IdText.Text = LocalIdentity.Formatted(id.TaltaVoId);
        ProfileButton.Content = L10n.T("Settings");
        Flag(PermAsk, S.AskBeforeControl);
        Flag(PermInput, S.AllowInput);
        Flag(PermClip, S.AllowClipboard);
        Flag(PermFiles, S.AllowFileTransfer);
        RefreshRecents();
        RefreshGroups();
        RefreshLocations();
    }

    private static void Flag(TextBlock t, bool on) { t.Text = on ? "ON" : "OFF"; t.Foreground = on ? Green : Dim; }

    public void RefreshStatus(HostStatus s)
    {
        var viewing = s.Viewers > 0;
        var id = _shell.Host.Identity;
        // Active viewers take precedence over relay state in both the dot and the text, so the dot
        // shows amber while sharing even when the relay is offline.
        MeDot.Fill = viewing ? Amber : s.Relay == RelayState.Online ? Green : s.Relay == RelayState.Unreachable ? Red : Dim;
        MeStatus.Text = viewing ? $"{L10n.T("Sharing")} · {s.Viewers} {L10n.T(s.Viewers == 1 ? "Viewer" : "Viewers")}"
                                : s.Relay == RelayState.Online ? L10n.T("OnlineReachable") : s.Relay == RelayState.Connecting ? L10n.T("Connecting") : s.Relay == RelayState.Unreachable ? L10n.T("Offline") : L10n.T("SharingOff");
        MeSub.Text = id.DeviceName + " · " + AppVersion.Os.Replace("Microsoft ", "") + (s.ServiceMode ? " · " + L10n.T("ServiceRunningAsSystem") : "") + (S.HasUnattendedPassword ? " · " + L10n.T("UnattendedOn") : "");
        // Bps is bytes per second, multiplied by 8 and divided by 1e6 to get megabits. For
        // example, 2,500,000 B/s is shown as 20.0 Mb/s. A negative RttMs means no measurement, so
        // the rtt part is left out.
        SharingText.Text = viewing ? $"{s.Fps} fps · {(s.VideoFps > 0 ? "video · " : "")}{s.Bps * 8 / 1e6:0.0} Mb/s · capture {s.CaptureMs} ms · encode {s.EncodeMs} ms" + (s.RttMs >= 0 ? $" · rtt {s.RttMs} ms" : "") : "";
        RelayLine.Text = s.Relay == RelayState.Online ? $"{L10n.T("Relay")} {_shell.Host.RelayName} · {s.DevicesOnline} {L10n.T("DevicesOnline")}" : "";
        RefreshServiceBanner();
    }

    // ---------------------------------------------------------- macOS

    private MacIssue _macIssue;
    private bool _macAskedRecord;
    private long _bannerSince;
    /// <summary>
    /// Starting 10 s in the past makes the first RefreshMacBanner check immediately, since now
    /// minus this value is already at least 3000.
    /// </summary>
    private long _macCheckedAt = -10_000;

    /// <summary>One place decides what, if anything, is wrong on this Mac, in the order the user
    /// can act on them. Re-checked every 3 s, which is how the banner disappears once the
    /// permission is granted.</summary>
    private void RefreshMacBanner()
    {
        if (!OperatingSystem.IsMacOS()) return;
        var now = Environment.TickCount64;
        if (now - _macCheckedAt >= 3000)
        {
            _macCheckedAt = now;
            // The order here decides which single issue is shown. A translocated bundle is handled
            // first, then screen recording, then accessibility, then the launch agent. Once
            // recording has been requested, a missing permission asks for a restart instead of a
            // second prompt.
            _macIssue = MacAppBundle.IsTranslocated ? MacIssue.Translocated
                : !Services.Mac.MacPermissions.CanRecord ? (_macAskedRecord ? MacIssue.RecordRestart : MacIssue.Record)
                : !Services.Mac.MacPermissions.CanControl ? MacIssue.Control
                : !MacLaunchAgent.Installed ? MacIssue.NoAgent
                : MacIssue.None;
        }
        ServiceBanner.IsVisible = _macIssue != MacIssue.None;
        if (!ServiceBanner.IsVisible) return;
        ServiceBannerText.Text = L10n.T(_macIssue switch
        {
            MacIssue.Translocated => "MacBannerMove",
            MacIssue.Record => "MacBannerRecord",
            MacIssue.RecordRestart => "MacBannerRecordRestart",
            MacIssue.NoAgent => "MacBannerAgent",
            _ => "MacBannerControl",
        });
        ServiceBannerButton.Content = L10n.T(_macIssue switch
        {
            MacIssue.Translocated => "MacMoveBtn",
            MacIssue.Record => "MacRecordBtn",
            MacIssue.RecordRestart => "MacRestartBtn",
            MacIssue.NoAgent => "MacAgentBtn",
            _ => "MacControlBtn",
        });
        ServiceBannerButton.IsVisible = true;
    }

    private void MacBannerAction()
    {
        if (!OperatingSystem.IsMacOS()) return;
        switch (_macIssue)
        {
            case MacIssue.Translocated:
            {
                var err = MacAppBundle.MoveToApplications();
                if (err is not null) { ServiceBannerText.Text = L10n.T("MacMoveFailed") + " " + err; return; }
                // The app quits without scheduling a relaunch, unlike RecordRestart.
                QuitForRestart(); // the moved copy is the one to run; this translocated one is left behind
                return;
            }
            case MacIssue.Record:
                Services.Mac.MacPermissions.AskScreenRecording();
                _macAskedRecord = true;
                break;
            case MacIssue.RecordRestart:
                MacAppBundle.RelaunchAfterExit();
                QuitForRestart();
                return;
            case MacIssue.Control:
                Services.Mac.MacPermissions.AskAccessibility();
                break;
            case MacIssue.NoAgent:
                var err2 = MacLaunchAgent.Install();
                if (err2 is not null) { ServiceBannerText.Text = err2; return; }
                break;
        }
        // Resetting the check time forces the re-check below to run now, instead of waiting out
        // the 3 s throttle.
        _macCheckedAt = -10_000;
        RefreshMacBanner();
    }

    private void QuitForRestart()
    {
        _shell.ExitApplication();
        (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.Shutdown(0);
    }

    private void RefreshServiceBanner()
    {
        RefreshServiceBannerCore();
        TellBanner();
    }

    private void RefreshServiceBannerCore()
    {
        if (OperatingSystem.IsMacOS()) { RefreshMacBanner(); return; }
        var health = _shell.Host.ServiceState;
        // The banner stays hidden only while the service is Ok. Every other health state shows
        // it.
        ServiceBanner.IsVisible = health != HostController.ServiceHealth.Ok;
        if (!ServiceBanner.IsVisible) return;
        ServiceBannerText.Text = L10n.T(health == HostController.ServiceHealth.NotInstalled ? "ServiceBannerMissing" : health == HostController.ServiceHealth.Starting ? "ServiceBannerStarting" : "ServiceBannerStopped");
        ServiceBannerButton.Content = L10n.T(health == HostController.ServiceHealth.NotInstalled ? "ServiceInstall" : "StartServiceBtn");
        // While the service is starting there is nothing to click, so only the text is shown.
        ServiceBannerButton.IsVisible = health != HostController.ServiceHealth.Starting;
    }

    /// <summary>The service banner's cause, surfaced as a notice once it has been showing a while.</summary>
    private string _bannerSaid = "", _bannerSeen = "";
    private void TellBanner()
    {
        // Only banners the user can act on count. The "Starting" state hides the button, so it
        // never becomes a notice.
        var text = ServiceBanner.IsVisible && ServiceBannerButton.IsVisible ? ServiceBannerText.Text ?? "" : "";
        var now = Environment.TickCount64;
        // Every change of text restarts the timer, so both the 10 s delay before posting and the
        // 60 s delay before resolving are measured from the last change.
        if (text != _bannerSeen) { _bannerSeen = text; _bannerSince = now; }
        if (text.Length == 0)
        {   // clearing after a long while takes the notice with it; a brief flap doesn't
            if (_bannerSaid.Length > 0 && now - _bannerSince > 60_000) { _bannerSaid = ""; Notices.Resolve("host-banner"); }
            return;
        }
        // A notice is posted once per distinct text, and only after that text has stayed unchanged
        // for 10 s. A banner that clears within 10 s therefore never raises a notice.
        if (text == _bannerSaid || now - _bannerSince < 10_000) return;
        _bannerSaid = text;
        Notices.Post(new Notice
        {
            Key = "host-banner", Kind = NoticeKind.Attention,
            Title = L10n.Lang == "fr" ? "Cet ordinateur ne peut pas être entièrement contrôlé" : "This computer can't be fully reached",
            Body = text,
            Actions = [ new NoticeAction((ServiceBannerButton.Content)?.ToString() ?? "OK", null, "fix-sharing") ],
        }, TimeSpan.FromDays(1));
    }
    /// <summary>
    /// This lets the "fix-sharing" notice action run the same path as the banner button.
    /// </summary>
    public void FixSharing() => ServiceBanner_Click(null, new Avalonia.Interactivity.RoutedEventArgs());

    private async void ServiceBanner_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await Safe.Guard(ServiceBannerActionAsync, "service banner");
    }

    private async Task ServiceBannerActionAsync()
    {
        // macOS: no system service — the app does the work itself: a translocated bundle is moved
        // to Applications and relaunched, otherwise the missing permission is asked for.
        if (OperatingSystem.IsMacOS())
        {
            // On macOS the handler returns here, so the service-button disable/refresh below never
            // applies there.
            var issue = _macIssue;
            MacBannerAction();
            // Record and Control open a system prompt. The first call checks again right away, and
            // the delayed second call runs the action for whatever issue then remains, which may
            // be the next issue in the chain or None; a restart is left for the user to ask for.
            if (issue is MacIssue.Record or MacIssue.Control) { await Task.Delay(400); if (_macIssue != MacIssue.RecordRestart) MacBannerAction(); }
            return;
        }
        ServiceBannerButton.IsEnabled = false;
        try
        {
            var health = _shell.Host.ServiceState;
            if (health == HostController.ServiceHealth.NotInstalled)
            {   // no service at all: this is the case the prompt exists for (the service is a UAC operation)
                await _shell.HostInstallServiceAsync();
                return;
            }
            await _shell.HostStartServiceAsync();
            // the driver got removed by the uninstall flow but the service reinstalled, or vice
            // versa: the button is the one place these two halves get brought back together
            await Task.Delay(1200);
            // The wait gives the service time to come up. The separate desktop is installed only if
            // the service is then reported Ok.
            if (_shell.Host.ServiceState == HostController.ServiceHealth.Ok
                && !SeparateDesktop.Installed && SeparateDesktop.IsSupported)
                await _shell.HostInstallSeparateDesktopAsync();
        }
        finally
        {
            // Re-enabled and refreshed in finally so a failed start or install still leaves the
            // banner usable and showing the current state.
            ServiceBannerButton.IsEnabled = true;
            RefreshServiceBanner();
        }
    }

    private void IdBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        string Raw(string s) => new(s.Where(char.IsDigit).Take(17).ToArray());
        var raw = Raw(IdBox.Text ?? "");
        // The ID box holds at most 17 digits: the first 9 are the partner ID and any remaining 8
        // are the invite code. For example, "123456789abcd12345678" reduces to the 9 digits
        // "123456789" and the token "12345678", which are shown as "123 456 789 · 1234 5678".
        var digits = raw.Length > 9 ? raw.Substring(0, 9) : raw;
        var token = raw.Length > 9 ? raw[9..] : "";
        var formatted = digits.Length > 6 ? $"{digits.Substring(0, 3)} {digits.Substring(3, 3)} {digits[6..]}"
                  : digits.Length > 3 ? digits.Substring(0, 3) + " " + digits[3..]
                  : digits;
        if (token.Length > 0) formatted += " · " + (token.Length > 4 ? token.Substring(0, 4) + " " + token[4..] : token); // 9 digits then the invite code
        // Rewriting Text raises TextChanged again. The second pass produces the same string, so
        // the comparison stops the loop. The caret is moved to the end because replacing the text
        // would otherwise leave it at the wrong position.
        if (formatted != IdBox.Text) { IdBox.Text = formatted; IdBox.CaretIndex = formatted.Length; }
        IdBox.FontSize = token.Length > 0 ? 17 : 24; // the whole sequence has to fit the field
        var match = S.Locations.FirstOrDefault(l => l.Id == digits);
        // A complete 8-digit invite code takes precedence. Otherwise, a full 9-digit ID shows the
        // saved name first, then online status, and finally the plain Enter prompt.
        ConnectHintText.Text = token.Length == 8 ? L10n.T("InviteReady") : digits.Length == 9 ? (match is { } saved ? saved.Name : _online.Contains(digits) ? L10n.T("OnlineReady") : L10n.T("PressEnter")) : L10n.T("EnterIdToConnect");
    }

    private void IdBox_KeyDown(object? sender, KeyEventArgs e) { if (e.Key == Key.Enter) ConnectButton_Click(sender, e); }

    private void Files_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        string raw = new string((IdBox.Text ?? "").Where(char.IsDigit).ToArray());
        // Only an exact 9-digit ID, or 9 digits plus an 8-digit invite code (17 in total), is
        // accepted. Any other length stops here before an ID is sliced out of it.
        if (raw.Length != 9 && raw.Length != 17) { AddLog(L10n.T("IdNeeds9")); return; }
        var id = raw[..9];
        var match = S.Locations.FirstOrDefault(l => l.Id == id);
        // A typed invite code takes priority over the token saved for this location. An empty
        // saved token counts as none, so null is passed instead.
        var token = raw.Length == 17 ? AppSettings.ViewerAuthToken(raw[9..])
            : match?.AuthToken is { Length: > 0 } saved ? saved
            : null;
        _shell.OpenFiles(id, token, match?.Name);
    }

    private void RefreshRecents()
    {
        RecentPanel.Children.Clear();
        // At most six recent IDs are shown. Each chip connects directly with its ID, whether or
        // not the ID has a saved location.
        foreach (var id in S.RecentIds.Take(6))
        {
            var loc = S.Locations.FirstOrDefault(l => l.Id == id);
            var chip = new Button { Classes = { "chip" }, Margin = new Avalonia.Thickness(0, 0, 8, 8) };
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            content.Children.Add(new Avalonia.Controls.Shapes.Ellipse { Width = 6, Height = 6, Fill = _online.Contains(id) ? Green : Dim, VerticalAlignment = VerticalAlignment.Center });
            content.Children.Add(new TextBlock { Text = LocalIdentity.Formatted(id), FontFamily = (FontFamily)this.FindResource("MonoFont")!, FontSize = 12 });
            if (loc is not null)
                content.Children.Add(new TextBlock { Text = loc.Name, Foreground = Mute, FontSize = 12 });
            chip.Content = content;
            chip.Click += (_, _) => _shell.Connect(id);
            RecentPanel.Children.Add(chip);
        }
        // An empty history shows a placeholder instead of an empty panel.
        if (RecentPanel.Children.Count == 0)
            RecentPanel.Children.Add(new TextBlock { Text = L10n.T("NoRecent"), Foreground = Dim, FontSize = 12 });
    }
}
