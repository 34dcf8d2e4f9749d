using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TaltaVo.App.Localization;
using TaltaVo.Services;

namespace TaltaVo.App;

// Options: behaviour settings, the background service (subset of the general settings) and the
// trusted users. The service controls live here now that Settings is the only shell.
public partial class SettingsWindow : Window
{
    public bool NeedsRestart;

    private AuthClient? _auth;
    private bool _busy;
    private bool _creating;

    public SettingsWindow()
    {
        InitializeComponent();
        Load();

        StartWithWindows.IsCheckedChanged += (_, __) =>
        {
            // Only pause while the sharer is actually running the relay.
            Context.Sharing.RelayEnabled = StartWithWindows.IsChecked == true;
            _settings.StartWithWindows = StartWithWindows.IsChecked == true;
            try { _settings.Save(); } catch { }
        };
        // Default ON for fresh installs (matches AppSettings.StartWithWindows = true). Applied after the
        // handler so a fresh install's "on" actually pauses/starts the relay; the service isn't installed
        // yet, so this is just the in-process toggle. Existing installs keep what they had saved.
        StartWithWindows.IsChecked = _settings.StartWithWindows;

        // Safe.Guard reports failures, so an exception cannot escape the async click handler.
        SvcInstall.Click += async (_, __) => await Safe.Guard(SvcInstallAsync, "settings: install service");
        SvcRemove.Click += async (_, __) => await Safe.Guard(SvcUninstallAsync, "settings: remove service");
        CheckUpdatesButton.Click += async (_, __) =>
        {
            CheckUpdatesButton.IsEnabled = false;
            UpdateStatus.Text = L10n.T("CheckingUpdates");
            try
            {
                var u = await Updater.CheckAsync();
                // A null result means the check itself failed, which is different from "no update
                // available".
                if (u is null) { UpdateStatus.Text = L10n.T("UpdateCheckFailed"); return; }
                if (!u.Available) { UpdateStatus.Text = L10n.T("UpToDate"); return; }
                UpdateStatus.Text = $"{L10n.T("Downloading")} {u.Version}…";
                var result = await Updater.DownloadAndInstallAsync(u,
                    p => Dispatcher.UIThread.Post(() => Safe.Invoke(() => UpdateStatus.Text = $"{L10n.T("Downloading")} {u.Version}… {p}%", "settings: update progress")));
                // A null result from the installer means it started. Any string is shown as the
                // error.
                UpdateStatus.Text = result ?? L10n.T("UpdateStarting");
            }
            catch (Exception ex) { Safe.Report(ex, "settings: check updates"); UpdateStatus.Text = L10n.T("UpdateCheckFailed"); }
            finally { CheckUpdatesButton.IsEnabled = true; }
        };

        AccSignInButton.Click += async (_, __) => await SignInAsync();
        AccCodeBox.KeyDown += async (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) await SignInAsync(); };
        // Switching modes clears any stale error before the panels are redrawn.
        CreateAccountButton.Click += (_, __) => { _creating = true; ShowAccountError(null); RefreshAccount(); };
        CancelCreateButton.Click += (_, __) => { _creating = false; ShowAccountError(null); RefreshAccount(); };
        SignOutButton.Click += async (_, __) =>
        {
            // The fields are cleared and the panels redrawn only after sign-out completes.
            await AccountSession.SignOutAsync();
            AccPasswordBox.Text = ""; AccCodeBox.Text = "";
            AccCodeBox.IsVisible = false; ShowAccountError(null);
            RefreshAccount();
        };
        RefreshAccount();
        // A name save, sign-in or sign-out anywhere reflects here too.
        AccountSession.Changed += OnAccountChanged;
        // The static event would otherwise keep a closed window alive and keep refreshing it.
        Closed += (_, __) => AccountSession.Changed -= OnAccountChanged;

        _ = ProbeRelayAsync();
        _ = MonitorAsync();
        RefreshSvcState();

        ThemeManager.Apply(this);
        RefreshFingerprint();
    }

    // The active relay's fingerprint, for verifying it out of band.
    private void RefreshFingerprint() => AccountView.RefreshFingerprint(FingerprintText, FingerprintStatus, _settings);

    // Probe with the SAME code that signed in, so this dot reports the server that will actually be used.
    private async Task ProbeRelayAsync()
    {
        var (online, url, name, version) = await RelayClient.ProbeAsync(_settings.EffectiveRelayHost, _settings.EffectiveRelayPort);
        // Both updates are posted so they land on the UI thread whichever thread the probe resumed
        // on.
        Dispatcher.UIThread.Post(() => Safe.Invoke(RefreshFingerprint, "settings: fingerprint"));
        Dispatcher.UIThread.Post(() => Safe.Invoke(() =>
        {
            // The version is added only when the server reported one, which avoids a trailing
            // separator.
            RelayStatus.Text = online ? $"{L10n.T("OnlineById")} · {name}{(version.Length > 0 ? " · " + version : "")}" : L10n.T("Offline");
            RelayDot.Fill = new SolidColorBrush(Color.Parse(online ? "#2EE59D" : "#FF5F7A"));
        }, "settings: relay status"));
    }

    // ── Account ─────────────────────────────────────────────────────────────
    private void OnAccountChanged() =>
        Dispatcher.UIThread.Post(() => Safe.Invoke(RefreshAccount, "settings: account"));

    private void RefreshAccount()
    {
        var state = AccountView.Apply(_auth, _creating, AccSignedOutPanel, AccSignedInPanel, AccCreatePanel,
            AccSignedInText, AccCreateButton, AccCancelCreateButton, AccSignInButton, AccNameBox, AccCodeBox, AccHintText);

        // The same sign-in-or-create view the menu bar window uses, so the two never disagree; uptime is
        // separate here because it is the number that explains a slow stream.
        if (_auth is null) return;
        Safe.Invoke(() =>
        {
            var me = scopeState(_auth.LastError ?? "", _auth.Account);
            // In create mode there is no account yet, so the stats line is blanked.
            StatsText.Text = state is AccountState.Create ? "" : Metrics.Line(me);
        }, "settings: uptime");
    }

    // Zero on your own page is not a fact, it is a result of asking the default server.
    private string scopeState(string error, AccountProfile? me) =>
        string.IsNullOrEmpty(error) ? me?.Stats ?? "" : _settings.EffectiveRelayHost + " — " + error;

    private async Task SignInAsync()
    {
        // Both the button and the Enter key reach this method, so _busy stops a second sign-in
        // from starting while one is in flight.
        if (_busy) return;
        var email = (AccEmailBox.Text ?? "").Trim();
        var password = AccPasswordBox.Text ?? "";
        // The email is trimmed but the password is not, because spaces in a password are
        // significant.
        if (email.Length == 0 || password.Length == 0) { ShowAccountError(L10n.T("EnterEmailPassword")); return; }
        _busy = true;
        AccSignInButton.IsEnabled = false;
        ShowAccountError(null);
        try
        {
            SignInResult r;
            if (_creating)
            {
                // The 10-character minimum applies only when creating an account. Returning here
                // still runs the finally block, so _busy is cleared.
                if (password.Length < 10) { ShowAccountError(L10n.T("PasswordTooShort")); return; }
                r = await AccountSession.RegisterAsync(AccNameBox.Text ?? "", email, password);
            }
            else r = await AccountSession.SignInAsync(email, password, AccCodeBox.IsVisible ? AccCodeBox.Text : null);

            if (r.NeedCode)
            {
                AccCodeBox.IsVisible = true;
                AccCodeBox.Focus();
                // The server's own message wins; the generic prompt is used only when it sent
                // none.
                ShowAccountError(r.Error ?? L10n.T("EnterTwoStepCode"));
                return;
            }
            if (!r.Ok) { ShowAccountError(r.Error); return; }
            // Password and code are cleared only on success, so a failed attempt can be retried
            // without retyping them.
            AccPasswordBox.Text = ""; AccCodeBox.Text = ""; AccCodeBox.IsVisible = false;
            RefreshAccount();
        }
        catch (Exception ex) { Safe.Report(ex, "settings: sign in"); ShowAccountError(ex.Message); }
        finally { _busy = false; AccSignInButton.IsEnabled = true; }
    }

    private void ShowAccountError(string? msg) => AccountView.ShowError(AccErrorText, msg);

    private void Load()
    {
        // Drives the per-virtual-display runner library dialog (path are editable, not a single shared file).
        Context.Driver.UseRunnerLibrarySource(this);
        StartWithWindows.IsChecked = _settings.StartWithWindows;
        ClipboardSyncToggle.IsChecked = _settings.ClipboardSync;
        AutoOpenQrToggle.IsChecked = _settings.AutoOpenQr;
        TrustedList.ItemTemplate = TrustedRowTemplate();
        RefreshTrusted();
    }

    // One row of the trusted list: the person and a button to forget them.
    private FuncDataTemplate<object> TrustedRowTemplate() => new((_, _) =>
    {
        var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        name.Classes.Add("mono");
        name.Bind(TextBlock.TextProperty, new Binding("displayName"));
        var remove = new Button { Content = L10n.T("Remove") };
        Grid.SetColumn(remove, 1);
        remove.Classes.Add("ghost");
        remove.Classes.Add("danger");
        // The token is carried in Tag so the shared click handler knows which row to remove.
        remove.Bind(Button.TagProperty, new Binding("token"));
        remove.Click += RemoveTrusted_Click;
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 3),
            Children = { name, remove },
        };
    });

    private void RefreshTrusted()
    {
        // The anonymous type's property names must match the binding paths "displayName" and
        // "token" exactly, because the template binds by name.
        TrustedList.ItemsSource = TrustedUsers.All.Select(u => new
        {
            displayName = TrustedUsers.Display(u),
            ip = string.IsNullOrEmpty(u.Ip) ? "—" : u.Ip,
            token = u.Token,
        }).ToList();
        // The list is re-read here, so this also reflects removals made elsewhere.
        TrustedEmptyText.IsVisible = TrustedUsers.All.Count == 0;
    }

    private void RemoveTrusted_Click(object? sender, RoutedEventArgs e)
    {
        // Removal is keyed by token, not display name, so two people with the same name stay
        // distinct.
        if ((sender as Button)?.Tag is string tok) { TrustedUsers.Remove(tok); RefreshTrusted(); }
    }

    // ── Background service ──────────────────────────────────────────────────
    private async Task MonitorAsync()
    {
        // The loop polls every 2.5 s for as long as the process runs. Each pass queries on a pool
        // thread and posts the UI update.
        while (true)
        {
            // Off the UI thread: QUERY_EX / OpenService are blocking IPC.
            var s = await Task.Run(SvcState);
            Dispatcher.UIThread.Post(() =>
            {
                // Running is green, Stopped is amber and NotInstalled is red.
                SvcDot.Fill = new SolidColorBrush(Color.Parse(
                    s == ServiceStatus.Running ? "#2EE59D" : s == ServiceStatus.Stopped ? "#FFC857" : "#FF5F7A"));
                SvcStatus.Text = s == ServiceStatus.Running ? L10n.T("PeopleCanJoin")
                               : s == ServiceStatus.Stopped ? L10n.T("SvcStopped")
                               : L10n.T("NotRunning");
                // Exactly one of Install and Remove is visible at any time.
                SvcInstall.IsVisible = s == ServiceStatus.NotInstalled;
                SvcRemove.IsVisible = s != ServiceStatus.NotInstalled;
            });
            await Task.Delay(2500);
        }
    }

    /// <summary>
    /// NotInstalled also covers "could not tell", because every failure path maps to it.
    /// </summary>
    private enum ServiceStatus { NotInstalled, Stopped, Running }

    // Cheap accessor the right-click menu (AppModeMenu) reads to tick "Share my screen". SvcState()
    // opens SCM, which is fine for the 2.5 s poll loop but way too heavy per-menu-build.
    public bool IsRelayRunning => SvcState() == ServiceStatus.Running;

    private ServiceStatus SvcState()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // OpenService/QueryServiceStatus are blocking SCM calls and were invoked synchronously from the
                // menu-bar context menu's open handler in AppModeMenu.Items.cs — that's the UI thread (the handler's
                // parent Views/MainWindow.Interaction.cs sets Topmost = true), and a stalled SCM lookup there with
                // the window topmost makes Windows resume the popup over a busy foreground app every time focus
                // moves, so the menu flashes and closes. These results aren't security boundaries (the actual join
                // authorization is enforced server-side over the network), so a short-lived cache keeps the
                // accessor O(1) across back-to-back menu opens without changing behavior the user sees.
                if (_svcStateCacheTick != 0 && Environment.TickCount64 - _svcStateCacheTick < SvcStateCacheTtlMs) return _svcStateCache;
                ServiceStatus result;
                var h = Win32.OpenSCManager(null, null, Win32.SC_MANAGER_CONNECT);
                // If the service manager cannot be opened, this reads the same as "not installed",
                // so the Install button is shown.
                if (h == IntPtr.Zero) result = ServiceStatus.NotInstalled;
                else
                {
                    var s = Win32.OpenService(h, ServiceWorker.ServiceName, Win32.SERVICE_QUERY_STATUS);
                    if (s == IntPtr.Zero) result = ServiceStatus.NotInstalled;
                    else
                    {
                        // The status struct is filled before the handle is closed, so reading it
                        // afterwards is fine.
                        Win32.QueryServiceStatus(s, out var st);
                        Win32.CloseServiceHandle(s);
                        result = st.ServiceState == Win32.SERVICE_RUNNING ? ServiceStatus.Running : ServiceStatus.Stopped;
                    }
                    Win32.CloseServiceHandle(h);
                }
                // Only the Windows branch fills the cache. Other platforms query every time, and a
                // caught exception leaves the cache as it was.
                _svcStateCache = result; _svcStateCacheTick = Environment.TickCount64; return result;
            }
            if (OperatingSystem.IsMacOS())
                return MacLaunchAgent.IsInstalled() ? ServiceStatus.Running : ServiceStatus.NotInstalled;
        }
        catch (Exception ex) { Safe.Report(ex, "settings: service state"); }
        // Any exception, and any platform that is neither Windows nor macOS, ends up here as
        // NotInstalled.
        return ServiceStatus.NotInstalled;
    }

    /// <summary>
    /// The result is thrown away. The call only refreshes the SvcState cache, and any exception
    /// goes to Safe.Guard instead of escaping an async void.
    /// </summary>
    private async void RefreshSvcState() => await Safe.Guard(() => Task.Run(() => SvcState()), "settings: refresh state");

    // SvcState() caching: short window so install/uninstall resyncs on the next read, long enough that a
    // burst of menu-bar opens doesn't hit the SCM again. Only meaningful on Windows (other branches are
    // either constant or already cheap).
    private const long SvcStateCacheTtlMs = 1500;
    private long _svcStateCacheTick;
    private ServiceStatus _svcStateCache = ServiceStatus.NotInstalled;

    private async Task SvcInstallAsync()
    {
        SvcInstall.IsEnabled = false;
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                // No UAC: a per-user LaunchAgent runs at login without elevation.
                var err = await Task.Run(MacLaunchAgent.Install);
                if (err is not null) SvcStatus.Text = L10n.T("MacAgentFailed") + " " + err;
                else { _settings.StartWithWindows = true; StartWithWindows.IsChecked = true; try { _settings.Save(); } catch { } RefreshSvcState(); }
                return;
            }
            // The bare file name is a fallback for when the process path cannot be determined.
            var exe = Environment.ProcessPath ?? "TaltaVo.exe";
            // --migrate carries the user's profile (trusted users etc.) into ProgramData, so a
            // PIN join still passes once the service is doing the sharing.
            await Task.Run(() => RunElevated(exe, "--install --migrate \"" + HlxPaths.UserDir + "\"", wait: true));
            // The state is re-read after this pause. Within the 1.5 s cache window it may still
            // return the value from before the install.
            await Task.Delay(1500);
            RefreshSvcState();
        }
        finally { SvcInstall.IsEnabled = true; }
        NeedsRestart = false;
    }

    private async Task SvcUninstallAsync()
    {
        SvcRemove.IsEnabled = false;
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                await Task.Run(MacLaunchAgent.Remove);
                // Removal mirrors install: the setting goes off even if the agent removal reported
                // nothing.
                _settings.StartWithWindows = false; StartWithWindows.IsChecked = false; try { _settings.Save(); } catch { }
                RefreshSvcState();
                return;
            }
            var exe = Environment.ProcessPath ?? "TaltaVo.exe";
            await Task.Run(() => RunElevated(exe, "--uninstall", wait: true));
            // Give SCM a beat to flip to deleted, then ask the UI thread to recheck.
            await Task.Delay(800);
            RefreshSvcState();
        }
        finally { SvcRemove.IsEnabled = true; }
    }

    private static void RunElevated(string exe, string args, bool wait)
    {
        // CreateNoWindow: without it a console host (taltavo --service) flashes a black cmd window.
        var psi = new ProcessStartInfo { FileName = exe, Arguments = args, UseShellExecute = true, Verb = "runas", CreateNoWindow = true };
        // Waits at most 60 s. A timeout does not kill the elevated process; the caller just moves
        // on.
        try { using var p = Process.Start(psi); if (wait) p?.WaitForExit(60_000); }
        catch { /* user declined the UAC prompt */ }
    }
}
