/*
 * Edits a working copy of a skill list for a dialog. The constructor clones each incoming skill,
 * and commands add, delete, reorder or append preset levels. Ok or Cancel records DialogResult and
 * closes the window, after which the caller reads DialogResult and then Result. Because the rows
 * are clones, Cancel leaves the caller's originals untouched.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeldeNix.App.Services;
using MeldeNix.Core.Models;
using MeldeNix.Core.Services;

namespace MeldeNix.App.ViewModels;

/// <summary>
/// ViewModel for the skill (mức độ nhận thức) manager dialog.
/// </summary>
public partial class SkillManagerViewModel : ViewModelBase
{
    /// <summary>
    /// Replacing this collection instance would detach the CollectionChanged handler added in the
    /// constructor, so IsEmpty and HasSkills would stop updating.
    /// </summary>
    [ObservableProperty] private ObservableCollection<Skill> _skills = new();
    [ObservableProperty] private Skill? _selectedSkill;

    /// <summary>True if the user clicked OK (versus Cancel).</summary>
    public bool DialogResult { get; private set; }

    /// <summary>
    /// Returns a new list of the edited rows in their current order.
    /// </summary>
    public List<Skill> Result => Skills.ToList();
    public bool IsEmpty => Skills.Count == 0;
    public bool HasSkills => Skills.Count > 0;

    public SkillManagerViewModel(IEnumerable<Skill> existing)
    {
        // Copies Ma, Ten and GhiChu into new objects, so edits in the dialog reach the caller only
        // through Result.
        foreach (var s in existing)
            Skills.Add(new Skill { Ma = s.Ma, Ten = s.Ten, GhiChu = s.GhiChu });

        // IsEmpty and HasSkills are computed values, so they are re-announced on every add, remove
        // or move.
        Skills.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(HasSkills));
        };
    }

    [RelayCommand]
    private void AddRow()
    {
        // Suggest the row count plus one, bumped until no existing code matches
        var next = (Skills.Count + 1).ToString();
        while (Skills.Any(s => s.Ma == next)) next = (int.Parse(next) + 1).ToString();
        var s = new Skill { Ma = next, Ten = "", GhiChu = "" };
        Skills.Add(s);
        SelectedSkill = s;
    }

    [RelayCommand]
    private async Task RemoveRow(Window window)
    {
        // Nothing happens without a selection, and a declined confirmation also leaves the list
        // unchanged.
        if (SelectedSkill == null) return;
        var confirm = await ConfirmDialog.ShowAsync(window, "Xoá mức độ",
            $"Bạn thực sự muốn xoá mức độ \"{SelectedSkill.Ten}\" (mã {SelectedSkill.Ma})?", "Có", "Không");
        if (!confirm) return;
        Skills.Remove(SelectedSkill);
    }

    [RelayCommand]
    private void MoveUp()
    {
        // The skill is held across the move and reassigned afterwards, so the same row stays
        // selected.
        var s = SelectedSkill;
        CollectionUtils.Move(Skills, s, -1);
        SelectedSkill = s;
    }

    [RelayCommand]
    private void MoveDown()
    {
        var s = SelectedSkill;
        CollectionUtils.Move(Skills, s, +1);
        SelectedSkill = s;
    }

    /// <summary>
    /// Append the Bloom levels 1..5 in the current UI language. Existing skills are kept.
    /// </summary>
    [RelayCommand]
    private void SeedBloom()
    {
        // A missing language instance counts as Vietnamese; any other language code gets the
        // English names.
        var vi = (LanguageData.Instance?.LanguageCode ?? "vi") == "vi";
        var levels = vi
            ? new[]
            {
                ("1", "Nhớ", "Đo lường khả năng ghi nhớ"),
                ("2", "Hiểu", "Đo lường mức độ hiểu bài"),
                ("3", "Vận dụng", "Đo lường khả năng vận dụng kiến thức"),
                ("4", "Vận dụng cao", "Đo lường khả năng vận dụng kiến thức mức độ cao"),
                ("5", "Phân tích & đánh giá", "Đo lường khả năng phân tích đánh giá"),
            }
            : new[]
            {
                ("1", "Remembering", "Recalling facts and basic concepts."),
                ("2", "Understanding", "Explaining ideas or concepts"),
                ("3", "Applying", "Measuring the ability to apply knowledge"),
                ("4", "Higher Applying", "Measures the ability to apply higher level knowledge."),
                ("5", "Analyzing", "Breaking information into parts to explore understandings and relationships."),
            };
        // Codes 1 to 5 are appended without checking existing codes, so seeding twice yields
        // repeated codes.
        foreach (var (ma, ten, ghiChu) in levels)
            Skills.Add(new Skill { Ma = ma, Ten = ten, GhiChu = ghiChu });
    }

    [RelayCommand]
    private void Ok(Window window)
    {
        // Set before closing so the caller can read it once ShowDialog returns.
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
