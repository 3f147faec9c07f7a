/*
 * Builds a small question bank in a temporary folder: two Word question tables plus a TestBank
 * describing them. AddStructure then adds a TestStructure whose sections pick questions through
 * Phan strings. LegacyDoItSetup jobs run on it, and the tests check the written originals,
 * versions and keys. The other tests check score parsing under the vi-VN culture and drive the
 * allocation matrix dialog and the structure editor on Avalonia's headless platform.
 */
using Xunit;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MeldeNix.App.Services;
using MeldeNix.App.ViewModels;
using MeldeNix.App.Views;
using MeldeNix.Core.DocumentEngine.Legacy;
using MeldeNix.Core.Models;
using MeldeNix.Core.Services;

namespace MeldeNix.Tests;

/// <summary>Test structures: generating exams from the bank, the allocation matrix, the editor.</summary>
public class StructureTests
{
    /// <summary>A bank folder with part p1 (3 questions P1Q1..3) and p2 (2 questions P2Q1..2), all of skill "NB".</summary>
    static (TestBank bank, string folder) MakeBank()
    {
        var folder = Directory.CreateTempSubdirectory("structtest").FullName;
        var bank = new TestBank { Skills = { new Skill { Ma = "NB", Ten = "Nhận biết" } } };
        foreach (var (ma, n) in new[] { ("p1", 3), ("p2", 2) })
        {
            WriteQuestionTable(Path.Combine(folder, ma + ".docx"), ma.ToUpper(), n);
            // SoCau and SkillCounts["nb"] both equal the number of questions written to the part's
            // file.
            bank.Parts.Add(new TestPart { Ma = ma, Ten = "Part " + ma, TenTep = ma + ".docx", LoaiCH = 1, SoCau = n, SkillCounts = { ["nb"] = n } });
        }
        return (bank, folder);
    }

    static void WriteQuestionTable(string file, string prefix, int count)
    {
        // Each question row holds a stem like "P1Q2 stem", four options "A. one" to "D. four",
        // answer A and skill NB. Drawn relies on the "P1Q2" token in the stem.
        static W.TableCell Cell(params string[] paras) => new(paras.Select(p => new W.Paragraph(new W.Run(new W.Text(p)))));
        var table = new W.Table(new W.TableRow(Cell("STT"), Cell("Mã"), Cell("Nội dung"), Cell("Đáp án"), Cell("Loại"), Cell("Mức độ")));
        for (int i = 1; i <= count; i++)
            table.Append(new W.TableRow(Cell(i.ToString()), Cell($"{prefix}.{i}"),
                Cell($"{prefix}Q{i} stem", "A. one", "B. two", "C. three", "D. four"), Cell("A"), Cell(""), Cell("NB")));
        using var doc = WordprocessingDocument.Create(file, WordprocessingDocumentType.Document);
        doc.AddMainDocumentPart().Document = new W.Document(new W.Body(table));
    }

    static string[] Drawn(string file)
    {
        using var doc = WordprocessingDocument.Open(file, false);
        // Every "P<digit>Q<digit>" token in the body is collected, deduplicated and sorted. Two
        // files holding the same questions in any order therefore compare equal.
        return Regex.Matches(doc.MainDocumentPart!.Document!.Body!.InnerText, @"P\dQ\d").Select(m => m.Value).Distinct().Order().ToArray();
    }

    static TestStructure AddStructure(TestBank bank, params (string ten, string phan, int n)[] sections)
    {
        // StartMaDe 101 makes the first file names end in 101. With SoDe 2 the job writes two
        // result files.
        var s = new TestStructure { Ma = "s1", Ten = "KT", ThoiGian = 45, TieuDeCau = "Câu", MaDe = "3", SoDe = 2, SoDeHoanVi = 1, StartMaDe = 101 };
        bank.Structures.Add(s);
        foreach (var (ten, phan, n) in sections)
            bank.Details.Add(new StructureDetail { Ma = s.Ma, Ten = ten, Phan = phan, SoLuong = n });
        return s;
    }

    [Fact]
    public void Generate_writes_original_versions_and_key_holding_the_drawn_questions()
    {
        var (bank, folder) = MakeBank();
        var s = AddStructure(bank, ("I", "p1^NB^2", 2), ("II", "p2^NB^1", 1));
        var output = Path.Combine(folder, "out");
        Directory.CreateDirectory(output);

        var job = LegacyDoItSetup.Create(bank, folder, s);
        job.DoIt(output);

        Assert.Null(job.FailureException);
        Assert.False(job.isStop);
        // The sections ask for two p1 questions and one p2 question, so the original must hold
        // exactly that mix.
        var original = Drawn(Path.Combine(output, "DeGoc_101.docx"));
        Assert.Equal(2, original.Count(q => q.StartsWith("P1")));
        Assert.Equal(1, original.Count(q => q.StartsWith("P2")));
        Assert.True(File.Exists(Path.Combine(output, "DapAn", "DADeGoc_101.docx")));
        Assert.Equal(2, job.ResultTestFiles.Count);
        // Every result file must hold the same drawn set as the original, in whatever order.
        Assert.All(job.ResultTestFiles, f => Assert.Equal(original, Drawn(f)));
        using var table = WordprocessingDocument.Open(Path.Combine(output, "DeGoc_Trong_Bang101.docx"), false);
        // The table-form original's styles must contain no Bold element. A missing styles part
        // also counts as none.
        Assert.False(table.MainDocumentPart!.StyleDefinitionsPart?.Styles?.Descendants<W.Bold>().Any() ?? false);
    }

    [Fact]
    public void Generate_labels_options_in_the_chosen_style_and_numbers_a_restarted_key_from_one()
    {
        var (bank, folder) = MakeBank();
        var s = AddStructure(bank, ("I", "p1^NB^2", 2));
        (s.KieuDapAn, s.RestartIndex) = (3, true);
        var output = Path.Combine(folder, "out");

        var job = LegacyDoItSetup.Create(bank, folder, s);
        job.DoIt(output);

        Assert.Null(job.FailureException);
        using (var doc = WordprocessingDocument.Open(Path.Combine(output, "DeGoc_101.docx"), false))
            Assert.Contains("a) one", doc.MainDocumentPart!.Document!.Body!.InnerText);
        var key = Path.Combine(output, "DapAn", "DapAn_101.xlsx");
        // The key workbook must have one sheet, numbered 1 and 2 for the two drawn questions.
        Assert.Equal(new[] { "1", "2" }, ExcelHelper.ReadSheetData(key, Assert.Single(ExcelHelper.ReadSheets(key)), "dd/MM/yyyy").Select(r => r[1]));
        var vertical = Path.Combine(output, "DapAn", "DapAn_DeTron_Doc.xlsx");
        // Whatever the labels in the document, each row of the vertical key must hold a single
        // capital letter from A to D.
        Assert.All(ExcelHelper.ReadSheetData(vertical, Assert.Single(ExcelHelper.ReadSheets(vertical)), "dd/MM/yyyy"), r => Assert.Matches("^[A-D]$", r[2]));
    }

    [Fact]
    public void Generate_with_essay_parts_keeps_each_originals_question_list()
    {
        var (bank, folder) = MakeBank();
        // LoaiCH 0 is set on both parts. SoDeHoanVi 2 then expects a non-empty chosen-question
        // list for each of 101 and 102.
        foreach (var part in bank.Parts) part.LoaiCH = 0;
        var s = AddStructure(bank, ("I", "p1^NB^1", 1));
        s.SoDeHoanVi = 2;
        var output = Path.Combine(folder, "out");

        var job = LegacyDoItSetup.Create(bank, folder, s);
        job.DoIt(output);

        Assert.Null(job.FailureException);
        foreach (var i in new[] { 101, 102 })
            Assert.NotEmpty(File.ReadAllText(Path.Combine(output, "CauHoiDaChon", $"DS_CauHoi_{i}.txt")));
    }

    [Fact]
    public void Scores_are_read_and_scaled_alike_with_dots_or_commas_in_a_comma_culture()
    {
        // The culture is swapped to vi-VN, which uses a decimal comma, and restored in finally, so
        // later tests on the thread see the original culture.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("vi-VN");
        try
        {
            // "0.5." must read as 0.5 even though the culture's separator is a comma; the trailing
            // dot is ignored.
            Assert.Equal(0.5, AppHelper.GetScoreFromText("0.5."));
            // The score is multiplied in place and written with a comma: 0.25 × 2 gives "0,5", and
            // 0,1 × 3 gives "0,3". The surrounding text is kept.
            Assert.Equal("(0,5 đ)", AppHelper.MultipleScoreInText("(0.25 đ)", 2));
            Assert.Equal("Điểm 0,3", AppHelper.MultipleScoreInText("Điểm 0,1", 3));
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
    }

    [AvaloniaFact]
    public void Matrix_shows_pairs_of_other_sections_locked_refuses_too_many_and_writes_phan()
    {
        // The language is loaded before any view is built, so the localized texts exist when the
        // window binds.
        AppServices.LoadLanguage("vi");
        var (bank, _) = MakeBank();
        var s = AddStructure(bank, ("I", "p1^NB^2", 2), ("II", "", 0));
        var section = bank.Details[1];
        var vm = new AllocationMatrixViewModel(bank, s, section);
        var dlg = new AllocationMatrixDialog(vm);
        dlg.Show();
        // RunJobs runs pending dispatcher work, such as layout and bindings, before the visual
        // tree is searched.
        Dispatcher.UIThread.RunJobs();
        var p1 = vm.Rows[0].Cells[0];
        // The p1 cell is locked by section I, and a TextBlock showing "I" names that section.
        Assert.True(p1.IsLockedByOther);
        Assert.Contains(dlg.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "I");

        // p2 has only two questions, so a request for 3 must be refused with an error and leave
        // Phan unchanged.
        vm.Rows[1].Cells[0].RequestedInput = 3;
        vm.ConfirmCommand.Execute(dlg);
        Assert.NotEmpty(vm.ErrorMessage);
        Assert.Equal("", section.Phan);

        // A request for 1 is accepted: Phan becomes "p2^NB^1", SoLuong 1, and the dialog closes.
        vm.Rows[1].Cells[0].RequestedInput = 1;
        vm.ConfirmCommand.Execute(dlg);
        Assert.Equal("p2^NB^1", section.Phan);
        Assert.Equal(1, section.SoLuong);
        Assert.False(dlg.IsVisible);
    }

    [AvaloniaFact]
    public void Editor_shows_the_message_of_a_section_without_questions_and_moves_a_section_keeping_it_selected()
    {
        AppServices.LoadLanguage("vi");
        var (bank, folder) = MakeBank();
        var s = AddStructure(bank, ("I", "p1^NB^2", 2), ("II", "", 0));
        var w = new TestStructureEditorWindow(new TestStructureEditorViewModel(bank, folder, s));
        w.Show();
        Dispatcher.UIThread.RunJobs();
        // The expected text is the localized empty-section message filled with the section name
        // "II".
        var message = string.Format(Localizer.Instance["editor_msg_section_empty"], "II");
        Assert.Contains(w.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == message);
        var vm = (TestStructureEditorViewModel)w.DataContext!;
        Assert.True(vm.Sections[1].HasValidationError);

        // Moving the second section up must put it first and keep it selected.
        vm.SelectedSection = vm.Sections[1];
        vm.MoveSectionUpCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(("II", "II"), (vm.Sections[0].Ten, vm.SelectedSection?.Ten));
    }
}
