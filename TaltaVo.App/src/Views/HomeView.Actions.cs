using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using TaltaVo.Services;

namespace TaltaVo.App.Views;

public partial class HomeView : UserControl
{
    private static readonly IBrush Green = new SolidColorBrush(Color.Parse("#2EE59D"));
    private static readonly IBrush Amber = new SolidColorBrush(Color.Parse("#FFB224"));
    private static readonly IBrush Red = new SolidColorBrush(Color.Parse("#FF5F7A"));
    private static readonly IBrush Dim = new SolidColorBrush(Color.Parse("#5E7290"));
    private static readonly IBrush Mute = new SolidColorBrush(Color.Parse("#9DB3D1"));
    private static readonly IBrush Fg = new SolidColorBrush(Color.Parse("#EEF3FB"));

    // ---- buttons ----
    private async void Add_Click(object? sender, RoutedEventArgs e) => await Safe.Guard(async () =>
    {
        // Collects the distinct non-empty group names so the dialog can offer existing groups to
        // choose from.
        var groups = S.Locations.Select(l => l.Group).Where(g => g.Length > 0).Distinct().ToList();
        var dlg = new AddLocationWindow(null, groups);
        if (!string.IsNullOrWhiteSpace(IdBox.Text))
            dlg.PresetId(new string(IdBox.Text.Where(char.IsDigit).ToArray()));
        var added = await dlg.ShowDialog<SavedLocation?>(_shell);
        // A null result means the dialog was closed without adding anything.
        if (added is null) return;
        // Replace any existing entry for that id
        var dupe = S.Locations.FirstOrDefault(x => x.Id == added.Id);
        // The duplicate is removed before Order is set. With three saved locations, one of them
        // sharing the id, the count drops to 2, so the new entry gets Order 2 and goes last.
        if (dupe is not null) S.Locations.Remove(dupe);
        added.Order = S.Locations.Count;
        S.Locations.Add(added);
        // A failed save is only logged, so the lists below still refresh from the in-memory
        // locations.
        try { S.Save(); } catch (Exception ex) { AddLog("Could not save: " + ex.Message); }
        RefreshGroups();
        RefreshLocations();
        // Started without awaiting so the handler finishes at once, and the online dots update
        // when the relay answers.
        Safe.Fire(RefreshPresenceAsync(), "presence refresh");
    }, "add location");

    private void AddTile_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Clicking the add tile runs the same flow as the add button, with no sender.
        Add_Click(null, new RoutedEventArgs());
    }

    private async Task EditAsync(SavedLocation l)
    {
        var groups = S.Locations.Select(x => x.Group).Where(g => g.Length > 0).Distinct().ToList();
        var edited = await new AddLocationWindow(l, groups).ShowDialog<SavedLocation?>(_shell);
        if (edited is null) return;
        l.Name = edited.Name; l.Group = edited.Group; l.Notes = edited.Notes;
        // The dialog returns the AuthKeepExisting sentinel when the token was left unchanged. Any
        // other value, including null, replaces the stored token.
        if (edited.AuthToken != AddLocationWindow.AuthKeepExisting) l.AuthToken = edited.AuthToken; // null == clear it
        if (edited.Id != l.Id) l.Id = edited.Id;
        try { S.Save(); } catch (Exception ex) { AddLog("Could not save: " + ex.Message); }
        RefreshGroups();
        RefreshLocations();
    }

    private async Task RefreshPresenceAsync()
    {
        // The busy flag keeps presence queries from overlapping. Without a relay, or before the
        // shell is set, nothing is queried.
        if (_presenceBusy || _shell is null || !S.UseRelay) return;
        // Also query ids we have an account share with directly, so such a device
        // shows its live online dot without us having to have saved it as a recent first.
        var all = S.Locations.Select(l => l.Id).Concat(S.RecentIds)
            .Concat(AccountSession.Devices.Select(d => d.Id)).Distinct().ToList();
        // With no ids to ask about, a leftover online set is cleared and the list redrawn once. An
        // already empty set causes no redraw.
        if (all.Count == 0) { if (_online.Count > 0) { _online = new HashSet<string>(); RefreshLocations(); } return; }
        // The flag is reset in the finally block, so a failed relay query does not block later
        // refreshes.
        _presenceBusy = true;
        try
        {
            var online = await RelayClient.PresenceAsync(
                S.EffectiveRelayHost, S.EffectiveRelayPort, all);
            // The locations are redrawn only when the set of online ids actually changed, not on
            // every poll.
            if (!online.SetEquals(_online))
            {
                _online = online;
                RefreshLocations();
            }
        }
        finally { _presenceBusy = false; }
    }

    private async void CopyId_Click(object? sender, RoutedEventArgs e) => await Safe.Guard(async () =>
    {
        var clip = TopLevel.GetTopLevel(this)?.Clipboard;
        // If no clipboard is available, nothing is copied, yet the "copied" message is still
        // logged.
        if (clip is not null) await clip.SetTextAsync(_shell.Host.Identity.TaltaVoId);
        AddLog(Localization.L10n.T("IdCopied"));
    }, "copy id button");

    private async void Password_Click(object? sender, RoutedEventArgs e) =>
        await Safe.Guard(() => _shell.OpenSettingsAsync(SettingsWindow.SecurityPage), "password button");

    private async void Settings_Click(object? sender, RoutedEventArgs e) =>
        await Safe.Guard(() => _shell.OpenSettingsAsync(), "settings button");

    private async void OpenRecording_Click(object? sender, RoutedEventArgs e) => await Safe.Guard(async () =>
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = Localization.L10n.T("OpenRecording"),
            AllowMultiple = false,
            FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("TaltaVo recording") { Patterns = new[] { "*.hlxrec" } } },
        });
        // A picked file with no local path yields null, and then no recording is opened.
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (path is not null)
            _shell.OpenRecording(path);
    }, "open recording");

    public void ShowLog()
    {
        LogPanel.IsVisible = true;
        S.ShowLog = true;
        // Failing to persist the log visibility preference is ignored, because the panel is
        // already shown.
        try { S.Save(); } catch { }
    }

    private void ToggleLog_Click(object? sender, RoutedEventArgs e)
    {
        LogPanel.IsVisible = !LogPanel.IsVisible;
        S.ShowLog = LogPanel.IsVisible;
        try { S.Save(); } catch { }
    }

    public void AddLog(string line)
    {
        FileLog.Write(line);
        // Newest lines go to the top, and the list is trimmed from the end to at most 120 entries.
        // The file log receives every line regardless.
        _log.Insert(0, $"{DateTime.Now:HH:mm:ss} {line}");
        while (_log.Count > 120) _log.RemoveAt(_log.Count - 1);
    }
}
