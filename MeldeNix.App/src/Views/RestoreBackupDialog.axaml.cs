/*
 * Avalonia dialog window whose markup binds to a supplied restore-backup view model.
 */
using Avalonia.Controls;
using MeldeNix.App.ViewModels;

namespace MeldeNix.App.Views;

public partial class RestoreBackupDialog : Window
{
    public RestoreBackupDialog() => InitializeComponent();

    /// <summary>
    /// Chains to the parameterless constructor so the markup loads before DataContext is set.
    /// </summary>
    public RestoreBackupDialog(RestoreBackupViewModel vm) : this()
    {
        DataContext = vm;
    }
}
