/*
 * Dialog for choosing the application language and entering the parent organization and
 * organization names. InitializeAsync must run after construction: it fills both names from
 * ConfigStore.Current and loads the language list. Ok writes the choices back into the config,
 * saves it to "configs.json", loads that language through AppServices and closes with true. There
 * is no cancel command, so DialogResult stays false unless Ok runs.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using MeldeNix.Core.Models;
using MeldeNix.Core.Persistence;
using MeldeNix.Core.Services;

namespace MeldeNix.App.ViewModels;

// ==========================================================================
//  Chọn ngôn ngữ hệ thống
// ==========================================================================

/// <summary>ViewModel cho hộp thoại Chọn ngôn ngữ hệ thống.</summary>
public partial class SelectLanguageViewModel : ViewModelBase
{
    [ObservableProperty]
    private ObservableCollection<LanguageItem> _languages = new();

    [ObservableProperty]
    private LanguageItem? _selectedLanguage;

    [ObservableProperty]
    private string _parentOrg = "";

    [ObservableProperty]
    private string _organization = "";

    /// <summary>True nếu người dùng nhấn OK (chọn xong).</summary>
    public bool DialogResult { get; private set; }

    private readonly ConfigStore _configStore;
    private readonly LanguageService _languageService;

    public SelectLanguageViewModel(
        ConfigStore configStore,
        LanguageService languageService)
    {
        _configStore = configStore;
        _languageService = languageService;
    }

    /// <summary>Khởi tạo: load cơ quan chủ quản, đơn vị và danh sách ngôn ngữ.</summary>
    public async Task InitializeAsync(string defaultLanguageCode)
    {
        var cfg = _configStore.Current;
        // Null becomes "", while a whitespace-only name is kept as it is.
        Organization = string.IsNullOrEmpty(cfg.Organization) ? "" : cfg.Organization;
        // A blank or whitespace-only parent organization gets a Vietnamese default only when the
        // loaded language data is "vi"; otherwise it stays "".
        ParentOrg = string.IsNullOrWhiteSpace(cfg.ParentOrg)
            ? (LanguageData.Instance?.LanguageCode == "vi" ? "BỘ GIÁO DỤC VÀ ĐÀO TẠO" : "")
            : cfg.ParentOrg;

        // The selection falls back to the first language when none matches defaultLanguageCode,
        // and stays null when the list is empty.
        var languages = await _languageService.LoadLanguagesAsync();
        Languages = new ObservableCollection<LanguageItem>(languages);

        // Match ngôn ngữ hiện tại
        SelectedLanguage = Languages.FirstOrDefault(x => x.Code == defaultLanguageCode)
                        ?? Languages.FirstOrDefault();
    }

    [RelayCommand]
    private void Ok(Window? window)
    {
        // With nothing selected, for example after an empty list, Vietnamese is used.
        var lang = SelectedLanguage ?? new LanguageItem { Code = "vi", Name = "Tiếng Việt" };

        // Lưu qua ConfigStore
        _configStore.Current.Language = lang.Code;
        _configStore.Current.ParentOrg = ParentOrg;
        _configStore.Current.Organization = Organization;
        // Saving comes after all three fields are set, so the file gets the whole selection, and
        // the language is loaded only after saving.
        _configStore.Save("configs.json");

        // Load localization trong memory
        Services.AppServices.LoadLanguage(lang.Code);
        
        // Set before Close so the caller sees true once the window returns.
        DialogResult = true;
        window?.Close(true);
    }
}
