using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MeldeNix.App.ViewModels;

/// <summary>
/// One row of the start screen's recent-folders list (an ItemsControl, which keeps no selection of
/// its own): IsSelected marks the tapped row and shows its remove button.
/// </summary>
public partial class RecentFolderItem : ObservableObject
{
    public RecentFolderItem(string path)
    {
        Path = path;
        // Trailing separators are trimmed first, or GetFileName on "D:\Tests\" would return an
        // empty string.
        Name = System.IO.Path.GetFileName(path.TrimEnd(
            System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
        // A root path such as "D:\" still has no file name after trimming, so the full path is
        // shown instead.
        if (string.IsNullOrEmpty(Name)) Name = path;
    }

    public string Path { get; }
    public string Name { get; }
    /// <summary>
    /// This is checked on every read, so a folder deleted after it was listed shows as missing.
    /// </summary>
    public bool DirectoryExists => Directory.Exists(Path);

    /// <summary>True for the row the user last tapped; Select clears it on the others.</summary>
    [ObservableProperty] private bool _isSelected;
}
