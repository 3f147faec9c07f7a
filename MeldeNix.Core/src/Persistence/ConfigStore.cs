using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace MeldeNix.Core.Persistence;

/// <summary>
/// The settings of configs.json: named fields plus free keys (CODE_LEN, MIX_TITLE, …) read through
/// the indexer. A missing key reads as "".
/// </summary>
public class AppConfig
{
    public Dictionary<string, string> Values { get; } = new(StringComparer.Ordinal);

    public string this[string key]
    {
        get => Values.TryGetValue(key, out var v) ? v : "";
        set => Values[key] = value ?? "";
    }

    public string Language
    {
        get => this["Language"] is { Length: > 0 } v ? v : "vi";
        set => this["Language"] = value;
    }

    public string Organization { get => this["Organization"]; set => this["Organization"] = value; }
    public string ParentOrg { get => this["ParentOrg"]; set => this["ParentOrg"] = value; }
    public string UsedRandomList { get => this["UsedRandomList"]; set => this["UsedRandomList"] = value; }
}

/// <summary>Reads &lt;settingPath&gt;/configs.json when created; Save writes it back.</summary>
public class ConfigStore
{
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
    private readonly string _settingPath;

    public AppConfig Current { get; } = new();

    public ConfigStore(string settingPath)
    {
        _settingPath = settingPath;
        var file = Path.Combine(settingPath, "configs.json");
        if (!File.Exists(file)) return;
        // A corrupt file reads as an empty config, so the program still starts with its defaults.
        try
        {
            var values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file));
            if (values != null)
                foreach (var (k, v) in values) Current[k] = v;
        }
        catch (Exception) { }
    }

    public void Save(string fileName)
    {
        Directory.CreateDirectory(_settingPath);
        File.WriteAllText(Path.Combine(_settingPath, fileName), JsonSerializer.Serialize(Current.Values, WriteOptions));
    }
}
