using Avalonia.Controls;
using TaltaVo.App.Localization;
using TaltaVo.Services;

namespace TaltaVo.App;

// Account sign-in and the relay service's state for the settings window.
public partial class SettingsWindow : Window
{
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

    /// <summary>
    /// NotInstalled also covers "could not tell", because every failure path maps to it.
    /// </summary>
    private enum ServiceStatus { NotInstalled, Stopped, Running }
}
