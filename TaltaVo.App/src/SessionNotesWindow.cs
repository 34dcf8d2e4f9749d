using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TaltaVo.App.Localization;
using TaltaVo.Services;

namespace TaltaVo.App;

/// <summary>
/// One quiet note prompt shown after a relay session ends — the customer's
/// support ticket number and what the call was about. It is a normal top-level
/// window: every route to it just calls <see cref="MaybeShow"/>, and no prompt
/// appears when the call was too short to note (under twenty seconds).
/// Dismissable, and opting out is one click — never a modal the user cannot
/// get rid of.
/// </summary>
public sealed class SessionNotesWindow : Window
{
    private readonly TextBox _ticket;
    private readonly TextBox _notes;
    private readonly CheckBox _dontAsk;
    private readonly TextBlock _status;
    private readonly string _sessionId;
    private readonly AppSettings _settings;

    /// <summary>
    /// Show the prompt for a session that just ended, if the technician still
    /// wants notes and the call lasted long enough to be worth annotating. Safe
    /// to call from any exit path; never throws.
    /// </summary>
    public static void MaybeShow(AppSettings settings, string relaySessionId,
                                 string deviceName, TimeSpan duration)
    {
        try
        {
            if (!settings.AskSessionNotes || string.IsNullOrEmpty(relaySessionId)
                || !AccountSession.SignedIn)
                return;
            // A call under twenty seconds gets no prompt; exactly twenty seconds does.
            if (duration < TimeSpan.FromSeconds(20))
                return;
            new SessionNotesWindow(settings, relaySessionId, deviceName).Show();
        }
        catch (Exception ex) { Safe.Report(ex, "session notes prompt"); }
    }

    private SessionNotesWindow(AppSettings settings, string sessionId, string deviceName)
    {
        _settings = settings;
        _sessionId = sessionId;
        Title = L10n.T("SessionNotesTitle");
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.Parse("#0B1220"));
        var fg = new SolidColorBrush(Color.Parse("#EEF3FB"));
        var dim = new SolidColorBrush(Color.Parse("#8FA0BA"));

        _ticket = new TextBox { Watermark = L10n.T("SessionNotesTicket"), MaxLength = 64 };
        _notes = new TextBox
        {
            Watermark = L10n.T("SessionNotesWhat"), MaxLength = 1000,
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 110,
        };
        _dontAsk = new CheckBox { Content = L10n.T("SessionNotesDontAsk"), Foreground = dim };
        _status = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.Parse("#FFB224")),
            TextWrapping = TextWrapping.Wrap, IsVisible = false,
        };

        // Enter triggers Save and Escape triggers Skip, because of IsDefault and IsCancel.
        var save = new Button { Content = L10n.T("Save"), Classes = { "primary" }, IsDefault = true };
        var skip = new Button { Content = L10n.T("SessionNotesSkip"), IsCancel = true };
        // Save runs through the guard so an exception in the handler is reported rather than
        // escaping the async void lambda.
        save.Click += async (_, _) => await Safe.Guard(SaveAsync, "session notes: save");
        skip.Click += (_, _) => { Remember(); Close(); };

        Content = new StackPanel
        {
            Margin = new Thickness(22), Spacing = 10,
            Children =
            {
                new TextBlock { Text = string.Format(L10n.T("SessionNotesHeading"), deviceName),
                    FontSize = 17, FontWeight = FontWeight.SemiBold, Foreground = fg, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = L10n.T("SessionNotesHint"), Foreground = dim, TextWrapping = TextWrapping.Wrap },
                _ticket, _notes, _status, _dontAsk,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { skip, save },
                },
            },
        };
    }

    private async System.Threading.Tasks.Task SaveAsync()
    {
        string ticket = _ticket.Text?.Trim() ?? "", notes = _notes.Text?.Trim() ?? "";
        // The opt-out is recorded before the empty check and before the network call, so ticking
        // the box takes effect even when nothing is saved or the save fails.
        Remember();
        // With both fields blank there is nothing to store, so Save behaves like Skip and no
        // request is sent.
        if (ticket.Length == 0 && notes.Length == 0)
        {
            Close();
            return;
        }
        IsEnabled = false;
        // The whole window is disabled while the save runs, so Save and Skip cannot be clicked
        // again mid-request; it is re-enabled before the result is checked so a failed save leaves
        // the form editable for a retry.
        bool ok = await AccountSession.SaveSessionNoteAsync(_sessionId, notes, ticket);
        IsEnabled = true;
        if (ok)
            Close();
        else
        {
            _status.Text = L10n.T("SessionNotesFailed");
            _status.IsVisible = true;
        }
    }

    private void Remember()
    {
        // Only an explicit tick counts; an unchecked or indeterminate box leaves the setting as it
        // is.
        if (_dontAsk.IsChecked != true)
            return;
        _settings.AskSessionNotes = false;
        // A failed write to disk is swallowed: the in-memory flag is already false, so the prompt
        // stays off until the app restarts.
        try { _settings.Save(); } catch { /* the setting still holds this run */ }
    }
}
