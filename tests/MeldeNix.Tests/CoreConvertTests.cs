/*
 * Checks QuestionConverter, which turns free-form question documents into a six-column question
 * table, along with the text-folding and translation helpers in LegacyShims. Each conversion test
 * writes a source .docx, converts it into a second file in a fresh temp folder, and reads the
 * first table back as trimmed cell texts. Rows are matched by code, content, key and type, with
 * the type column holding values such as "", "ĐS", "ĐT", "PR" or "GR" as asserted. QuestionCounter
 * and the language files are checked against the same outputs and resources.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using MeldeNix.Core.DocumentEngine;
using MeldeNix.Core.DocumentEngine.Legacy;
using Xunit;

namespace MeldeNix.Tests;

public class CoreConvertTests
{
    static Paragraph Para(string text, bool underline = false)
    {
        var run = new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
        // Underlining marks the correct option, which the converter takes as the key ("B" in the
        // first test).
        if (underline) run.PrependChild(new RunProperties(new Underline { Val = UnderlineValues.Single }));
        return new Paragraph(run);
    }

    static void WriteDocx(string path, IEnumerable<Paragraph> paragraphs)
    {
        using var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        doc.AddMainDocumentPart().Document = new Document(new Body(paragraphs));
    }

    [Fact]
    public void Convert_FreeFormQuestions_WritesQuestionTable()
    {
        var dir = Directory.CreateTempSubdirectory("core-convert").FullName;
        string src = Path.Combine(dir, "src.docx"), dst = Path.Combine(dir, "out.docx");
        WriteDocx(src, new[]
        {
            Para("PHẦN I. Câu trắc nghiệm nhiều phương án lựa chọn"),
            Para("Câu 1: 2 + 2 = ?"), Para("A. 3"), Para("B. 4", underline: true), Para("C. 5"), Para("D. 6"),
            Para("PHẦN II. Câu trắc nghiệm đúng sai"),
            Para("Câu 2: Xét các mệnh đề:"), Para("a) 1 > 0"), Para("b) 2 < 1"), Para("c) 3 > 2"), Para("d) 0 > 1"), Para("ĐSĐS"),
            Para("PHẦN III. Câu trắc nghiệm trả lời ngắn"),
            Para("Câu 3: 3 × 4 = ?"), Para("Đáp án: 12"),
        });

        // The prefix "CH" produces codes CH.0001, CH.0002 and so on.
        var result = QuestionConverter.Convert(src, dst, "CH");

        Assert.True(result.Success, result.Error);
        using (var doc = WordprocessingDocument.Open(dst, false))
        {
            var rows = doc.MainDocumentPart!.Document.Body!.Descendants<Table>().First().Elements<TableRow>()
                .Select(r => r.Elements<TableCell>().Select(c => c.InnerText.Trim()).ToArray()).ToList();
            // Every row, the header included, has six cells.
            Assert.All(rows, r => Assert.Equal(6, r.Length));
            // Question rows are those whose code starts with "CH.", taken as (code, key, type).
            var questions = rows.Where(r => r[1].StartsWith("CH.")).Select(r => (r[1], r[3], r[4])).ToList();
            // The underlined option gives key B with an empty type. The true/false block takes its
            // key from the "ĐSĐS" line with type ĐS, and the short answer takes 12 from its answer
            // line with type ĐT.
            Assert.Equal(new[] { ("CH.0001", "B", ""), ("CH.0002", "ĐSĐS", "ĐS"), ("CH.0003", "12", "ĐT") }, questions);
            var first = rows.Single(r => r[1] == "CH.0001")[2];
            // The content drops the "Câu 1:" label but keeps the option lines.
            Assert.StartsWith("2 + 2 = ?", first);
            Assert.Contains("B. 4", first);
        }
        // Reading the output back, QuestionCounter finds three questions.
        Assert.Equal(3, QuestionCounter.Count(dst, 1).Total);
    }

    [Theory]
    [InlineData("Đáp án: a) Đúng, b) Sai, c) Đúng, d) Sai")]
    public void Convert_TrueFalseKeyLine_GivesKey(string keyLine)
    {
        var dir = Directory.CreateTempSubdirectory("core-convert").FullName;
        string src = Path.Combine(dir, "src.docx"), dst = Path.Combine(dir, "out.docx");
        WriteDocx(src, new[] { Para("PHẦN II. Câu trắc nghiệm đúng sai"), Para("Câu 1: Xét:"),
            Para("a) 1 > 0"), Para("b) 2 < 1"), Para("c) 3 > 2"), Para("d) 0 > 1"), Para(keyLine) });

        Assert.True(QuestionConverter.Convert(src, dst).Success);
        using var doc = WordprocessingDocument.Open(dst, false);
        // The last row is the only question row.
        var row = doc.MainDocumentPart!.Document.Body!.Descendants<TableRow>().Last().Elements<TableCell>().Select(c => c.InnerText).ToArray();
        // The spelled-out key line folds to "ĐSĐS" with type ĐS, and the key words do not leak
        // into the content.
        Assert.Equal(("ĐSĐS", "ĐS"), (row[3], row[4]));
        Assert.DoesNotContain("Đúng", row[2]);
    }

    /// <summary>
    /// Converts with prefix "CH" in a fresh temp folder and returns the rows as trimmed cell texts.
    /// A failed conversion fails the test with the converter's error message.
    /// </summary>
    static List<string[]> ConvertRows(params Paragraph[] paragraphs)
    {
        var dir = Directory.CreateTempSubdirectory("core-convert").FullName;
        string src = Path.Combine(dir, "src.docx"), dst = Path.Combine(dir, "out.docx");
        WriteDocx(src, paragraphs);
        var result = QuestionConverter.Convert(src, dst, "CH");
        Assert.True(result.Success, result.Error);
        using var doc = WordprocessingDocument.Open(dst, false);
        return doc.MainDocumentPart!.Document.Body!.Descendants<Table>().First().Elements<TableRow>()
            .Select(r => r.Elements<TableCell>().Select(c => c.InnerText.Trim()).ToArray()).ToList();
    }

    [Fact]
    public void Convert_PartAndPassageEdgeCases_KeepEachBlock()
    {
        // The part heading is split over two lines: "PHẦN II", then the name of the part type.
        Paragraph[] TrueFalse(string title) => new[] { Para("PHẦN II"), Para("Câu trắc nghiệm đúng sai"), Para(title + " Xét:"),
            Para("a) 1 > 0"), Para("b) 2 < 1"), Para("c) 3 > 2"), Para("d) 0 > 1"), Para("ĐSĐS") };
        // A passage between <pr> and </pr> tags, wrapping a multiple-choice question whose key is
        // underlined.
        Paragraph[] Passage(string title) => new[] { Para("<pr>Đoạn văn nói về mùa thu."), Para(title + " Mùa nào?"),
            Para("A. Xuân"), Para("B. Hạ"), Para("C. Thu", underline: true), Para("D. Đông"), Para("</pr>") };

        // A second heading line names the part type; text after an end-of-test line is dropped; a
        // short-answer label in its own run keeps the question text before it.
        var rows = ConvertRows(Passage("Câu 1:").Concat(TrueFalse("Câu 2:")).Concat(new[] {
            Para("PHẦN III. Câu trắc nghiệm trả lời ngắn"), new Paragraph(new Run(new Text("Câu 3: Tính 3 × 4. ") { Space = SpaceProcessingModeValues.Preserve }), new Run(new Text("Trả lời: 12"))),
            Para("--- HẾT ---"), Para("Câu 4: Bỏ đi?"), Para("A. 1"), Para("B. 2", underline: true) }).ToArray());
        Assert.Equal(("ĐSĐS", "ĐS"), rows.Where(r => r[2].StartsWith("Xét:")).Select(r => (r[3], r[4])).Single());
        Assert.Equal(("Tính 3 × 4.", "ĐT"), rows.Where(r => r[3] == "12").Select(r => (r[2], r[4])).Single());
        Assert.DoesNotContain(rows, r => r[2].Contains("Bỏ đi") || r[2].Contains("HẾT"));

        // The same in the "#" format, where a group tag line is followed by a passage.
        rows = ConvertRows(Enumerable.Range(3, 9).Select(i => Para($"#Câu {i}: {i} + {i} = ?"))
            .Concat(new[] { Para("<g>Đọc và trả lời") }).Concat(Passage("#Câu 1:")).Concat(TrueFalse("#Câu 2:")).ToArray());
        // The passage text becomes its own row typed PR, and the group text becomes a row typed
        // GR.
        Assert.Contains(rows, r => r[2] == "Đoạn văn nói về mùa thu." && r[4] == "PR");
        Assert.Contains(rows, r => r[2] == "Đọc và trả lời" && r[4] == "GR");
        // In the "#" format the option lines are joined into the content without separators, as
        // the EndsWith text shows.
        Assert.Equal(("ĐSĐS", "ĐS"), rows.Where(r => r[2].EndsWith("Xét:a) 1 > 0b) 2 < 1c) 3 > 2d) 0 > 1")).Select(r => (r[3], r[4])).Single());

        // A "<ud>" group opening a symbol-tagged source loses its tag.
        rows = ConvertRows(Para("<ud>Đọc đoạn sau"), Para("<1> 2 + 2 = ?"), Para("<$> 3"), Para("<Đ> 4"));
        Assert.Contains(rows, r => r[2] == "Đọc đoạn sau");
    }

    [Fact]
    public void Convert_MissingInput_Fails()
    {
        // For a path that does not exist, Convert reports failure with a non-empty error message.
        var result = QuestionConverter.Convert(Path.Combine(Path.GetTempPath(), "no-such-file.docx"), Path.GetTempFileName());
        Assert.False(result.Success);
        Assert.False(string.IsNullOrEmpty(result.Error));
    }

    [Theory]
    [InlineData("ĐS", "DS")]
    [InlineData("Đáp án đúng", "Dap an dung")]
    [InlineData("hết", "het")]
    public void ConvertAsc_FoldsVietnamese(string text, string expected) =>
        Assert.Equal(expected, LegacyShims.ConvertAsc(text));

    [Fact]
    public void Tr_ReadsEachLanguageFile_AndFallsBackToTheKey()
    {
        // Tr reads the key from each language's file. A key that is not found is returned
        // unchanged.
        Assert.Equal("DapAn", LegacyShims.Tr("answer_key", "vi"));
        Assert.Equal("AnswerKey", LegacyShims.Tr("answer_key", "en"));
        Assert.Equal("Có lỗi xảy ra: x", string.Format(LegacyShims.Tr("error_message", "vi"), "x"));
        Assert.Equal("no_such_key", LegacyShims.Tr("no_such_key", "vi"));
        // LanguageData reads vi.json from the output's Resources folder. Get finds "Answer_Key"
        // under the lower-case key, so the default "x" is not used.
        var vi = new MeldeNix.Core.Services.LanguageData("vi", Path.Combine(AppContext.BaseDirectory, "Resources", "Languages", "vi.json"));
        Assert.Equal("DapAn", vi.Get("Answer_Key", "x"));
    }
}
