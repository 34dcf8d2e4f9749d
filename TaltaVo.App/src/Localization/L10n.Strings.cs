/*
 * Holds the current language code, which is "en" until Init replaces it.
 */
namespace TaltaVo.App.Localization;

public static partial class L10n
{
    public static string Lang { get; private set; } = "en";
}
