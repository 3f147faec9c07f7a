using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using MeldeNix.Core.DocumentEngine;
using MeldeNix.Core.DocumentEngine.Legacy;
using Xunit;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace MeldeNix.Tests;

/// <summary>Mixing through MeldeNixer.MixAsync as MixTestViewModel.Mix calls it; the source documents are
/// made here and the written versions and keys are read back.</summary>
public sealed class MixTests : IDisposable
{
    static readonly (string Stem, string[] Options, int Correct)[] Mcq =
    {
        ("2 + 2 = ?", new[] { "3", "4", "5", "6" }, 1),
        ("Thủ đô của Việt Nam là?", new[] { "Huế", "Hà Nội", "Đà Nẵng", "Cần Thơ" }, 1),
        ("Số nguyên tố chẵn duy nhất là?", new[] { "9", "15", "2", "21" }, 2),
    };
    const string TfStem = "Xét các mệnh đề sau:";
    static readonly string[] TfStatements = { "1 > 0", "2 < 1", "3 > 2", "0 > 1" };

    readonly string _dir = Directory.CreateTempSubdirectory("mix").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    MeldeNixer.Options Options(string source, string output) => new()
    {
        SourceFile = source, OutputFolder = output, TemplateFolder = Path.Combine(_dir, "Templates"),
        TestCount = 2, TestCodes = new() { "101", "102" }, Language = "vi", ExamTitle = "KIỂM TRA", Subject = "Toán",
        DurationMinutes = 45, QuestionTitle = "Câu ", QuestionTitleSuffix = ": ", AnswerInTable = true,
    };

    [Fact]
    public async Task QuestionTable_MixesIntoCodedVersionsWithKeys()
    {
        var cells = new List<string[][]>
        {
            Row("STT", "Mã", "Nội dung", "Đáp án", "Loại", "Mức độ"),
            Row("", "", "PHẦN I. Trắc nghiệm", "0.25", "GR", ""),
        };
        for (int i = 0; i < Mcq.Length; i++)
            cells.Add(new[] { new[] { $"{i + 1}" }, new[] { $"Q.000{i + 1}" },
                Mcq[i].Options.Select((o, k) => $"{(char)('A' + k)}. {o}").Prepend(Mcq[i].Stem).ToArray(),
                new[] { ((char)('A' + Mcq[i].Correct)).ToString() }, new[] { "" }, new[] { "1" } });
        cells.Add(new[] { new[] { "4" }, new[] { "Q.0004" }, TfStatements.Select((s, k) => $"{(char)('a' + k)}) {s}").Prepend(TfStem).ToArray(),
            new[] { "ĐSĐS" }, new[] { "ĐS" }, new[] { "1" } });
        var source = Path.Combine(_dir, "bang.docx");
        WriteDocx(source, Table(cells));
        var output = Path.Combine(_dir, "out");
        var reports = new List<string>();

        var result = await MeldeNixer.MixAsync(Options(source, output), new SyncProgress(reports.Add));

        Assert.True(result.Success, result.Error);
        Assert.NotEmpty(reports);
        var keyFolder = Path.Combine(output, LegacyShims.Tr("answer_key", "vi"));
        Assert.NotEmpty(Directory.GetFiles(keyFolder, "*.docx"));
        var keys = ReadVerticalKeys(Path.Combine(keyFolder, LegacyShims.Tr("vertical_answer_key", "vi") + ".xlsx"));
        var orders = new List<string>();
        foreach (var (code, k) in new[] { ("101", 1), ("102", 2) })
        {
            var paragraphs = ReadParagraphs(Path.Combine(output, $"1.{k}_{code}.docx"));
            Assert.Contains(paragraphs, p => p.Contains("Mã đề: " + code));
            orders.Add(CheckVersion(paragraphs, keys[code]));
        }
        Assert.Contains(orders, o => o != string.Concat(Mcq.Select(q => string.Join("|", q.Options))));
    }

    /// <summary>Every question is printed once with all its options; each key letter names the correct
    /// option's new place. Returns the options in printed order.</summary>
    static string CheckVersion(List<string> paragraphs, Dictionary<int, string> keys)
    {
        var order = "";
        foreach (var q in Mcq)
        {
            var at = paragraphs.FindIndex(p => p.Contains(q.Stem));
            Assert.Equal(at, paragraphs.FindLastIndex(p => p.Contains(q.Stem)));
            var number = int.Parse(Regex.Match(paragraphs[at], @"Câu (\d+)").Groups[1].Value);
            var options = paragraphs.Skip(at + 1).Select(p => Regex.Match(p.Trim(), @"^([A-D])\.\s*(.+)$"))
                .TakeWhile(m => m.Success).ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value.Trim());
            Assert.Equal(q.Options.Order(), options.Values.Order());
            Assert.Equal(q.Options[q.Correct], options[keys[number]]);
            order += string.Join("|", options.Values);
        }
        Assert.Single(paragraphs, p => p.Contains(TfStem));
        Assert.All(TfStatements, s => Assert.Single(paragraphs, p => p.Contains(s)));
        return order;
    }

    /// <summary>The vertical key sheet (code, question, answer, score) as code → question number → answer.</summary>
    static Dictionary<string, Dictionary<int, string>> ReadVerticalKeys(string file)
    {
        var sheet = Assert.Single(ExcelHelper.ReadSheets(file));
        return ExcelHelper.ReadSheetData(file, sheet, "dd/MM/yyyy").GroupBy(r => r[0])
            .ToDictionary(g => g.Key, g => g.ToDictionary(r => int.Parse(r[1]), r => r[2]));
    }

    static string[][] Row(params string[] texts) => texts.Select(t => new[] { t }).ToArray();

    static W.Table Table(IEnumerable<string[][]> rows) => new(rows.Select(cells =>
        new W.TableRow(cells.Select(paras => new W.TableCell(paras.Select(t => Para(t)))))));

    static W.Paragraph Para(string text, bool red = false)
    {
        var run = new W.Run(new W.Text(text) { Space = SpaceProcessingModeValues.Preserve });
        if (red) run.PrependChild(new W.RunProperties(new W.Color { Val = "FF0000" }));
        return new W.Paragraph(run);
    }

    static void WriteDocx(string path, params OpenXmlElement[] body)
    {
        using var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        doc.AddMainDocumentPart().Document = new W.Document(new W.Body(body));
    }

    static List<string> ReadParagraphs(string path)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        return doc.MainDocumentPart!.Document.Body!.Descendants<W.Paragraph>().Select(p => p.InnerText).ToList();
    }

    sealed class SyncProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }
}
