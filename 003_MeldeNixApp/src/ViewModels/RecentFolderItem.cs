using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MeldeNix.App.ViewModels;

/// <summary>
/// One row in TraceModule's recent-folders list. Exists because both the recent-folders ListBox
/// and its right-click context menu need a per-item selected state that survives losing keyboard
/// focus — something ListBoxItem.SelectionCount (the only built-in signal) stops reflecting the
/// instant focus moves to the menu itself.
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

    /// <summary>True when this row is one of several the user has Ctrl+clicked/marked together.</summary>
    [ObservableProperty] private bool _isSelected;
}
