/*
 * Shows status messages in a banner at the top of the session view, with a color and an optional
 * action button. It also handles that button's retry: it trusts a pending host key, replaces the
 * viewer client and connects again. Human formats byte counts for display.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Interactivity;
using TaltaVo.App.Controls;
using TaltaVo.Services;
using TaltaVo.Core.Protocol;
using TaltaVo.App.Localization;
using System;

namespace TaltaVo.App.Views;

public partial class SessionView : UserControl
{
    // ---------------------------------------------------------------- status bar
    private void ShowBanner(string text, string color = "#FF8A9A", string? action = null)
    {
        BannerText.Text = text;
        BannerText.Foreground = new SolidColorBrush(Color.Parse(color));
        BannerAction.IsVisible = action is not null;
        BannerAction.Content = action ?? "";
        Banner.IsVisible = true;
        // Only banners with a non-default color and no action hide themselves after 4 seconds. The
        // timer compares the text first, so a newer message is not hidden by an older timer.
        if (color != "#FF8A9A" && action is null)
            DispatcherTimer.RunOnce(() => { if (BannerText.Text == text) Banner.IsVisible = false; }, TimeSpan.FromSeconds(4));
    }

    // The action is "try again / reconnect": trust a pending host key if any,
    // then rebuild the connection and go.
    private async void BannerAction_Click(object? sender, RoutedEventArgs e) => await Safe.Guard(async () =>
    {
        Banner.IsVisible = false;
        // While a recording path is set, the click only hides the banner and nothing reconnects.
        if (_recordingPath is not null) return;
        if (_pendingHostKey is not null)
        {
            _settings.TrustHostKey(_targetId, _pendingHostKey);
            try { _settings.Save(); } catch { }
            FileLog.Write($"Session {_name}: new device key trusted by the user · security code {SessionCrypto.SecurityCode(_pendingHostKey)}");
            _pendingHostKey = null;
        }
        // A failed dispose is reported but not rethrown, so a fresh client is still built and
        // wired before connecting.
        try { await _client.DisposeAsync(); } catch (Exception ex) { Safe.Report(ex, "banner action: dispose"); }
        _client = new ViewerClient(_settings.AllowClipboard);
        Wire(_client);
        await ConnectAsync();
    }, "banner action (retry / reconnect)");

    public static string Human(long bytes)
    {
        const long k = 1024, m = k * 1024, g = m * 1024;
        // Thresholds are binary: 1536 gives "1.5 KB", and 1073741824 gives "1.00 GB".
        if (bytes >= g) return $"{bytes / (double)g:0.00} GB";
        if (bytes >= m) return $"{bytes / (double)m:0.0} MB";
        if (bytes >= k) return $"{bytes / (double)k:0.0} KB";
        return $"{bytes} B";
    }
}
