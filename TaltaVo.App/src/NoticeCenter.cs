using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TaltaVo.Services;

namespace TaltaVo.App;

/// <summary>
/// Shows the Notices feed in the window: a toast for each new notice that is not quiet, the count
/// on the bell's badge, and the bell's list of what is current. Action buttons run through the
/// window; closing a notice in the list dismisses it.
/// </summary>
public sealed class NoticeCenter
{
    private readonly Button _bell;
    private readonly Border _badge;
    private readonly TextBlock _count;
    private readonly Action<NoticeAction> _run;
    private readonly StackPanel _toasts = new() { Spacing = 8, Width = 360, Margin = new Thickness(0, 0, 18, 18), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom };
    private readonly StackPanel _items = new() { Spacing = 8 };
    private readonly Border _list;

    /// <summary>Gives the keyboard back (to the session in front) once a notice is dealt with.</summary>
    public Action? Refocus { get; set; }

    public NoticeCenter(Panel layer, Button bell, Border badge, TextBlock count, Action<NoticeAction> run)
    {
        _bell = bell; _badge = badge; _count = count; _run = run;
        _list = new Border
        {
            IsVisible = false, Width = 380, Margin = new Thickness(0, 48, 16, 0), Padding = new Thickness(10),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Background = new SolidColorBrush(Color.Parse("#0A1120")), CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Color.Parse("#1A2F4D")),
            Child = new ScrollViewer { MaxHeight = 480, Content = _items },
        };
        layer.Children.Add(_toasts);
        layer.Children.Add(_list);
        bell.Click += (_, _) => { _list.IsVisible = !_list.IsVisible; Render(); };
        // The feed may be posted to from any thread.
        Notices.Changed += n => Dispatcher.UIThread.Post(() => Safe.Invoke(() => OnChanged(n), "notices"));
        Render();
    }

    /// <summary>A press anywhere outside the open list (and the bell) closes it.</summary>
    public void PointerPressedAnywhere(PointerPressedEventArgs e)
    {
        if (!_list.IsVisible || e.Source is not Visual v) return;
        if (v == _list || _list.IsVisualAncestorOf(v) || v == _bell || _bell.IsVisualAncestorOf(v)) return;
        _list.IsVisible = false;
        Refocus?.Invoke();
    }

    private void OnChanged(Notice? posted)
    {
        Render();
        if (posted is null || posted.Quiet) return;
        // One toast per key: a newer notice with the same key takes the place of the shown one.
        foreach (var old in _toasts.Children.Where(c => posted.Key.Length > 0 && c.Tag is Notice n && n.Key == posted.Key).ToList())
            _toasts.Children.Remove(old);
        var toast = Card(posted, inList: false);
        _toasts.Children.Add(toast);
        while (_toasts.Children.Count > 3) _toasts.Children.RemoveAt(0);
        if (!posted.Sticky)
            DispatcherTimer.RunOnce(() => _toasts.Children.Remove(toast), TimeSpan.FromSeconds(8));
    }

    /// <summary>The badge count and, while open, the list.</summary>
    private void Render()
    {
        var current = Notices.Current;
        _badge.IsVisible = current.Count > 0;
        _count.Text = current.Count > 9 ? "9+" : current.Count.ToString();
        _items.Children.Clear();
        if (!_list.IsVisible) return;
        foreach (var n in current.Reverse())
            _items.Children.Add(Card(n, inList: true));
        if (current.Count == 0)
            _items.Children.Add(new TextBlock { Text = Localization.L10n.T("NoNotices"), Foreground = Brush("#5E7290"), Margin = new Thickness(6) });
    }

    private Border Card(Notice n, bool inList)
    {
        var accent = n.Kind switch
        {
            NoticeKind.Success => "#2EE59D", NoticeKind.Warning or NoticeKind.Attention => "#FFB224",
            NoticeKind.Error => "#FF5F7A", _ => "#19D3FF",
        };
        var close = new Button { Content = "×", Classes = { "tabclose" }, VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumn(close, 1);
        var text = new StackPanel { Spacing = 4 };
        text.Children.Add(new TextBlock { Text = n.Title, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = Brush("#EEF3FB") });
        if (n.Body.Length > 0)
            text.Children.Add(new TextBlock { Text = n.Body, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Brush("#9DB3D1") });
        var card = new Border
        {
            Tag = n, Padding = new Thickness(12, 10), CornerRadius = new CornerRadius(10),
            Background = Brush("#0E1626"), BorderBrush = Brush(accent), BorderThickness = new Thickness(3, 0, 0, 0),
            Child = new StackPanel { Spacing = 8, Children = { new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { text, close } } } },
        };
        if (n.Actions.Count > 0)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            foreach (var a in n.Actions)
            {
                var b = new Button { Content = a.Label, Classes = { "primary" }, FontSize = 12 };
                b.Click += (_, _) =>
                {
                    // An action taken settles the notice.
                    Close(card, n, inList: true);
                    _list.IsVisible = false;
                    _run(a);
                };
                row.Children.Add(b);
            }
            ((StackPanel)card.Child!).Children.Add(row);
        }
        // A toast closed only leaves the screen; closing it in the list dismisses the notice.
        close.Click += (_, _) => Close(card, n, inList);
        return card;
    }

    private void Close(Border card, Notice n, bool inList)
    {
        _toasts.Children.Remove(card);
        if (inList) Notices.Dismiss(n);
        Refocus?.Invoke();
    }

    private static IBrush Brush(string hex) => new SolidColorBrush(Color.Parse(hex));
}
