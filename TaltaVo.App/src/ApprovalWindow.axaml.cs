using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TaltaVo.App.Localization;

namespace TaltaVo.App;

/// <summary>Modal prompt to approve or refuse an incoming connection, with a live countdown and a "control / files" policy shown up front.</summary>
public partial class ApprovalWindow : Window
{
    private readonly TaskCompletionSource<bool> _result = new();
    private readonly DispatcherTimer _timer;
    private int _seconds = 30;

    public Task<bool> Result => _result.Task;
    public bool AlwaysAllow => AlwaysAllowBox.IsChecked == true;
    /// <summary>
    /// A null (indeterminate) checkbox still counts as granted; only an explicit uncheck withholds
    /// control or files.
    /// </summary>
    public bool AllowControl => ControlBox.IsChecked != false;
    public bool AllowFiles => FilesBox.IsChecked != false;

    public ApprovalWindow(TaltaVo.Services.SessionOffer offer)
    {
        InitializeComponent();
        Headline.Text = string.Format(L10n.T("WantsControl"), offer.FromName);
        FromText.Text = $"{offer.FromName} · {TaltaVo.Services.LocalIdentity.Formatted(offer.FromId)}";
        ViaText.Text = $"relay {offer.ViaRelay}";
        if (QuickSupport.IsActive || offer.IsBrowser)
        {
            // One-shot support sessions never get the persistent "always accept" option.
            AlwaysAllowBox.IsChecked = false;
            AlwaysAllowBox.IsVisible = false;
        }
        if (offer.IsBrowser)
        {
            // No real TaltaVo ID on the other end, just the rendezvous host it opened.
            FromText.Text = $"{offer.FromName} · taltavo.com";
        }

        _timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, (_, _) => TaltaVo.Services.Safe.Invoke(() =>
        {
            // Decrements before display, so the first tick shows 0:29 and the thirtieth tick
            // refuses at 0:00.
            _seconds--;
            Countdown.Text = $"0:{_seconds:00}";
            if (_seconds <= 0) Finish(false);
        }, "approval countdown"));
        _timer.Start();
        // Closing by the title bar or any other path resolves the result as refused, so an
        // awaiting caller never hangs; TrySetResult keeps an earlier Allow or Deny intact.
        Closed += (_, _) => { _timer.Stop(); _result.TrySetResult(false); };
    }

    private void Allow_Click(object? sender, RoutedEventArgs e) => Finish(true);
    private void Deny_Click(object? sender, RoutedEventArgs e) => Finish(false);

    private void Finish(bool accept)
    {
        _timer.Stop();
        // TrySetResult rather than SetResult, because Close raises Closed, which tries to set the
        // result again.
        _result.TrySetResult(accept);
        Close();
    }
}
