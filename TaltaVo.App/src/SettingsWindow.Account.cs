/*
 * Handles the settings window's account panel: sign-in or registration through AccountSession, and
 * a relay probe that uses the effective host and port to show whether the server is online.
 * SignInAsync blocks re-entry with _busy and disables the button until the attempt ends. A
 * two-step challenge reveals the code box, so the next attempt sends that code.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using TaltaVo.App.Localization;
using TaltaVo.Services;

namespace TaltaVo.App;

// Account sign-in and the relay service's state for the settings window.
public partial class SettingsWindow : Window
{
    // Probe with the SAME code that signed in, so this dot reports the server that will actually be used.
    private async Task ProbeRelayAsync()
    {
        var (online, url, name, version) = await RelayClient.ProbeAsync(_settings.EffectiveRelayHost, _settings.EffectiveRelayPort);
        // Each UI update is posted to the UI thread and wrapped in Safe.Invoke with a label, so a
        // failure is reported under that label.
        Dispatcher.UIThread.Post(() => Safe.Invoke(RefreshFingerprint, "settings: fingerprint"));
        Dispatcher.UIThread.Post(() => Safe.Invoke(() =>
        {
            // The version is appended only when non-empty: name "X" with version "" gives
            // "OnlineById · X".
            RelayStatus.Text = online ? $"{L10n.T("OnlineById")} · {name}{(version.Length > 0 ? " · " + version : "")}" : L10n.T("Offline");
            RelayDot.Fill = new SolidColorBrush(Color.Parse(online ? "#2EE59D" : "#FF5F7A"));
        }, "settings: relay status"));
    }

    private async Task SignInAsync()
    {
        if (_busy) return;
        var email = (AccEmailBox.Text ?? "").Trim();
        var password = AccPasswordBox.Text ?? "";
        if (email.Length == 0 || password.Length == 0) { ShowAccountError(L10n.T("EnterEmailPassword")); return; }
        _busy = true;
        AccSignInButton.IsEnabled = false;
        ShowAccountError(null);
        try
        {
            SignInResult r;
            if (_creating)
            {
                // This return sits inside try, so finally still clears _busy and re-enables the
                // button.
                if (password.Length < 10) { ShowAccountError(L10n.T("PasswordTooShort")); return; }
                r = await AccountSession.RegisterAsync(AccNameBox.Text ?? "", email, password);
            }
            else r = await AccountSession.SignInAsync(email, password, AccCodeBox.IsVisible ? AccCodeBox.Text : null);

            // While the code box is visible, the next call passes its text to SignInAsync.
            if (r.NeedCode)
            {
                AccCodeBox.IsVisible = true;
                AccCodeBox.Focus();
                ShowAccountError(r.Error ?? L10n.T("EnterTwoStepCode"));
                return;
            }
            if (!r.Ok) { ShowAccountError(r.Error); return; }
            // On success the password and code are cleared and the code box is hidden, so a later
            // sign-in starts without a code.
            AccPasswordBox.Text = ""; AccCodeBox.Text = ""; AccCodeBox.IsVisible = false;
            RefreshAccount();
        }
        catch (Exception ex) { Safe.Report(ex, "settings: sign in"); ShowAccountError(ex.Message); }
        finally { _busy = false; AccSignInButton.IsEnabled = true; }
    }

    private enum RelayServiceStatus { NotInstalled, Stopped, Running }
}
