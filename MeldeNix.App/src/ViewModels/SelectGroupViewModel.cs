/*
 * Builds a selectable tree of test groups, topped by a node with the localized "all" label, and
 * opens on the node whose Ma matches the code passed in. It falls back to the first root node when
 * that code is empty or not found. The search expands each ancestor of the match so the node is
 * visible. Ok and Cancel set DialogResult and close the window, and callers then read SelectedMa.
 * The file also holds a converter that turns a selection flag into a background brush.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeldeNix.Core.Models;
using MeldeNix.Core.Services;

namespace MeldeNix.App.ViewModels;

public partial class SelectGroupViewModel : ViewModelBase
{
    [ObservableProperty] private ObservableCollection<GroupNodeViewModel> _tree = new();
    [ObservableProperty] private GroupNodeViewModel? _selectedNode;

    public bool DialogResult { get; private set; }

    /// <summary>
    /// Empty string when no node is selected.
    /// </summary>
    public string SelectedMa => SelectedNode?.Ma ?? "";

    public SelectGroupViewModel(IEnumerable<TestGroup> groups, string? preselectedMa)
    {
        Tree = GroupNodeViewModel.BuildTree(groups, Localizer.Instance["group_node_all"]);

        // Chọn node dựa vào Ma truyền vào
        var preselected = string.IsNullOrEmpty(preselectedMa) ? null : preselectedMa;
        // Requires BuildTree to return at least one node, since Tree[0] is indexed directly.
        SelectedNode = preselected != null
            ? FindByMa(Tree, preselected) ?? Tree[0]
            : Tree[0];
    }

    /// <summary>
    /// Depth-first, pre-order search, so with duplicate codes the first match in tree order wins.
    /// As the recursion unwinds, every ancestor of the match is expanded: for root → A → B, finding
    /// B sets IsExpanded on A and then on root.
    /// </summary>
    private static GroupNodeViewModel? FindByMa(
        IEnumerable<GroupNodeViewModel> nodes, string ma)
    {
        foreach (var node in nodes)
        {
            if (node.Ma == ma) return node;
            var found = FindByMa(node.Children, ma);
            if (found != null)
            {
                node.IsExpanded = true;
                return found;
            }
        }
        return null;
    }

    [RelayCommand]
    private void Ok(Window? window)
    {
        // The constructor always selects a node, but the view can clear the selection, so Ok
        // ignores the click while nothing is selected.
        if (SelectedNode == null) return;
        DialogResult = true;
        window?.Close(true);
    }

    [RelayCommand]
    private void Cancel(Window? window)
    {
        DialogResult = false;
        window?.Close(false);
    }
}

// Converter: selection bool → background color.
public class SelectionToBrushConverter : IValueConverter
{
    public static readonly SelectionToBrushConverter Instance = new();

    public object Convert(
        object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Null or any non-bool value counts as not selected.
        bool isSelected = value is bool b && b;
        if (isSelected)
        {
            // Lấy accent color từ theme, tô mờ để không chói
            var app = Avalonia.Application.Current;
            // Uses the accent only when it exists for the current theme variant as a Color; it is
            // drawn at 18% opacity.
            if (app is not null
                && app.TryGetResource("SystemAccentColor", app.ActualThemeVariant, out var res)
                && res is Avalonia.Media.Color color)
            {
                return new SolidColorBrush(color, 0.18);
            }
            // Fallback nếu resource không có
            return new SolidColorBrush(Colors.LightBlue, 0.4);
        }
        return Brushes.Transparent;
    }

    /// <summary>
    /// One-way only; converting back throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
