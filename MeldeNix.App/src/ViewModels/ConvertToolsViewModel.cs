/*
 * Runs a batch conversion of Word .docx files through QuestionConverter.ConvertAsync. Each file
 * carries its own prefix, and KieuDapAn and the current language code apply to the whole batch.
 * Files picked in the dialog build the Files list, and Convert works through a snapshot of that
 * list one file at a time, writing each result into OutputFolder. While it runs, it updates each
 * entry's Status and the progress counters. At the end it shows a summary toast and opens the
 * folder if at least one file converted.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls;
using MeldeNix.App.Services;
using MeldeNix.Core.DocumentEngine;
using MeldeNix.Core.Services;

namespace MeldeNix.App.ViewModels;

public partial class ConvertToolsViewModel : ViewModelBase
{
    public partial class FileEntry : ObservableObject
    {
        [ObservableProperty] private string _path   = "";
        /// <summary>
        /// Default prefix for a newly added file, passed to ConvertAsync for that file only.
        /// </summary>
        [ObservableProperty] private string _prefix = "CH";
        [ObservableProperty] private string _status = "";

        public string FileName => System.IO.Path.GetFileName(Path);
    }

    [ObservableProperty] private ObservableCollection<FileEntry> _files     = new();
    [ObservableProperty] private FileEntry?                      _selectedFile;
    [ObservableProperty] private string  _outputFolder   = "";
    [ObservableProperty] private int     _kieuDapAn;
    [ObservableProperty] private string  _statusMessage  = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConvert))]
    private bool _isConverting;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressLabel))]
    private int _progressCurrent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressLabel))]
    private int _progressTotal;

    /// <summary>
    /// Recomputed whenever either counter changes, e.g. "3" and "10" filled into the localized
    /// template.
    /// </summary>
    public string ProgressLabel => string.Format(
        Localizer.Instance["convert_msg_progress"], ProgressCurrent, ProgressTotal);
    public bool CanConvert => Files.Count > 0 && !IsConverting;

    public ConvertToolsViewModel(string defaultOutputFolder)
    {
        OutputFolder = defaultOutputFolder;
        // Files.Count raises no change notification of its own, so every add or remove re-raises
        // CanConvert for the bound button.
        Files.CollectionChanged += (_, _) => OnPropertyChanged(nameof(CanConvert));
    }

    [RelayCommand]
    private async Task AddFiles(Window window)
    {
        var provider = TopLevel.GetTopLevel(window)?.StorageProvider;
        if (provider is null) return;

        var result = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title         = "Chọn tệp Word cần chuyển đổi",
            AllowMultiple = true,
            FileTypeFilter = new[] { new FilePickerFileType("Word (.docx)") { Patterns = new[] { "*.docx" } } },
        });

        foreach (var f in result)
        {
            var path = f.Path.LocalPath;
            // The case-insensitive match skips a file already in the list, including one picked
            // twice in the same selection.
            if (Files.Any(e => string.Equals(e.Path, path, StringComparison.OrdinalIgnoreCase)))
                continue;

            Files.Add(new FileEntry { Path = path });
        }
    }

    [RelayCommand]
    private void RemoveFile()
    {
        // With nothing selected the command does nothing.
        if (SelectedFile is null) return;
        Files.Remove(SelectedFile);
    }

    [RelayCommand]
    private async Task BrowseOutput(Window window)
    {
        var provider = TopLevel.GetTopLevel(window)?.StorageProvider;
        if (provider is null) return;

        var result = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title         = "Chọn thư mục đầu ra",
            AllowMultiple = false,
        });

        // A cancelled picker returns an empty list, which leaves OutputFolder unchanged.
        if (result.Count > 0)
            OutputFolder = result[0].Path.LocalPath;
    }

    [RelayCommand]
    private async Task Convert(Window window)
    {
        var loc = Localizer.Instance;

        if (string.IsNullOrWhiteSpace(OutputFolder))
        {
            StatusMessage = loc["convert_msg_select_output_required"];
            return;
        }

        if (!Directory.Exists(OutputFolder))
        {
            // A folder that cannot be created stops the run before any file is touched, and the
            // reason goes into StatusMessage.
            try { Directory.CreateDirectory(OutputFolder); }
            catch (Exception ex)
            {
                StatusMessage = string.Format(loc["convert_msg_create_output_failed"], ex.Message);
                return;
            }
        }

        IsConverting = true;
        ProgressTotal   = Files.Count;
        ProgressCurrent = 0;
        int ok = 0;
        int errors = 0;

        try
        {
            // Iterates a copy so that adding or removing files during the awaits cannot break the
            // loop.
            foreach (var entry in Files.ToList())
            {
                ProgressCurrent++;
                entry.Status = loc["convert_msg_processing"];
                // The name is chosen just before each conversion, so two inputs sharing a file
                // name get distinct outputs once the earlier one exists on disk.
                var outputName = NextAvailableName(OutputFolder, Path.GetFileName(entry.Path));
                var outputPath = Path.Combine(OutputFolder, outputName);
                var langCode   = LanguageData.Instance?.LanguageCode;
                var r = await QuestionConverter
                    .ConvertAsync(entry.Path, outputPath, entry.Prefix, KieuDapAn, lang: langCode)
                    .ConfigureAwait(true);

                if (r.Success)
                {
                    entry.Status = string.Format(loc["convert_msg_file_done"], r.QuestionCount);
                    ok++;
                }
                else
                {
                    // An error without a message shows as "?".
                    entry.Status = string.Format(loc["convert_msg_file_error"], r.Error ?? "?");
                    errors++;
                }
            }

            // Uses ProgressTotal, the size of the snapshot, even if the list changed during the run.
            var finalMsg = string.Format(loc["convert_msg_done"], ok, ProgressTotal, errors);
            StatusMessage = finalMsg;
            if (errors == 0)
                ToastService.ShowSuccess(finalMsg);
            else
                ToastService.ShowWarning(finalMsg);

            if (ok > 0)
                OpenOutputFolder();
        }
        finally
        {
            // Re-enables the commands even if ConvertAsync throws, and the exception still
            // propagates.
            IsConverting = false;
        }
    }

    private void OpenOutputFolder()
    {
        try
        {
            if (Directory.Exists(OutputFolder))
                Process.Start(new ProcessStartInfo(OutputFolder) { UseShellExecute = true });
        }
        catch { /* ignore — opening Explorer is a convenience, not a critical path */ }
    }

    [RelayCommand]
    private void Close(Window window) => window.Close();

    // ── helpers ───────────────────────────────────────────────────────

    /// <summary>
    /// If fileName is taken, find the next free name by appending -1, -2, …
    /// e.g. "Chuong01.docx" → "Chuong01-1.docx"
    /// </summary>
    private static string NextAvailableName(string folder, string fileName)
    {
        // A free name is returned unchanged; only a taken one gets a numbered suffix.
        if (!File.Exists(Path.Combine(folder, fileName))) return fileName;

        var baseName = Path.GetFileNameWithoutExtension(fileName);
        var ext      = Path.GetExtension(fileName);
        // For example, if "Chuong01.docx" and "Chuong01-1.docx" both exist, n=1 fails and n=2
        // returns "Chuong01-2.docx".
        for (int n = 1; n < 10000; n++)
        {
            var candidate = $"{baseName}-{n}{ext}";
            if (!File.Exists(Path.Combine(folder, candidate))) return candidate;
        }
        // After suffixes 1 to 9999 are all taken, the original name is returned.
        return fileName; // fallback (very unlikely)
    }
}
