using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace MeldeNix.App.ViewModels;

/// <summary>IsExpanded → folder icon: an open folder when expanded, a closed one otherwise.</summary>
public class FolderIconConverter : IValueConverter
{
    public static readonly FolderIconConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? "📂" : "📁";

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}
