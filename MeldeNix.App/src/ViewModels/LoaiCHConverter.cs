/*
 * Turns a question-type int into display text for bindings, through the shared Instance.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using System;
using System.Globalization;
using MeldeNix.Core.Services;

namespace MeldeNix.App.ViewModels;

// Convert int (LoaiCH) sang chuỗi hiển thị tiếng Việt
public class LoaiCHConverter : IValueConverter
{
    public static readonly LoaiCHConverter Instance = new LoaiCHConverter();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not int intVal) return value;
        
        var loc = Localizer.Instance;
        // The two known QuestionType values get text looked up by key, with Vietnamese text as the
        // second argument. Any other int shows as its number, e.g. 7 becomes "7", and non-ints
        // pass through unchanged.
        return intVal switch
        {
            (int)MeldeNix.Core.Models.QuestionType.Essay => loc.T("bank_loai_essay", "Tự luận"),
            (int)MeldeNix.Core.Models.QuestionType.MultipleChoice => loc.T("bank_loai_mcq", "Trắc nghiệm"),
            _ => intVal.ToString()
        };
    }

    /// <summary>
    /// DoNothing leaves the source untouched, so the conversion only goes one way.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}
