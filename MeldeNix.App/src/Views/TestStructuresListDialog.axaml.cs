using Avalonia.Controls;
using Avalonia.Input;
using MeldeNix.App.ViewModels;
using MeldeNix.Core.Models;

namespace MeldeNix.App.Views;

/// <summary>
/// "Create New" structures list. Double-click or per-row Open runs through OkCommand.
/// Minimal code-behind — layout is in XAML.
/// </summary>
public partial class TestStructuresListDialog : Window
{
    public TestStructuresListDialog()
    {
        InitializeComponent();
        // The modal list disables the window below it, so its undo notices show here.
        Opened += (_, _) => Services.ToastService.AttachTo(this);
    }

    /// <summary>
    /// The parameterless constructor remains for the XAML loader and designer; this one is what
    /// supplies the view model.
    /// </summary>
    public TestStructuresListDialog(TestStructuresListViewModel vm) : this()
    {
        DataContext = vm;
    }

    /// <summary>
    /// Double-clicking the grid runs OkCommand (CanExecute-guarded) on the current selection;
    /// nothing happens while no structure is selected.
    /// </summary>
    private void OnStructuresGridDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not TestStructuresListViewModel vm) return;
        // Double-tapping a header or empty grid area with nothing selected must not open anything.
        if (vm.SelectedStructure == null) return;
        if (vm.OkCommand.CanExecute(this))
        {
            vm.OkCommand.Execute(this);
        }
    }

    /// <summary>
    /// Points SelectedStructure at the row whose button was clicked, so the row's Open button
    /// and ⋯ menu (Clone/MoveUp/MoveDown) act on that row even when it isn't selected yet.
    /// </summary>
    private bool TrySelectRow(object? sender, out TestStructuresListViewModel? vm)
    {
        vm = DataContext as TestStructuresListViewModel;
        if (vm == null) return false;
        // The row's DataContext is its TestStructure; a sender without one leaves the selection
        // unchanged and returns false.
        if ((sender as Control)?.DataContext is not TestStructure structure) return false;
        vm.SelectedStructure = structure;
        return true;
    }

    private void OnOpenRowClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (!TrySelectRow(sender, out var vm)) return;
        // vm is non-null here because TrySelectRow returned true only after assigning it.
        if (vm!.OkCommand.CanExecute(this))
        {
            vm.OkCommand.Execute(this);
        }
    }

    private void OnRowMenuButtonClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Only selects the row so the flyout's Clone/MoveUp/MoveDown handlers, which read
        // SelectedStructure, act on this row; the flyout itself opens from the Button.Flyout in
        // XAML.
        TrySelectRow(sender, out _);
    }

    private void OnCloneRowClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Relies on OnRowMenuButtonClick having already set SelectedStructure; the command takes
        // no parameter and works on the current selection.
        if (DataContext is not TestStructuresListViewModel vm) return;
        if (vm.CloneStructureCommand.CanExecute(null))
        {
            vm.CloneStructureCommand.Execute(null);
        }
    }

    private void OnMoveUpRowClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not TestStructuresListViewModel vm) return;
        if (vm.MoveUpCommand.CanExecute(null))
        {
            vm.MoveUpCommand.Execute(null);
        }
    }

    private void OnMoveDownRowClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not TestStructuresListViewModel vm) return;
        if (vm.MoveDownCommand.CanExecute(null))
        {
            vm.MoveDownCommand.Execute(null);
        }
    }
}
