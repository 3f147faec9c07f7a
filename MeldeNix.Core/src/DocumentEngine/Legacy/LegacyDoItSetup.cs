using System.Data;
using System.IO;
using System.Linq;
using MeldeNix.Core.Models;

namespace MeldeNix.Core.DocumentEngine.Legacy;

/// <summary>
/// Fills a LegacyDoIt from the bank and one of its structures: the DataSet (parts, empty
/// groups, sections, settings, structure row) and the fields the engine reads. The bank folder holds the
/// part files and the TEST_/KEY_TEMPLATE_&lt;Ma&gt;.docx templates, created here when missing.
/// </summary>
public static class LegacyDoItSetup
{
    public static LegacyDoIt Create(TestBank bank, string bankFolder, TestStructure s)
    {
        var ds = new DataSet();
        var parts = ds.Tables.Add("Parts");
        parts.Columns.Add("Ma", typeof(string));
        parts.Columns.Add("TenTep", typeof(string));
        parts.Columns.Add("LoaiCH", typeof(int));
        foreach (var p in bank.Parts) parts.Rows.Add(p.Ma, p.TenTep, p.LoaiCH);

        // The engine never reads the groups table; it only keeps the sections at index 2.
        ds.Tables.Add("Groups");

        var details = ds.Tables.Add("Details");
        details.Columns.Add("Ma", typeof(string));
        details.Columns.Add("Ten", typeof(string));
        details.Columns.Add("Phan", typeof(string));
        details.Columns.Add("Diem", typeof(string));
        details.Columns.Add("Tron", typeof(bool));
        details.Columns.Add("NhomTron", typeof(string));
        details.Columns.Add("SoPhanCon", typeof(int));
        details.Columns.Add("NoiDung", typeof(string));
        // An empty group or a sub-part count of 0 means "none", which the engine reads as null.
        foreach (var d in bank.Details.Where(d => d.Ma == s.Ma))
            details.Rows.Add(d.Ma, d.Ten, d.Phan, d.Diem, d.Tron,
                string.IsNullOrEmpty(d.NhomTron) ? null : d.NhomTron,
                d.SoPhanCon == 0 ? null : d.SoPhanCon, d.NoiDung);

        var settings = ds.Tables.Add("Settings");
        settings.Columns.Add("Name", typeof(string));
        settings.Columns.Add("Value", typeof(string));

        var structures = ds.Tables.Add("Structures");
        structures.Columns.Add("Ma", typeof(string));
        structures.Columns.Add("ThoiGian", typeof(int));
        structures.Columns.Add("Tron", typeof(bool));
        var row = structures.Rows.Add(s.Ma, s.ThoiGian, s.Tron);

        var testTemplate = Path.Combine(bankFolder, "TEST_TEMPLATE_" + s.Ma + ".docx");
        var keyTemplate = Path.Combine(bankFolder, "KEY_TEMPLATE_" + s.Ma + ".docx");
        TestTemplateProvisioner.EnsureTemplates(testTemplate, keyTemplate);
        return new LegacyDoIt
        {
            ds = ds,
            currentCauTrucRow = row,
            path = bankFolder,
            txtMauDeThiText = testTemplate,
            txtMauDapAnText = keyTemplate,
            txtTieuDeCauText = s.TieuDeCau,
            txtTieuDeCauSauText = s.TieuDeCauSau,
            txtTuCauText = s.TuCau.ToString(),
            txtSoDeText = s.SoDe.ToString(),
            txtDeGocText = s.SoDeHoanVi.ToString(),
            txtStartMaDeText = s.StartMaDe.ToString(),
            txtMaDeText = s.MaDe,
            CodePrefixMode = s.CodePrefixMode,
            CodePrefixDigit = s.CodePrefixDigit,
            CodeSuffix = s.CodeSuffix,
            listMaDe = s.Codes.ToList(),
            txtKCPAText = s.KhoangCachPA,
            txtAnswerLeftIndentText = s.AnswerIndent,
            txtKieuDapAnSelectedIndex = s.KieuDapAn,
            cbLineHeightSelectedIndex = s.LineHeight,
            cbkRestartIndexChecked = s.RestartIndex,
            cbkAnswerInTableChecked = s.AnswerInTable,
            cbMergeToOneDocChecked = s.MergeToOneDoc,
        };
    }
}
