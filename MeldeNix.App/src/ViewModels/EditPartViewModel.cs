/*
 * Backs the dialog that edits Ten. Ok closes the window with true only when Ten has non-whitespace
 * text; otherwise it shows a localized error and the dialog stays open. Cancel closes it with
 * false.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeldeNix.App.Services;
using MeldeNix.Core.Services;

namespace MeldeNix.App.ViewModels;

// Dialog sửa tên thành phần.
public partial class EditPartViewModel : ViewModelBase
{
    public bool DialogResult { get; private set; }
    [ObservableProperty] string _ten = "";
    [ObservableProperty] string _errorMessage = "";

    public EditPartViewModel(string ten)
    {
        Ten = ten;
    }

    [RelayCommand]
    private void Ok(Window window)
    {
        var loc = Localizer.Instance;
        // Clears the error left by an earlier failed attempt; Ten is checked as typed and never
        // trimmed.
        ErrorMessage = "";
        if (string.IsNullOrWhiteSpace(Ten))
        {
            ErrorMessage = loc.T("new_part_err_name_required", "Bạn phải nhập Tên.");
            return;
        }
        DialogResult = true;
        window.Close(true);
    }

    [RelayCommand]
    private void Cancel(Window window)
    {
        DialogResult = false;
        window.Close(false);
    }
}
