using System;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using MeldeNix.Core.Services;

namespace MeldeNix.App.Localization;

/// <summary>
/// <c>{loc:T key}</c>: a one-way binding to <c>Localizer.Instance[key]</c>, so the text follows a
/// language change (the Localizer raises "Item[]" when it loads another language).
/// </summary>
public class TExtension : MarkupExtension
{
    public TExtension(string key) => Key = key;

    public string Key { get; set; }

    public override object ProvideValue(IServiceProvider? serviceProvider)
        => new Binding($"[{Key}]") { Source = Localizer.Instance, Mode = BindingMode.OneWay };
}
