using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TaltaVo.App.Localization;

namespace TaltaVo.App;

/// <summary>Asks whether to trust a device whose security key changed since the last connection.</summary>
public static class KeyTrustDialog
{
    /// <summary>True only when the user chose to trust the new key; closing the window refuses.</summary>
    public static Task<bool> AskAsync(Window owner, string message)
    {
        var window = new Window
        {
            Title = "TaltaVo", Width = 460, SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = new SolidColorBrush(Color.Parse("#0E1626")),
        };
        // Trust carries the danger style and Cancel the primary one, so the highlighted choice is
        // the refusal.
        var trust = new Button { Content = L10n.T("TrustNewKey"), Classes = { "danger" } };
        var cancel = new Button { Content = L10n.T("Cancel"), Classes = { "primary" } };
        // The button sets the dialog result. Closing the window any other way leaves no result, so
        // ShowDialog<bool> yields false.
        trust.Click += (_, _) => window.Close(true);
        cancel.Click += (_, _) => window.Close(false);
        window.Content = new StackPanel
        {
            Margin = new Thickness(20), Spacing = 14,
            Children =
            {
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = L10n.T("KeyChangedHint"), TextWrapping = TextWrapping.Wrap, Classes = { "mute" } },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { trust, cancel } },
            },
        };
        // The task completes only when the window closes.
        return window.ShowDialog<bool>(owner);
    }
}
