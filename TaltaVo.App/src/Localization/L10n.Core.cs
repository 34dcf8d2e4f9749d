/*
 * Init fixes the language and passes it to the account session; T looks a key up in French, then
 * English, falling back to the key itself.
 */
using System;

namespace TaltaVo.App.Localization;

public static partial class L10n
{
    public static void Init(string? setting)
    {
        Lang = string.IsNullOrWhiteSpace(setting)
            ? System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
            : setting;
        // Only "fr" or "en" survive here: "fr-CA" becomes "fr", "de" becomes "en".
        Lang = Lang.StartsWith("fr", StringComparison.OrdinalIgnoreCase) ? "fr" : "en";
        TaltaVo.Services.AccountSession.Language = Lang;
    }

    public static string T(string key) =>
        Lang == "fr" && Fr.TryGetValue(key, out var v) ? v
        : En.TryGetValue(key, out var e) ? e
        : key;
}
