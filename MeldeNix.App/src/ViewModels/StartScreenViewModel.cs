/*
 * Drives the start screen. It mirrors the stored list of recent bank folders, opens a bank from a
 * folder picker or a recent entry, and launches the settings, conversion, mix-test, sample and
 * help actions. Most changes to the recent list are saved through AppServices.RecentFolders and
 * then re-read by ReloadFromStore. RemoveRecent instead drops its item in place. Opening a bank
 * loads it, offers autosave recovery, shows it in the shell and, when needed, opens the skill
 * manager.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeldeNix.App.Services;
using MeldeNix.App.Views;

namespace MeldeNix.App.ViewModels;

/// <summary>
/// ViewModel for the start screen: an "Open folder / Recent folders" header page with a list of
/// recently opened bank folders.
/// </summary>
public partial class StartScreenViewModel : ViewModelBase
{
    [ObservableProperty] private ObservableCollection<RecentFolderItem> _recent = new();
    [ObservableProperty] private RecentFolderItem? _selected;

    /// <summary>
    /// Raised by hand after each reload or removal, because nothing watches Recent for this
    /// property.
    /// </summary>
    public bool IsEmpty => Recent.Count == 0;

    public StartScreenViewModel()
    {
        AppServices.RecentFolders.Load();
        ReloadFromStore();
    }

    private void ReloadFromStore()
    {
        Recent.Clear();
        // Shows stored entries in reverse order and hides folders that no longer exist, without
        // pruning them from the store.
        foreach (var p in Enumerable.Reverse(AppServices.RecentFolders.Entries))
            if (Directory.Exists(p)) Recent.Add(new RecentFolderItem(p));
        OnPropertyChanged(nameof(IsEmpty));
    }

    [RelayCommand]
    private void Select(RecentFolderItem? item)
    {
        if (item is null) return;
        // Only the clicked item stays flagged; every other item is cleared.
        foreach (var r in Recent) r.IsSelected = ReferenceEquals(r, item);
        Selected = item;
    }

    [RelayCommand]
    private async Task OpenBank(Window window)
    {
        var provider = TopLevel.GetTopLevel(window)?.StorageProvider;
        // Without a top-level there is no storage provider, so the command returns; a cancelled
        // picker yields an empty list.
        if (provider is null) return;

        var picks = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Chọn thư mục ngân hàng câu hỏi",
            AllowMultiple = false,
        });
        if (picks.Count == 0) return;

        var folder = picks[0].Path.LocalPath;
        // The folder is recorded and saved before loading, so it stays listed even if opening the
        // bank fails.
        AppServices.RecentFolders.Touch(folder);
        AppServices.RecentFolders.Save();
        ReloadFromStore();
        await OpenBankFolderAsync(window, folder);
    }

    [RelayCommand]
    private async Task OpenRecent(RecentFolderItem? item)
    {
        if (item is null) return;
        // A folder deleted since it was listed is dropped from the store instead of opened.
        if (!Directory.Exists(item.Path))
        {
            AppServices.RecentFolders.Remove(item.Path);
            AppServices.RecentFolders.Save();
            ReloadFromStore();
            return;
        }
        AppServices.RecentFolders.Touch(item.Path);
        AppServices.RecentFolders.Save();
        ReloadFromStore();
        // This command has no window parameter, so it uses the desktop lifetime's main window.
        // Under any other lifetime the list is updated, but no bank opens.
        if (Avalonia.Application.Current?.ApplicationLifetime
                is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime life
            && life.MainWindow is { } window)
            await OpenBankFolderAsync(window, item.Path);
    }

    [RelayCommand]
    private async Task RemoveRecent(RecentFolderItem? item)
    {
        if (item is null) return;
        if (Avalonia.Application.Current?.ApplicationLifetime
                is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime life
            || life.MainWindow is not { } window) return;
        var loc = MeldeNix.Core.Services.Localizer.Instance;
        var confirm = await ConfirmDialog.ShowAsync(window,
            loc["start_confirm_remove_link_title"],
            string.Format(loc["start_confirm_remove_link_body"], item.Name), "Có", "Không");
        if (!confirm) return;
        AppServices.RecentFolders.Remove(item.Path);
        AppServices.RecentFolders.Save();
        // Removing the item directly, rather than reloading, keeps the rest of the list and its
        // selection flags as they were.
        Recent.Remove(item);
        OnPropertyChanged(nameof(IsEmpty));
    }

    [RelayCommand]
    private async Task Settings(Window window)
    {
        var vm = new SelectLanguageViewModel(AppServices.Configs, AppServices.Languages);
        await vm.InitializeAsync(AppServices.Configs.Current.Language);
        await new SelectLanguageWindow(vm).ShowDialog<bool?>(window);
    }

    [RelayCommand]
    private void MixTest()
    {
        ShellViewModel.Current?.ShowMixTest();
    }

    [RelayCommand]
    private async Task ConvertTools(Window window)
    {
        // Starts from the top listed folder, which is the last stored entry, or from Documents
        // when the list is empty.
        var vm = new ConvertToolsViewModel(Recent.FirstOrDefault()?.Path
                                           ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        await new ConvertToolsDialog(vm).ShowDialog<object?>(window);
    }

    [RelayCommand]
    private void DownloadSample()
    {
        // A missing language instance falls back to Vietnamese, and any other code gets the
        // English sample.
        var lang = Core.Services.LanguageData.Instance?.LanguageCode ?? "vi";
        var url = lang == "vi"
            ? "https://downloads.example/downloads/vi/du_lieu_mau.zip"
            : "https://downloads.example/downloads/en/samples.zip";
        // Two browser tabs: the sample download and the home page.
        OpenUrl(url);
        OpenUrl("https://downloads.example/");
    }

    [RelayCommand]
    private void Help()
    {
        HelpLinks.Open(null);
    }

    private static void OpenUrl(string url)
    {
        // Shell execution hands the URL to the system's default handler. Any failure is discarded,
        // so the command then does nothing.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    private async Task OpenBankFolderAsync(Window window, string folder)
    {
        var bankVm = new TestBankViewModel(folder);
        await bankVm.InitializeAsync();
        // Recovery is offered after loading and before the bank is shown in the shell.
        await bankVm.TryRecoverAutosaveAsync(window);
        ShellViewModel.Current?.ShowBank(bankVm);
        // First-time folder: prompt the user to declare the cognitive levels up-front.
        if (bankVm.NeedsSkillDeclaration)
            await bankVm.ManageSkillsCommand.ExecuteAsync(window);
    }
}
