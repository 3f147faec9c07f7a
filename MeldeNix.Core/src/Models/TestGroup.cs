/*
 * Serializable group entry with an integer TT plus Ma, Ten and Cha strings, which stay empty when
 * their JSON keys are absent.
 */
using System.Text.Json.Serialization;

namespace MeldeNix.Core.Models;

public class TestGroup
{
    [JsonPropertyName("tt")]  public int TT { get; set; }
    [JsonPropertyName("ma")]  public string Ma { get; set; } = "";
    [JsonPropertyName("ten")] public string Ten { get; set; } = "";
    [JsonPropertyName("cha")] public string Cha { get; set; } = "";
}
