using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.LogicalTree;
using TaltaVo.App;
using TaltaVo.App.Localization;
using TaltaVo.App.Views;
using TaltaVo.Core.Security;
using TaltaVo.Relay;
using TaltaVo.Services;

[assembly: AvaloniaTestApplication(typeof(TaltaVo.Tests.AppTestBuilder))]

namespace TaltaVo.Tests;

public static class AppTestBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        // Skia drawing, so bitmaps keep the pixels painted into them.
        AppBuilder.Configure<App.App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>The main window as the program opens it, on settings of its own whose relay is a
/// port on this machine that nothing answers, or the relay stand-in.</summary>
[Collection("data dir")]
public class AppTests
{
    private static MainWindow Open(int? relayPort = null)
    {
        HostController.Standalone = true;
        PortMapper.Enabled = false;
        // Binding port 0 and stopping again yields a loopback port nothing listens on, so the
        // window's relay connects are refused.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = relayPort ?? ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var window = new MainWindow(new AppSettings { RelayHost = "127.0.0.1", RelayPort = port, LanListener = false, DirectUdp = false });
        window.Show();
        // RunJobs drains the UI dispatcher, so the work Show posted is done before the test looks
        // at the window.
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    private static T Find<T>(Control scope, string name) where T : Control => scope.FindControl<T>(name)!;

    private static (HomeView Home, TextBox IdBox, StackPanel Tabs) Parts(MainWindow w)
    {
        var home = Find<HomeView>(w, "Home");
        return (home, Find<TextBox>(home, "IdBox"), Find<StackPanel>(w, "TabStrip"));
    }

    [AvaloniaFact]
    public void Window_opens_on_the_home_view_with_this_devices_id()
    {
        var w = Open();
        var (home, _, tabs) = Parts(w);
        Assert.True(home.IsVisible);
        // Only the home tab is open at start.
        Assert.Single(tabs.Children);
        var id = Find<TextBlock>(home, "IdText").Text!;
        // The ID is shown as three groups of three digits, e.g. "123 456 789".
        Assert.Matches(new Regex(@"^\d{3} \d{3} \d{3}$"), id);
        Assert.Equal(LocalIdentity.Formatted(LocalIdentity.Load().TaltaVoId), id);
    }

    [AvaloniaFact]
    public void Typing_an_id_and_connect_opens_a_session_tab()
    {
        var w = Open();
        var (home, idBox, tabs) = Parts(w);
        // Any nine-digit ID other than this device's own; the two candidates differ, so one of
        // them always is.
        idBox.Text = LocalIdentity.Load().TaltaVoId == "123456789" ? "987654321" : "123456789";
        Find<Button>(home, "ConnectButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(2, tabs.Children.Count);
        var session = Find<Panel>(w, "ContentHost").Children.OfType<SessionView>().Single();
        Assert.True(session.IsVisible);
        Assert.False(home.IsVisible);
    }

    [AvaloniaTheory]
    [InlineData("")]
    [InlineData("123 45")]
    public void An_empty_or_short_id_is_refused_with_the_field_marked(string typed)
    {
        var w = Open();
        var (home, idBox, tabs) = Parts(w);
        idBox.Text = typed;
        Find<Button>(home, "ConnectButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The dispatcher is not run here, so the refusal has to happen inside the click itself. No
        // session tab is added.
        Assert.Contains("error", idBox.Classes);
        Assert.Single(tabs.Children);
    }

    private static SessionView OpenSession(MainWindow w)
    {
        var (home, idBox, _) = Parts(w);
        idBox.Text = LocalIdentity.Load().TaltaVoId == "123456789" ? "987654321" : "123456789";
        Find<Button>(home, "ConnectButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        return Find<Panel>(w, "ContentHost").Children.OfType<SessionView>().Single();
    }

    [AvaloniaFact]
    public void Enter_in_the_chat_box_sends_the_line_rather_than_starting_a_new_one()
    {
        var w = Open();
        var session = OpenSession(w);
        Find<Button>(session, "ChatButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var input = Find<TextBox>(session, "ChatInput");
        input.Text = "hello";
        input.Focus();
        // The headless window routes the key to the focused ChatInput.
        w.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        // The box is emptied and exactly one message line is added, rather than a newline going
        // into the text.
        Assert.Equal("", input.Text);
        Assert.Single(Find<StackPanel>(session, "ChatMessages").Children);
    }

    [AvaloniaFact]
    public void The_team_menu_shows_the_items_it_builds_as_it_opens()
    {
        var w = Open();
        var team = Find<Button>(OpenSession(w), "TeamButton");
        team.Flyout!.ShowAt(team);
        Dispatcher.UIThread.RunJobs();
        // A width above zero shows the first menu item was built and laid out when the flyout
        // opened.
        Assert.True(((MenuItem)((MenuFlyout)team.Flyout).Items[0]!).Bounds.Width > 0);
    }

    [AvaloniaFact]
    public async Task A_session_to_a_host_on_the_relay_paints_its_first_frame_into_the_remote_image()
    {
        // Port 0 lets the system pick a free port. After Start, relay.Port holds the one actually
        // bound.
        var relay = new RelayServer(0);
        relay.Start();
        StandInScreen? screen = null;
        // The factory keeps the host's screen, so the test can paint the expected picture from the
        // same instance.
        HostPipeline.PlatformFactory = (i, log) => screen = new StandInScreen(i, log);
        var hostSettings = new AppSettings();
        hostSettings.SetUnattendedPassword("secret");
        var hostId = LocalIdentity.Load().TaltaVoId == "123456789" ? "987654321" : "123456789";
        var share = new ShareService(0, 30) { HostName = "test host" };
        var host = new RelayClient(new LocalIdentity { TaltaVoId = hostId, DeviceName = "test host", DeviceId = Guid.NewGuid() }, share)
        {
            // Sessions are approved only by the unattended password, since no one is at this host
            // to accept them.
            Approve = offer => Task.FromResult(hostSettings.AcceptsUnattended(offer, hostId)),
        };
        try
        {
            host.Start("127.0.0.1", relay.Port);
            // The host must be registered first; a connect to an ID the relay does not hold is
            // answered "offline".
            await Until(() => host.State == RelayState.Online);

            // The window's own way in: a session tab for the ID, with the password's token.
            var w = Open(relay.Port);
            await w.OpenSessionAsync(hostId, AppSettings.ViewerAuthToken("secret"), null);
            var session = Find<Panel>(w, "ContentHost").Children.OfType<SessionView>().Single();
            var image = Find<Image>(session, "RemoteImage");
            Assert.NotNull(screen);
            var expected = new byte[StandInScreen.ScreenWidth * StandInScreen.ScreenHeight * 4];
            screen.Capture(expected);
            // The top rows hold only the stand-in's fixed gradient; the first frame may come in parts.
            var top = expected.AsSpan(0, StandInScreen.ScreenWidth * 4 * 64).ToArray();
            // The comparison is retried because a frame arriving in parts can leave the top rows
            // unpainted at first.
            await Until(() => image.Source is WriteableBitmap && TopRows(image).SequenceEqual(top));
            // The bitmap takes the host screen's full 1280×720 size, not just the rows compared.
            Assert.Equal(new PixelSize(StandInScreen.ScreenWidth, StandInScreen.ScreenHeight), ((Bitmap)image.Source!).PixelSize);
            // The session is shut down while the host is still up. The finally block then takes
            // down host, share and relay in that order.
            await session.ShutdownAsync();
        }
        finally
        {
            await host.DisposeAsync();
            await share.DisposeAsync();
            relay.Stop();
            // The factory is static, so it is reset for the tests that follow.
            HostPipeline.PlatformFactory = null;
        }
    }

    /// <summary>The first 64 rows of the bitmap the session paints, rows packed as the stand-in's.</summary>
    private static byte[] TopRows(Image image)
    {
        using var fb = ((WriteableBitmap)image.Source!).Lock();
        var rows = new byte[StandInScreen.ScreenWidth * 4 * 64];
        for (int y = 0; y < 64; y++)
            System.Runtime.InteropServices.Marshal.Copy(fb.Address + y * fb.RowBytes, rows, y * StandInScreen.ScreenWidth * 4, StandInScreen.ScreenWidth * 4);
        return rows;
    }

    private static async Task Until(Func<bool> what, int ms = 15000)
    {
        // Polls every 20 ms and throws after 15 s by default. Dispatcher jobs run in between
        // because the test itself holds the UI thread.
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (!what())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException();
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    /// <summary>The Settings window on settings whose relay is a closed port here.</summary>
    private static (SettingsWindow Window, AppSettings Settings) OpenSettings(Action<AppSettings>? setup = null)
    {
        // The same closed-port trick as Open, so the settings window never reaches a relay.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var settings = new AppSettings { RelayHost = "127.0.0.1", RelayPort = ((IPEndPoint)closed.LocalEndpoint).Port };
        closed.Stop();
        setup?.Invoke(settings);
        var w = new SettingsWindow(settings, LocalIdentity.Load());
        w.Show();
        Dispatcher.UIThread.RunJobs();
        return (w, settings);
    }

    /// <summary>
    /// Buttons are found by their localized text. Single throws if none or more than one matches.
    /// </summary>
    private static void Click(Window w, string text) =>
        w.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == L10n.T(text))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public void Settings_changed_and_saved_are_on_disk()
    {
        var (w, _) = OpenSettings();
        Find<CheckBox>(w, "AllowClipboard").IsChecked = false;
        Find<RadioButton>(w, "QualityLossless").IsChecked = true;
        // Index 2 is French, as the "fr" saved below shows.
        Find<ComboBox>(w, "LanguageBox").SelectedIndex = 2;
        Click(w, "Save");
        Assert.True(w.Saved);
        var saved = AppSettings.Load();
        Assert.False(saved.AllowClipboard);
        Assert.Equal(2, saved.Quality);
        Assert.Equal("fr", saved.Language);
    }

    [AvaloniaFact]
    public void Two_step_turns_on_only_with_the_code_for_the_secret_shown()
    {
        var (w, settings) = OpenSettings(s => s.SetUnattendedPassword("a long password"));
        Find<Button>(w, "TwoStepSetup").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(Find<Control>(w, "TwoStepEnroll").IsVisible);
        Assert.NotNull(Find<Avalonia.Controls.Shapes.Path>(w, "TwoStepQr").Data);
        var secret = Find<TextBlock>(w, "TwoStepSecretText").Text!.Replace(" ", "");
        var right = Totp.Code(secret);
        var codeBox = Find<TextBox>(w, "TwoStepCodeBox");

        // Adding 500,000 modulo a million always gives a different six-digit code, e.g. 123456 →
        // 623456 and 700000 → 200000.
        codeBox.Text = ((int.Parse(right) + 500_000) % 1_000_000).ToString("D6");
        Click(w, "TwoStepConfirm");
        // A wrong code leaves the secret unset and shows the wrong-code message.
        Assert.Equal("", settings.UnattendedTotpSecret);
        Assert.Equal(L10n.T("TwoStepWrong"), Find<TextBlock>(w, "TwoStepState").Text);

        // The right code typed with a space, as "123 456", is accepted.
        codeBox.Text = right[..3] + " " + right[3..];
        Click(w, "TwoStepConfirm");
        Assert.Equal(secret, settings.UnattendedTotpSecret);
        // The secret is both held in the settings object and written to disk.
        Assert.Equal(secret, AppSettings.Load().UnattendedTotpSecret);
        Assert.False(Find<Control>(w, "TwoStepEnroll").IsVisible);
    }

    [AvaloniaFact]
    public Task My_devices_shows_only_the_computers_on_the_account() => TestAccount.AsAnnAsync(null, async () =>
    {
        // Ann signs in on a second computer too.
        using var http = new HttpClient();
        (await http.PostAsync($"http://127.0.0.1:{AccountServerPort.Port}/api/v1/auth/login", System.Net.Http.Json.JsonContent.Create(new
        {
            email = "ann@example.test", password = "ann's password", deviceInfo = new { taltaVoId = "444555666", deviceId = Guid.NewGuid(), deviceName = "Ann laptop" },
        }))).EnsureSuccessStatusCode();
        // The device list is fetched again so the laptop just signed in is on it.
        await AccountSession.RefreshDevicesAsync();
        var w = Open();
        var home = Parts(w).Home;
        // A saved location that is not one of the account's computers: shown in the default list,
        // hidden under My devices.
        w.Settings.Locations.Add(new SavedLocation { Id = "111222333", Name = "Not on the account" });
        home.RefreshAll();
        string[] Shown() => Find<WrapPanel>(home, "Tiles").GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToArray();
        Assert.Contains("Not on the account", Shown());
        // The group button is found by its label starting with the localized "MyDevices".
        Find<StackPanel>(home, "GroupBar").Children.OfType<Button>().Single(b => ((string)b.Content!).StartsWith(L10n.T("MyDevices")))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Contains("Ann laptop", Shown());
        Assert.DoesNotContain("Not on the account", Shown());
    });

    [AvaloniaFact]
    public void The_home_log_says_at_start_that_being_controlled_is_not_available_here()
    {
        var w = Open();
        var log = Find<ItemsControl>(Parts(w).Home, "LogList").Items.Cast<string>();
        Assert.Contains(log, l => l.Contains("Being controlled from another computer is not available on this platform yet."));
    }
}
