/*
 * Shows a bank's test structures in a dialog and lets the user add one, delete one with undo,
 * clone one, reorder them and open one in the editor. The observable Structures collection holds
 * the same instances as _bank.Structures: each edit changes both, and reordering rewrites the bank
 * list from the view order. Detail rows in _bank.Details belong to a structure through a matching
 * Ma, so deleting, cloning and counting questions all filter on it. OK opens the editor for the
 * selection and closes the list only when the editor returns true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeldeNix.Core.Models;
using MeldeNix.Core.Services;

namespace MeldeNix.App.ViewModels;

public partial class TestStructuresListViewModel : ViewModelBase
{
    private readonly TestBank _bank;
    private readonly string _bankFolder;

    /// <summary>
    /// Holds the same TestStructure objects as the bank, so edits made through this view change the
    /// bank's objects.
    /// </summary>
    [ObservableProperty] private ObservableCollection<TestStructure> _structures = new();
    [ObservableProperty] private TestStructure? _selectedStructure;

    [ObservableProperty] private string _statusMessage = "";

    /// <summary>
    /// Becomes true only after the editor returns true, or when there is no window, and false on
    /// Cancel.
    /// </summary>
    public bool DialogResult { get; private set; }
    public bool IsEmpty => Structures.Count == 0;

    public TestStructuresListViewModel(TestBank bank, string bankFolder)
    {
        _bank = bank;
        _bankFolder = bankFolder;
        // IsEmpty is computed, so it is re-raised on every change. Subscribing before the loop
        // makes the initial adds notify too.
        Structures.CollectionChanged += (_, _) => OnPropertyChanged(nameof(IsEmpty));
        foreach (var s in bank.Structures)
        {
            // Recomputed from the detail rows on open, so any stored TotalQuestions is
            // overwritten.
            s.TotalQuestions = QuestionCountOf(s.Ma);
            Structures.Add(s);
        }
    }

    /// <summary>
    /// Sums SoLuong over detail rows whose Ma matches. For example, rows of 10 and 15 give 25, and
    /// no rows give 0.
    /// </summary>
    private int QuestionCountOf(string structureMa) =>
        _bank.Details.Where(d => d.Ma == structureMa).Sum(d => d.SoLuong);

    [RelayCommand]
    private void AddStructure()
    {
        var loc = Localizer.Instance;
        // Ma is the current UTC tick count as a string. The other fields are starting defaults for
        // a new structure.
        var s = new TestStructure
        {
            Ma = DateTime.UtcNow.Ticks.ToString(),
            Ten = loc.T("structure_default_name", "Tên cấu trúc đề"),
            MaDe = "2",
            SoDe = 4,
            ThoiGian = 45,
            StartMaDe = 101,
            KieuDapAn = 0,
            TieuDeCau = loc.T("question_label", "Câu"),
        };
        // Added to both lists so the bank and the view stay in step.
        _bank.Structures.Add(s);
        Structures.Add(s);
        SelectedStructure = s;
    }

    [RelayCommand]
    private async Task RemoveStructure(Avalonia.Controls.Window? window)
    {
        if (SelectedStructure is not { } s) return;
        var loc = Localizer.Instance;
        if (!await Services.ConfirmDialog.ShowAsync(window, loc["structures_confirm_delete_title"], string.Format(loc["structures_confirm_delete_body"], s.Ten))) return;

        // Back up state for undo
        var detailsBackup = _bank.Details.Where(d => d.Ma == s.Ma).ToList();
        // Positions and matching detail rows are captured before removal so that undo can put them
        // back in place.
        var bankIndex = _bank.Structures.IndexOf(s);
        var viewIndex = Structures.IndexOf(s);

        _bank.Details.RemoveAll(d => d.Ma == s.Ma);
        _bank.Structures.Remove(s);
        Structures.Remove(s);
        // Selection moves to the first remaining structure, or to null when none are left.
        SelectedStructure = Structures.FirstOrDefault();
        StatusMessage = string.Format(loc["bank_msg_part_removed"], s.Ten);

        Services.ToastService.ShowSuccessWithUndo(
            string.Format(loc["toast_structure_removed"], s.Ten),
            () =>
            {
                // If the structure is already back in the bank, a repeated undo inserts nothing.
                if (_bank.Structures.Contains(s)) return;
                // Math.Min clamps a saved index that has outgrown the list. A saved index of 5 in
                // a list of 3 inserts at 3, the end.
                _bank.Structures.Insert(Math.Min(bankIndex, _bank.Structures.Count), s);
                _bank.Details.AddRange(detailsBackup);
                Structures.Insert(Math.Min(viewIndex, Structures.Count), s);
                SelectedStructure = s;
                Services.ToastService.ShowInfo(loc["toast_undo_structure_restored"]);
            });
    }

    [RelayCommand]
    private void CloneStructure()
    {
        if (SelectedStructure is not { } src) return;
        var newMa = DateTime.UtcNow.Ticks.ToString();
        // The suffix follows the current language code, taken as vi when there is no LanguageData
        // instance.
        var suffix = (MeldeNix.Core.Services.LanguageData.Instance?.LanguageCode ?? "vi") == "vi"
            ? "(Sao chép)"
            : "(Copy)";
        // Settings are copied field by field. Codes gets a new list, so editing the clone's codes
        // leaves the source's list untouched. TotalQuestions is set later from the cloned rows.
        var clone = new TestStructure
        {
            Ma = newMa,
            Ten = src.Ten + " " + suffix,
            ThoiGian = src.ThoiGian,
            Tron = src.Tron,
            TieuDeCau = src.TieuDeCau,
            TieuDeCauSau = src.TieuDeCauSau,
            TuCau = src.TuCau,
            CuoiDe = src.CuoiDe,
            TieuDe = src.TieuDe,
            MaDe = src.MaDe,
            ThoiLuong = src.ThoiLuong,
            KhoangCachPA = src.KhoangCachPA,
            SoDe = src.SoDe,
            SoDeHoanVi = src.SoDeHoanVi,
            StartMaDe = src.StartMaDe,
            KieuDapAn = src.KieuDapAn,
            CodePrefixMode = src.CodePrefixMode,
            CodePrefixDigit = src.CodePrefixDigit,
            CodeSuffix = src.CodeSuffix,
            Codes = new List<string>(src.Codes),
            LineHeight = src.LineHeight,
            AnswerIndent = src.AnswerIndent,
            RestartIndex = src.RestartIndex,
            AnswerInTable = src.AnswerInTable,
            MergeToOneDoc = src.MergeToOneDoc,
        };
        _bank.Structures.Add(clone);
        Structures.Add(clone);

        // Clone detail rows with the same Ma
        var cloned = _bank.Details.Where(d => d.Ma == src.Ma).Select(d => new StructureDetail
        {
            Ma = newMa,
            Ten = d.Ten,
            SoLuong = d.SoLuong,
            Phan = d.Phan,
            Diem = d.Diem,
            Tron = d.Tron,
            NhomTron = d.NhomTron,
            SoPhanCon = d.SoPhanCon,
            NoiDung = d.NoiDung,
        }).ToList();
        // The copied rows carry the new Ma, so they belong only to the clone.
        _bank.Details.AddRange(cloned);
        clone.TotalQuestions = cloned.Sum(d => d.SoLuong);

        // Copy template files if they exist
        CopyIfExists("TEST_TEMPLATE_" + src.Ma + ".docx", "TEST_TEMPLATE_" + newMa + ".docx");
        CopyIfExists("KEY_TEMPLATE_" + src.Ma + ".docx", "KEY_TEMPLATE_" + newMa + ".docx");

        SelectedStructure = clone;
        StatusMessage = "Đã nhân bản: " + clone.Ten;
    }

    /// <summary>
    /// Copies a file within the bank folder only when the source exists and the destination does
    /// not, so an existing file is never overwritten.
    /// </summary>
    private void CopyIfExists(string srcName, string destName)
    {
        var src = System.IO.Path.Combine(_bankFolder, srcName);
        var dest = System.IO.Path.Combine(_bankFolder, destName);
        if (System.IO.File.Exists(src) && !System.IO.File.Exists(dest))
        {
            // A failed copy is ignored, and the clone is still created without that template.
            try { System.IO.File.Copy(src, dest); } catch { /* not critical */ }
        }
    }

    [RelayCommand]
    private void MoveUp()
    {
        var s = SelectedStructure;
        // The same item is reselected after the move so the selection follows it.
        CollectionUtils.Move(Structures, s, -1);
        SelectedStructure = s;
        SyncOrderToBank();
    }

    [RelayCommand]
    private void MoveDown()
    {
        var s = SelectedStructure;
        CollectionUtils.Move(Structures, s, 1);
        SelectedStructure = s;
        SyncOrderToBank();
    }

    private void SyncOrderToBank()
    {
        // The bank list is rebuilt in view order. This works because both lists hold the same
        // instances.
        _bank.Structures.Clear();
        _bank.Structures.AddRange(Structures);
    }

    [RelayCommand]
    private async Task Ok(Avalonia.Controls.Window? window)
    {
        if (SelectedStructure is null) { StatusMessage = "Chọn một cấu trúc đề trước."; return; }
        // The structure editor opens over the list; its OK writes into the bank and closes the list.
        if (window != null && !await new Views.TestStructureEditorWindow(new TestStructureEditorViewModel(_bank, _bankFolder, SelectedStructure)).ShowDialog<bool>(window)) return;
        DialogResult = true;
        window?.Close(true);
    }

    [RelayCommand]
    private void Cancel(Avalonia.Controls.Window? window)
    {
        DialogResult = false;
        window?.Close(false);
    }
}
