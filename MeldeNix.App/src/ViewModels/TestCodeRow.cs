/*
 * Holds one row's index and code, raising change notifications when either generated property
 * changes.
 */
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace MeldeNix.App.ViewModels;

public partial class TestCodeRow : ObservableObject
{
    [ObservableProperty]
    private int _index;

    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    [ObservableProperty]
    private string _code = "";
}
