/*
 * Serializable data class mapping Ma, Ten and GhiChu to short JSON keys, each defaulting to an
 * empty string.
 */
using System.Text.Json.Serialization;

namespace MeldeNix.Core.Models;

public class Skill
{
    [JsonPropertyName("ma")]    public string Ma { get; set; } = "";
    [JsonPropertyName("ten")]   public string Ten { get; set; } = "";
    [JsonPropertyName("ghiChu")] public string GhiChu { get; set; } = "";
}
