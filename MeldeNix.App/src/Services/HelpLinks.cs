using System.Diagnostics;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;

namespace MeldeNix.App.Services;

/// <summary>Opens the program's help page in the browser, at a section ("tron-de", "ngan-hang", …) when one is given.</summary>
public static class HelpLinks
{
    private const string HelpUrl = "https://downloads.example/huong-dan";

    public static ICommand OpenCommand { get; } = new RelayCommand<string?>(Open);

    public static void Open(string? section)
    {
        var url = string.IsNullOrEmpty(section) ? HelpUrl : HelpUrl + "#" + section;
        // A missing browser is silent, as for the other links of the program.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }
}
