/*
 * Avalonia window whose second constructor sets an EditPartViewModel as its binding DataContext.
 */
using Avalonia.Controls;
using MeldeNix.App.ViewModels;

namespace MeldeNix.App.Views;

public partial class EditPartDialog : Window
{
    public EditPartDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to this() loads the XAML before the view model is assigned.
    /// </summary>
    public EditPartDialog(EditPartViewModel vm) : this()
    {
        DataContext = vm;
    }
}
