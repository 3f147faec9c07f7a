/*
 * Avalonia window that loads its markup, optionally bound to a view model.
 */
using Avalonia.Controls;
using MeldeNix.App.ViewModels;

namespace MeldeNix.App.Views;

public partial class SelectLanguageWindow : Window
{
    public SelectLanguageWindow() { InitializeComponent(); }
    /// <summary>
    /// Calls this() first so the markup loads before DataContext is set.
    /// </summary>
    public SelectLanguageWindow(SelectLanguageViewModel vm) : this() { DataContext = vm; }
}
