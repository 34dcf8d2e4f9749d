using Avalonia.Controls;
using TaltaVo.Services;
using static TaltaVo.App.Localization.L10n;

namespace TaltaVo.App.Views;

public partial class FilesView
{
    /// <summary>
    /// One side of the file browser (this PC or the remote one): its folder, history, listing,
    /// sort, search and breadcrumbs, over the controls FilesView built for it.
    /// </summary>
    private sealed class Pane(FilesView owner, bool remote, ListBox list, StackPanel crumbs, Border crumbsBox,
        TextBox path, TextBox search, TextBlock status, TextBlock foot, Button back, Button delete,
        TextBlock hName, TextBlock hDate, TextBlock hSize)
    {
        private readonly Stack<string> _history = new();
        private List<FileRow> _rows = [];
        private string _sort = "name";
        private bool _asc = true;

        /// <summary>The folder shown; empty lists the roots (drives).</summary>
        public string Dir { get; set; } = "";

        public FileRow[] Selected => list.SelectedItems?.OfType<FileRow>().Where(r => !r.IsError).ToArray() ?? [];

        /// <summary>The column headers, the sorted one with its direction.</summary>
        public void RenderHeaders()
        {
            string Head(string key, string text) => _sort == key ? text + (_asc ? " ↑" : " ↓") : text;
            hName.Text = Head("name", T("ColName"));
            hDate.Text = Head("date", T("ColModified"));
            hSize.Text = Head("size", T("ColSize"));
        }

        /// <summary>Lists <paramref name="dir"/>; with push, the folder left goes on the Back history.</summary>
        public async Task LoadAsync(string dir, bool push)
        {
            status.Text = "…";
            var (ok, error, at, entries) = await owner.ListAsync(remote, dir);
            if (!ok)
            {
                status.Text = error;
                return;
            }
            if (push && at != Dir) _history.Push(Dir);
            Dir = at;
            // An empty folder lists the roots, which are drives.
            _rows = entries.Select(e => new FileRow
            {
                Name = e.Name, FullPath = at.Length == 0 ? e.Name : Join(at, e.Name), IsDir = e.IsDir,
                IsDrive = at.Length == 0 && e.IsDir, Size = e.Size, Modified = e.Modified,
            }).ToList();
            status.Text = "";
            Render();
        }

        /// <summary>Joins with the separator the folder already uses, so a Windows host's paths stay Windows paths.</summary>
        private static string Join(string dir, string name)
        {
            var sep = dir.Contains('\\') ? '\\' : '/';
            return dir.TrimEnd('\\', '/') + sep + name;
        }

        public void Back()
        {
            if (_history.Count > 0) Safe.Fire(LoadAsync(_history.Pop(), push: false), "files: back");
        }

        public void Up()
        {
            if (Dir.Length > 0) Safe.Fire(LoadAsync(ParentDir(Dir), push: true), "files: up");
        }

        /// <summary>The user's home here; the remote side's own starting folder there.</summary>
        public void Home() => Safe.Fire(LoadAsync(remote ? "" : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), push: true), "files: home");

        public void Reload() => Safe.Fire(LoadAsync(Dir, push: false), "files: reload");

        /// <summary>Makes "New folder" (numbered when taken) in the folder shown.</summary>
        public async Task NewFolderAsync()
        {
            if (Dir.Length == 0) return;
            var name = T("NewFolder");
            for (int i = 2; _rows.Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)); i++)
                name = $"{T("NewFolder")} ({i})";
            var (ok, error) = await owner.MkDirAsync(remote, Join(Dir, name));
            if (!ok) { status.Text = error; return; }
            await LoadAsync(Dir, push: false);
        }

        /// <summary>Deletes the selected rows (never a drive); the first error stays on the status line.</summary>
        public async Task DeleteAsync()
        {
            string error = "";
            foreach (var r in Selected.Where(r => !r.IsDrive))
            {
                var (ok, why) = await owner.DeleteAsync(remote, r);
                if (!ok && error.Length == 0) error = why;
            }
            await LoadAsync(Dir, push: false);
            status.Text = error;
        }

        public void ToggleSearch()
        {
            search.IsVisible = !search.IsVisible;
            if (search.IsVisible) search.Focus();
            else search.Text = "";
            Render();
        }

        /// <summary>Shows the rows: the search filter, folders first, then the chosen sort.</summary>
        public void Render()
        {
            var q = search.IsVisible ? (search.Text ?? "").Trim() : "";
            IEnumerable<FileRow> rows = _rows.Where(r => q.Length == 0 || r.Name.Contains(q, StringComparison.OrdinalIgnoreCase));
            Func<FileRow, object> key = _sort switch { "date" => r => r.Modified, "size" => r => r.Size, _ => r => r.Name.ToLowerInvariant() };
            var folders = rows.OrderByDescending(r => r.IsDir);
            rows = _asc ? folders.ThenBy(key) : folders.ThenByDescending(key);
            list.ItemsSource = rows.ToList();
            foot.Text = $"{_rows.Count} {T("Items")}";
            back.IsEnabled = _history.Count > 0;
            RenderCrumbs();
            UpdateSelection();
        }

        private void RenderCrumbs()
        {
            crumbs.Children.Clear();
            var parts = Dir.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
            if (Dir.StartsWith('/')) parts = ["/", .. parts];
            var sep = Dir.Contains('\\') ? "\\" : "/";
            var at = "";
            for (int i = 0; i < parts.Length; i++)
            {
                at = i == 0 ? parts[0] + (parts[0].EndsWith(':') ? sep : "") : Join(at, parts[i]);
                var target = at;
                // A TextBlock, so an underscore in a name is shown rather than taken as an access key.
                var b = new Button { Content = new TextBlock { Text = parts[i] }, Classes = { "crumb" } };
                b.Click += (_, _) => Safe.Fire(LoadAsync(target, push: true), "files: crumb");
                if (i > 0) crumbs.Children.Add(new TextBlock { Text = "›", Classes = { "crumbsep" } });
                crumbs.Children.Add(b);
            }
        }

        /// <summary>"name", "date" or "size"; the same column again turns the order round.</summary>
        public void Sort(string column)
        {
            _asc = _sort != column || !_asc;
            _sort = column;
            RenderHeaders();
            Render();
        }

        /// <summary>Swaps the breadcrumbs for the typed path editor, or back.</summary>
        public void EditPath(bool editing)
        {
            crumbsBox.IsVisible = !editing;
            path.IsVisible = editing;
            if (!editing) return;
            path.Text = Dir;
            path.Focus();
            path.SelectAll();
        }

        public void CommitPath()
        {
            var to = (path.Text ?? "").Trim();
            EditPath(false);
            Safe.Fire(LoadAsync(to, push: true), "files: typed path");
        }

        public void UpdateSelection()
        {
            var n = Selected.Length;
            delete.IsEnabled = n > 0;
            if (n > 0) foot.Text = $"{n} {T("Selected")} · {_rows.Count} {T("Items")}";
        }
    }
}
