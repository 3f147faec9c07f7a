using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Data.Converters;

namespace MeldeNix.App.ViewModels;

/// <summary>
/// A part's subtitle in the bank grid: its group code (Nhom), shown by name from GroupNames, joined
/// with the question-type text by "  ·  ".
/// </summary>
public class PartSubtitleConverter : IMultiValueConverter
{
    public static readonly PartSubtitleConverter Instance = new();
    public static IReadOnlyDictionary<string, string> GroupNames { get; set; } = new Dictionary<string, string>();

    public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
    {
        // Missing or non-string bindings are treated as empty rather than throwing.
        string? group = values.Count > 0 ? values[0] as string : null;
        string? loaiText = values.Count > 1 ? values[1] as string : null;
        // A group code with no entry in GroupNames is shown as the raw code.
        string groupDisplay = string.IsNullOrWhiteSpace(group) ? ""
            : GroupNames.TryGetValue(group, out var name) ? name : group;

        // Blank pieces are dropped so no dangling separator appears; a group "G1" with an empty
        // question-type text gives just "G1", and both empty give "".
        var parts = new[] { groupDisplay, loaiText }.Where(s => !string.IsNullOrWhiteSpace(s));
        return string.Join("  ·  ", parts);
    }
}
