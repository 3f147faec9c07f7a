using Avalonia.Controls;
using Avalonia.Input;
using MeldeNix.App.Services;
using MeldeNix.App.ViewModels;

namespace MeldeNix.App.Views;

/// <summary>
/// Bộ công cụ chuyển tệp câu hỏi dạng tự do (.docx) sang dạng bảng câu hỏi: thêm/bớt file, đặt tiền tố,
/// chọn thư mục đầu ra. Khi đang chuyển, thanh tiến trình hiện ra và các
/// nút thao tác bị khoá.
/// </summary>
public partial class ConvertToolsDialog : Window
{
    public ConvertToolsDialog()
    {
        InitializeComponent();
        // Toasts are attached when the window opens, not during construction.
        Opened += (_, _) => ToastService.AttachTo(this);
    }

    /// <summary>
    /// Chains to the parameterless constructor so controls load before the view model is bound.
    /// </summary>
    public ConvertToolsDialog(ConvertToolsViewModel vm) : this()
    {
        DataContext = vm;
    }
}
