/*
 * Lists the store's backup files as BackupItem rows, preselects the first one, and lets the user
 * restore or cancel. Restore loads the selected file through the same TestBankStore; only a
 * successful load sets RestoredBank and DialogResult and closes the window with true. Cancel
 * closes with false. Callers read DialogResult and RestoredBank once the window has closed.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeldeNix.Core.Persistence;
using MeldeNix.Core.Models;

namespace MeldeNix.App.ViewModels;

// ==========================================================================
//  Phục hồi sao lưu — hộp thoại chọn bản backup
// ==========================================================================

public partial class RestoreBackupViewModel : ViewModelBase
{
    private readonly TestBankStore _store;

    [ObservableProperty] private ObservableCollection<BackupItem> _backups = new();
    [ObservableProperty] private BackupItem? _selected;
    [ObservableProperty] private string _statusMessage = "";

    public bool HasBackups => Backups.Count > 0;
    public bool DialogResult { get; private set; }
    public TestBank? RestoredBank { get; private set; }

    public RestoreBackupViewModel(TestBankStore store)
    {
        _store = store;
        foreach (var fi in store.ListBackups())
            Backups.Add(new BackupItem(fi));

        // Stays null when the store lists no backups, which makes Restore do nothing.
        Selected = Backups.FirstOrDefault();
    }

    [RelayCommand]
    private void Restore(Window? window)
    {
        if (Selected == null) return;
        var bank = _store.LoadBackup(Selected.FullPath);
        // A failed load keeps the dialog open with a status message and leaves RestoredBank and
        // DialogResult unchanged, so the user can pick another file.
        if (bank == null) { StatusMessage = "Không đọc được bản sao lưu này."; return; }
        RestoredBank = bank;
        DialogResult = true;
        // With a null window only the properties change and nothing closes.
        window?.Close(true);
    }

    [RelayCommand]
    private void Cancel(Window? window) { DialogResult = false; window?.Close(false); }
}

public class BackupItem
{
    public string FullPath { get; }
    public string FileName { get; }
    public DateTime CreatedAt { get; }
    public string DisplayTime => CreatedAt.ToString("HH:mm  dd/MM/yyyy");
    /// <summary>
    /// Kilobytes with at most one decimal, e.g. Size 1536 gives "1.5 KB" and 2048 gives "2 KB"; the
    /// decimal separator follows the current culture.
    /// </summary>
    public string SizeKB => $"{Size / 1024.0:0.#} KB";
    public long Size { get; }

    public BackupItem(FileInfo fi)
    {
        FullPath = fi.FullName;
        FileName = fi.Name;
        // Takes the file's last write time, not its creation time.
        CreatedAt = fi.LastWriteTime;
        Size = fi.Length;
    }
}
