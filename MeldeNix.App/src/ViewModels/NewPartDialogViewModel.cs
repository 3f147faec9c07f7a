/*
 * Backs a dialog that collects a part's name, a .docx file path and a handling type, and closes
 * the window with true only after both fields pass checks. The constructor preselects the type and
 * may prefill the path, taking the name from the file stem. BrowseFile fills the path from a
 * single-file picker and sets the name only while it is blank. Ok checks the name first and then
 * that the file exists, reporting the first failure in ErrorMessage. Callers read DialogResult,
 * LoaiCH, Ten and TenTep once the window closes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeldeNix.Core.Services;

namespace MeldeNix.App.ViewModels;

/// <summary>
/// Collects a part's drafter-visible name (Ten), source
/// file (TenTep) and LoaiCH (post-mix handling type: 0 — TBP data from another test generator,
/// 1 — general mixing format of this app).
/// </summary>
public partial class NewPartDialogViewModel : ViewModelBase
{
    public class LoaiOption
    {
        public int Id { get; init; }
        public string Name { get; init; } = "";
        public override string ToString() => Name;
    }

    /// <summary>
    /// With nothing selected the type falls back to 1, the same default the constructor uses.
    /// </summary>
    public int LoaiCH => SelectedLoai?.Id ?? 1;
    public bool DialogResult { get; private set; }
    public List<LoaiOption> LoaiOptions { get; } = new()
    {
        new LoaiOption { Id = 0, Name = Localizer.Instance.T("old_template", "Mẫu TL khác") },
        new LoaiOption { Id = 1, Name = Localizer.Instance.T("general_template", "Mẫu chung TN & TL") },
    };

    [ObservableProperty] private LoaiOption _selectedLoai;
    [ObservableProperty] private string _ten = "";
    [ObservableProperty] private string _tenTep = "";
    [ObservableProperty] private string _errorMessage = "";

    public NewPartDialogViewModel(int defaultLoai = 1, string? defaultTenTep = null)
    {
        // An unknown defaultLoai, e.g. 5, matches no option and falls back to LoaiOptions[1],
        // which works only because that entry has Id 1.
        SelectedLoai = LoaiOptions.FirstOrDefault(o => o.Id == defaultLoai) ?? LoaiOptions[1];
        if (!string.IsNullOrWhiteSpace(defaultTenTep))
        {
            TenTep = defaultTenTep;
            // The name is the file stem, e.g. "C:\bank\Part1.docx" gives "Part1".
            Ten = System.IO.Path.GetFileNameWithoutExtension(defaultTenTep);
        }
    }

    [RelayCommand]
    private async Task BrowseFile(Window window)
    {
        var top = TopLevel.GetTopLevel(window);
        // With no storage provider the command returns without any message.
        if (top?.StorageProvider is not { } provider) return;

        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Chọn tệp câu hỏi (.docx)",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Word (.docx)") { Patterns = new[] { "*.docx" } },
            },
        });
        // An empty list from the picker leaves TenTep unchanged.
        if (files.Count == 0) return;

        TenTep = files[0].Path.LocalPath;
        // A name the user already typed is kept; only a blank name takes the file stem.
        if (string.IsNullOrWhiteSpace(Ten))
            Ten = System.IO.Path.GetFileNameWithoutExtension(TenTep);
    }

    [RelayCommand]
    private void Ok(Window window)
    {
        var loc = Localizer.Instance;
        // Cleared first so that a check that now passes doesn't leave an old message showing.
        ErrorMessage = "";
        if (string.IsNullOrWhiteSpace(Ten))
        {
            ErrorMessage = loc.T("new_part_err_name_required", "Bạn phải nhập Tên.");
            return;
        }
        // File.Exists also rejects a path that was valid when picked but whose file is gone by the
        // time Ok runs.
        if (string.IsNullOrWhiteSpace(TenTep) || !System.IO.File.Exists(TenTep))
        {
            ErrorMessage = loc["new_part_err_file_required"];
            return;
        }
        // DialogResult is set before Close so the caller sees true as soon as the window returns.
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
