/*
 * A XAML markup extension that returns L10n.T(Key) when the markup is loaded; Key defaults to an
 * empty string.
 */
using System;
using System.Runtime.CompilerServices;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace TaltaVo.App.Localization;

public sealed class TExtension : MarkupExtension
{
    public string Key
    {
        get;
        set;
    } = "";


    public TExtension()
    {
    }

    public TExtension(string key)
    {
        Key = key;
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return L10n.T(Key);
    }
}
