namespace MeldeNix.Core.Models;

/// <summary>One entry of Resources/Languages/list.json.</summary>
public class LanguageItem
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
}
