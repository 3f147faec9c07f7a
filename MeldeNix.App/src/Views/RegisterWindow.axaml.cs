using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using MeldeNix.App.ViewModels;

namespace MeldeNix.App.Views;

/// <summary>
/// Form đăng ký bản quyền — điền OrgName / PhoneNumber / Email, hệ thống sẽ tự sinh
/// RequestCode. Sau khi user gõ xong code được điền vào ô dưới cùng.
/// </summary>
public partial class RegisterWindow : Window
{
    /// <summary>
    /// Parameterless constructor lets the window be created without a view model.
    /// </summary>
    public RegisterWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to this() so the XAML is loaded before DataContext is set and the compiled bindings
    /// resolve against the view model.
    /// </summary>
    public RegisterWindow(RegisterViewModel vm) : this()
    {
        DataContext = vm;
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
