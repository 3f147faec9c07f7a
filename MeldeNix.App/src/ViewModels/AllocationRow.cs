using CommunityToolkit.Mvvm.ComponentModel;

namespace MeldeNix.App.ViewModels;

public partial class AllocationRow : ObservableObject
{
    [ObservableProperty] private string _partMa = "";
    [ObservableProperty] private string _skillMa = "";
    /// <summary>
    /// Question count this part and skill contributes.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(RequestedInput))] private int _soCau;
    /// <summary>
    /// Total question count, shown next to SoCau.
    /// </summary>
    [ObservableProperty] private int    _tongSoCau;

    [ObservableProperty] private string _partName    = "";
    [ObservableProperty] private string _skillName   = "";

    /// <summary>
    /// Set when this row fails validation, so the view can flag it.
    /// </summary>
    [ObservableProperty] private bool _hasValidationError = false;

    /// <summary>
    /// As a cell of the allocation matrix: another section of the structure already draws this
    /// part and skill (OwnedByOther names it), or this section does.
    /// </summary>
    [ObservableProperty] private bool _isLockedByOther;
    [ObservableProperty] private string _ownedByOther = "";
    [ObservableProperty] private bool _inCurrentSection;

    /// <summary>SoCau as the NumericUpDown edits it.</summary>
    public decimal? RequestedInput { get => SoCau; set => SoCau = (int)(value ?? 0); }
}
