using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TaltaVo.App.Controls;
using TaltaVo.Services;

namespace TaltaVo.App.Views;

/// <summary>
/// Covers the session's screen while it connects: both ends, the four steps with the current one
/// lit, and on failure the reason with Retry and Cancel.
/// </summary>
public sealed class ConnectingCard : Border
{
    /// <summary>
    /// Step colours: Done for steps already passed, Now for the current one, Later for those not
    /// reached yet.
    /// </summary>
    private static readonly IBrush Done = new SolidColorBrush(Color.Parse("#2EE59D"));
    private static readonly IBrush Now = new SolidColorBrush(Color.Parse("#19D3FF"));
    private static readonly IBrush Later = new SolidColorBrush(Color.Parse("#5E7290"));

    private readonly Func<string, string> _t;
    private readonly ConstellationControl _sphere = new() { Width = 120, Height = 120, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock _title = new() { FontSize = 17, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock _sub = new() { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Foreground = new SolidColorBrush(Color.Parse("#9DB3D1")) };
    private readonly TextBlock[] _steps;
    private readonly Button _retry;

    public event Action? CancelRequested;
    public event Action? RetryRequested;

    public ConnectingCard(string myId, string peerName, string peerId, Func<string, string> localize)
    {
        _t = localize;
        Background = new SolidColorBrush(Color.Parse("#F004060B"));
        // The order of these keys sets the step indexes that SetStage lights: 0 network, 1
        // approval, 2 encryption, 3 picture.
        _steps = new[] { "ConnStepNetwork", "ConnStepApproval", "ConnStepEncryption", "ConnStepPicture" }
            .Select(k => new TextBlock { Text = _t(k), FontSize = 11.5, FontWeight = FontWeight.SemiBold }).ToArray();
        _retry = new Button { Content = _t("Retry"), Classes = { "primary" }, IsVisible = false };
        var cancel = new Button { Content = _t("Cancel"), Classes = { "ghost" } };
        _retry.Click += (_, _) => RetryRequested?.Invoke();
        cancel.Click += (_, _) => CancelRequested?.Invoke();
        // The peer id follows the name only when it differs from it, so a peer known only by its
        // id is not shown twice.
        var ends = new TextBlock
        {
            Text = $"{_t("ConnThisPc")} {myId}  →  {peerName}{(peerId == peerName ? "" : " " + peerId)}".Trim(), Classes = { "mono" },
            FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Later,
        };
        var steps = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18, HorizontalAlignment = HorizontalAlignment.Center };
        foreach (var s in _steps) steps.Children.Add(s);
        Child = new Border
        {
            Width = 440, Padding = new Thickness(26, 22), CornerRadius = new CornerRadius(16),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Color.Parse("#0E1626")), BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.Parse("#16233A")),
            Child = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    _sphere, _title, _sub, ends, steps,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, Children = { _retry, cancel } },
                },
            },
        };
        // A new card is visible at once, on the first step.
        SetStage(ConnectStage.Opening);
    }

    /// <summary>Shows the card at <paramref name="stage"/>. Opening covers reaching the network and
    /// the other side's approval, which the connection does not tell apart.</summary>
    public void SetStage(ConnectStage stage)
    {
        // Clears any failure state, so calling this after SetFailed puts the card back into
        // progress with Retry hidden.
        IsVisible = true;
        _sphere.Warning = false;
        _sphere.IsActive = true;
        _retry.IsVisible = false;
        // Opening lights step 0 only, and approval stays unlit because it is never reported on its
        // own. Securing at 2 marks network and approval done, so at = 2 gives Done, Done, Now,
        // Later. Every other stage lights the last step.
        int at = stage switch { ConnectStage.Opening => 0, ConnectStage.Securing => 2, _ => 3 };
        (_title.Text, _sub.Text) = stage switch
        {
            ConnectStage.Opening => (_t("ConnNetwork"), _t("ConnNetworkSub")),
            ConnectStage.Securing => (_t("ConnSecuring"), _t("ConnSecuringSub")),
            _ => (_t("ConnPicture"), _t("ConnPictureSub")),
        };
        for (int i = 0; i < _steps.Length; i++)
            _steps[i].Foreground = i < at ? Done : i == at ? Now : Later;
    }

    /// <summary>Shows why the connection failed, with Retry.</summary>
    public void SetFailed(string message)
    {
        // Step colours are left as they were, so the row still shows how far the connection got.
        IsVisible = true;
        _sphere.Warning = true;
        _sphere.IsActive = false;
        _title.Text = _t("ConnFailed");
        _sub.Text = message;
        _retry.IsVisible = true;
    }
}
