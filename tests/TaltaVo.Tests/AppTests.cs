using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.LogicalTree;
using TaltaVo.App;
using TaltaVo.App.Localization;
using TaltaVo.App.Views;
using TaltaVo.Core.Security;
using TaltaVo.Services;

[assembly: AvaloniaTestApplication(typeof(TaltaVo.Tests.AppTestBuilder))]

namespace TaltaVo.Tests;

public static class AppTestBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>The main window as the program opens it, on settings of its own whose relay is a
/// port on this machine that nothing answers.</summary>
[Collection("data dir")]
public class AppTests
{
    private static MainWindow Open()
    {
        HostController.Standalone = true;
        PortMapper.Enabled = false;
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var window = new MainWindow(new AppSettings { RelayHost = "127.0.0.1", RelayPort = port });
        window.Show();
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
        Assert.Single(tabs.Children);
        var id = Find<TextBlock>(home, "IdText").Text!;
        Assert.Matches(new Regex(@"^\d{3} \d{3} \d{3}$"), id);
        Assert.Equal(LocalIdentity.Formatted(LocalIdentity.Load().TaltaVoId), id);
    }

    [AvaloniaFact]
    public void Typing_an_id_and_connect_opens_a_session_tab()
    {
        var w = Open();
        var (home, idBox, tabs) = Parts(w);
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
        Assert.Contains("error", idBox.Classes);
        Assert.Single(tabs.Children);
    }

    /// <summary>The Settings window on settings whose relay is a closed port here.</summary>
    private static (SettingsWindow Window, AppSettings Settings) OpenSettings(Action<AppSettings>? setup = null)
    {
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

    private static void Click(Window w, string text) =>
        w.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == L10n.T(text))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public void Settings_changed_and_saved_are_on_disk()
    {
        var (w, _) = OpenSettings();
        Find<CheckBox>(w, "AllowClipboard").IsChecked = false;
        Find<RadioButton>(w, "QualityLossless").IsChecked = true;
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

        codeBox.Text = ((int.Parse(right) + 500_000) % 1_000_000).ToString("D6");
        Click(w, "TwoStepConfirm");
        Assert.Equal("", settings.UnattendedTotpSecret);
        Assert.Equal(L10n.T("TwoStepWrong"), Find<TextBlock>(w, "TwoStepState").Text);

        codeBox.Text = right[..3] + " " + right[3..];
        Click(w, "TwoStepConfirm");
        Assert.Equal(secret, settings.UnattendedTotpSecret);
        Assert.Equal(secret, AppSettings.Load().UnattendedTotpSecret);
        Assert.False(Find<Control>(w, "TwoStepEnroll").IsVisible);
    }
}
