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
        if (digits.Length != 9 && digits.Length != 17)
        {
            AddLog(L10n.T("IdNeeds9"));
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

    /// "Recent" chips on the ID row: one click connects again.
    private void RecentIds_Loaded(object? sender, RoutedEventArgs e)
    {
        // Cleared first because Loaded can fire again when the view is re-attached, which would
        // otherwise duplicate chips.
        RecentIds.Children.Clear();
        foreach (var id in _shell.RecentIds ?? new())
        {
            // Each chip's handler captures its own copy of the ID and saved location, resolved
            // when the chips are built rather than when clicked.
            var capturedId = id;
            var capturedLoc = S.Locations.FirstOrDefault(l => l.Id == id);
            var b = new Button
            {
                Content = capturedId,
                Classes = { "link", "mono" },
                FontSize = 11,
                Padding = new Avalonia.Thickness(4, 1),
            };
            b.Click += async (_, _) => await Safe.Guard(
                () => _shell.OpenSessionAsync(capturedId,
                    capturedLoc?.AuthToken is { Length: > 0 } lt ? lt : null, capturedLoc?.Name),
                "recent id button");
            RecentIds.Children.Add(b);
        }
    }

    private async void ServiceBanner_Click(object? sender, RoutedEventArgs e)
    {
        await Safe.Guard(ServiceBannerActionAsync, "service banner");
    }

    private async Task ServiceBannerActionAsync()
    {
        // macOS: no system service — DO THE WORK instead of scripting it
        // away (C-13). Translocated/DMG-run → move to Applications
        // ourselves (quarantine-free) and relaunch; otherwise fix
        // permissions for whoever is actually lacking them.
        if (OperatingSystem.IsMacOS())
        {
            // On macOS the handler returns here, so the service-button disable/refresh below never
            // applies there.
            MacBannerAction();
            return;
        }
        ServiceBannerButton.IsEnabled = false;
        try
        {
            await _shell.Host.StartOrInstallServiceAsync();
        }
        finally
        {
            // Re-enabled and refreshed in finally so a failed start or install still leaves the
            // banner usable and showing the current state.
            ServiceBannerButton.IsEnabled = true;
            RefreshServiceBanner();
        }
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

    private void BuildTileMenu(Border root, SavedLocation l, bool online, bool canWake)
    {
        var menu = new MenuFlyout();
        mi(online ? L10n.T("Connect") : L10n.T("ConnectWakes"), () => Safe.Fire(Connect(l), "tile menu: connect"));
        if (online) mi(L10n.T("FilesEll"), () => OpenFiles(l));
        if (online) mi(L10n.T("Chat"), () => OpenChat(l));
        mi(L10n.T("WakeOnLanBtn"), () => Safe.Fire(WakeAsync(l), "tile menu: wake"));
        mi(L10n.T("Edit"), () => Safe.Fire(EditAsync(l), "tile menu: edit"));
        mi(L10n.T("AddDevice"), () =>
        {
            // Order is set to the current count before adding, so the added entry sorts last.
            l.Order = S.Locations.Count;
            S.Locations.Add(l);
            // A failed save is ignored; the in-memory list is still changed and the views
            // refreshed.
            try { S.Save(); } catch { }
            RefreshGroups(); RefreshLocations();
        });
        mi(L10n.T("CopyId"), () => Safe.Fire(Safe.Guard(async () =>
        {
            var cb = TopLevel.GetTopLevel(this)?.Clipboard;
            if (cb is not null) await cb.SetTextAsync(l.Id);
        }, "tile menu: copy id"), "tile menu: copy id"));
        mi(L10n.T("Remove"), () =>
        {
            S.Locations.Remove(l);
            try { S.Save(); } catch { }
            RefreshGroups(); RefreshLocations();
        });
        root.ContextFlyout = menu;
        void mi(string title, Action click)
        {
            var item = new MenuItem { Header = title };
            item.Click += (_, _) => click();
            menu.Items.Add(item);
        }
    }

    // ---------- CO-3: per-host actions, icon row on hover ----------

    private void WireTile(Border root, StackPanel buttons, Button connectButton, Button filesButton, Button chatButton,
        SavedLocation l, bool online, bool canWake)
    {
        connectButton.Click += async (_, e) =>
        {
            // Marked handled so the click does not also reach the tile underneath.
            e.Handled = true;
            await Safe.Guard(() => OpenOrWake(l, online, canWake), "tile: connect/wake");
        };

        filesButton.Click += (_, e) =>
        {
            e.Handled = true;
            OpenFiles(l);
        };

        chatButton.Click += (_, e) =>
        {
            e.Handled = true;
            OpenChat(l);
        };

        root.PointerEntered += (_, _) => buttons.IsVisible = true;
        root.PointerExited += (_, _) => buttons.IsVisible = false;

        root.DoubleTapped += async (_, _) =>
        {
            // Double-click = launch the session explicitly — same
            // authoritative path as the green Connect button (the visual
            // presence list can flicker offline for a beat).
            if (!online) return;
            await Safe.Guard(() => Connect(l), "tile: double-click connect");
        };
    }

    private async Task OpenOrWake(SavedLocation t, bool isOnline, bool wakeable)
    {
        if (isOnline) await Connect(t);
        else if (wakeable) await WakeAsync(t);
        else AddLog(L10n.T("WakeHint"));
    }
}
