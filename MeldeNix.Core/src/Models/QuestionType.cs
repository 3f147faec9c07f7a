namespace MeldeNix.Core.Models;

/// <summary>The values of TestPart.LoaiCH.</summary>
public enum QuestionType
{
    Essay = 0,
    MultipleChoice = 1,
}
