/*
 * Builds an editable grid of parts by skills for one structure section, seeded from the section's
 * Phan string and from the questions each part holds per skill. A cell already used by another
 * section of the same structure is marked locked with that section's name. Every change to a
 * cell's count reruns Recalc, which refreshes the totals row and each row's chosen/available
 * summary. The group selection only filters which part rows are listed; Confirm checks counts
 * against what is available, then rewrites the section's Phan and SoLuong and closes with true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeldeNix.Core.Models;
using MeldeNix.Core.Services;

namespace MeldeNix.App.ViewModels;

/// <summary>
/// Parts × skills matrix for one section of a structure: how many questions the section draws
/// from each part and skill. Confirm writes them into the section's Phan ("part^skill^count$…").
/// </summary>
public partial class AllocationMatrixViewModel : ViewModelBase
{
    private readonly TestBank _bank;
    private readonly StructureDetail _section;
    private readonly List<PartRow> _partRows = new();
    /// <summary>
    /// Never part of _partRows, so Recalc fills it from the part rows and the group filter always
    /// lists it last.
    /// </summary>
    private readonly PartRow _totalRow;

    public IList<Skill> Skills { get; }
    public bool HasGroups => _bank.Groups.Count > 0;
    public ObservableCollection<GroupNodeViewModel> Groups { get; }
    [ObservableProperty] private GroupNodeViewModel? _selectedGroup;
    public ObservableCollection<PartRow> Rows { get; } = new();
    [ObservableProperty] private string _errorMessage = "";

    /// <summary>
    /// sections: the structure's sections as the editor holds them; by default the bank's.
    /// </summary>
    public AllocationMatrixViewModel(TestBank bank, TestStructure structure, StructureDetail section,
        IEnumerable<StructureDetail>? sections = null)
    {
        _bank = bank;
        _section = section;
        Skills = bank.Skills;
        Groups = GroupNodeViewModel.BuildTree(bank.Groups, Localizer.Instance["group_node_all"]);

        // The other sections are the editor's live list when given, otherwise the bank's saved
        // details with a matching Ma; the current section is excluded by reference.
        var others = (sections ?? bank.Details.Where(d => d.Ma == structure.Ma)).Where(d => d != section).ToList();
        var mine = ParsePhan(section.Phan);
        foreach (var part in bank.Parts)
        {
            var row = new PartRow { Part = part, Name = part.Ten };
            foreach (var skill in Skills)
            {
                var key = Key(part.Ma, skill.Ma);
                // The first other section whose Phan names this part and skill becomes the owner,
                // which locks the cell.
                var owner = others.FirstOrDefault(d => ParsePhan(d.Phan).ContainsKey(key));
                // SkillCounts is read by the lower-cased skill code; a missing entry leaves 0
                // available.
                part.SkillCounts.TryGetValue(skill.Ma.ToLowerInvariant(), out var available);
                var cell = new AllocationRow
                {
                    PartMa = part.Ma, SkillMa = skill.Ma, PartName = part.Ten, SkillName = skill.Ten,
                    TongSoCau = available,
                    SoCau = mine.GetValueOrDefault(key),
                    InCurrentSection = mine.ContainsKey(key),
                    IsLockedByOther = owner != null,
                    OwnedByOther = owner?.Ten ?? "",
                };
                cell.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(AllocationRow.SoCau)) Recalc(); };
                row.Cells.Add(cell);
            }
            _partRows.Add(row);
        }
        _totalRow = new PartRow { IsTotal = true, Name = Localizer.Instance["matrix_col_total"] };
        // One blank cell per skill, in the same order as each part row's cells, so Recalc can
        // index both by skill position.
        foreach (var _ in Skills) _totalRow.Cells.Add(new AllocationRow());
        SelectedGroup = Groups.FirstOrDefault();
        Recalc();
    }

    /// <summary>
    /// Keys ignore case and surrounding spaces, e.g. " P1 " and "Read" give "p1^read".
    /// </summary>
    private static string Key(string part, string skill) => part.Trim().ToLowerInvariant() + "^" + skill.Trim().ToLowerInvariant();

    /// <summary>"part^skill^count$…" → count per lower-case "part^skill", counts above 0 only.</summary>
    public static Dictionary<string, int> ParsePhan(string phan)
    {
        var result = new Dictionary<string, int>();
        foreach (var item in (phan ?? "").Split('$', StringSplitOptions.RemoveEmptyEntries))
        {
            var f = item.Split('^');
            // Items with fewer than three fields, a non-numeric count or a count of 0 or less are
            // skipped; a repeated key adds up, so "A^x^2$a^X^3" gives a^x → 5.
            if (f.Length < 3 || !int.TryParse(f[2], out var n) || n <= 0) continue;
            var key = Key(f[0], f[1]);
            result[key] = result.GetValueOrDefault(key) + n;
        }
        return result;
    }

    partial void OnSelectedGroupChanged(GroupNodeViewModel? value)
    {
        var codes = new HashSet<string>();
        void Collect(GroupNodeViewModel n) { codes.Add(n.Ma); foreach (var c in n.Children) Collect(c); }
        // A node with an empty Ma leaves codes empty, which lists every part; any other node
        // collects its own code and every descendant's.
        if (value != null && value.Ma != "") Collect(value);
        Rows.Clear();
        int index = 1;
        foreach (var row in _partRows.Where(r => codes.Count == 0 || codes.Contains(r.Part!.Nhom)))
        {
            // Visible rows are numbered from 1 again after each filter change.
            row.Index = index++;
            Rows.Add(row);
        }
        Rows.Add(_totalRow);
    }

    private void Recalc()
    {
        for (int i = 0; i < Skills.Count; i++)
        {
            // Totals cover every part row, not only the rows the group filter shows.
            _totalRow.Cells[i].SoCau = _partRows.Sum(r => r.Cells[i].SoCau);
            _totalRow.Cells[i].TongSoCau = _partRows.Sum(r => r.Cells[i].TongSoCau);
        }
        // The summary is chosen over available, e.g. counts 2 and 3 against 5 and 4 give "5/9".
        foreach (var row in _partRows.Append(_totalRow))
            row.TotalSummary = $"{row.Cells.Sum(c => c.SoCau)}/{row.Cells.Sum(c => c.TongSoCau)}";
    }

    [RelayCommand]
    private void Confirm(Window? window)
    {
        // Only positive counts are kept; the first one above its available count stops with an
        // error and leaves the section unchanged.
        var cells = _partRows.SelectMany(r => r.Cells).Where(c => c.SoCau > 0).ToList();
        var over = cells.FirstOrDefault(c => c.SoCau > c.TongSoCau);
        if (over != null)
        {
            ErrorMessage = string.Format(Localizer.Instance["matrix_err_over"], over.PartName, over.SkillName, over.SoCau, over.TongSoCau);
            return;
        }
        // Phan is rebuilt from the codes as they stand on the part and skill, not lower-cased, and
        // SoLuong becomes the sum of the counts.
        _section.Phan = string.Join("$", cells.Select(c => $"{c.PartMa}^{c.SkillMa}^{c.SoCau}"));
        _section.SoLuong = cells.Sum(c => c.SoCau);
        window?.Close(true);
    }

    [RelayCommand]
    private void Cancel(Window? window) => window?.Close(false);
}

/// <summary>One part of the matrix (a cell per skill), or the last row with the totals.</summary>
public partial class PartRow : ObservableObject
{
    public TestPart? Part { get; init; }
    public int? Index { get; set; }
    public string Name { get; init; } = "";
    public bool IsTotal { get; init; }
    public IList<AllocationRow> Cells { get; } = new List<AllocationRow>();
    [ObservableProperty] private string _totalSummary = "";
}
