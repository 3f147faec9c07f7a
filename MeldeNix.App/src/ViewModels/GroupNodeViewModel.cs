/*
 * Builds a display tree of TestGroup records under one extra root node, linking each record by its
 * Cha to the record whose Ma matches. The IsDrop flags and IsExpanded carry no logic here.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MeldeNix.Core.Models;
using MeldeNix.Core.Services;

namespace MeldeNix.App.ViewModels;

public partial class GroupNodeViewModel : ObservableObject
{
    public string Ma { get; }
    public string Ten { get; }
    public ObservableCollection<GroupNodeViewModel> Children { get; } = new();
    [ObservableProperty] bool _isExpanded = true;
    [ObservableProperty] bool _isDropInto;
    [ObservableProperty] bool _isDropBefore;
    [ObservableProperty] bool _isDropAfter;

    public GroupNodeViewModel(string ma, string ten)
    {
        Ma = ma;
        Ten = ten;
    }

    /// <summary>
    /// Dựng cây nhóm từ danh sách phẳng. rootLabel cho nút gốc.
    /// </summary>
    public static ObservableCollection<GroupNodeViewModel> BuildTree(
        IEnumerable<TestGroup> groups, string rootLabel)
    {
        var root = new GroupNodeViewModel("", rootLabel);
        var map = new Dictionary<string, GroupNodeViewModel>();
        // The first pass creates every node, so the second pass can attach a child to a parent
        // listed after it. Created nodes start collapsed; the root stays expanded.
        foreach (var g in groups)
            map[g.Ma] = new GroupNodeViewModel(g.Ma, g.Ten) { IsExpanded = false };
        foreach (var g in groups)
        {
            var node = map[g.Ma];
            // Example: A with empty Cha, B with Cha A, and C with Cha Z (no such Ma) gives root →
            // A, C and A → B. Children keep input order.
            if (!string.IsNullOrEmpty(g.Cha) && map.TryGetValue(g.Cha, out var pnode))
                pnode.Children.Add(node);
            else
                root.Children.Add(node);
        }
        return new ObservableCollection<GroupNodeViewModel> { root };
    }
}
