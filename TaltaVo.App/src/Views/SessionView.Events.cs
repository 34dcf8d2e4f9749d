using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using SkiaSharp;
using System;
using System.Text.Json;
using TaltaVo.App.Controls;
using TaltaVo.App.Localization;
using TaltaVo.Services;
using P = TaltaVo.Core.Protocol;

namespace TaltaVo.App.Views;

/// <summary>
/// A connected remote session, shown as a TeamViewer-style page: a toolbar you can show and
/// hide, the remote screen filling the rest. Per-session chat and file transfer live here.
/// </summary>
public partial class SessionView : UserControl
{
    // Draw mode pen colors.
    private static readonly string[] PenColors = { "#FF3B5C", "#FFB224", "#2EE59D", "#3FD4FF" };

    /// <summary>Turns CPU painting of the video surface off.</summary>
    private void DisableCpuPaint()
    {
        // Only the CPU path is switched off; when no YUV surface exists yet there is nothing to
        // change, so the call is a no-op.
        if (_yuv != null) _yuv.CpuPaint = false;
    }

    /// <summary>
    /// All three periodic jobs share one guarded call, so an exception in one skips the rest of
    /// that tick instead of escaping the timer.
    /// </summary>
    private void Tick(object? sender, EventArgs e) => Safe.Invoke(() => { RefreshStats(); ExpirePointers(); MaybeSaveThumbnail(); }, "session stats timer");

    /// <summary>Hides the toolbar once the mouse has left it and it isn't pinned.</summary>
    private void HideTimer_Tick(object? sender, EventArgs e) => Safe.Invoke(() =>
    {
        // An open flyout counts as in use even when the pointer has moved onto its popup.
        if (!_toolbarPinned && !Toolbar.IsPointerOver && !AnyFlyoutOpen) Toolbar.IsVisible = false;
    }, "toolbar timer");

    /// <summary>Pressing the handle shows the toolbar.</summary>
    private void Toolbar_Pin(object? sender, PointerPressedEventArgs e)
    {
        ShowToolbar();
        // Marked handled so the press on the handle is not also routed on as remote input.
        e.Handled = true;
    }

    /// <summary>The handle is visible exactly while the toolbar is hidden.</summary>
    private void Toolbar_Visibility(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Every property change on the toolbar arrives here; only IsVisible matters, which keeps
        // the handle and toolbar mutually exclusive.
        if (e.Property == Visual.IsVisibleProperty)
            ToolbarHandle.IsVisible = !Toolbar.IsVisible;
    }

    private void Toolbar_Pointer(object? sender, PointerEventArgs e) => ShowToolbar();

    private void Screen_PointerEntered(object? sender, PointerEventArgs e)
    {
        _pointerInside = true;
        UpdateCursorVisuals();
    }

    private void Screen_PointerExited(object? sender, PointerEventArgs e)
    {
        _pointerInside = false;
        UpdateCursorVisuals();
        // Leaving the screen also withdraws this user's pointer from the team overlay, not just
        // the local cursor visuals.
        HidePointerForTeam();
    }

    /// <summary>Called when the window resizes: re-apply the view mode.</summary>
    private void Window_Resized(object? sender, EventArgs e) => ApplyViewMode();

    /// <summary>
    /// The app's own window was deactivated — release anything still marked held so no key
    /// stays stuck remotely.
    /// </summary>
    private void Window_Deactivated(object? sender, EventArgs e)
    {
        // After close the session is gone, so nothing is sent; otherwise held keys or buttons are
        // released remotely.
        if (!_closed) ReleaseAllInput();
    }

    /// <summary>
    /// Keyboard left this view while keys no longer go to the remote side — release anything still held.
    /// </summary>
    private void ScreenArea_LostFocus(object? sender, RoutedEventArgs e)
    {
        // While keys still go remote, focus loss is expected and releasing would break held
        // modifiers.
        if (!_closed && !KeysGoRemote) ReleaseAllInput();
    }
}
