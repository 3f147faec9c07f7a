/*
 * Holds one folder's question bank and drives its page: loading it off the UI thread, offering the
 * autosave left by an earlier session, and listing the parts of the selected group and its
 * descendants. Each editing command changes the in-memory TestBank and then calls Changed, which
 * writes the autosave; Save writes the bank through the store and deletes the autosave. Rebuilding
 * the group tree sets SelectedGroup, whose change handler refreshes the parts list and the filter
 * banner, so Apply and the group commands rely on that chain instead of refreshing by hand.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeldeNix.App.Services;
using MeldeNix.App.Views;
using MeldeNix.Core.DocumentEngine;
using MeldeNix.Core.Models;
using MeldeNix.Core.Persistence;
using MeldeNix.Core.Services;

namespace MeldeNix.App.ViewModels;

/// <summary>
/// The question bank page of one folder: a group tree filtering the parts list, and the commands
/// that edit parts, groups, skills and test structures. Every change writes the autosave; Save
/// writes the bank file and clears it.
/// </summary>
public partial class TestBankViewModel : ViewModelBase
{
    private readonly TestBankStore _store;
    /// <summary>
    /// Starts empty and is replaced as a whole by Apply, so members always read it through the
    /// field.
    /// </summary>
    private TestBank _bank = new();

    public string Folder { get; }
    public List<Skill> Skills => _bank.Skills;
    public bool NeedsSkillDeclaration => _bank.Skills.Count == 0;

    [ObservableProperty] private ObservableCollection<GroupNodeViewModel> _groupTree = new();
    [ObservableProperty] private GroupNodeViewModel? _selectedGroup;
    [ObservableProperty] private ObservableCollection<TestPart> _parts = new();
    [ObservableProperty] private TestPart? _selectedPart;
    [ObservableProperty] private bool _isCategoryBannerVisible;
    [ObservableProperty] private string _categoryBannerText = "";

    public TestBankViewModel(string folder)
    {
        Folder = folder;
        _store = new TestBankStore(folder);
    }

    /// <summary>
    /// The store is read on a thread-pool thread; Apply runs after the await on the caller's
    /// context.
    /// </summary>
    public async Task InitializeAsync() => Apply(await Task.Run(_store.Load));

    public async Task TryRecoverAutosaveAsync(Window owner)
    {
        if (!_store.HasAutosave()) return;
        var loc = Localizer.Instance;
        var yes = await ConfirmDialog.ShowAsync(owner,
            loc.T("bank_autosave_title", "Khôi phục dữ liệu"),
            loc.T("bank_autosave_body", "Có thay đổi chưa lưu từ lần làm việc trước. Bạn có muốn khôi phục không?"));
        // Yes with a readable autosave replaces the loaded bank; yes with none leaves the autosave
        // file in place; no deletes it.
        if (yes && _store.LoadAutosave() is { } saved) Apply(saved);
        else if (!yes) _store.DeleteAutosave();
    }

    /// <summary>Shows the banner naming the group that filters the list; hidden for "all".</summary>
    public void ShowCategoryBanner()
    {
        // A node with an empty Ma, as the "all" root, hides the banner.
        IsCategoryBannerVisible = SelectedGroup is { Ma.Length: > 0 };
        CategoryBannerText = IsCategoryBannerVisible
            ? string.Format(Localizer.Instance.T("bank_banner_filter", "Đang lọc theo nhóm: {0}"), SelectedGroup!.Ten)
            : "";
    }

    partial void OnSelectedGroupChanged(GroupNodeViewModel? value)
    {
        RefreshParts();
        ShowCategoryBanner();
    }

    private void Apply(TestBank bank)
    {
        _bank = bank;
        OnPropertyChanged(nameof(Skills));
        OnPropertyChanged(nameof(NeedsSkillDeclaration));
        // The previous group is kept by its code when the new bank still has it, otherwise the
        // tree's first node is chosen.
        RebuildTree(SelectedGroup?.Ma);
    }

    private void Changed() => _store.WriteAutosave(_bank);

    private void RebuildTree(string? selectMa)
    {
        var names = new Dictionary<string, string>();
        foreach (var g in _bank.Groups) names[g.Ma] = g.Ten;
        // Gives PartSubtitleConverter this bank's group code → name map before the tree is
        // rebuilt.
        PartSubtitleConverter.GroupNames = names;
        GroupTree = GroupNodeViewModel.BuildTree(_bank.Groups, Localizer.Instance["group_node_all"]);
        // Setting SelectedGroup runs RefreshParts and the banner; GroupTree[0] is the fallback
        // when selectMa is null or gone.
        SelectedGroup = Flatten(GroupTree).FirstOrDefault(n => n.Ma == selectMa) ?? GroupTree[0];
    }

    private static IEnumerable<GroupNodeViewModel> Flatten(IEnumerable<GroupNodeViewModel> nodes) =>
        nodes.SelectMany(n => Flatten(n.Children).Prepend(n));

    /// <summary>The root ("all") shows every part; a group shows its own and its children's.</summary>
    private void RefreshParts()
    {
        var keep = SelectedPart;
        // mas holds the group's code and every descendant's; null means no filter.
        var mas = SelectedGroup is { Ma.Length: > 0 } g ? Flatten(new[] { g }).Select(n => n.Ma).ToHashSet() : null;
        Parts = new ObservableCollection<TestPart>(_bank.Parts.Where(p => mas == null || mas.Contains(p.Nhom)));
        // The selection survives only while that part is still listed.
        SelectedPart = keep != null && Parts.Contains(keep) ? keep : null;
    }

    [RelayCommand]
    private async Task AddPart(Window window)
    {
        var dlg = new NewPartDialogViewModel();
        await new NewPartDialog(dlg).ShowDialog<bool?>(window);
        if (!dlg.DialogResult) return;
        // Codes are numbers as text: start at count + 1 and step past codes in use, e.g. with
        // parts "1" and "3" it tries "3", then takes "4".
        var n = _bank.Parts.Count + 1;
        while (_bank.Parts.Any(p => p.Ma == n.ToString())) n++;
        var part = new TestPart
        {
            Ma = n.ToString(), Ten = dlg.Ten, TenTep = dlg.TenTep, LoaiCH = dlg.LoaiCH,
            Nhom = SelectedGroup?.Ma ?? "",
        };
        // Questions are counted from the part's file at once; on failure the part is still added,
        // with its counts left as they were, and an error toast is shown.
        var count = QuestionCounter.Count(part.TenTep, part.LoaiCH);
        if (count.Success)
        {
            part.SoCau = count.Total;
            part.SkillCounts = count.BySkill;
        }
        else
            ToastService.ShowError(string.Format(
                Localizer.Instance.T("bank_msg_count_failed", "Không đếm được câu hỏi: {0}"), count.Error));
        _bank.Parts.Add(part);
        RefreshParts();
        SelectedPart = part;
        Changed();
    }

    [RelayCommand]
    private async Task RenamePart(Window window)
    {
        if (SelectedPart is not { } part) return;
        var dlg = new EditPartViewModel(part.Ten);
        await new EditPartDialog(dlg).ShowDialog<bool?>(window);
        if (!dlg.DialogResult) return;
        part.Ten = dlg.Ten;
        Changed();
    }

    [RelayCommand]
    private async Task RemovePart(Window window)
    {
        if (SelectedPart is not { } part) return;
        var loc = Localizer.Instance;
        if (!await ConfirmDialog.ShowAsync(window, loc.T("bank_confirm_remove_part_title", "Xoá thành phần"),
                string.Format(loc.T("bank_confirm_remove_part_body", "Bạn thực sự muốn xoá \"{0}\"?"), part.Ten))) return;
        _bank.Parts.Remove(part);
        Parts.Remove(part);
        Changed();
    }

    [RelayCommand]
    private void MovePartUp() => MovePart(-1);

    [RelayCommand]
    private void MovePartDown() => MovePart(+1);

    /// <summary>Swaps the part with its visible neighbour, in the list and in the bank.</summary>
    private void MovePart(int delta)
    {
        if (SelectedPart is not { } part) return;
        // Neighbours are those of the visible list, so in a filtered group a part swaps with the
        // next part shown, which may sit several places away in the bank.
        var target = Parts.IndexOf(part) + delta;
        if (target < 0 || target >= Parts.Count) return;
        var other = Parts[target];
        // The two parts trade places in the bank's list too, so the saved order follows the
        // visible one.
        int a = _bank.Parts.IndexOf(part), b = _bank.Parts.IndexOf(other);
        (_bank.Parts[a], _bank.Parts[b]) = (other, part);
        CollectionUtils.Move(Parts, part, delta);
        SelectedPart = part;
        Changed();
    }

    [RelayCommand]
    private async Task MoveToGroup(Window window)
    {
        if (SelectedPart is not { } part) return;
        var dlg = new SelectGroupViewModel(_bank.Groups, part.Nhom);
        await new SelectGroupDialog(dlg).ShowDialog<bool?>(window);
        if (!dlg.DialogResult) return;
        part.Nhom = dlg.SelectedMa;
        // After the change is signalled, RefreshParts drops the part from the list when its new
        // group lies outside the filter.
        part.RaiseNhomChanged();
        RefreshParts();
        Changed();
    }

    /// <summary>A new group under the selected one; its name is asked with the rename dialog.</summary>
    [RelayCommand]
    private async Task AddGroup(Window window)
    {
        var dlg = new EditPartViewModel("");
        await new EditPartDialog(dlg).ShowDialog<bool?>(window);
        if (!dlg.DialogResult) return;
        // Group codes are "G" plus a number found like part codes; TT takes the same number.
        var n = _bank.Groups.Count + 1;
        while (_bank.Groups.Any(g => g.Ma == "G" + n)) n++;
        // An empty selected code makes the new group top level.
        var group = new TestGroup { TT = n, Ma = "G" + n, Ten = dlg.Ten, Cha = SelectedGroup?.Ma ?? "" };
        _bank.Groups.Add(group);
        RebuildTree(group.Ma);
        Changed();
    }

    /// <summary>The group's parts and child groups go to its parent.</summary>
    [RelayCommand]
    private void RemoveGroup()
    {
        // Nothing happens when no group carries the selected code.
        if (_bank.Groups.FirstOrDefault(g => g.Ma == SelectedGroup?.Ma) is not { } group) return;
        foreach (var p in _bank.Parts.Where(p => p.Nhom == group.Ma))
        {
            p.Nhom = group.Cha;
            p.RaiseNhomChanged();
        }
        // Child groups are reattached to the removed group's parent, so none drop out of the tree.
        foreach (var c in _bank.Groups.Where(c => c.Cha == group.Ma)) c.Cha = group.Cha;
        _bank.Groups.Remove(group);
        // Selection moves to the former parent.
        RebuildTree(group.Cha);
        Changed();
    }

    /// <summary>OK replaces the bank's skills with the dialog's list.</summary>
    [RelayCommand]
    private async Task ManageSkills(Window window)
    {
        var dlg = new SkillManagerViewModel(_bank.Skills);
        await new SkillManagerDialog(dlg).ShowDialog<bool?>(window);
        if (!dlg.DialogResult) return;
        // The dialog's list replaces the bank's skills as a whole.
        _bank.Skills = dlg.Result;
        OnPropertyChanged(nameof(Skills));
        OnPropertyChanged(nameof(NeedsSkillDeclaration));
        Changed();
    }

    /// <summary>The list's Open hands the chosen structure to the structure editor.</summary>
    [RelayCommand]
    private async Task TestStructures(Window window)
    {
        await new TestStructuresListDialog(new TestStructuresListViewModel(_bank, Folder)).ShowDialog<bool?>(window);
        // The autosave is written however the dialog ends, since the dialogs opened from it edit
        // this same TestBank.
        Changed();
    }

    /// <summary>The restored bank replaces the shown one.</summary>
    [RelayCommand]
    private async Task RestoreBackup(Window window)
    {
        var dlg = new RestoreBackupViewModel(_store);
        await new RestoreBackupDialog(dlg).ShowDialog<bool?>(window);
        if (!dlg.DialogResult || dlg.RestoredBank is not { } bank) return;
        Apply(bank);
        // A restored bank counts as a change, so it stays in the autosave until Save.
        Changed();
    }

    [RelayCommand]
    private async Task ConvertTools(Window window)
    {
        // The bank is not touched here and no autosave is written.
        await new ConvertToolsDialog(new ConvertToolsViewModel(Folder)).ShowDialog<object?>(window);
    }

    [RelayCommand]
    private void Save()
    {
        // The autosave is deleted only after the store's Save returns; an exception there leaves
        // it for recovery.
        _store.Save(_bank);
        _store.DeleteAutosave();
        ToastService.ShowSuccess(Localizer.Instance.T("bank_msg_saved", "Đã lưu ngân hàng câu hỏi."));
    }
}
