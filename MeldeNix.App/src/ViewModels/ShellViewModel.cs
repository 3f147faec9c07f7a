/*
 * Holds the page shown in the shell's content area. Each Show method replaces CurrentPage and sets
 * IsHome and PageTitle; the bank and mix pages also set HelpSection. The constructor opens the
 * start screen and publishes the instance through the static Current, so other view models can
 * switch pages.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeldeNix.Core.Services;
namespace MeldeNix.App.ViewModels;

/// <summary>Điều phối trang hiển thị trong vùng nội dung bên phải.</summary>
public partial class ShellViewModel : ViewModelBase
{
    /// <summary>
    /// Points at the most recently constructed shell.
    /// </summary>
    public static ShellViewModel? Current { get; private set; }

    [ObservableProperty] private ViewModelBase? _currentPage;
    [ObservableProperty] private bool _isHome = true;
    [ObservableProperty] private string _pageTitle = "";

    /// <summary>Section id hiện tại — để ShellWindow biết nhấn phím F1 thì mở section nào.</summary>
    [ObservableProperty] private string _helpSection = "";

    public ShellViewModel()
    {
        Current = this;
        ShowStart();
    }

    /// <summary>
    /// A new start screen is created on every call, and HelpSection keeps whatever the previous
    /// page set.
    /// </summary>
    public void ShowStart()
    {
        CurrentPage = new StartScreenViewModel();
        IsHome = true;
        PageTitle = "";
    }

    /// <summary>
    /// Shows the bank view model the caller passes in, whereas ShowMixTest builds a new
    /// MixTestViewModel each time.
    /// </summary>
    public void ShowBank(TestBankViewModel bank)
    {
        CurrentPage = bank;
        IsHome = false;
        PageTitle = Localizer.Instance.T("bank_title", "Ngân hàng câu hỏi");
        HelpSection = "ngan-hang";
    }

    public void ShowMixTest()
    {
        CurrentPage = new MixTestViewModel();
        IsHome = false;
        PageTitle = Localizer.Instance.T("mix_dialog_title", "Trộn đề thi");
        HelpSection = "tron-de";
    }

    [RelayCommand]
    private void GoHome() => ShowStart();
}
