/*
 * Hides the files window instead of closing it while the session is open, and sends invite
 * requests over the session client.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TaltaVo.Core.Protocol;
using TaltaVo.Services;

namespace TaltaVo.App.Views;

public partial class SessionView : UserControl
{
    private void OnFilesWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        if (!_closed)
        {
            // Cancelling keeps the window for reuse; once _closed is set, the close goes through.
            e.Cancel = true;
            _filesWindow!.Hide();
            // Clears the button's "on" style so it no longer shows the window as open.
            FilesButton.Classes.Set("on", false);
            RemoteImage.Focus();
        }
    }

    private void OnInvite(object? _, RoutedEventArgs __) => _client!.SendSession(new SessionMessage { T = "inviteReq" });
}
