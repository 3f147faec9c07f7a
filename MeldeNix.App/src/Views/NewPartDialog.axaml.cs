/*
 * Avalonia dialog window that loads its XAML markup and optionally binds a supplied view model.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MeldeNix.App.ViewModels;

namespace MeldeNix.App.Views;

public partial class NewPartDialog : Window
{
    public NewPartDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to the parameterless constructor loads the markup before the view model becomes
    /// DataContext.
    /// </summary>
    public NewPartDialog(NewPartDialogViewModel vm) : this()
    {
        DataContext = vm;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
