using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TaltaVo.App.Localization;
using TaltaVo.Services;

namespace TaltaVo.App.Views;

public partial class FilesView : UserControl
{
    public void OnTransferChanged(TransferItem t)
    {
        // A card is built once per transfer id and then reused on every later update; new cards go
        // to the top of the queue.
        if (!_cards.TryGetValue(t.Id, out var card))
        { card = BuildCard(t); _cards[t.Id] = card; Queue.Children.Insert(0, card); }
        UpdateCard(card, t);
        QueueEmpty.IsVisible = _cards.Count == 0;
        // The totals are recounted from the client's full list on every change, not from the
        // cards, so removing a card does not change them.
        var all = _client?.Files.Items.ToList() ?? new System.Collections.Generic.List<TransferItem>();
        int active = all.Count(i => i.State == TransferState.Running);
        int queued = all.Count(i => i.State == TransferState.Queued);
        int done = all.Count(i => i.State == TransferState.Done);
        double speed = all.Where(i => i.State == TransferState.Running).Sum(i => i.BytesPerSecond);
        // Bytes per second times 8 over 1,000,000 gives megabits: 2,500,000 B/s shows as "20.0
        // Mb/s". The speed part is left out when nothing is moving.
        QueueSummary.Text = $"{active} {L10n.T("Active")} · {queued} {L10n.T("Queued")} · {done} {L10n.T("DoneLower")}{(speed > 0 ? $" · {speed * 8 / 1_000_000:0.0} Mb/s" : "")}";
        if (t.State == TransferState.Done)
        { if (!t.Outgoing) _local.Reload(); else _remote.Reload(); }
    }

    void RebuildQueue()
    {
        // Only the transfer cards are removed, so the other children of Queue, such as the
        // empty-state element, stay in place.
        foreach (var c in _cards.Values) Queue.Children.Remove(c);
        _cards.Clear(); QueueEmpty.IsVisible = true; QueueSummary.Text = "";
        if (_client != null)
            foreach (var t in Enumerable.Reverse(_client.Files.Items)) OnTransferChanged(t);
    }

    Border BuildCard(TransferItem t)
    {
        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,10,*,8,Auto") };
        var arrow = new TextBlock { Text = t.Outgoing ? "↑" : "↓", FontSize = 15, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 0, 0), Foreground = new SolidColorBrush(Color.Parse(t.Outgoing ? "#19D3FF" : "#2EE59D")) };
        var meta = new StackPanel { Spacing = 4 };
        Grid.SetColumn(meta, 2);
        meta.Children.Add(new TextBlock { FontSize = 12.5, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        meta.Children.Add(new TextBlock { FontSize = 11, Foreground = (IBrush)this.FindResource("DimBrush")!, TextTrimming = TextTrimming.CharacterEllipsis });
        var progress = new TextBlock { FontSize = 11.5, Foreground = (IBrush)this.FindResource("MuteBrush")!, TextTrimming = TextTrimming.CharacterEllipsis };
        meta.Children.Add(progress);
        var track = new Grid { Height = 16, IsVisible = false };
        var trackBar = new Border { CornerRadius = new CornerRadius(8), Background = new SolidColorBrush(Color.Parse("#1C2B44")), ClipToBounds = true };
        var fill = new Border { HorizontalAlignment = HorizontalAlignment.Left, Background = new SolidColorBrush(Color.Parse("#2F8BFF")), CornerRadius = new CornerRadius(8) };
        trackBar.Child = fill;
        var pct = new TextBlock { FontSize = 10.5, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = Avalonia.Media.Brushes.White };
        track.Children.Add(trackBar); track.Children.Add(pct);
        meta.Children.Add(track);
        var cancel = new Button { Content = "✕", Classes = { "ic", "danger" }, Width = 26, Height = 26, FontSize = 12, VerticalAlignment = VerticalAlignment.Top, Foreground = new SolidColorBrush(Color.Parse("#FF5F7A")) };
        ToolTip.SetTip(cancel, L10n.T("Cancel"));
        cancel.Click += (_, _) =>
        {
            // The same button cancels a live or paused transfer but only drops the card of a
            // finished one; a cancelled transfer keeps its card until it is removed.
            if (t.State == TransferState.Queued || t.State == TransferState.Running || t.State == TransferState.Paused)
                _client?.Files.Cancel(t.Id);
            else { Queue.Children.Remove(_cards[t.Id]); _cards.Remove(t.Id); QueueEmpty.IsVisible = _cards.Count == 0; }
        };
        Grid.SetColumn(cancel, 4);
        root.Children.Add(arrow); root.Children.Add(meta); root.Children.Add(cancel);
        var card = new Border { Child = root }; card.Classes.Add("card");
        // UpdateCard pulls its controls back out of this tuple by position, so the order here must
        // match the pattern there exactly.
        card.Tag = (meta, progress, track, trackBar, fill, pct, cancel);
        return card;
    }

    void UpdateCard(Border card, TransferItem t)
    {
        // A card whose Tag is not the expected tuple is left untouched rather than throwing.
        if (card.Tag is not (StackPanel meta, TextBlock progress, Grid track, Border trackBar, Border fill, TextBlock pct, Button cancel)) return;
        ((TextBlock)meta.Children[0]).Text = t.Name;
        ((TextBlock)meta.Children[1]).Text = t.Outgoing ? L10n.T("ToLower") + " " + (t.RemoteDir.Length > 0 ? t.RemoteDir : L10n.T("RemoteDownloads")) : L10n.T("FromLower") + " " + t.RemoteDir;

        // Paused counts as live here, so it keeps the progress bar, shown in amber, and the cancel
        // action.
        bool running = t.State == TransferState.Queued || t.State == TransferState.Running || t.State == TransferState.Paused;
        // The bar is hidden when the size is unknown or zero, since no fraction can be shown.
        track.IsVisible = running && t.Size > 0;
        if (track.IsVisible)
        {
            // Before the first layout pass the track has zero width, so a fixed 220 is used to
            // size the fill; at 0.5 progress that gives a 110-wide fill until real bounds exist.
            double w = trackBar.Bounds.Width > 0 ? trackBar.Bounds.Width : 220;
            fill.Width = Math.Max(0, w * t.Progress);
            fill.Background = new SolidColorBrush(Color.Parse(t.State == TransferState.Paused ? "#FFB224" : "#2F8BFF"));
            pct.Text = $"{t.Progress * 100:0}%";
        }

        progress.Text = t.State switch
        {
            TransferState.Running => $"{SessionView.Human(t.Transferred)} / {SessionView.Human(t.Size)}" + (t.BytesPerSecond > 0 ? $" · {t.BytesPerSecond * 8 / 1_000_000:0.0} Mb/s · {t.Eta}" : ""),
            TransferState.Queued => L10n.T("Waiting"),
            TransferState.Done => $"{L10n.T("Finished")}, 1/1 {L10n.T("FilesLower")}, {SessionView.Human(t.Size > 0 ? t.Size : t.Transferred)}",
            TransferState.Error => "⚠ " + t.Message,
            TransferState.Cancelled => L10n.T("CancelledLower"),
            _ => t.Message
        };
        progress.Foreground = new SolidColorBrush(Color.Parse(t.State switch
        {
            TransferState.Done => "#2EE59D",
            TransferState.Error => "#FF5F7A",
            TransferState.Cancelled => "#FFB224",
            _ => "#8CA0BF"
        }));
        cancel.Content = running ? "✕" : "×";
        ToolTip.SetTip(cancel, running ? L10n.T("Cancel") : L10n.T("Remove"));
    }

    void ClearDone_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    { _client?.Files.ClearFinished(); RebuildQueue(); }

    void Back_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => _close?.Invoke();

    void LocalList_PointerPressed(object? s, Avalonia.Input.PointerPressedEventArgs e) => ListPressed(LocalList, ref _localAnchor, e);

    void RemoteList_PointerPressed(object? s, Avalonia.Input.PointerPressedEventArgs e) => ListPressed(RemoteList, ref _remoteAnchor, e);

    void LocalList_KeyDown(object? a, Avalonia.Input.KeyEventArgs e) => ListKey(LocalList, e);

    void RemoteList_KeyDown(object? a, Avalonia.Input.KeyEventArgs e) => ListKey(RemoteList, e);
}
