using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace MeldeNix.Core.Persistence;

/// <summary>Recently opened bank folders, kept in &lt;settingPath&gt;/recent.json; the last entry is the most recent.</summary>
public class RecentFoldersStore
{
    private readonly string _file;

    public List<string> Entries { get; private set; } = new();

    public RecentFoldersStore(string settingPath)
    {
        _file = Path.Combine(settingPath, "recent.json");
    }

    public void Load()
    {
        try
        {
            Entries = File.Exists(_file)
                ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_file)) ?? new()
                : new();
        }
        catch (Exception) { Entries = new(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, JsonSerializer.Serialize(Entries));
    }

    /// <summary>Moves the folder to the end of the list, adding it when it is new.</summary>
    public void Touch(string folder)
    {
        Remove(folder);
        Entries.Add(folder);
    }

    public void Remove(string folder) => Entries.RemoveAll(e => string.Equals(e, folder, StringComparison.Ordinal));
}
