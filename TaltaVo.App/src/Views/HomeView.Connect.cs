using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using TaltaVo.Services;
using TaltaVo.App.Localization;

namespace TaltaVo.App.Views;

public partial class HomeView : UserControl
{
    private static readonly FuncDataTemplate<object> MonoTextTemplate = new((_, _) =>
    {
        var tb = new TextBlock
        {
            FontSize = 10.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(0, 1, 0, 1),
        };
        tb.Classes.Add("mono");
        tb.Classes.Add("mute");
        tb.Bind(TextBlock.TextProperty, new Binding());
        return tb;
    });

    private async void ConnectButton_Click(object? sender, RoutedEventArgs e)
    {
        // Non-digits are dropped first, so spaced or dashed IDs like "123 456 789" still count as
        // 9 digits.
        var digits = new string((IdBox.Text ?? "").Where(char.IsDigit).ToArray());
        // Anything but an ID, or an ID and its 8-digit invite code, is refused and the field
        // flashes red.
        if (digits.Length != 9 && digits.Length != 17)
        {
            AddLog(L10n.T("IdNeeds9"));
            IdBox.Classes.Add("error");
            await Task.Delay(300);
            IdBox.Classes.Remove("error");
            return;
        }
        // Saved devices are matched on the first nine digits only, so a 17-digit entry still picks
        // up the saved name.
        var saved = S.Locations.FirstOrDefault(l => l.Id == digits[..9]);
        // A 17-digit entry carries its own token in digits 9 to 16, which takes precedence over
        // any token saved for that device; with 9 digits only a non-empty saved token is sent,
        // otherwise null.
        string? pw = digits.Length == 17 ? AppSettings.ViewerAuthToken(digits[9..]) : saved?.AuthToken is { Length: > 0 } t ? t : null;
        // The button stays disabled while the session opens so repeated clicks cannot start
        // parallel sessions; finally re-enables it even on failure.
        ConnectButton.IsEnabled = false;
        try
        {
            await _shell.OpenSessionAsync(digits[..9], pw, saved?.Name);
            // The box is cleared only after a successful open, so a failed attempt keeps the ID
            // for retrying.
            IdBox.Text = "";
        }
        catch (Exception ex)
        {
            Safe.Report(ex, "connect button");
            AddLog($"{L10n.T("ConnectFailed")}: {ex.Message}");
        }
        finally { ConnectButton.IsEnabled = true; }
    }

    /// Classifies the macOS condition the banner describes — distinct
    /// from "not installed" so initial setup never says "REPAIR".
    private enum MacIssue
    {
        None = 0,
        Translocated = 1,
        Record = 2,
        RecordRestart = 3,
        Control = 4,
        NoAgent = 5,
    }

    /// <summary>Saves a device shown only from the account or Recent to the list.</summary>
    private void SaveFoundOnline(SavedLocation l)
    {
        // Order is set to the current count before adding, so the added entry sorts last.
        l.Order = S.Locations.Count;
        S.Locations.Add(l);
        // A failed save is logged; the in-memory list is still changed and the views refreshed.
        try { S.Save(); } catch (Exception ex) { AddLog("Could not save: " + ex.Message); }
        RefreshGroups(); RefreshLocations();
    }

    private Task RemoveAsync(SavedLocation l)
    {
        S.Locations.Remove(l);
        try { S.Save(); } catch (Exception ex) { AddLog("Could not save: " + ex.Message); }
        RefreshGroups(); RefreshLocations();
        return Task.CompletedTask;
    }
}
