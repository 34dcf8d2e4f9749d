/*
 * Sends mouse moves and clipboard queries to the remote side, each wrapped in Safe.Invoke with a
 * label.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Threading;
using SkiaSharp;
using System;
using TaltaVo.App.Localization;
using TaltaVo.Core.Protocol;
using TaltaVo.Services;

namespace TaltaVo.App.Views;

public partial class SessionView
{
    /// <summary>Sends the last pointer position as a remote mouse move.</summary>
    private void SendMove()
    {
        Safe.Invoke(SendMoveNow, "mouse move");
    }

    private void SendMoveNow()
    {
        // The pending-move flag is cleared and the send time recorded even when nothing is sent,
        // and a negative _lastX skips the send.
        _moveScheduled = false;
        _lastMoveTicks = Environment.TickCount64;
        if (_lastX >= 0)
        {
            var move = InputMessage.Move(_lastX, _lastY);
            _client.SendInput(ref move);
        }
    }

    /// <summary>Ask the remote side for its clipboard.</summary>
    private void RefreshClipboardCopy()
    {
        Safe.Invoke(() =>
        {
            // The query goes out only while connected, so it does nothing otherwise.
            if (_connected) _client.SendSession(new SessionMessage { T = "clipQuery" });
        }, "clipboard query");
    }
}
