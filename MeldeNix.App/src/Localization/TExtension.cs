using System;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using MeldeNix.Core.Services;

namespace MeldeNix.App.Localization;

/// <summary>
/// <c>{loc:T key}</c>: a one-way binding that reads <c>Localizer.Instance[key]</c>, so the text follows a
/// language change. It listens to <c>Localizer.LanguageCode</c>, which changes when another language is
/// loaded (the "Item[]" notice is not one Avalonia's indexer bindings react to).
/// </summary>
public class TExtension : MarkupExtension
{
    public TExtension(string key) => Key = key;

    public string Key { get; set; }

    public override object ProvideValue(IServiceProvider? serviceProvider)
    {
        var key = Key;
        return new Binding(nameof(Localizer.LanguageCode))
        {
            Source = Localizer.Instance,
            Mode = BindingMode.OneWay,
            Converter = new FuncValueConverter<string, string>(_ => Localizer.Instance[key]),
        };
    }
}
