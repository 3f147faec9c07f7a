/*
 * Builds Word source documents in a per-test temporary folder, either as a six-column question
 * table or as free "Câu n:" paragraphs, runs MeldeNixer.MixAsync on them and reads back the
 * written versions and answer keys. Options places the source, output and template folders inside
 * that folder, and Dispose deletes it. AssertMixed and CheckVersion compare every version with the
 * fixed Mcq and true/false data: each stem is printed once, its options are a reordering of the
 * source options, and each key entry names the correct option's new place. The ExcelHelper test
 * calls the reader directly on a workbook built with NPOI.
 */
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using MeldeNix.Core.DocumentEngine;
using MeldeNix.Core.DocumentEngine.Legacy;
using NPOI.XSSF.UserModel;
using Xunit;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace MeldeNix.Tests;

/// <summary>Mixing through MeldeNixer.MixAsync as MixTestViewModel.Mix calls it; the source documents are
/// made here and the written versions and keys are read back.</summary>
public sealed class MixTests : IDisposable
{
    /// <summary>
    /// Correct is a zero-based index into Options. For example, 1 in the first row means "4".
    /// WriteQuestionTable writes it as the answer letter 'B', and the free-text test colours the
    /// label of that option red.
    /// </summary>
    static readonly (string Stem, string[] Options, int Correct)[] Mcq =
    {
        ("2 + 2 = ?", new[] { "3", "4", "5", "6" }, 1),
        ("Thủ đô của Việt Nam là?", new[] { "Huế", "Hà Nội", "Đà Nẵng", "Cần Thơ" }, 1),
        ("Số nguyên tố chẵn duy nhất là?", new[] { "9", "15", "2", "21" }, 2),
    };
    /// <summary>
    /// TfKey holds one character per statement, in TfStatements order, so 'Đ' goes with "1 &gt; 0"
    /// and 'S' with "2 &lt; 1". CheckVersion rebuilds the expected key by indexing TfKey with each
    /// printed statement's source position.
    /// </summary>
    const string TfStem = "Xét các mệnh đề sau:";
    static readonly string[] TfStatements = { "1 > 0", "2 < 1", "3 > 2", "0 > 1" };
    const string TfKey = "ĐSĐS";

    /// <summary>
    /// xUnit creates a new instance for each test case, so each test gets its own folder. Dispose
    /// deletes it recursively, outputs included.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("mix").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// TestCount 2 with codes "101" and "102" produces the files 1.1_101.docx and 1.2_102.docx that
    /// the asserts open. TemplateFolder lies inside the test folder; the template test creates it
    /// and places its own template there.
    /// </summary>
    MeldeNixer.Options Options(string source, string output) => new()
    {
        SourceFile = source, OutputFolder = output, TemplateFolder = Path.Combine(_dir, "Templates"),
        TestCount = 2, TestCodes = new() { "101", "102" }, Language = "vi", ExamTitle = "KIỂM TRA", Subject = "Toán",
        DurationMinutes = 45, QuestionTitle = "Câu ", QuestionTitleSuffix = ": ", AnswerInTable = true,
    };

    /// <summary>The 6-column question table: a GR part row with its score, three multiple-choice questions, one true/false.</summary>
    string WriteQuestionTable()
    {
        // Each cell is an array of paragraph texts. The first row is the header. The second is a
        // part row whose answer column holds 0.25 as the score and whose type column holds "GR".
        var cells = new List<string[][]>
        {
            Row("STT", "Mã", "Nội dung", "Đáp án", "Loại", "Mức độ"),
            Row("", "", "PHẦN I. Trắc nghiệm", "0.25", "GR", ""),
        };
        // Each multiple-choice row puts the stem and then one paragraph per option, labelled "A. "
        // to "D. ", in the content column. Its answer column holds the letter of Correct, so
        // Correct 2 gives "C".
        for (int i = 0; i < Mcq.Length; i++)
            cells.Add(new[] { new[] { $"{i + 1}" }, new[] { $"Q.000{i + 1}" },
                Mcq[i].Options.Select((o, k) => $"{(char)('A' + k)}. {o}").Prepend(Mcq[i].Stem).ToArray(),
                new[] { ((char)('A' + Mcq[i].Correct)).ToString() }, new[] { "" }, new[] { "1" } });
        // In the true/false row the statements are labelled "a) " to "d) ", the answer column
        // holds the whole TfKey string, and the type column holds "ĐS".
        cells.Add(new[] { new[] { "4" }, new[] { "Q.0004" }, TfStatements.Select((s, k) => $"{(char)('a' + k)}) {s}").Prepend(TfStem).ToArray(),
            new[] { TfKey }, new[] { "ĐS" }, new[] { "1" } });
        var source = Path.Combine(_dir, "bang.docx");
        WriteDocx(source, Table(cells));
        return source;
    }

    [Fact]
    public async Task QuestionTable_MixesIntoCodedVersionsWithKeys()
    {
        var source = WriteQuestionTable();
        var output = Path.Combine(_dir, "out");
        var reports = new List<string>();

        // SyncProgress calls reports.Add inline. Progress<T> would post through the captured
        // context or the thread pool, so a report could arrive after the await and reports.Last()
        // would not yet be the final message.
        var result = await MeldeNixer.MixAsync(Options(source, output), new SyncProgress(reports.Add));

        Assert.True(result.Success, result.Error);
        // The final report must equal the Vietnamese text looked up under the success key.
        Assert.Equal(LegacyShims.Tr("generate_test_success_message", "vi"), reports.Last());
        AssertMixed(output);
    }

    /// <summary>A part kept in order (FGR) with numbering reset: the option citing "A và B" keeps A, B and itself
    /// in place, the passage's "câu 1 … câu 2" follow its questions printed as 2 and 3, and the round's key counts from 1.</summary>
    [Fact]
    public async Task KeptOrderPart_KeepsCitedOptions_RenumbersPassage_KeysFromOne()
    {
        // This builds a question row with an empty STT column, the given code, the stem followed
        // by labelled options, and the key letter.
        string[][] Mc(string code, string stem, string[] options, char key) => new[] { new[] { "" }, new[] { code },
            options.Select((o, k) => $"{(char)('A' + k)}. {o}").Prepend(stem).ToArray(), new[] { key.ToString() }, new[] { "" }, new[] { "1" } };
        var source = Path.Combine(_dir, "giunguyen.docx");
        // The part is FGR and has no score. Option C, "Cả A và B", cites A and B. The PR row is a
        // passage that refers to "câu 1 đến câu 2", meaning the two questions after it. Because
        // the first question prints as 1, those two print as 2 and 3.
        WriteDocx(source, Table(new List<string[][]>
        {
            Row("STT", "Mã", "Nội dung", "Đáp án", "Loại", "Mức độ"),
            Row("", "", "PHẦN I. Đọc hiểu", "", "FGR", ""),
            Mc("Q.0001", "Số nào là số nguyên tố?", new[] { "Số 2", "Số 3", "Cả A và B", "Số 4" }, 'C'),
            Row("", "Q.0002", "Đọc đoạn văn và trả lời từ câu 1 đến câu 2.", "", "PR", ""),
            Mc("Q.0003", Mcq[0].Stem, Mcq[0].Options, 'B'),
            Mc("Q.0004", Mcq[1].Stem, Mcq[1].Options, 'B'),
        }));
        var output = Path.Combine(_dir, "out");
        var options = Options(source, output);
        // ResetIndexAtPart makes the numbering restart at this part. The key check below depends
        // on it.
        options.ResetIndexAtPart = true;

        var result = await MeldeNixer.MixAsync(options);

        Assert.True(result.Success, result.Error);
        foreach (var (code, k) in new[] { ("101", 1), ("102", 2) })
        {
            var paragraphs = ReadParagraphs(Path.Combine(output, $"1.{k}_{code}.docx"));
            var at = paragraphs.FindIndex(p => p.Contains("Số nào là số nguyên tố?"));
            // In both versions the three lines after the stem must be A, B and C in source order;
            // the fourth option is not checked.
            Assert.Equal(new[] { "A. Số 2", "B. Số 3", "C. Cả A và B" }, paragraphs.Skip(at + 1).Take(3).Select(p => p.Trim()));
            // The passage's range must be rewritten to the printed numbers 2 and 3.
            Assert.Contains(paragraphs, p => p.Contains("từ câu 2 đến câu 3"));
        }
        // The key folder and the key file both take the localized "answer_key" text; the file adds
        // "_1.xlsx". Column 1 holds question numbers, which must run 1, 2, 3.
        var keyFile = Path.Combine(output, LegacyShims.Tr("answer_key", "vi"), LegacyShims.Tr("answer_key", "vi") + "_1.xlsx");
        Assert.Equal(new[] { "1", "2", "3" }, ExcelHelper.ReadSheetData(keyFile, ExcelHelper.ReadSheets(keyFile)[0], "dd/MM/yyyy").Select(r => r[1]));
    }

    [Fact]
    public async Task FreeTextQuestions_AreConvertedAndMixed()
    {
        // In free text, part headings are plain paragraphs and each question begins with "Câu n: "
        // and its stem. Each option is a label run followed by a text run, and the correct
        // option's label is red (FF0000). The true/false statements come next, and their key is
        // written as a separate paragraph after them.
        var paragraphs = new List<W.Paragraph> { Para("PHẦN I. Câu trắc nghiệm nhiều phương án lựa chọn") };
        for (int i = 0; i < Mcq.Length; i++)
        {
            paragraphs.Add(Para($"Câu {i + 1}: {Mcq[i].Stem}"));
            // The text starts with a space because label and text are separate runs. Joined, the
            // first option reads "A. 3".
            paragraphs.AddRange(Mcq[i].Options.Select((o, k) => Para($" {o}", $"{(char)('A' + k)}.", k == Mcq[i].Correct)));
        }
        paragraphs.Add(Para("PHẦN II. Câu trắc nghiệm đúng sai"));
        paragraphs.Add(Para($"Câu 4: {TfStem}"));
        paragraphs.AddRange(TfStatements.Select((s, k) => Para($"{(char)('a' + k)}) {s}")));
        paragraphs.Add(Para(TfKey));
        var source = Path.Combine(_dir, "tudo.docx");
        WriteDocx(source, paragraphs.ToArray());
        var output = Path.Combine(_dir, "out");

        var result = await MeldeNixer.MixAsync(Options(source, output));

        Assert.True(result.Success, result.Error);
        AssertMixed(output);
    }

    /// <summary>
    /// A document without questions and a path that does not exist must each fail with a non-blank
    /// error, not throw.
    /// </summary>
    [Fact]
    public async Task NoQuestions_MissingSource_OrTemplateWithoutContentPlace_FailWithMessage()
    {
        var empty = Path.Combine(_dir, "trong.docx");
        WriteDocx(empty, Para("Đề cương ôn tập học kỳ"), Para("Không có câu hỏi nào ở đây."));
        foreach (var file in new[] { empty, Path.Combine(_dir, "khongco.docx") })
        {
            var result = await MeldeNixer.MixAsync(Options(file, Path.Combine(_dir, "out")));
            Assert.False(result.Success);
            Assert.False(string.IsNullOrWhiteSpace(result.Error));
        }

        // A user's own test template without {NOIDUNG}: the engine's failure comes back as the result.
        var options = Options(WriteQuestionTable(), Path.Combine(_dir, "out2"));
        // The template carries only the "{MADE}" placeholder and no {NOIDUNG}, under the name
        // MixAsync looks for.
        Directory.CreateDirectory(options.TemplateFolder);
        WriteDocx(Path.Combine(options.TemplateFolder, MeldeNixer.TestTemplateName), Para("{MADE}"));
        var failed = await MeldeNixer.MixAsync(options);
        Assert.False(failed.Success);
        // Only the text before the first '{' of the localized error format is compared, because
        // the engine's own message fills the placeholder.
        Assert.StartsWith(LegacyShims.Tr("error_message", "vi").Split('{')[0], failed.Error);
    }

    /// <summary>ExcelHelper on a workbook made here: a formula's value, a fixed cell and a blank last row,
    /// a second sheet without the header row, a row that starts past column A, and the file left free when it cannot be opened.</summary>
    [Fact]
    public void ExcelHelper_ReadsFormulaValuesFixedCellsOtherSheetsAndOffsetRows()
    {
        // Sheet A has a header, row 1 with B=2 and D="Toán", row 2 with the formula B2*2, and row
        // 3 holding a single empty cell. Sheet B has only row index 1. Sheet C has one row that
        // starts at column C.
        var file = Path.Combine(_dir, "data.xlsx");
        var book = new XSSFWorkbook();
        var a = book.CreateSheet("A");
        a.CreateRow(0).CreateCell(0).SetCellValue("Mã");
        a.GetRow(0).CreateCell(1).SetCellValue("Điểm");
        a.CreateRow(1).CreateCell(0).SetCellValue("x");
        a.GetRow(1).CreateCell(1).SetCellValue(2);
        a.GetRow(1).CreateCell(3).SetCellValue("Toán");
        a.CreateRow(2).CreateCell(0).SetCellValue("y");
        a.GetRow(2).CreateCell(1).SetCellFormula("B2*2");
        a.CreateRow(3).CreateCell(0);
        book.CreateSheet("B").CreateRow(1).CreateCell(0).SetCellValue("z");
        book.CreateSheet("C").CreateRow(0).CreateCell(2).SetCellValue("p");
        book.GetSheet("C").GetRow(0).CreateCell(3).SetCellValue("q");
        // EvaluateAll stores each formula's cached result in the file, so the reader gets 4 for B3
        // and not only the formula text.
        book.GetCreationHelper().CreateFormulaEvaluator().EvaluateAll();
        using (var stream = File.Create(file)) book.Write(stream);

        // The expected rows show that the header row is skipped and the formula reads as 4. They
        // also show that the blank last row is dropped and that the value of D2 is added to each
        // row of its sheet. The row of sheet index 1 keeps the same width, so it reads as "z", ""
        // and "".
        var rows = ExcelHelper.ReadSheetData(file, ExcelHelper.ReadSheets(file)[0], "dd/MM/yyyy", new() { 1 }, new() { "D2" });
        Assert.Equal(new[] { "x 2 Toán", "y 4 Toán", "z  " }, rows.Select(r => string.Join(" ", r)));
        // Sheet 2 is read alone. Its one row has null in columns A and B, so each value keeps its
        // column position.
        Assert.Equal(new[] { null, null, "p", "q" }, ExcelHelper.ReadSheetData(file, 2, "dd/MM/yyyy").Single().Take(4));
        // The file is overwritten with non-workbook text, so OpenWorkBook must throw. Opening it
        // afterwards with FileShare.None succeeds only if the failed open released its handle.
        File.WriteAllText(file, "không phải bảng tính");
        Assert.ThrowsAny<Exception>(() => ExcelHelper.OpenWorkBook(file));
        new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
    }

    /// <summary>Both versions exist with their code in the header and the keys (docx, xlsx) are written.</summary>
    static void AssertMixed(string output)
    {
        // The key folder must contain at least one docx. The vertical key workbook is read into a
        // map of code → question number → answer.
        var keyFolder = Path.Combine(output, LegacyShims.Tr("answer_key", "vi"));
        Assert.NotEmpty(Directory.GetFiles(keyFolder, "*.docx"));
        var keys = ReadVerticalKeys(Path.Combine(keyFolder, LegacyShims.Tr("vertical_answer_key", "vi") + ".xlsx"));
        var orders = new List<string>();
        foreach (var (code, k) in new[] { ("101", 1), ("102", 2) })
        {
            var paragraphs = ReadParagraphs(Path.Combine(output, $"1.{k}_{code}.docx"));
            // ReadParagraphs returns body paragraphs, so "Mã đề: " plus the code must appear in
            // the body text of each version.
            Assert.Contains(paragraphs, p => p.Contains("Mã đề: " + code));
            orders.Add(CheckVersion(paragraphs, keys[code]));
        }
        // At least one version must print the options in an order that differs from the source
        // order. Without this check, a run that shuffled nothing would pass.
        Assert.Contains(orders, o => o != string.Concat(Mcq.Select(q => string.Join("|", q.Options))));
    }

    /// <summary>Every question is printed once with all its options; each key letter names the correct
    /// option's new place. Returns the options in printed order.</summary>
    static string CheckVersion(List<string> paragraphs, Dictionary<int, string> keys)
    {
        // Number takes the printed number from "Câu n" in the paragraph at the given index.
        // QuestionTitle "Câu " and the suffix ": " put it on the stem line, as in "Câu 3: 2 + 2 =
        // ?".
        int Number(int at) => int.Parse(Regex.Match(paragraphs[at], @"Câu (\d+)").Groups[1].Value);
        var order = "";
        foreach (var q in Mcq)
        {
            // Equal first and last indexes mean the stem is not printed twice. If the stem is
            // missing, both are -1, and Number(-1) then throws.
            var at = paragraphs.FindIndex(p => p.Contains(q.Stem));
            Assert.Equal(at, paragraphs.FindLastIndex(p => p.Contains(q.Stem)));
            // The loop collects consecutive paragraphs after the stem that match "X. text" with X
            // between A and D. It stops at the first paragraph that does not match and keys the
            // options by letter.
            var options = paragraphs.Skip(at + 1).Select(p => Regex.Match(p.Trim(), @"^([A-D])\.\s*(.+)$"))
                .TakeWhile(m => m.Success).ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value.Trim());
            // The sorted lists must be equal, so no option is lost, added or duplicated.
            Assert.Equal(q.Options.Order(), options.Values.Order());
            // The key letter for this printed number must name the option whose text is the
            // original correct answer. For example, if "4" is printed as C, the key must be "C".
            Assert.Equal(q.Options[q.Correct], options[keys[Number(at)]]);
            order += string.Join("|", options.Values);
        }
        var tf = paragraphs.FindIndex(p => p.Contains(TfStem));
        Assert.Equal(tf, paragraphs.FindLastIndex(p => p.Contains(TfStem)));
        // The four paragraphs after the true/false stem are taken, and their "a) " to "d) " labels
        // are stripped.
        var statements = paragraphs.Skip(tf + 1).Take(TfStatements.Length).Select(p => Regex.Match(p, @"^[a-d]\) (.+)$").Groups[1].Value).ToList();
        Assert.Equal(TfStatements.Order(), statements.Order());
        // The expected key takes, for each printed statement, the TfKey character at its source
        // index. For example, the printed order "2 < 1", "1 > 0", "0 > 1", "3 > 2" expects "SĐSĐ".
        Assert.Equal(string.Concat(statements.Select(st => TfKey[Array.IndexOf(TfStatements, st)])), keys[Number(tf)]);
        return order;
    }

    /// <summary>The vertical key sheet (code, question, answer, score) as code → question number → answer.</summary>
    static Dictionary<string, Dictionary<int, string>> ReadVerticalKeys(string file)
    {
        // Assert.Single requires exactly one sheet. Rows are grouped by column 0 (the code), and
        // column 1 is parsed as the question number for column 2's answer. A question number
        // repeated within one code makes ToDictionary throw.
        var sheet = Assert.Single(ExcelHelper.ReadSheets(file));
        return ExcelHelper.ReadSheetData(file, sheet, "dd/MM/yyyy").GroupBy(r => r[0])
            .ToDictionary(g => g.Key, g => g.ToDictionary(r => int.Parse(r[1]), r => r[2]));
    }

    /// <summary>
    /// Each text becomes a cell holding a single paragraph.
    /// </summary>
    static string[][] Row(params string[] texts) => texts.Select(t => new[] { t }).ToArray();

    /// <summary>
    /// Rows become table rows, their cells become table cells, and each text in a cell becomes a
    /// paragraph made by Para.
    /// </summary>
    static W.Table Table(IEnumerable<string[][]> rows) => new(rows.Select(cells =>
        new W.TableRow(cells.Select(paras => new W.TableCell(paras.Select(t => Para(t)))))));

    /// <summary>A paragraph of <paramref name="text"/> after <paramref name="label"/>, the label red when it marks the correct option.</summary>
    static W.Paragraph Para(string text, string label = "", bool red = false)
    {
        // The label is a separate run so that only it can carry the red colour. A paragraph
        // without a label has just the text run.
        var paragraph = new W.Paragraph();
        if (label != "")
            paragraph.AppendChild(new W.Run(red ? new W.RunProperties(new W.Color { Val = "FF0000" }) : new W.RunProperties(), new W.Text(label)));
        // Preserve keeps leading and trailing spaces, such as the space before an option's text,
        // in the saved XML.
        paragraph.AppendChild(new W.Run(new W.Text(text) { Space = SpaceProcessingModeValues.Preserve }));
        return paragraph;
    }

    static void WriteDocx(string path, params OpenXmlElement[] body)
    {
        // Disposing the document at the end of the method saves the package to path.
        using var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        doc.AddMainDocumentPart().Document = new W.Document(new W.Body(body));
    }

    static List<string> ReadParagraphs(string path)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        // Descendants also yields paragraphs inside tables and returns them in document order.
        return doc.MainDocumentPart!.Document!.Body!.Descendants<W.Paragraph>().Select(p => p.InnerText).ToList();
    }

    /// <summary>
    /// Report calls the callback at once, on the thread that reports.
    /// </summary>
    sealed class SyncProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }
}
