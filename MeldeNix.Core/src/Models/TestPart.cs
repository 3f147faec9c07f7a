/*
 * Observable, serializable test part whose generated properties notify bound views when changed
 * and carry the JSON key names, while IsChecked is held only in memory.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MeldeNix.Core.Models;

public partial class TestPart : ObservableObject
{
    [ObservableProperty]
    [property: JsonPropertyName("ma")]
    private string _ma = "";

    [ObservableProperty]
    [property: JsonPropertyName("ten")]
    private string _ten = "";

    [ObservableProperty]
    [property: JsonPropertyName("tenTep")]
    private string _tenTep = "";

    [ObservableProperty]
    [property: JsonPropertyName("loaiCH")]
    private int _loaiCH;

    [ObservableProperty]
    [property: JsonPropertyName("soCau")]
    private int _soCau;

    [ObservableProperty]
    [property: JsonPropertyName("nhom")]
    private string _nhom = "";

    [ObservableProperty]
    [property: JsonIgnore]
    private bool _isChecked;

    /// <summary>
    /// This is a plain property, so replacing or editing the dictionary raises no change
    /// notification.
    /// </summary>
    [JsonPropertyName("skillCounts")]
    public Dictionary<string, int> SkillCounts { get; set; } = new();

    /// <summary>
    /// Signals Nhom as changed without assigning it, so listeners re-read its current value.
    /// </summary>
    public void RaiseNhomChanged() => OnPropertyChanged(nameof(Nhom));
}
