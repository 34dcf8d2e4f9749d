/*
 * Shows a two-pane file browser, with the local disk on the left and a remote desktop on the
 * right, and copies files and folders between them over a viewer connection. Attach must run
 * before Refresh or any transfer, because it stores the connect delegate and builds both panes.
 * EnsureAsync opens the connection only when it is needed, makes concurrent callers share one
 * attempt, and replaces a client that is no longer connected. Transfer and disconnect events from
 * the client are posted to the UI thread. Folder sends walk the local tree, and folder receives
 * list the remote tree recursively.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TaltaVo.Core.Protocol;
using TaltaVo.Services;
using static TaltaVo.App.Localization.L10n;

namespace TaltaVo.App.Views;

public partial class FilesView : UserControl
{
    /// <summary>
    /// Raised on the UI thread for each transfer update whose state is Done, after the view has
    /// handled the update.
    /// </summary>
    public event Action<TransferItem>? TransferFinished;

    /// <summary>
    /// Set by Attach; ConnectCoreAsync calls it with a null-forgiving operator, so any connect
    /// attempt before Attach fails.
    /// </summary>
    private Func<Task<ViewerClient>>? _connect;
    /// <summary>
    /// Defaults to an empty name until Attach supplies the real delegate.
    /// </summary>
    private Func<string> _nameOf = () => "";
    private Action? _close;
    /// <summary>
    /// Null until Attach builds the panes, so Refresh and any pane handler must wait for Attach.
    /// </summary>
    private Pane _local = null!, _remote = null!;
    private readonly Dictionary<uint, Border> _cards = [];
    private ViewerClient? _client;
    /// <summary>
    /// Holds the attempt that is in flight, so a second caller awaits the same task instead of
    /// starting a second connection that would dispose the first client.
    /// </summary>
    private Task<ViewerClient>? _connecting;

    public FilesView() => InitializeComponent();

    // --- Viewer / service: transfers over the viewer's connection ---

    private ViewerClient Client => _client
        ?? throw new InvalidOperationException(T("Connecting"));

    /// <summary>
    /// Returns the live client if it is connected, otherwise joins the pending attempt, otherwise
    /// starts a new one.
    /// </summary>
    private async Task<ViewerClient> EnsureAsync()
    {
        if (_client is { IsConnected: true })
            return _client;
        if (_connecting is not null)
            return await _connecting;
        _connecting = ConnectCoreAsync();
        // Clearing in finally means a failed attempt is not cached, and the next call retries from
        // scratch.
        try { return await _connecting; }
        finally { _connecting = null; }
    }

    private async Task<ViewerClient> ConnectCoreAsync()
    {
        RemoteStatus.Text = T("Connecting");
        // The field is cleared before disposal, so Client throws instead of handing out a client
        // that is shutting down.
        var old = _client;
        _client = null;
        if (old is not null)
        {
            try { await old.DisposeAsync(); }
            catch { /* it was already down */ }
        }
        try
        {
            var c = await _connect!();
            // Client events may arrive off the UI thread; posting them lets the handlers touch
            // controls, and Safe.Invoke labels any exception.
            c.TransferChanged += t => Dispatcher.UIThread.Post(() => Safe.Invoke(() =>
            {
                OnTransferChanged(t);
                if (t.State == TransferState.Done)
                    TransferFinished?.Invoke(t);
            }, "files: transfer update"));
            c.Disconnected += _ => Dispatcher.UIThread.Post(() => Safe.Invoke(() =>
            {
                // A late Disconnected from a client that has already been replaced must not
                // overwrite the status of the current one.
                if (ReferenceEquals(_client, c))
                    RemoteStatus.Text = T("FilesDisconnected");
            }, "files: disconnected"));
            _client = c;
            RemoteStatus.Text = "";
            return c;
        }
        catch (Exception ex)
        {
            // The status shows the reason, and the rethrow lets callers such as SendAsync stop
            // silently without reporting twice.
            RemoteStatus.Text = T("ConnectFailed") + ": " + ex.Message;
            throw;
        }
    }

    /// <summary>
    /// The field is cleared first so that nothing picks up the closing client; errors from disposal
    /// are ignored.
    /// </summary>
    public async Task CloseAsync()
    {
        var c = _client;
        _client = null;
        if (c is not null)
        {
            try { await c.DisposeAsync(); }
            catch { /* it made no difference */ }
        }
    }

    /// <summary>Sends paths (files or whole folders) to the remote desktop; folders keep their
    /// subfolders.</summary>
    public async Task SendPathsAsync(IEnumerable<string> paths)
    {
        // Targets here use "" as the base remote folder, unlike SendAsync, which sends into the
        // remote pane's Dir. Paths that are neither a file nor a directory are skipped.
        var client = await EnsureAsync();
        foreach (var p in paths)
        {
            if (File.Exists(p))
                await client.Files.SendFileAsync(p, "");
            else if (Directory.Exists(p))
            {
                // Trimming makes "C:\Data\" give "Data" rather than "". For example, file
                // "C:\Data\a\b.txt" has rel "a" and target "Data\a", while "C:\Data\x.txt" has rel
                // "." and target "Data".
                var top = Path.GetFileName(p.TrimEnd('\\', '/'));
                foreach (var file in Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories))
                {
                    var rel = Path.GetRelativePath(p, Path.GetDirectoryName(file)!);
                    await client.Files.SendFileAsync(file, rel == "." ? top : Path.Combine(top, rel));
                }
            }
        }
    }

    public void Attach(Func<Task<ViewerClient>> connect, Func<string> nameOf, Action? close)
    {
        _connect = connect;
        _nameOf = nameOf;
        _close = close;
        BackButton.IsVisible = close is not null;

        LocalList.SelectionMode = SelectionMode.Multiple;
        RemoteList.SelectionMode = SelectionMode.Multiple;
        // The Tunnel strategy makes ListPressed see the press before the ListBox's own selection
        // logic, so setting Handled for Shift or Ctrl stops the native selection.
        LocalList.AddHandler(InputElement.PointerPressedEvent, LocalList_PointerPressed, RoutingStrategies.Tunnel);
        RemoteList.AddHandler(InputElement.PointerPressedEvent, RemoteList_PointerPressed, RoutingStrategies.Tunnel);
        LocalList.KeyDown += LocalList_KeyDown;
        RemoteList.KeyDown += RemoteList_KeyDown;

        // The local pane starts in the user's profile folder; the remote pane keeps whatever Dir
        // the Pane starts with.
        _local = new Pane(this, false, LocalList, LocalCrumbs, LocalCrumbsBox, LocalPath,
            LocalSearch, LocalStatus, LocalFoot, LocalBack, LocalDelete,
            LocalHName, LocalHDate, LocalHSize)
        { Dir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) };
        _remote = new Pane(this, true, RemoteList, RemoteCrumbs, RemoteCrumbsBox, RemotePath,
            RemoteSearch, RemoteStatus, RemoteFoot, RemoteBack, RemoteDelete,
            RemoteHName, RemoteHDate, RemoteHSize);

        LocalSub.Text = Environment.MachineName;
        // Headers in the current language.
        LocalHName.Text = RemoteHName.Text = T("ColName");
        LocalHDate.Text = RemoteHDate.Text = T("ColModified");
        LocalHSize.Text = RemoteHSize.Text = T("ColSize");
        _local.RenderHeaders(); _remote.RenderHeaders();
    }

    public void Refresh()
    {
        RemoteName.Text = _nameOf();
        RemoteSub.Text = _nameOf();
        // Both panes reload their current folders concurrently, without adding a history entry,
        // and the queue is rebuilt without waiting for them.
        Safe.Fire(_local.LoadAsync(_local.Dir, push: false), "files: load local");
        Safe.Fire(_remote.LoadAsync(_remote.Dir, push: false), "files: load remote");
        RebuildQueue();
    }

    // --- Selection: Ctrl+click toggles a row; Shift+click selects a range. ---

    private int _localAnchor = -1, _remoteAnchor = -1;

    /// <summary>Shift+click replaces the selection with the range from the anchor; Ctrl+click
    /// toggles the row. The native selection handles the rest.</summary>
    private static void ListPressed(ListBox list, ref int anchor, PointerPressedEventArgs e)
    {
        // Only left-button presses on a row that is in the current items list change the
        // selection; any other press is left alone.
        if (!e.GetCurrentPoint(list).Properties.IsLeftButtonPressed) return;
        if ((e.Source as StyledElement)?.DataContext is not FileRow row) return;
        if (list.ItemsSource is not IList<FileRow> items) return;
        int i = items.IndexOf(row);
        if (i < 0 || list.SelectedItems is null) return;

        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);

        // With anchor 5 and a Shift+click on row 2, the selection becomes rows 2, 3, 4 and 5. The
        // anchor stays at 5, so the next Shift+click still extends from the same row.
        if (shift && anchor >= 0 && anchor < items.Count)
        {
            // REPLACES the selection with the range (what the user expects from Shift).
            list.SelectedItems.Clear();
            for (int k = Math.Min(anchor, i); k <= Math.Max(anchor, i); k++)
                list.SelectedItems.Add(items[k]);
            e.Handled = true;
        }
        else if (ctrl)
        {
            // A Ctrl+click toggles the row and moves the anchor to it, so a later Shift+click
            // ranges from there.
            if (list.SelectedItems.Contains(row)) list.SelectedItems.Remove(row);
            else list.SelectedItems.Add(row);
            anchor = i;
            e.Handled = true;
        }
        else
        {
            anchor = i;   // the native selection handles it; only the anchor is set
        }
    }

    /// <summary>Ctrl+A: select all.</summary>
    private static void ListKey(ListBox list, KeyEventArgs e)
    {
        if (e.Key == Key.A && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            list.SelectAll();
            e.Handled = true;
        }
    }

    // ---------------------- Either pane (local / remote) ----------------------

    private async Task<(bool ok, string error, string path, List<DirEntry> entries)> ListAsync(bool remote, string dir)
    {
        // Local listing runs synchronously. Remote failures, including a failed connection, come
        // back as ok=false with the requested dir and an empty list, never as an exception.
        if (!remote)
            return FileTransferEngine.ListLocal(dir);
        try { return await (await EnsureAsync()).Files.ListRemoteAsync(dir); }
        catch (Exception ex) { return (false, ex.Message, dir, []); }
    }

    private async Task<(bool ok, string error)> MkDirAsync(bool remote, string path)
    {
        // Unlike ListAsync, an exception from connecting here goes to the caller.
        if (remote)
            return await (await EnsureAsync()).Files.RemoteOpAsync(FileOp.MkDir, path);
        try { Directory.CreateDirectory(path); return (true, ""); }
        catch (Exception ex) { return (false, ex.Message); }
    }

    private async Task<(bool ok, string error)> DeleteAsync(bool remote, FileRow r)
    {
        if (remote)
            return await (await EnsureAsync()).Files.RemoteOpAsync(FileOp.Delete, r.FullPath);
        try
        {
            // A directory is deleted with everything in it.
            if (r.IsDir) Directory.Delete(r.FullPath, true); else File.Delete(r.FullPath);
            return (true, "");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    // ---------------------- Left pane: local ----------------------

    private static string ParentDir(string dir)
    {
        // Trailing separators are trimmed first, so "C:\a\b\" gives "C:\a". Any exception, or a
        // null result, gives "".
        try { return Path.GetDirectoryName(dir.TrimEnd('\\', '/')) ?? ""; }
        catch { return ""; }
    }

    private void LocalBack_Click(object s, RoutedEventArgs e) => _local.Back();
    private void LocalUp_Click(object s, RoutedEventArgs e) => _local.Up();
    private void LocalHome_Click(object s, RoutedEventArgs e) => _local.Home();
    private void LocalRefresh_Click(object s, RoutedEventArgs e) => _local.Reload();
    private void LocalNewFolder_Click(object s, RoutedEventArgs e)
        => Safe.Fire(_local.NewFolderAsync(), "files: local new folder");
    private void LocalDelete_Click(object s, RoutedEventArgs e)
        => Safe.Fire(_local.DeleteAsync(), "files: local delete");
    private void LocalSearch_Click(object s, RoutedEventArgs e) => _local.ToggleSearch();
    private void LocalSearch_TextChanged(object s, TextChangedEventArgs e) => _local.Render();
    private void LocalSearch_KeyDown(object s, KeyEventArgs e) { if (e.Key == Key.Escape) _local.ToggleSearch(); }
    private void LocalSort_Click(object s, RoutedEventArgs e)
    {
        if (s is Button b && b.Tag is string c) _local.Sort(c);
    }
    /// <summary>
    /// A click on a crumb button is left to that button's navigation; a click anywhere else in the
    /// crumb bar switches to editing the path.
    /// </summary>
    private void LocalCrumbs_Pressed(object s, PointerPressedEventArgs e) { if (!OnCrumb(e)) _local.EditPath(editing: true); }
    private void LocalPath_KeyDown(object s, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) _local.CommitPath();
        else if (e.Key == Key.Escape) _local.EditPath(false);
    }
    /// <summary>
    /// Losing focus leaves edit mode the same way Escape does, through EditPath(false).
    /// </summary>
    private void LocalPath_LostFocus(object s, RoutedEventArgs e) => _local.EditPath(false);

    private void Local_SelectionChanged(object s, SelectionChangedEventArgs e) => _local.UpdateSelection();

    private void LocalList_DoubleTapped(object s, TappedEventArgs e)
    {
        // Error rows are ignored. A folder opens with a history entry, and a file is sent at once
        // into the remote pane's folder.
        if (LocalList.SelectedItem is not FileRow r || r.IsError) return;
        if (r.IsDir) Safe.Fire(_local.LoadAsync(r.FullPath, push: true), "files: open local folder");
        else Safe.Fire(SendAsync([r]), "files: send");
    }

    // ---------------------- Right pane: remote ----------------------

    private void RemoteBack_Click(object s, RoutedEventArgs e) => _remote.Back();
    private void RemoteUp_Click(object s, RoutedEventArgs e) => _remote.Up();
    private void RemoteHome_Click(object s, RoutedEventArgs e) => _remote.Home();
    private void RemoteRefresh_Click(object s, RoutedEventArgs e) => _remote.Reload();
    private void RemoteNewFolder_Click(object s, RoutedEventArgs e)
        => Safe.Fire(_remote.NewFolderAsync(), "files: remote new folder");
    private void RemoteDelete_Click(object s, RoutedEventArgs e)
        => Safe.Fire(_remote.DeleteAsync(), "files: remote delete");
    private void RemoteSearch_Click(object s, RoutedEventArgs e) => _remote.ToggleSearch();
    private void RemoteSearch_TextChanged(object s, TextChangedEventArgs e) => _remote.Render();
    private void RemoteSearch_KeyDown(object s, KeyEventArgs e) { if (e.Key == Key.Escape) _remote.ToggleSearch(); }
    private void RemoteSort_Click(object s, RoutedEventArgs e)
    {
        if (s is Button b && b.Tag is string c) _remote.Sort(c);
    }
    private void RemoteCrumbs_Pressed(object s, PointerPressedEventArgs e) { if (!OnCrumb(e)) _remote.EditPath(editing: true); }
    /// <summary>True if the click landed on a crumb (the buttons handle the navigation and the
    /// event is NOT marked handled: without this the click would edit the path).</summary>
    private static bool OnCrumb(PointerPressedEventArgs e)
        => (e.Source as Visual)?.FindAncestorOfType<Button>(true) is not null;
    private void RemotePath_KeyDown(object s, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) _remote.CommitPath();
        else if (e.Key == Key.Escape) _remote.EditPath(false);
    }
    private void RemotePath_LostFocus(object s, RoutedEventArgs e) => _remote.EditPath(false);

    private void Remote_SelectionChanged(object s, SelectionChangedEventArgs e) => _remote.UpdateSelection();

    private void RemoteList_DoubleTapped(object s, TappedEventArgs e)
    {
        if (RemoteList.SelectedItem is not FileRow r || r.IsError) return;
        // This mirrors the local double-tap: a folder opens, and a file is pulled into the local
        // pane's folder.
        if (r.IsDir) Safe.Fire(_remote.LoadAsync(r.FullPath, push: true), "files: open remote folder");
        else Safe.Fire(ReceiveAsync([r]), "files: receive");
    }

    // ---------------------- Transfers ----------------------

    private void Send_Click(object sender, RoutedEventArgs e) => Safe.Fire(SendAsync(_local.Selected), "files: send button");
    /// <summary>
    /// Both buttons act on the pane's current selection, which is passed as an array.
    /// </summary>
    private void Receive_Click(object sender, RoutedEventArgs e) => Safe.Fire(ReceiveAsync(_remote.Selected), "files: receive button");

    private async Task SendAsync(FileRow[] rows)
    {
        // An empty remote Dir means there is no destination folder, so nothing is sent and the
        // remote status asks for one.
        if (_remote.Dir.Length == 0)
        {
            RemoteStatus.Text = T("PickRemoteFolder");
            return;
        }
        // ConnectCoreAsync has already shown the connect failure in the status, so it is only
        // swallowed here.
        try { await EnsureAsync(); }
        catch { return; }
        // Plain files go first, then folders. A failing file shows its message in QueueSummary
        // (later errors overwrite earlier ones), and the loop goes on.
        foreach (var row in rows.Where(r => !r.IsDir && r.FullPath.Length > 0))
        {
            try { await Client.Files.SendFileAsync(row.FullPath, _remote.Dir); }
            catch (Exception ex)
            {
                QueueSummary.Text = ex.Message;
            }
        }

        // A folder is walked and each file goes to its remote subfolder. An error stops
        // that folder, not the others.
        foreach (var folder in rows.Where(r => r.IsDir && !r.IsDrive))
        {
            try
            {
                // The remote path is built with local Path rules. For example, folder "C:\Proj"
                // with file "C:\Proj\src\a.cs" and remote "D:\In" sends to "D:\In\Proj\src". Drive
                // rows are never walked.
                var remoteSub = Path.Combine(_remote.Dir, folder.Name);
                foreach (var file in Directory.EnumerateFiles(folder.FullPath, "*", SearchOption.AllDirectories))
                {
                    var rel = Path.GetRelativePath(folder.FullPath, Path.GetDirectoryName(file)!);
                    var dir = rel == "." ? remoteSub : Path.Combine(remoteSub, rel);
                    await Client.Files.SendFileAsync(file, dir);
                }
            }
            catch (Exception ex)
            {
                QueueSummary.Text = ex.Message;
            }
        }
    }

    private async Task ReceiveAsync(FileRow[] rows)
    {
        // An empty local Dir means there is no destination, so the local status asks for one.
        if (_local.Dir.Length == 0)
        {
            LocalStatus.Text = T("PickLocalFolder");
            return;
        }
        try { await EnsureAsync(); }
        catch { return; }
        foreach (var row in rows.Where(r => !r.IsDir && r.FullPath.Length > 0))
        {
            try { await Client.Files.PullFileAsync(row.FullPath, _local.Dir); }
            catch (Exception ex)
            {
                QueueSummary.Text = ex.Message;
            }
        }

        // A folder is pulled only if its remote-supplied name is a plain single segment, so the
        // target cannot leave the local Dir through ".." or a rooted name.
        foreach (var folder in rows.Where(r => r.IsDir && !r.IsDrive && r.FullPath.Length > 0 && IsPlainName(r.Name)))
        {
            try { await PullFolderAsync(folder.FullPath, Path.Combine(_local.Dir, folder.Name), 0); }
            catch (Exception ex)
            {
                QueueSummary.Text = ex.Message;
            }
        }
    }

    /// <summary>
    /// Recreates a remote folder tree under localDir, one listing per level. Names are checked with
    /// IsPlainName for the same reason as in ReceiveAsync.
    /// </summary>
    private async Task PullFolderAsync(string remoteDir, string localDir, int depth)
    {
        // Levels 0 to 32 are pulled; anything deeper is skipped without a message.
        if (depth > 32) return;   // avoids symlink loops
        var (ok, error, _, entries) = await Client.Files.ListRemoteAsync(remoteDir);
        // A failed listing abandons only this subtree and shows the error; its sibling folders
        // still get pulled.
        if (!ok) { QueueSummary.Text = error; return; }
        // The local folder is created before any pull, so empty remote folders still appear.
        Directory.CreateDirectory(localDir);
        // Files come before subfolders. An exception from a pull is not caught here, so it ends
        // the whole top-level folder back in ReceiveAsync.
        foreach (var e in entries.Where(e => !e.IsDir && IsPlainName(e.Name)))
            await Client.Files.PullFileAsync(Path.Combine(remoteDir, e.Name), localDir);
        foreach (var e in entries.Where(e => e.IsDir && IsPlainName(e.Name)))
            await PullFolderAsync(Path.Combine(remoteDir, e.Name), Path.Combine(localDir, e.Name), depth + 1);
    }

    /// <summary>A single-segment name: no separators, no root, and not "." or "..".</summary>
    private static bool IsPlainName(string name)
        => name.Length > 0 && name != "." && name != ".."
           && name.IndexOfAny(['\\', '/']) < 0 && !Path.IsPathRooted(name)
           && Path.GetFileName(name) == name;
}
