using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Win32;
using TaltaVo.Capture;
using TaltaVo.Core;
using TaltaVo.Services;

namespace TaltaVo.App;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Returns the i-th four-character group of the pending secret; the last group may be shorter,
    /// e.g. a 10-character secret gives groups of 4, 4 and 2.
    /// </summary>
    private string SecretGroup(int i) => _pendingTotp.Substring(i * 4, Math.Min(4, _pendingTotp.Length - i * 4));
    private async Task BeginSetupAsync()
    {
        // Disabled while the request runs so repeated clicks cannot start a second setup; finally
        // re-enables it even after an error.
        TwoStepSetup.IsEnabled = false;
        try
        {
            var c = new LinxAccountClient();
            var (secret, uri) = await c.Setup();
            _pendingTotp = secret;
            TwoStepQr.Data = QrCodeWriter.ToGeometry(uri, 8);
            // (Length + 3) / 4 rounds up so a trailing partial group is shown, e.g. 10 characters
            // give 3 groups.
            TwoStepSecretText.Text = string.Join("  ", Enumerable.Range(0, (secret.Length + 3) / 4).Select(SecretGroup));
            TwoStepCodeBox.Text = "";
            TwoStepEnroll.IsVisible = true;
        }
        catch { _ = new AppDialog(Loc.T("s.net_error"), "").ShowDialog(this); }
        finally { TwoStepSetup.IsEnabled = true; }
    }
    private async Task OffAsync()
    {
        try
        {
            var code = await PromptText(Loc.T("s.twostep_off_t"), Loc.T("s.twostep_off_d"), "123456", true, false, Loc.T("s.ok"));
            // Null means the prompt was cancelled, so two-step sign-in stays on.
            if (code is null) return;
            var c = new LinxAccountClient();
            await c.TotpOff(code);
            // Not awaited, so the account refresh runs on without blocking this handler.
            _ = RefreshAccountAsync();
        }
        catch { _ = new AppDialog(Loc.T("s.net_error"), "").ShowDialog(this); }
    }
}
