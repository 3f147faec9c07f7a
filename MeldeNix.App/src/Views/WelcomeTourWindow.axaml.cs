using Avalonia.Controls;
using Avalonia.Data.Converters;
using MeldeNix.App.ViewModels;
using MeldeNix.Core.Services;

namespace MeldeNix.App.Views;

/// <summary>The first-run tour: one step (emoji, title, body) at a time.</summary>
public partial class WelcomeTourWindow : Window
{
    /// <summary>A step's title/body key → its text in the current language.</summary>
    public static FuncValueConverter<string?, string> Translate { get; } = new(key => Localizer.Instance[key ?? ""]);

    public WelcomeTourWindow() { InitializeComponent(); }

    public WelcomeTourWindow(WelcomeTourViewModel vm) : this() { DataContext = vm; }
}
