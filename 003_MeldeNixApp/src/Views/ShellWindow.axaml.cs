using Avalonia.Controls;
using Avalonia.Threading;
using MeldeNix.App.Services;
using MeldeNix.App.ViewModels;

namespace MeldeNix.App.Views;

public partial class ShellWindow : Window
{
    public ShellWindow()
    {
        InitializeComponent();
        // Set before the window opens so header bindings resolve against ShellViewModel.
        DataContext = new ShellViewModel();

        // Attach only after Opened, so toasts are hosted by a window that is already shown.
        Opened += (_, _) =>
        {
            // Toast overlay hosting.
            ToastService.AttachTo(this);
        };
    }
}
