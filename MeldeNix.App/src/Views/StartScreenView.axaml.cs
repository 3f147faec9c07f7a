/*
 * Turns taps on recent-folder entries into view-model commands: a single tap runs SelectCommand
 * and a double tap runs OpenRecentCommand, each receiving the entry bound to the tapped control.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using MeldeNix.App.ViewModels;

namespace MeldeNix.App.Views;

public partial class StartScreenView : UserControl
{
    public StartScreenView()
    {
        InitializeComponent();
    }

    private void OnItemTapped(object? sender, TappedEventArgs e)
    {
        // The tap is ignored unless the sender holds a RecentFolderItem and this view is bound to
        // a StartScreenViewModel.
        if (sender is Control c && c.DataContext is RecentFolderItem item &&
            DataContext is StartScreenViewModel vm)
        {
            vm.SelectCommand.Execute(item);
        }
    }

    private void OnItemDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is Control c && c.DataContext is RecentFolderItem item &&
            DataContext is StartScreenViewModel vm)
        {
            vm.OpenRecentCommand.Execute(item);
        }
    }
}
