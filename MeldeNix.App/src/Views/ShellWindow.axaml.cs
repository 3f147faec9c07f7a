/*
 * Main window that builds its own ShellViewModel, hands itself to ToastService once opened, and
 * turns F1 into opening help for the view model's current section.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using MeldeNix.App.Services;
using MeldeNix.App.ViewModels;

namespace MeldeNix.App.Views;

public partial class ShellWindow : Window
{
    public ShellWindow()
    {
        InitializeComponent();
        DataContext = new ShellViewModel();

        Opened += (_, _) =>
        {
            // Toast overlay hosting.
            ToastService.AttachTo(this);
        };
    }

    /// <summary>F1 opens the help section of the current page (ShellViewModel.HelpSection).</summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // F1 is ignored if DataContext has been replaced by anything other than a ShellViewModel.
        if (e.Key == Key.F1 && DataContext is ShellViewModel vm)
        {
            HelpLinks.Open(vm.HelpSection);
            // Marked handled before the base call so later handlers can see that F1 was consumed.
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }
}
