using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using MeldeNix.Core.Models;

namespace MeldeNix.Core.Persistence;

/// <summary>
/// Reads and writes a bank folder's testbank.json; each save also leaves a timestamped copy in
/// the folder's backups, and unsaved changes go to an autosave file beside the bank file.
/// </summary>
public class TestBankStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    private readonly string _folder;

    public TestBankStore(string folder)
    {
        _folder = folder;
    }

    private string BankFile => Path.Combine(_folder, "testbank.json");
    private string AutosaveFile => Path.Combine(_folder, "testbank.autosave.json");
    private string BackupFolder => Path.Combine(_folder, "backups");

    /// <summary>A folder without a bank file gives a new empty bank.</summary>
    public TestBank Load() => File.Exists(BankFile) ? Read(BankFile) : new TestBank();

    public void Save(TestBank bank)
    {
        var json = JsonSerializer.Serialize(bank, Options);
        File.WriteAllText(BankFile, json);
        Directory.CreateDirectory(BackupFolder);
        File.WriteAllText(Path.Combine(BackupFolder, $"testbank_{DateTime.Now:yyyyMMdd_HHmmss_fff}.json"), json);
    }

    /// <summary>Newest first.</summary>
    public IEnumerable<FileInfo> ListBackups() =>
        Directory.Exists(BackupFolder)
            ? new DirectoryInfo(BackupFolder).GetFiles("*.json").OrderByDescending(f => f.LastWriteTimeUtc).ThenByDescending(f => f.Name)
            : Enumerable.Empty<FileInfo>();

    /// <summary>Null when the file cannot be read as a bank.</summary>
    public TestBank? LoadBackup(string fullPath)
    {
        try { return Read(fullPath); }
        catch (Exception) { return null; }
    }

    public void WriteAutosave(TestBank bank) => File.WriteAllText(AutosaveFile, JsonSerializer.Serialize(bank, Options));

    public bool HasAutosave() => File.Exists(AutosaveFile);

    public TestBank? LoadAutosave() => LoadBackup(AutosaveFile);

    public void DeleteAutosave()
    {
        if (File.Exists(AutosaveFile)) File.Delete(AutosaveFile);
    }

    private static TestBank Read(string path) =>
        JsonSerializer.Deserialize<TestBank>(File.ReadAllText(path), Options) ?? new TestBank();
}
