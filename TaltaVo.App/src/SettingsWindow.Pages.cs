/*
 * Handles the controls on the settings window's pages: account mode and links, update checks, page
 * switching, device ID and unattended password, two-step enrolment, trusted devices, relay
 * certificate trust, relay and host service control, and the final save. Each handler either
 * writes to the shared _settings and _identity objects or starts a platform tool, and then calls
 * one of the Refresh helpers so the status texts match the new state. Two-step setup takes two
 * calls: one makes a pending secret, and a second stores it only after a code from it verifies. On
 * Windows, service actions go through RunElevated, which shows a UAC prompt and waits a bounded
 * time. Save_Click copies every control into _settings, sets NeedsRestart for changes that need
 * one, saves and closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TaltaVo.Core.Security;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using TaltaVo.Capture;
using TaltaVo.Services;
using TaltaVo.App.Localization;

namespace TaltaVo.App;

/// <summary>
/// Settings: General · Security · Network · Display · About. Sign-in, permissions, quality, network mode,
/// personal relay server, language.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>Switches the Account page between signing in and creating an account.</summary>
    private void AccCreate_Click(object? sender, RoutedEventArgs e)
    {
        // Each click flips between the two modes. The name box shows only while creating an
        // account, and the code box is hidden in both modes.
        _creating = !_creating;
        AccNameBox.IsVisible = _creating;
        AccCodeBox.IsVisible = false;
        // Both button labels swap together, so one button always offers the mode that is not
        // current. Any error left from the other mode is cleared.
        AccSignInButton.Content = L10n.T(_creating ? "CreateAccount" : "SignIn");
        AccCreateButton.Content = L10n.T(_creating ? "HaveAccount" : "CreateAccount");
        ShowAccountError(null);
    }

    /// <summary>Opens the forgotten-password page.</summary>
    private void AccForgot_Click(object? sender, RoutedEventArgs e) => OpenUrl("https://taltavo.com/forgot");

    /// <summary>Opens the account dashboard.</summary>
    private void AccDashboard_Click(object? sender, RoutedEventArgs e) => OpenUrl("https://taltavo.com/app");

    /// <summary>Opens pricing on the free plan, billing otherwise.</summary>
    private void AccUpgrade_Click(object? sender, RoutedEventArgs e) =>
        OpenUrl(AccountSession.Account?.Plan is "personal" or null
            ? "https://taltavo.com/pricing" : "https://taltavo.com/app/billing");

    /// <summary>Signs this device out of the account.</summary>
    private async void AccSignOut_Click(object? sender, RoutedEventArgs e)
    {
        // RefreshAccount runs only after SignOutAsync has finished, so the page is redrawn from
        // the signed-out session.
        await TaltaVo.Services.Safe.Guard(async () =>
        {
            await AccountSession.SignOutAsync();
            RefreshAccount();
        }, "settings: sign out");
    }

    /// <summary>
    /// Hands the URL to the OS default handler: shell execute on Windows, open on macOS, and
    /// xdg-open anywhere else. Any exception is swallowed, so if no handler exists the click does
    /// nothing.
    /// </summary>
    internal static void OpenUrl(string url)
    {
        try
        {
            if (OperatingSystem.IsWindows())
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            else if (OperatingSystem.IsMacOS())
                Process.Start("open", url);
            else
                Process.Start("xdg-open", url);
        }
        catch { /* no browser handler */ }
    }

    /// <summary>Checks for an update: one that is found is downloaded
    /// and installed on Windows and macOS.</summary>
    private async void CheckUpdates_Click(object? sender, RoutedEventArgs e)
    {
        // sender may not be a Button, so it is checked. The button stays disabled for the whole
        // check so checks cannot overlap, and the finally block enables it again on every path.
        var button = sender as Button;
        if (button is not null) button.IsEnabled = false;
        UpdateStatusText.Text = L10n.T("CheckingUpdates");
        try
        {
            var u = await Updater.CheckAsync();
            // A null result counts as a failed check, which is kept apart from a check that found
            // no newer version.
            if (u is null) { UpdateStatusText.Text = L10n.T("UpdateCheckFailed"); return; }
            if (!u.Available) { UpdateStatusText.Text = L10n.T("UpToDate"); return; }
            // Only Windows and macOS install an update; elsewhere the offered version is only shown.
            if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS()) { UpdateStatusText.Text = string.Format(L10n.T("UpdateOffered"), u.Version); return; }
            UpdateStatusText.Text = $"{L10n.T("Downloading")} {u.Version}…";
            // The progress callback posts to the UI thread before it touches the text, because it
            // may be called from another thread. A value of 42 adds "42%" after the version.
            var result = await Updater.DownloadAndInstallAsync(u,
                p => Avalonia.Threading.Dispatcher.UIThread.Post(() => Safe.Invoke(() => UpdateStatusText.Text = $"{L10n.T("Downloading")} {u.Version}… {p}%", "settings: update progress")));
            // A non-null string from the installer is shown as it is. Null shows the localized
            // "update starting" text.
            UpdateStatusText.Text = result ?? L10n.T("UpdateStarting");
        }
        catch (Exception ex) { Safe.Report(ex, "settings: check updates"); UpdateStatusText.Text = L10n.T("UpdateCheckFailed"); }
        finally { if (button is not null) button.IsEnabled = true; }
    }

    /// <summary>Selects the page the window opens on.</summary>
    public int StartPage
    {
        set
        {
            // Only positive indexes are applied, so 0 or less keeps Nav's current selection.
            // Setting SelectedIndex raises SelectionChanged, and Nav_SelectionChanged then shows
            // the matching page.
            if (value > 0)
                Nav.SelectedIndex = value;
        }
    }

    /// <summary>Shows the page picked in the navigation list.</summary>
    private void Nav_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The event can fire before the page controls exist, for example while the XAML is still
        // loading, so a null first page ends the handler.
        if (PageGeneral == null) return;
        // Indexes 0 to 5 each show exactly one page. Index -1 (no selection) hides all six.
        var i = Nav.SelectedIndex;
        PageGeneral.IsVisible = i == 0;
        PageSecurity.IsVisible = i == 1;
        PageNetwork.IsVisible = i == 2;
        PageDisplay.IsVisible = i == 3;
        PageAccount.IsVisible = i == 4;
        PageAbout.IsVisible = i == 5;
        // Make sure the page is measured again and starts at the top.
        Pages.InvalidateMeasure();
        PageScroller.InvalidateMeasure();
        // Resetting the offset makes the newly shown page start at its top and not at the previous
        // page's scroll position.
        PageScroller.Offset = default;
    }

    /// <summary>H.265 can only be chosen with hardware encoding on.</summary>
    private void UseHw_Click(object? sender, RoutedEventArgs e) => UseH265Box.IsEnabled = UseHwBox.IsChecked == true;

    /// <summary>Gives this device a new ID.</summary>
    private void ChangeId_Click(object? sender, RoutedEventArgs e)
    {
        // The new ID is shown in both the main and About texts. _idChanged makes Save_Click set
        // NeedsRestart even when nothing else changed.
        _identity.RegenerateId();
        MyIdText.Text = LocalIdentity.Formatted(_identity.TaltaVoId);
        AboutIdText.Text = MyIdText.Text;
        ChangeIdNote.IsVisible = true;
        _idChanged = true;
    }

    /// <summary>Sets the unattended-access password.</summary>
    private void SetPassword_Click(object? sender, RoutedEventArgs e)
    {
        var pw = NewPasswordBox.Text ?? "";
        // A null text counts as empty, so it fails the check. A password shorter than 8 characters
        // is rejected with a hint, and the box keeps what was typed.
        if (pw.Length < 8) { PasswordState.Text = "min. 8"; return; }
        // The box is cleared only after the password is stored.
        _settings.SetUnattendedPassword(pw);
        NewPasswordBox.Text = "";
        PasswordState.Text = L10n.T("PasswordSet");
        // A kept two-step secret guards the new password, so its label changes too.
        RefreshTwoStep();
    }

    /// <summary>Removes the unattended-access password.</summary>
    private void ClearPassword_Click(object? sender, RoutedEventArgs e)
    {
        // Passing null removes the password.
        _settings.SetUnattendedPassword(null);
        PasswordState.Text = L10n.T("NoPassword");
        RefreshTwoStep();
    }

    /// <summary>
    /// Shows one of three states. With no secret, two-step is off. A secret with a password is on.
    /// A secret without a password is idle. The off button appears only when a secret exists, and
    /// the setup button then reads as reset.
    /// </summary>
    private void RefreshTwoStep()
    {
        var on = _settings.UnattendedTotpSecret.Length > 0;
        TwoStepState.Text = L10n.T(on
            ? (_settings.HasUnattendedPassword ? "TwoStepOnState" : "TwoStepIdle")
            : "TwoStepOffState");
        TwoStepOff.IsVisible = on;
        TwoStepSetup.Content = L10n.T(on ? "TwoStepReset" : "TwoStepSetup");
    }

    /// <summary>Starts two-step enrolment with a new secret.</summary>
    private void TwoStepSetup_Click(object? sender, RoutedEventArgs e)
    {
        // Two-step can only be set up while an unattended password exists.
        if (!_settings.HasUnattendedPassword)
        {
            TwoStepState.Text = L10n.T("TwoStepNeedsPassword");
            return;
        }
        // The new secret stays in _pendingTotp only. The stored secret does not change until
        // TwoStepConfirm_Click verifies a code, and clicking setup again replaces the pending
        // secret.
        _pendingTotp = Totp.NewSecret();
        var account = _identity.DeviceName + " (" + LocalIdentity.Formatted(_identity.TaltaVoId) + ")";
        var uri = Totp.Uri("TaltaVo", account, _pendingTotp);
        // The otpauth-style URI is encoded with QR error-correction level M, turned into path
        // data, and parsed into a Geometry for the QR shape.
        TwoStepQr.Data = Avalonia.Media.Geometry.Parse(QrCode.ToPathData(QrCode.Encode(uri, 'M')));
        // Splits the secret into groups of four so it is easier to type. A 10-character secret
        // gives (10+3)/4 = 3 groups of 4, 4 and 2, and Math.Min keeps the last Substring in range.
        TwoStepSecretText.Text = string.Join(" ",
            System.Linq.Enumerable.Range(0, (_pendingTotp.Length + 3) / 4)
                .Select(i => _pendingTotp.Substring(i * 4, Math.Min(4, _pendingTotp.Length - i * 4))));
        TwoStepCodeBox.Text = "";
        TwoStepEnroll.IsVisible = true;
        TwoStepState.Text = "";
        TwoStepCodeBox.Focus();
    }

    /// <summary>Turns two-step on once a code from the new secret verifies.</summary>
    private void TwoStepConfirm_Click(object? sender, RoutedEventArgs e)
    {
        // With nothing pending (setup never ran, or the secret was already confirmed or turned
        // off), the click is ignored.
        if (_pendingTotp == null) return;
        // Every non-digit is removed, so "123 456" is checked as "123456".
        var code = new string((TwoStepCodeBox.Text ?? "").Where(char.IsDigit).ToArray());
        if (!Totp.Verify(_pendingTotp, code))
        {
            TwoStepState.Text = L10n.T("TwoStepWrong");
            return;
        }
        // The secret is stored and the pending copy cleared before saving. A save failure is
        // swallowed, so the secret still applies in memory.
        _settings.UnattendedTotpSecret = _pendingTotp;
        _pendingTotp = null;
        TwoStepEnroll.IsVisible = false;
        try { _settings.Save(); } catch { }
        RefreshTwoStep();
    }

    /// <summary>Turns two-step off.</summary>
    private void TwoStepOff_Click(object? sender, RoutedEventArgs e)
    {
        // An empty string means off, which matches the Length > 0 test in RefreshTwoStep. Any
        // enrolment in progress is dropped too.
        _settings.UnattendedTotpSecret = "";
        _pendingTotp = null;
        TwoStepEnroll.IsVisible = false;
        try { _settings.Save(); } catch { }
        RefreshTwoStep();
    }

    /// <summary>Removes the clicked device from the trusted list.</summary>
    private void RemoveTrusted_Click(object? sender, RoutedEventArgs e)
    {
        // DataContext holds the ID as it is displayed, with spaces, while the settings lists use
        // it without spaces. For example, "123 456 789" is removed from them as "123456789". These
        // lists are written to disk only when _settings is saved later.
        if (sender is Button b && b.DataContext is string id)
        {
            _trusted.Remove(id);
            _settings.TrustedIds.Remove(id.Replace(" ", ""));
            _settings.TrustedKeys.Remove(id.Replace(" ", ""));
            // The "no trusted devices" note shows again once the last entry is removed.
            NoTrustedText.IsVisible = _trusted.Count == 0;
        }
    }

    /// <summary>
    /// A built-in fingerprint takes priority over the stored one. The forget button appears only
    /// for a stored fingerprint, because the built-in one cannot be cleared from here.
    /// </summary>
    private void RefreshFingerprint()
    {
        var pinned = RelayDefaults.CertFingerprint.Length > 0;
        var fp = pinned ? RelayDefaults.CertFingerprint : _settings.RelayFingerprint;
        RelayFpText.Text = fp.Length == 0
            ? L10n.T("RelayCertNone")
            : (pinned ? L10n.T("RelayCertPinned") + " " : L10n.T("RelayCertTofu") + " ")
              + TaltaVo.Core.Protocol.RelayTls.Pretty(fp);
        ForgetFpButton.IsVisible = !pinned && fp.Length > 0;
    }

    /// <summary>Forgets the pinned relay fingerprint.</summary>
    private void ForgetFp_Click(object? sender, RoutedEventArgs e)
    {
        // Only this machine's trust is cleared — the relay is never touched.
        _settings.RelayFingerprint = "";
        // A save failure is swallowed. The in-memory value is already cleared, and the label is
        // refreshed either way.
        try { _settings.Save(); } catch { }
        RefreshFingerprint();
    }

    /// <summary>
    /// Returns the first path that exists, checking the app folder, then its Relay subfolder, then
    /// a fixed path. It returns an empty string when none exists, which InstallService_Click tests
    /// for.
    /// </summary>
    private static string FindRelayExe()
    {
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "TaltaVo.Relay.exe"),
            Path.Combine(AppContext.BaseDirectory, "Relay", "TaltaVo.Relay.exe"),
            @"C:\TaltaVo\Relay\TaltaVo.Relay.exe",
        };
        foreach (var p in candidates) if (File.Exists(p)) return p;
        return "";
    }

    /// <summary>
    /// Reads the output of sc query. RUNNING means running, and STOPPED or any PENDING state means
    /// stopped. On other platforms, on failure, or on any other output, the result is NotInstalled.
    /// </summary>
    private static RelayServiceStatus RelayServiceState()
    {
        if (!OperatingSystem.IsWindows()) return RelayServiceStatus.NotInstalled;
        try
        {
            // Reading the output needs UseShellExecute to be false, and CreateNoWindow keeps a
            // console from flashing up.
            using var p = Process.Start(new ProcessStartInfo("sc.exe", "query TaltaVoRelay")
            { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true });
            var outText = p!.StandardOutput.ReadToEnd();
            if (outText.Contains("RUNNING")) return RelayServiceStatus.Running;
            if (outText.Contains("STOPPED") || outText.Contains("PENDING")) return RelayServiceStatus.Stopped;
        }
        catch { }
        return RelayServiceStatus.NotInstalled;
    }

    private void RefreshRelayServiceState()
    {
        var st = RelayServiceState();
        // Each of the three states gets its own label and its own text color.
        ServiceStateText.Text = L10n.T(st switch
        {
            RelayServiceStatus.Running => "ServiceRunning",
            RelayServiceStatus.Stopped => "ServiceStopped",
            _ => "ServiceMissing"
        });
        ServiceStateText.Foreground = new SolidColorBrush(
            Color.Parse(st == RelayServiceStatus.Running ? "#2EE59D" : st == RelayServiceStatus.Stopped ? "#FFB224" : "#FF5F7A"));
    }

    /// <summary>Installs the relay service.</summary>
    private void InstallService_Click(object? sender, RoutedEventArgs e)
    {
        // An empty _relayExe means FindRelayExe found nothing. This message is not localized.
        if (_relayExe.Length == 0)
        {
            RelayLocalStatus.Text = "TaltaVo.Relay.exe not found on this machine.";
            return;
        }
        // An install script next to the executable is preferred. Without one, the service is
        // created to start automatically and is then started. That takes two separate elevated
        // calls, and each raises its own prompt and waits up to 30 s.
        var script = Path.Combine(Path.GetDirectoryName(_relayExe)!, "install-relay.ps1");
        if (File.Exists(script))
            RunElevated("powershell.exe", $"-NoProfile -ExecutionPolicy Bypass -File \"{script}\"");
        else
        {
            // The binPath value is wrapped in escaped quotes so that a path with spaces stays a
            // single argument. sc needs a space after each "name=" option.
            RunElevated("sc.exe", $"create TaltaVoRelay binPath= \"\\\"{_relayExe}\\\"\" start= auto DisplayName= \"TaltaVo Relay\"");
            RunElevated("sc.exe", "start TaltaVoRelay");
        }
        // The state is read right after the elevated calls return or time out, so a service that
        // is still starting shows as stopped.
        RefreshRelayServiceState();
    }

    /// <summary>Starts the relay service.</summary>
    private void StartService_Click(object? sender, RoutedEventArgs e)
    {
        // If the prompt is declined, nothing happens and the refresh shows the state unchanged.
        RunElevated("sc.exe", "start TaltaVoRelay");
        RefreshRelayServiceState();
    }

    /// <summary>Stops the relay service.</summary>
    private void StopService_Click(object? sender, RoutedEventArgs e)
    {
        // A service that is still stopping shows as stopped, because STOP_PENDING counts as
        // stopped.
        RunElevated("sc.exe", "stop TaltaVoRelay");
        RefreshRelayServiceState();
    }

    /// <summary>
    /// On macOS the state comes from the LaunchAgent. On Windows an empty status string means not
    /// installed and "RUNNING" means running. On every other platform the service shows as not
    /// installed.
    /// </summary>
    private void RefreshHostServiceState()
    {
        if (OperatingSystem.IsMacOS())
        {
            var macInstalled = MacLaunchAgent.Installed;
            SvcStatus.Text = L10n.T(macInstalled ? "MacAgentOn" : "ServiceMissing");
            SvcDot.Fill = new SolidColorBrush(Color.Parse(macInstalled ? "#2EE59D" : "#5E7290"));
            SvcInstall.Content = L10n.T(macInstalled ? "ServiceRepair" : "ServiceInstall");
            SvcRemove.IsEnabled = macInstalled;
            return;
        }

        var status = OperatingSystem.IsWindows() ? TaltaVo.Services.Daemon.ServiceInstaller.Status() : "";
        var installed = status.Length > 0;
        var running = status == "RUNNING";
        SvcStatus.Text = !installed ? L10n.T("ServiceMissing")
            : running ? L10n.T("ServiceRunning") : L10n.T("ServiceStopped");
        SvcDot.Fill = new SolidColorBrush(Color.Parse(running ? "#2EE59D" : installed ? "#FFB224" : "#5E7290"));
        // When the service is up, ask what it is running. A service left behind by an
        // older build is the classic reason settings saved to disk go nowhere.
        if (running && Host != null && Version.TryParse(Host.ServiceVersion, out var sv))
        {
            // The service's render path, exactly as every other session reports it.
            var path = Host.ServiceEngine.StartsWith("engine ", StringComparison.Ordinal)
                ? Host.ServiceEngine : "";
            // The running service's version is added with three fields, plus its engine text when
            // that text starts with "engine ".
            SvcStatus.Text = SvcStatus.Text + " · " + sv.ToString(3)
                + (path.Length > 0 ? " · " + path : "");
            // When the service's version is older than the client's, a note naming the client
            // version is added. The note is in French when the language is fr and in English
            // otherwise.
            if (Version.TryParse(Host.ClientVersion, out var cv) && sv < cv)
                SvcStatus.Text += L10n.Lang == "fr"
                    ? " — mise à jour requise (" + cv.ToString(3) + ")"
                    : " — update needed (" + cv.ToString(3) + ")";
            // An outdated service also gets the same dot color as a stopped service.
            if (Version.TryParse(Host.ClientVersion, out cv) && sv < cv)
                SvcDot.Fill = new SolidColorBrush(Color.Parse("#FFB224"));
        }
        // When the service is installed, the install button offers repair and removal is enabled.
        SvcInstall.Content = installed ? L10n.T("ServiceRepair") : L10n.T("ServiceInstall");
        SvcRemove.IsEnabled = installed;
    }

    /// <summary>Installs the host service.</summary>
    private async void SvcInstall_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The button stays disabled until the finally block, so installs cannot overlap.
            SvcStatus.Text = L10n.T("Working");
            SvcInstall.IsEnabled = false;
            if (OperatingSystem.IsMacOS())
            {
                // No UAC: a per-user LaunchAgent runs at login without elevation.
                var err = await System.Threading.Tasks.Task.Run(MacLaunchAgent.Install);
                // A non-null result is an error message. On success, start-at-login is turned on
                // and saved so the setting matches the agent.
                if (err is not null) SvcStatus.Text = L10n.T("MacAgentFailed") + " " + err;
                else { _settings.StartWithWindows = true; StartWithWindows.IsChecked = true; try { _settings.Save(); } catch { } RefreshHostServiceState(); }
                return;
            }
            // If the process path is unknown, the bare executable name is used.
            var exe = Environment.ProcessPath ?? "TaltaVo.exe";
            // --migrate carries the user's profile (trusted users etc.) into ProgramData, so a
            // PIN join still passes once the service is doing the sharing.
            await System.Threading.Tasks.Task.Run(() => RunElevated(exe, "--install --migrate \"" + HlxPaths.UserDir + "\"", wait: true));
            // The first session rides the app until the service's own pipe answers, so the wait
            // goes on until the service answers or Windows reports it installed.
            for (var i = 0; i < 45; i++)
            {
                // Polls up to 45 times at 600 ms, about 27 s in all. The loop stops early once
                // Host reports the service OK or returns a non-empty status.
                await System.Threading.Tasks.Task.Delay(600);
                if (Host != null && (Host.ServiceOk || Host.ServiceStatus.Length > 0)) break;
            }
            RefreshHostServiceState();
        }
        finally { SvcInstall.IsEnabled = true; }
    }

    /// <summary>Removes the host service.</summary>
    private async void SvcRemove_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            SvcStatus.Text = L10n.T("Working");
            SvcRemove.IsEnabled = false;
            if (OperatingSystem.IsMacOS())
            {
                // Removing the agent also turns start-at-login off, and the setting is saved.
                await System.Threading.Tasks.Task.Run(MacLaunchAgent.Remove);
                _settings.StartWithWindows = false; StartWithWindows.IsChecked = false; try { _settings.Save(); } catch { }
                RefreshHostServiceState();
                return;
            }
            var exe = Environment.ProcessPath ?? "TaltaVo.exe";
            // Waits up to 120 s for the elevated uninstall to finish.
            await System.Threading.Tasks.Task.Run(() => RunElevated(exe, "--uninstall", wait: true));
            // Give SCM a beat to flip to deleted, then recheck.
            await System.Threading.Tasks.Task.Delay(800);
            // The 800 ms pause comes before the recheck, so a service still being deleted may show
            // as installed.
            RefreshHostServiceState();
        }
        finally { SvcInstall.IsEnabled = true; }
    }

    // verb "runas" → UAC prompt. Windows only.
    private static void RunElevated(string file, string args, bool wait)
    {
        // The runas verb raises a UAC prompt and needs UseShellExecute. Any exception, including
        // the one thrown when the prompt is declined, is swallowed. The call waits up to 120 s
        // only when wait is true.
        try
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            using var p = Process.Start(psi);
            if (wait) p?.WaitForExit(120000);
        }
        catch { }
    }
    /// <summary>
    /// Same as the overload above, but it always waits up to 30 s.
    /// </summary>
    private static void RunElevated(string file, string args)
    {
        try
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            using var p = Process.Start(psi);
            p?.WaitForExit(30000);
        }
        catch { }
    }

    /// <summary>Saves the settings and closes the window.</summary>
    private void Save_Click(object? sender, RoutedEventArgs e)
    {
        // Identity.
        var newName = (DeviceNameBox.Text ?? "").Trim();
        // A blank name is ignored. A changed name is saved to the identity immediately and sets
        // NeedsRestart.
        if (newName.Length > 0 && newName != _identity.DeviceName)
        {
            _identity.DeviceName = newName;
            _identity.Save();
            NeedsRestart = true;
        }
        if (_idChanged) NeedsRestart = true;
        // Index 1 maps to "en" and index 2 to "fr". Every other index maps to an empty string.
        // Only a change sets NeedsRestart.
        var newLang = LanguageBox.SelectedIndex switch { 1 => "en", 2 => "fr", _ => "" };
        if (newLang != _settings.Language) { _settings.Language = newLang; NeedsRestart = true; }
        _settings.StartWithWindows = StartWithWindows.IsChecked == true;
        _settings.MinimizeToTray = MinimizeToTray.IsChecked == true;
        _settings.AllowInput = AllowInput.IsChecked == true;
        _settings.AllowClipboard = AllowClipboard.IsChecked == true;
        _settings.ShareSound = AllowSound.IsChecked == true;
        _settings.UseH265 = UseH265Box.IsChecked == true;
        _settings.SmartResolution = SmartResBox.IsChecked == true;
        _settings.GpuVideo = GpuVideoBox.IsChecked == true;
        _settings.UseHardwareEncoder = UseHwBox.IsChecked == true;
        _settings.PlaySound = PlaySoundBox.IsChecked == true;
        _settings.AllowFileTransfer = AllowFiles.IsChecked == true;
        _settings.AllowRestart = AllowRestart.IsChecked == true;
        _settings.AllowBlockInput = AllowBlockInput.IsChecked == true;
        _settings.AllowPrivacy = AllowPrivacy.IsChecked == true;
        _settings.DownloadDir = (DownloadDirBox.Text ?? "").Trim();
        _settings.RecordOutgoing = RecordOutgoing.IsChecked == true;
        _settings.AskSessionNotes = AskSessionNotes.IsChecked == true;
        _settings.AskBeforeControl = AskBeforeControl.IsChecked == true;
        _settings.AllowAccountDevices = AllowAccountDevices.IsChecked == true;
        _settings.LanListener = LanListener.IsChecked == true;
        // QUIC direct sets NeedsRestart only when its value actually changes.
        if (QuicDirectBox.IsChecked == true != _settings.QuicDirect)
        {
            _settings.QuicDirect = QuicDirectBox.IsChecked == true;
            NeedsRestart = true;
        }
        // The port must parse, be between 1 and 65535, and differ from the current one. Input such
        // as "70000" or "abc" keeps the old port without a message.
        if (int.TryParse(LanPortBox.Text, out var port) && port > 0 && port < 65536 && port != _settings.LanPort)
        {
            _settings.LanPort = port;
            NeedsRestart = true;
        }
        _settings.DefaultFit = ViewFit.IsChecked == true;
        // The view scale is always reset to "auto" on save.
        _settings.ViewScale = "auto";
        // Video maps to 1, lossless to 2, and anything else to 0.
        _settings.Quality = QualityVideo.IsChecked == true ? 1 : QualityLossless.IsChecked == true ? 2 : 0;
        // No selection (-1) is stored as display 0.
        _settings.DisplayIndex = Math.Max(0, DisplayBox.SelectedIndex);
        _settings.Save();
        // Startup registration is applied from the value just saved.
        StartupRegistration.Apply(_settings.StartWithWindows);
        // Saved tells whoever opened the window that the settings were committed before it closes.
        Saved = true;
        Close();
    }

    /// <summary>Closes the window without saving.</summary>
    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close();
}
