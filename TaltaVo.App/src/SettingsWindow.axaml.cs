using Avalonia.Controls;
using Avalonia.Interactivity;
using TaltaVo.Services;

namespace TaltaVo.App;

/// <summary>The preferences window. On Windows it also surfaces the optional
/// (admin) host service together with the relay and network settings.</summary>
public partial class SettingsWindow : Window
{
    private readonly AppSettings _settings;
    private readonly LocalIdentity _identity;
    private readonly string _relayExe;
    private readonly System.Collections.ObjectModel.ObservableCollection<string> _trusted;
    private bool _idChanged;
    private string? _pendingTotp;

    public bool Saved { get; private set; }
    /// <summary>Indexes of the navigation pages.</summary>
    public const int SecurityPage = 1, AccountPage = 4, AboutPage = 5;

    /// <summary>True when saving changed something that only applies once the app restarts,
    /// so the caller can offer exactly that.</summary>
    public bool NeedsRestart { get; private set; }

    /// <summary>The host; setting it refreshes the service state.</summary>
    public HostController? Host
    {
        get => _host;
        // Every assignment refreshes the service state, including assigning null, and Safe.Invoke
        // keeps an exception there out of the setter.
        set { _host = value; Safe.Invoke(RefreshHostServiceState, "settings: service version"); }
    }
    private HostController? _host;

    private bool _creating, _busy;

    public SettingsWindow(AppSettings settings, LocalIdentity identity)
    {
        InitializeComponent();
        _settings = settings;
        _identity = identity;

        DeviceNameBox.Text = identity.DeviceName;
        MyIdText.Text = LocalIdentity.Formatted(identity.TaltaVoId);
        StartWithWindows.IsChecked = settings.StartWithWindows;
        MinimizeToTray.IsChecked = settings.MinimizeToTray;
        // Any language other than "en" or "fr", including an empty value, selects the first entry.
        LanguageBox.SelectedIndex = settings.Language switch { "en" => 1, "fr" => 2, _ => 0 };
        AllowInput.IsChecked = settings.AllowInput;
        AllowClipboard.IsChecked = settings.AllowClipboard;
        AllowSound.IsChecked = settings.ShareSound;
        UseH265Box.IsChecked = settings.UseH265;
        SmartResBox.IsChecked = settings.SmartResolution;
        GpuVideoBox.IsChecked = settings.GpuVideo;
        UseHwBox.IsChecked = settings.UseHardwareEncoder;
        // H.265 can only be chosen while the hardware encoder is on, so it starts disabled
        // whenever that setting is off.
        UseH265Box.IsEnabled = settings.UseHardwareEncoder;
        PlaySoundBox.IsChecked = settings.PlaySound;
        AllowFiles.IsChecked = settings.AllowFileTransfer;
        AllowRestart.IsChecked = settings.AllowRestart;
        AllowBlockInput.IsChecked = settings.AllowBlockInput;
        AllowPrivacy.IsChecked = settings.AllowPrivacy;
        AllowPrivacy.IsVisible = OperatingSystem.IsWindows();
        // macOS host agent: keeps the same Security fields, with its own titles.
        if (OperatingSystem.IsMacOS())
        {
            SvcTitle.Text = Localization.L10n.T("MacAgentTitle");
            SvcHint.Text = Localization.L10n.T("MacAgentHint");
            StartWithWindows.Content = Localization.L10n.T("StartAtLogin");
        }
        DownloadDirBox.Text = settings.DownloadDir;
        RecordOutgoing.IsChecked = settings.RecordOutgoing;
        AskSessionNotes.IsChecked = settings.AskSessionNotes;
        AskBeforeControl.IsChecked = settings.AskBeforeControl;
        PasswordState.Text = Localization.L10n.T(settings.HasUnattendedPassword ? "PasswordSet" : "NoPassword");
        RefreshTwoStep();
        _trusted = new System.Collections.ObjectModel.ObservableCollection<string>(
            settings.TrustedIds.Select(LocalIdentity.Formatted));
        TrustedList.ItemsSource = _trusted;
        NoTrustedText.IsVisible = _trusted.Count == 0;
        LanListener.IsChecked = settings.LanListener;
        QuicDirectBox.IsChecked = settings.QuicDirect;
        LanPortBox.Text = settings.LanPort.ToString();

        // Show the relay server panel only when a relay executable is bundled
        // or the service reports a state.
        _relayExe = FindRelayExe();
        // RelayServiceState() is compared with its default value, so any reported state other than the
        // default keeps the panel visible even when no relay executable was found.
        var showServer = _relayExe.Length > 0 || RelayServiceState() != default;
        ServerPanel.IsVisible = showServer;
        RefreshHostServiceState();
        if (showServer) RefreshRelayServiceState();
        RefreshFingerprint();
        Safe.Run(ProbeRelayAsync, "settings: relay probe");

        ViewFit.IsChecked = settings.DefaultFit;
        ViewOriginal.IsChecked = !settings.DefaultFit;
        // A Quality value outside 0 to 2 leaves all three quality options unchecked.
        QualityHybrid.IsChecked = settings.Quality == 0;
        QualityVideo.IsChecked = settings.Quality == 1;
        QualityLossless.IsChecked = settings.Quality == 2;

        var displays = Capture.ScreenCaptureFactory.ListDisplays();
        foreach (var d in displays)
            DisplayBox.Items.Add(d.ToString());
        // Keeps at least one entry when no display is listed, so the index clamp below always
        // lands on an item.
        if (displays.Count == 0) DisplayBox.Items.Add("Display 1");
        // The upper bound is at least 0 and the list always has an entry, so a stale or negative
        // saved index still selects a valid item.
        DisplayBox.SelectedIndex = Math.Clamp(
            settings.DisplayIndex, 0, Math.Max(0, DisplayBox.Items.Count - 1));

        AllowAccountDevices.IsChecked = settings.AllowAccountDevices;
        RefreshAccount();
        AccountSession.Changed += OnAccountChanged;
        // Unsubscribes on close; AccountSession is static, so without this the closed window would
        // stay referenced and keep receiving updates.
        Closed += (_, _) => AccountSession.Changed -= OnAccountChanged;
        // Fired without awaiting; fetching a token is relied on to update the plan, and the result
        // comes back through OnAccountChanged.
        if (AccountSession.SignedIn) Safe.Fire(AccountSession.AccessTokenAsync(), "settings: plan refresh");

        VersionText.Text = AppVersion.Informational;
        AboutIdText.Text = LocalIdentity.Formatted(identity.TaltaVoId);
    }

    /// <summary>
    /// Account changes can be raised off the UI thread, so the refresh is posted to the dispatcher
    /// before it touches controls.
    /// </summary>
    private void OnAccountChanged() =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() => Safe.Invoke(RefreshAccount, "settings: account changed"));

    private void RefreshAccount()
    {
        var acct = AccountSession.Account;
        AccountSignedOut.IsVisible = acct == null;
        AccountSignedIn.IsVisible = acct != null;
        if (acct == null) return;
        var name = acct.Name.Length > 0 ? acct.Name : acct.Email;
        AccInitials.Text = string.Concat(name.Split(' ', '@', '.')
            .Where(w => w.Length > 0).Take(2).Select(w => char.ToUpperInvariant(w[0])));
        AccNameText.Text = name;
        AccEmailText.Text = acct.Email;
        AccPlanText.Text = acct.PlanLabel.Length > 0 ? acct.PlanLabel : "Personal";
        AccTeamText.Text = acct.Team.Length > 0 ? acct.Team : "—";
        AccDevicesText.Text = $"{acct.Devices} / {acct.MaxDevices}";
        AccSessionsText.Text = acct.MaxSessions.ToString();
        AccNotListed.IsVisible = !acct.Listed;
        AccUpgradeButton.Content = Localization.L10n.T(
            acct.Plan is "personal" or "" ? "Upgrade" : "ManagePlan");
    }

    private void ShowAccountError(string? text)
    {
        AccError.Text = text ?? "";
        AccError.IsVisible = !string.IsNullOrEmpty(text);
    }

    /// <summary>Signs in, or creates the account in create mode; every outcome, a missing
    /// two-step code included, is shown inline.</summary>
    private async void AccSignIn_Click(object? sender, RoutedEventArgs e) => await SignInAsync();

    /// <summary>Enter in the e-mail, password or code box signs in like the button.</summary>
    private async void AccBox_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key != Avalonia.Input.Key.Enter) return;
        e.Handled = true;
        await SignInAsync();
    }
}
