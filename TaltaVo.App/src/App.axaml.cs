using System;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using TaltaVo.App.Localization;
using TaltaVo.Services;

namespace TaltaVo.App;

public partial class App : Application
{
    private AppSettings _settings = new();
    private MainWindow? _main;

    /// <summary>The main window, for clipboard and storage access from views.</summary>
    public TopLevel? TopLevel => _main;

    public override void Initialize()
    {
        _settings = AppSettings.Load();
        if (QuickSupport.IsActive)
        {
            // Assisted-Support ID is a throwaway: nobody connects unattended to the
            // person being helped, and a sticky trust entry from an old session would
            // bind the assisting act to the wrong identity.
            _settings.AskBeforeControl = true;
            _settings.MinimizeToTray = false;
            _settings.SetUnattendedPassword(null);
            _settings.UnattendedTotpSecret = "";
            _settings.TrustedIds.Clear();
            _settings.UseRelay = true;
            // The TaltaVo account (owning computers, remote wake) is someone's
            // personal account, and this ID belongs to a stranger being helped: never
            // start a session with `mine` consent while it is active.
            _settings.AllowAccountDevices = false;
        }
        // Apply the remembered language before any window exists.
        L10n.Init(_settings.Language);
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // A crash on the UI thread must never kill a live session: log it and keep the
        // message pump running.
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            CrashLog.Write(e.Exception, "UI thread", false);
            e.Handled = true;
        };

        // Quick Support: one window, no tray, and the app goes away with it.
        if (QuickSupport.IsActive && ApplicationLifetime is IClassicDesktopStyleApplicationLifetime supportDesktop)
        {
            // Hide any tray icon: the helper's end is just this window.
            foreach (var icon in TrayIcon.GetIcons(this) ?? new TrayIcons())
                icon.IsVisible = false;

            // Unlike the normal mode, closing the single support window ends the process, since
            // there is no tray to return from.
            supportDesktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            var window = new QuickSupportWindow(_settings);
            // Windows is left to its own clipboard backend; elsewhere clipboard sync goes through
            // Avalonia and needs a live window for its clipboard.
            if (!OperatingSystem.IsWindows())
                ClipboardSync.Backend = new AvaloniaClipboard(() => window);
            supportDesktop.MainWindow = window;
            window.Show();
            base.OnFrameworkInitializationCompleted();
            return;
        }

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Close button hides to the tray only when that option is on; otherwise quit.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Lets the main window close for real during a shutdown, so its Closed handler and
            // close logic don't cancel the quit.
            desktop.ShutdownRequested += (_, _) => Safe.Invoke(() => _main?.AllowQuit(), "quit requested");

            _main = new MainWindow(_settings);
            if (!OperatingSystem.IsWindows())
                ClipboardSync.Backend = new AvaloniaClipboard(() => _main!);
            desktop.MainWindow = _main;

            // Only the exact argument strings "--minimized" and "--tray" count; a missing Args
            // array is treated as empty, so the window shows normally.
            var minimized = Array.Exists(desktop.Args ?? [], a => a == "--minimized");
            var startMinimized =
                minimized || Array.Exists(desktop.Args ?? [], a => a == "--tray");
            // Starting hidden needs both a tray flag and MinimizeToTray; with the option off, a
            // tray launch still shows the window so the app never runs with no visible way back
            // in.
            if (!startMinimized || !_settings.MinimizeToTray)
            {
                // "--minimized" with tray mode off lands in the taskbar rather than hidden, while
                // "--tray" alone just shows the window.
                if (minimized)
                    _main.WindowState = WindowState.Minimized;
                _main.Show();
            }

            // With OnExplicitShutdown, closing the window alone never ends the process; this is
            // the only path that turns a close into a quit when tray mode is off.
            _main.Closed += (_, _) =>
            {
                if (!_settings.MinimizeToTray)
                    desktop.Shutdown();
            };

            // Any launch while an instance already runs is forwarded to it: show the
            // window and pick up a taltavo:// link.
            SingleInstance.Listen(
                () => Safe.Invoke(() =>
                {
                    Tray_Open(null, EventArgs.Empty);
                    OpenPendingLink();
                }, "second launch: show"),
                () => Safe.Invoke(() => Tray_Exit(null, EventArgs.Empty), "second launch: quit"));

            // The browser / OS handed us a link while the app was already running: this
            // process is the live one, so it takes a callback rather than a second launch.
            Links.Register();
            // Not every platform offers activation callbacks; without the feature, links only
            // arrive via the single-instance forward or the cold-start check.
            if (TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime lifetime)
                lifetime.Activated += (_, e) => Safe.Invoke(() =>
                {
                    if (e is ProtocolActivatedEventArgs p)
                    {
                        // The link is stashed first and opened on the UI thread, because this
                        // callback may run where the window can't be touched.
                        Links.Stash(p.Uri.ToString());
                        Dispatcher.UIThread.Post(() => Safe.Invoke(() =>
                        {
                            Tray_Open(null, EventArgs.Empty);
                            OpenPendingLink();
                        }, "open link"));
                    }
                }, "app activated");

            // And a cold start that came in through the link itself.
            Dispatcher.UIThread.Post(() => Safe.Invoke(OpenPendingLink, "open link at start"),
                DispatcherPriority.Background);
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Picks up a taltavo:// link that arrived while nothing could read it
    /// directly, and opens it the same way the id box does.</summary>
    private void OpenPendingLink()
    {
        if (_main is null)
            return;
        // Take consumes the stashed link, so a later show from the tray or a second launch won't
        // reopen the same session.
        var raw = Links.Take();
        if (raw is null)
            return;
        // A password in the link is turned into the auth token the same way a typed one is.
        if (Links.Parse(raw) is { } link)
            Safe.Fire(_main.OpenSessionAsync(link.Id,
                string.IsNullOrEmpty(link.Password) ? null : AppSettings.ViewerAuthToken(link.Password), null), "open link session");
    }

    // --- Tray icon and menu handlers ---

    private void Tray_Open(object? sender, EventArgs e)
    {
        if (_main is null)
            return;
        _main.Show();
        _main.WindowState = WindowState.Normal;
        _main.Activate();
    }

    private async void Tray_CopyId(object? sender, EventArgs e) =>
        await Safe.Guard(async () =>
        {
            if (_main is null)
                return;
            var clip = TopLevel.GetTopLevel(_main)?.Clipboard;
            if (clip != null)
                await clip.SetTextAsync(LocalIdentity.Load().TaltaVoId);
        }, "tray menu: copy id");

    private void Tray_Exit(object? sender, EventArgs e)
    {
        // The window's own exit runs first, guarded, so a failure there still lets the shutdown
        // below go ahead.
        Safe.Invoke(() => _main?.ExitApplication(), "tray menu: quit");
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.Shutdown();
    }
}
