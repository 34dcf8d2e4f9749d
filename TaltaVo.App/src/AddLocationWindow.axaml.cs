using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using TaltaVo.App.Localization;
using TaltaVo.Services;

namespace TaltaVo.App;

/// <summary>TaltaVoID numbers are exactly 9 digits. The form collects that
/// plus the optional fields the client offers: friendly name, group, access password
/// (stored as a token; see AppSettings) and notes.</summary>
public partial class AddLocationWindow : Window
{
    /// <summary>
    /// Sentinel AuthToken returned when editing with an empty password box; the leading control
    /// character keeps it distinct from any real token. The caller must recognise it and keep the
    /// stored token.
    /// </summary>
    internal const string AuthKeepExisting = "\u0001keep";

    private readonly SavedLocation? _editing;

    public AddLocationWindow(SavedLocation? editing, System.Collections.Generic.List<string> groups)
    {
        InitializeComponent();
        _editing = editing;
        GroupBox.ItemsSource = groups;
        if (editing is not null)
        {
            TitleText.Text = L10n.T("EditLocationTitle");
            IdBox.Text = LocalIdentity.Formatted(editing.Id);
            NameBox.Text = editing.Name;
            GroupBox.Text = editing.Group;
            NotesBox.Text = editing.Notes;
            PasswordBox.Watermark = editing.AuthToken.Length > 0
                ? L10n.T("PasswordKeepHint")
                : L10n.T("PasswordOptional");
        }
        // New entries start at the ID; edits start at the name since the ID is already set.
        Opened += (_, _) => (editing is null ? IdBox : NameBox).Focus();
    }

    public void PresetId(string digits)
    {
        // Other lengths are ignored and leave the box as it is.
        if (digits.Length == 9)
            IdBox.Text = LocalIdentity.Formatted(digits);
    }

    /// <summary>Keeps the ID box formatted as "xxx xxx xxx" while typing, digits only.</summary>
    private void IdBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        var raw = IdBox.Text ?? "";
        // Non-digits are dropped and input is capped at 9, e.g. "12a3456789" becomes "123 456
        // 789".
        var digits = new string(raw.Where(char.IsDigit).Take(9).ToArray());
        var formatted = digits.Length > 6 ? $"{digits[..3]} {digits[3..6]} {digits[6..]}"
            : digits.Length > 3 ? $"{digits[..3]} {digits[3..]}"
            : digits;
        // Only writes back when the text changed; assigning the same text again would re-raise
        // TextChanged without end. Caret goes to the end because the reformat shifts positions.
        if (formatted != raw)
        {
            IdBox.Text = formatted;
            IdBox.CaretIndex = formatted.Length;
        }
    }

    private void Save_Click(object? sender, RoutedEventArgs e)
    {
        // Validates the digits only, so spaces from formatting don't count toward the 9.
        var id = new string((IdBox.Text ?? "").Where(char.IsDigit).ToArray());
        if (id.Length != 9)
        {
            ErrorText.Text = L10n.T("IdNeeds9");
            ErrorText.IsVisible = true;
            return;
        }
        var name = (NameBox.Text ?? "").Trim();
        // Blank names fall back to the formatted ID.
        if (name.Length == 0) name = LocalIdentity.Formatted(id);
        var password = PasswordBox.Text ?? "";
        // Order matters: a typed password always wins, then editing keeps the existing token via
        // the sentinel, and a new entry gets no token.
        var token = password.Length > 0 ? AppSettings.ViewerAuthToken(password)
            : _editing is not null ? AuthKeepExisting : "";
        Close(new SavedLocation
        {
            Id = id,
            Name = name,
            Group = (GroupBox.Text ?? "").Trim(),
            Notes = NotesBox.Text ?? "",
            AuthToken = token,
            LastConnected = _editing?.LastConnected,
            Order = _editing?.Order ?? 0
        });
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(null);
}
