/*
 * Runs a three-step welcome tour whose titles and bodies are localization keys. CurrentIndex is
 * the only state, and its change hook re-raises every derived property so the bindings refresh.
 * Next advances or, on the last step, closes the window with true, as Skip does at any step. Back
 * stops at the first step.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace MeldeNix.App.ViewModels;

public partial class WelcomeTourViewModel : ViewModelBase
{
    public record Step(string TitleKey, string BodyKey, string Emoji);

    public List<Step> Steps { get; } = new()
    {
        new Step("tour_step1_title", "tour_step1_body", "📚"),
        new Step("tour_step2_title", "tour_step2_body", "🎯"),
        new Step("tour_step3_title", "tour_step3_body", "✨"),
    };

    [ObservableProperty] private int _currentIndex;

    /// <summary>
    /// Derived from CurrentIndex, which Back and Next keep within 0 to Steps.Count - 1.
    /// </summary>
    public Step Current => Steps[CurrentIndex];
    public string CurrentEmoji => Current.Emoji;
    public bool IsFirst => CurrentIndex == 0;
    public bool IsLast => CurrentIndex == Steps.Count - 1;
    /// <summary>
    /// For example, index 0 of 3 steps shows "1 / 3".
    /// </summary>
    public string ProgressLabel => $"{CurrentIndex + 1} / {Steps.Count}";

    partial void OnCurrentIndexChanged(int value)
    {
        OnPropertyChanged(nameof(Current));
        OnPropertyChanged(nameof(CurrentEmoji));
        OnPropertyChanged(nameof(IsFirst));
        OnPropertyChanged(nameof(IsLast));
        OnPropertyChanged(nameof(ProgressLabel));
    }

    [RelayCommand]
    private void Back()
    {
        if (CurrentIndex > 0) CurrentIndex--;
    }

    [RelayCommand]
    private void Next(Avalonia.Controls.Window? window)
    {
        // The last step closes instead of advancing, so the index never passes the end of Steps.
        if (IsLast)
        {
            window?.Close(true);
            return;
        }
        CurrentIndex++;
    }

    [RelayCommand]
    private void Skip(Avalonia.Controls.Window? window) => window?.Close(true);
}
