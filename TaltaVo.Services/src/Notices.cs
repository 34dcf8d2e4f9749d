namespace TaltaVo.Services;

public enum NoticeKind { Info, Success, Warning, Error, Attention }

/// <summary>A button on a notice: a web page to open, or one of the app's commands (account,
/// update, settings:security, log, fix-sharing, connect:&lt;id&gt;).</summary>
public sealed record NoticeAction(string Label, string? Url, string? Command);

/// <summary>One thing the app tells the user. A notice with a key replaces the earlier one with that key.</summary>
public sealed class Notice
{
    public string Key { get; init; } = "";
    public NoticeKind Kind { get; init; }
    public string Title { get; init; } = "";
    public string Body { get; init; } = "";
    /// <summary>Stays on screen until the user closes it.</summary>
    public bool Sticky { get; init; }
    /// <summary>Goes to the bell's list without a toast.</summary>
    public bool Quiet { get; init; }
    public IReadOnlyList<NoticeAction> Actions { get; init; } = Array.Empty<NoticeAction>();
    public DateTime At { get; } = DateTime.Now;
}

/// <summary>
/// The keyed feed of notices the window's bell shows. Any thread may post; listeners are called on
/// the poster's thread.
/// </summary>
public static class Notices
{
    static readonly object Gate = new();
    static readonly List<Notice> _current = new();
    // When each key was last shown, for the repeat throttle.
    static readonly Dictionary<string, DateTime> _lastShown = new();

    /// <summary>Raised after a post or a resolve, with the notice posted (null for a resolve).</summary>
    public static event Action<Notice?>? Changed;

    public static IReadOnlyList<Notice> Current { get { lock (Gate) return _current.ToArray(); } }

    /// <summary>
    /// Shows a notice. With <paramref name="after"/>, a notice whose key was shown less than that
    /// long ago is held back, so a repeating condition does not nag.
    /// </summary>
    public static void Post(Notice notice, TimeSpan? after = null)
    {
        lock (Gate)
        {
            if (notice.Key.Length > 0)
            {
                if (after is { } wait && _lastShown.TryGetValue(notice.Key, out var last) && DateTime.UtcNow - last < wait)
                    return;
                _lastShown[notice.Key] = DateTime.UtcNow;
                _current.RemoveAll(n => n.Key == notice.Key);
            }
            _current.Add(notice);
        }
        FileLog.Write($"notice: {notice.Title}");
        Raise(notice);
    }

    /// <summary>Takes down the notice with this key, once its condition has cleared.</summary>
    public static void Resolve(string key)
    {
        int removed;
        lock (Gate) removed = _current.RemoveAll(n => n.Key == key);
        if (removed > 0) Raise(null);
    }

    /// <summary>The user closed it.</summary>
    public static void Dismiss(Notice notice)
    {
        bool removed;
        lock (Gate) removed = _current.Remove(notice);
        if (removed) Raise(null);
    }

    static void Raise(Notice? n)
    {
        try { Changed?.Invoke(n); } catch (Exception ex) { Safe.Report(ex, "notice listener"); }
    }
}
