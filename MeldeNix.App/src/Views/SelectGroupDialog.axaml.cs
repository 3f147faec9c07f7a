/*
 * Avalonia dialog window; the view-model constructor loads the markup first, then binds the model
 * as DataContext.
 */
using Avalonia.Controls;
using MeldeNix.App.ViewModels;

namespace MeldeNix.App.Views;

public partial class SelectGroupDialog : Window
{
    public SelectGroupDialog() => InitializeComponent();

    public SelectGroupDialog(SelectGroupViewModel vm) : this()
    {
        DataContext = vm;
    }
}
