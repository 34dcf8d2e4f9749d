/*
 * A chat window for one peer. Typed text is trimmed, shown as a right-aligned bubble and passed to
 * the send callback given at construction. Incoming messages arrive through AddIncoming as
 * left-aligned bubbles and also raise the window. Service notes go into the same message stack as
 * small centered lines. An optional talk-back callback, set later by EnableTalkBack, is called
 * with the wanted on/off state and returns whether talk-back is now on; the window keeps that
 * result as its toggle state.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TaltaVo.App.Localization;

namespace TaltaVo.App;

/// <summary>This session's plain chat. The Talk button turns voice talk-back on and off; it appears when EnableTalkBack is called.</summary>
public partial class ChatWindow : Window
{
    private readonly Action<string> _send;
    private Func<bool, System.Threading.Tasks.Task<bool>>? _talkBack;
    /// <summary>
    /// Last state reported by the talk-back callback; it decides whether the next click asks to
    /// start or to stop.
    /// </summary>
    private bool _talking;

    public ChatWindow(string peer, Action<string> send, bool keepOnClose = true)
    {
        InitializeComponent();
        _send = send;
        PeerText.Text = $"Chat · {peer}";
        Title = $"TaltaVo · {peer}";
        Opened += (_, _) => Input.Focus();
        // Only user-initiated closes are cancelled and turned into Hide, so the window and its
        // history can be shown again; a programmatic Close still closes it.
        if (keepOnClose)
            Closing += (_, e) => { if (!e.IsProgrammatic) { e.Cancel = true; Hide(); } };
        // The talk-back button appears when EnableTalkBack is called (localized there).
    }

    /// <summary>Shows the Talk button with its handler.</summary>
    public void EnableTalkBack(Func<bool, System.Threading.Tasks.Task<bool>> talkBack)
    {
        _talkBack = talkBack;
        TalkButton.IsVisible = true;
    }

    private async void Talk_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_talkBack == null) return;
        try
        {
            // Disabled during the await so a second click can't send another request before the
            // first one answers.
            TalkButton.IsEnabled = false;
            var starting = !_talking;
            var talking = await _talkBack(starting);
            TalkButton.IsEnabled = true;
            // A failed start leaves _talking false and the label unchanged, so the next click
            // tries to start again.
            if (starting && !talking) { AddNote(L10n.T("MicUnavailable")); return; }
            _talking = talking;
            TalkButton.Content = L10n.T(talking ? "TalkBackOn" : "TalkBack");
            TalkButton.Classes.Set("primary", talking);
            AddNote(L10n.T(talking ? "TalkStarted" : "TalkStopped"));
        }
        catch (Exception ex)
        {
            // Async void handler: an exception must not escape.
            TaltaVo.Services.Safe.Report(ex, "chat: talk button");
            // The button was disabled before the await, and re-enabling it here keeps it usable
            // after an exception.
            try { TalkButton.IsEnabled = true; } catch { /* best-effort */ }
        }
    }

    /// <summary>A service note in this window's stream (not shown as an incoming message).</summary>
    public void AddNote(string text)
    {
        Messages.Children.Add(new TextBlock
        {
            Text = text, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.Parse("#8CA0BF")),
            Margin = new Thickness(0, 2)
        });
    }

    /// <summary>An incoming message. If the window is hidden or minimized it is shown and brought to the front: a chat message must not go unseen.</summary>
    public void AddIncoming(string who, string text)
    {
        Add(text, false, who);
        BringToFront();
    }

    public void BringToFront()
    {
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        // Topmost pulls the window above others, and the two-second timer clears it again so the
        // window doesn't stay pinned.
        Topmost = true;
        Activate();
        DispatcherTimer.RunOnce(() => Topmost = false, TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// The me flag picks the alignment, the colour and which bottom corner is sharpened. The sender
    /// line is added only for others' messages that have a name. Each bubble is stamped with local
    /// HH:mm time, and the view scrolls to the newest.
    /// </summary>
    private void Add(string text, bool me, string? who = null)
    {
        var bubble = new Border
        {
            Background = new SolidColorBrush(Color.Parse(me ? "#2B6FD1" : "#141F33")),
            CornerRadius = new CornerRadius(12, 12, me ? 4 : 12, me ? 12 : 4),
            Padding = new Thickness(11, 8), MaxWidth = 290,
            HorizontalAlignment = me ? HorizontalAlignment.Right : HorizontalAlignment.Left
        };
        var col = new StackPanel { Spacing = 3 };
        if (!me && who != null)
            col.Children.Add(new TextBlock { Text = who, FontSize = 10.5, Foreground = new SolidColorBrush(Color.Parse("#9DB3D1")), FontWeight = FontWeight.SemiBold });
        col.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13 });
        col.Children.Add(new TextBlock { Text = DateTime.Now.ToString("HH:mm"), FontSize = 10, Foreground = new SolidColorBrush(Color.Parse("#8CEEF3FB")) });
        bubble.Child = col;
        Messages.Children.Add(bubble);
        Scroll.ScrollToEnd();
    }

    private void Send_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Send();
    private void Input_KeyDown(object? sender, KeyEventArgs e)
    {
        // Enter sends and is marked handled; Shift+Enter is left to the text box.
        if (e.Key == Key.Return && !e.KeyModifiers.HasFlag(KeyModifiers.Shift)) { Send(); e.Handled = true; }
    }

    private void Send()
    {
        // Whitespace-only input is ignored. The box is cleared and the echo is shown before the
        // callback runs.
        var t = (Input.Text ?? "").Trim();
        if (t.Length == 0) return;
        Input.Text = "";
        Add(t, true);
        _send(t);
    }
}
