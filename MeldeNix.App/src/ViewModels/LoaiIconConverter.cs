/*
 * Maps a question-type int to an emoji icon for bindings, through the shared Instance.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace MeldeNix.App.ViewModels;

// Convert int (LoaiCH) hiển thị icon: Essay = 📝, MultipleChoice = 🔘
public class LoaiIconConverter : IValueConverter
{
    public static readonly LoaiIconConverter Instance = new LoaiIconConverter();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Non-ints and unknown ints both give an empty string, so the icon slot stays blank rather
        // than showing a number.
        if (value is not int intVal) return "";
        return intVal switch
        {
            (int)MeldeNix.Core.Models.QuestionType.Essay => "📝",
            (int)MeldeNix.Core.Models.QuestionType.MultipleChoice => "🔘",
            _ => ""
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}
