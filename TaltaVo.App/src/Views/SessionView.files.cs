/*
 * Lets the user drop local files and folders onto the remote screen. Drag-over shows a hint and
 * allows a copy only while connected and not recording, and leaving hides the hint. A drop keeps
 * only the existing local paths, hands them to the file transfer, then opens the Files panel.
 */
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System;
using System.IO;
using System.Linq;
using TaltaVo.App.Localization;
using TaltaVo.Services;

namespace TaltaVo.App.Views;

public partial class SessionView
{
    /// <summary>Only accept drops while connected and no recording is running.</summary>
    private void Screen_DragOver(object? sender, DragEventArgs e)
    {
        e.DragEffects = e.Data.Contains(DataFormats.Files) && _connected && _recordingPath == null
                      ? DragDropEffects.Copy : DragDropEffects.None;
        DropHint.IsVisible = e.DragEffects != DragDropEffects.None;
    }

    private void Screen_DragLeave(object? sender, DragEventArgs e) => DropHint.IsVisible = false;

    /// <summary>Drop local files/folders onto the remote screen → send them, then open the Files panel.</summary>
    private async void Screen_Drop(object? sender, DragEventArgs e) => await Safe.Guard(async () =>
    {
        DropHint.IsVisible = false;
        var items = e.Data.GetFiles();
        if (items == null) return;
        // Items without a local path (TryGetLocalPath gives null) or whose path no longer exists
        // are skipped, and an empty list ends the drop without sending.
        var paths = items.Select(f => f.TryGetLocalPath()).Where(p => p != null && (File.Exists(p) || Directory.Exists(p))).Cast<string>().ToList();
        if (paths.Count == 0) return;
        try { await _files.SendPathsAsync(paths); }
        catch (Exception ex) { ShowBanner(L10n.T("FileTransfer") + ": " + ex.Message, "#FF8A9A"); return; }
        OpenFiles();
    }, "drop files on screen");
}
