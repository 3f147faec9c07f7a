/*
 * Exposes current configuration values to the main window and runs the language dialog. Afterwards
 * it re-announces those values so bindings read them again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeldeNix.App.Services;
using MeldeNix.App.Views;
using Avalonia.Controls;
using System;
using System.Threading.Tasks;

namespace MeldeNix.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// These read AppServices.Configs.Current on every get and store nothing, so the screen updates
    /// only when a change notification is raised.
    /// </summary>
    public string LanguageCode => AppServices.Configs.Current.Language;
    public string Organization => AppServices.Configs.Current.Organization;
    public string ParentOrg => AppServices.Configs.Current.ParentOrg;
    public string SettingPath => AppServices.SettingPath;

    [RelayCommand]
    private async Task ChangeLanguage(Window window)
    {
        var vm = new SelectLanguageViewModel(AppServices.Configs, AppServices.Languages);
        await vm.InitializeAsync(LanguageCode);
        var dlg = new SelectLanguageWindow(vm);
        await dlg.ShowDialog<bool?>(window);
        // Raised whatever the dialog returns; SettingPath is not re-announced.
        OnPropertyChanged(nameof(LanguageCode));
        OnPropertyChanged(nameof(Organization));
        OnPropertyChanged(nameof(ParentOrg));
    }
}
