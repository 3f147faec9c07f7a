/*
 * Displays, as text, the count a TestPart keeps in SkillCounts under the skill named by the
 * converter parameter; this converter is one-way.
 */
using Avalonia.Data.Converters;
using System;
using MeldeNix.Core.Models;

namespace MeldeNix.App.ViewModels;

public class SkillCountConverter : IValueConverter
{
    public static readonly SkillCountConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter,
                          System.Globalization.CultureInfo culture)
    {
        // Yields "" rather than "0" when the skill key is absent, the value is not a TestPart or
        // the parameter is not a string.
        if (value is TestPart part && parameter is string skill
            && part.SkillCounts.TryGetValue(skill, out var count))
            return count.ToString();
        return "";
    }

    public object ConvertBack(object? value, Type targetType, object? parameter,
                              System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
