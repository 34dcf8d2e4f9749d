using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using TaltaVo.App.Localization;
using TaltaVo.Services;

namespace TaltaVo.App.Views;

public partial class SessionView : UserControl
{
    /// <summary>
    /// Moves the session onto a freshly established direct connection: the new
    /// client takes over, the previous (relayed) one is closed, and recording
    /// carries on. If the session has already been closed, the new connection
    /// is discarded instead.
    /// </summary>
    private async Task SwitchToDirectAsync(ViewerClient candidate, string kind, string where)
    {
        // If the session closed while the direct connection was being set up, the candidate is
        // disposed here so it is not left open with nothing using it.
        if (_closed)
        {
            await candidate.DisposeAsync();
            return;
        }
        // The client is swapped before the old one is stopped and disposed.
        var previous = _client;
        _client = candidate;
        candidate.TakeRelaySession(previous);
        var dec = candidate.Decoder;
        if (dec != null)
        {
            OnConnected(dec);
            Dispatcher.UIThread.Post(() => ApplyDecoder(dec), DispatcherPriority.Background);
        }
        if (previous.IsRecording)
        {
            try { previous.StopRecording(); }
            catch { /* the old connection is going away anyway */ }
        }
        await previous.DisposeAsync();
        FileLog.Write($"Session {_name}: switched to a direct connection ({kind}, {where}) — the relay is no longer in the path");
        _shell.Home.AddLog($"{_name}: {L10n.T("DirectNow")} ({kind})");
        ShowBanner(L10n.T("DirectNow"), "#2EE59D", null);
        if (_active)
            RemoteImage.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        // Recording runs on a client, so stopping the old one and disposing it ends that
        // recording; this restarts it on the new client when the session must still record.
        if (MustRecord && !_client.IsRecording)
            StartRecording();
    }

    /// <summary>
    /// async void cannot surface exceptions to a caller, so failures go through Safe.Guard.
    /// </summary>
    private async void TypeClipboard()
    {
        await Safe.Guard(TypeClipboardText, "type clipboard");
    }
}
