/*
 * Defines a test structure's settings and the per-section details bound to it, both stored as JSON
 * under short keys. TestStructure is a plain class, so edits to it raise no change notifications,
 * while StructureDetail's marked fields become generated observable properties. Members marked
 * JsonIgnore are kept only in memory and come back at their defaults after loading.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MeldeNix.Core.Models;

    public class TestStructure
    {
    [JsonPropertyName("ma")]        public string Ma { get; set; } = "";
    [JsonPropertyName("ten")]       public string Ten { get; set; } = "";
    [JsonPropertyName("thoiGian")]  public int ThoiGian { get; set; }
    [JsonPropertyName("tieuDeCau")]  public string TieuDeCau { get; set; } = "";
    /// <summary>
    /// Defaults to a colon plus a space, which System.Text.Json leaves in place when the key is
    /// missing.
    /// </summary>
    [JsonPropertyName("tieuDeCauSau")] public string TieuDeCauSau { get; set; } = ": ";
    /// <summary>
    /// Starts at 1, as do SoDe, SoDeHoanVi and StartMaDe, so a file lacking these keys loads with 1
    /// rather than 0.
    /// </summary>
    [JsonPropertyName("tuCau")]      public int TuCau { get; set; } = 1;
    [JsonPropertyName("cuoiDe")]    public string CuoiDe { get; set; } = "";
    [JsonPropertyName("tron")]      public bool Tron { get; set; }
    [JsonPropertyName("tieuDe")]    public string TieuDe { get; set; } = "";
    [JsonPropertyName("maDe")]      public string MaDe { get; set; } = "";
    [JsonPropertyName("thoiLuong")] public string ThoiLuong { get; set; } = "";
    [JsonPropertyName("khoangCachPA")] public string KhoangCachPA { get; set; } = "";
    [JsonPropertyName("mergeToOneDoc")] public bool MergeToOneDoc { get; set; }
    [JsonPropertyName("soDe")]      public int SoDe { get; set; } = 1;
    [JsonPropertyName("soDeHoanVi")] public int SoDeHoanVi { get; set; } = 1;
    [JsonPropertyName("startMaDe")] public int StartMaDe { get; set; } = 1;
    [JsonPropertyName("kieuDapAn")]   public int KieuDapAn { get; set; }
    [JsonPropertyName("lineHeight")]  public int LineHeight { get; set; }
    [JsonPropertyName("restartIndex")] public bool RestartIndex { get; set; }
    [JsonPropertyName("answerInTable")] public bool AnswerInTable { get; set; }
    [JsonPropertyName("codePrefixMode")] public int CodePrefixMode { get; set; }
    /// <summary>
    /// Starts as an empty list, so it is non-null when the key is absent.
    /// </summary>
    [JsonPropertyName("codes")]       public List<string> Codes { get; set; } = new();
    [JsonPropertyName("answerIndent")] public string AnswerIndent { get; set; } = "";
    [JsonPropertyName("codePrefixDigit")] public int CodePrefixDigit { get; set; }
    [JsonPropertyName("codeSuffix")]    public string CodeSuffix { get; set; } = "";
    /// <summary>
    /// Not serialized, so it is 0 after loading until code sets it.
    /// </summary>
    [JsonIgnore]
    public int TotalQuestions { get; set; }
}

public partial class StructureDetail : ObservableObject
{
    /// <summary>
    /// Each field gets a generated public property, such as Ma from _ma, and the property target
    /// puts the JSON key on that generated property.
    /// </summary>
    [ObservableProperty][property: JsonPropertyName("ma")]      string _ma = "";
    [ObservableProperty][property: JsonPropertyName("ten")]     string _ten = "";
    [ObservableProperty][property: JsonPropertyName("soLuong")] int _soLuong;
    [ObservableProperty][property: JsonPropertyName("phan")]    string _phan = "";
    [ObservableProperty][property: JsonPropertyName("diem")]    string _diem = "";
    [ObservableProperty][property: JsonPropertyName("tron")]    bool _tron;
    [ObservableProperty][property: JsonPropertyName("nhomTron")] string _nhomTron = "";
    [ObservableProperty][property: JsonPropertyName("soPhanCon")] int _soPhanCon;
    [ObservableProperty][property: JsonPropertyName("noiDung")] string _noiDung = "";
    /// <summary>
    /// Not persisted, so a freshly loaded section always starts with this false.
    /// </summary>
    [ObservableProperty][property: JsonIgnore]                  bool _hasValidationError;
    /// <summary>
    /// Interface-only: this section's share of the structure's questions, e.g. "40%".
    /// </summary>
    [ObservableProperty][property: JsonIgnore]                  string _percentText = "";
}
