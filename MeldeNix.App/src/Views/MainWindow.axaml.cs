using Avalonia.Controls;

namespace MeldeNix.App.Views;

/// <summary>
/// Main window — lightweight host.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Loads the XAML layout; its bindings resolve only after a MainWindowViewModel becomes
        // DataContext.
        InitializeComponent();
    }
}
