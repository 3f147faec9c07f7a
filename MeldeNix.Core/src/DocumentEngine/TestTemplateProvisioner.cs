using System.Collections.Generic;
using System.IO;
using MeldeNix.Core.Services;
using ZalbeTra.Words;

namespace MeldeNix.Core.DocumentEngine
{
    public static class TestTemplateProvisioner
    {
        /// <summary>Template placeholders the bank generator (LegacyDoIt) never fills; it blanks them.
        /// The mixer (TestHelper) fills the same ones from its options.</summary>
        public static IReadOnlyList<string> SubjectTokens { get; } = new[]
        {
            "{SUBJECT}", "{MON_THI}", "{TITLE}", "{KY_THI}",
            "{ORGANIZATION}", "{DON_VI}", "{PARENT_ORG}", "{BO_QUAN_LY}",
        };

        /// <summary>Creates each missing template: the test template (a header block with the exam's
        /// placeholders, then the {NOIDUNG} paragraph the mixer replaces with the questions) and the key
        /// template (a title and {NOIDUNG}), labelled in the UI language. Existing files are left as they are.</summary>
        public static void EnsureTemplates(string testTemplateFile, string keyTemplateFile)
        {
            if (!File.Exists(testTemplateFile))
                Write(testTemplateFile,
                    ("{PARENT_ORG}", true), ("{ORGANIZATION}", true), ("{TITLE}", true),
                    (Label("template_subject", "Môn") + ": {SUBJECT}", true),
                    (Label("template_duration", "Thời gian làm bài") + ": {DURATION} " + Label("template_minutes", "phút"), false),
                    (Label("template_code", "Mã đề") + ": {MADE}", true),
                    (Label("template_candidate", "Họ và tên thí sinh: .............................. Số báo danh: ............"), false),
                    ("{NOIDUNG}", false),
                    (Label("template_end", "------ HẾT ------"), true));
            if (!File.Exists(keyTemplateFile))
                Write(keyTemplateFile,
                    (Label("template_key_title", "ĐÁP ÁN") + " {TITLE} - {SUBJECT}", true),
                    ("{NOIDUNG}", false));
        }

        static string Label(string key, string defaultValue) => LanguageData.Instance.Get(key, defaultValue);

        /// <summary>One paragraph per line; header lines are bold and centred.</summary>
        static void Write(string file, params (string Text, bool Heading)[] lines)
        {
            var doc = new Document();
            var body = doc.FirstSection.Body;
            foreach (var (text, heading) in lines)
            {
                var paragraph = new Paragraph(doc);
                body.AppendChild(paragraph);
                var run = new Run(doc, text);
                paragraph.AppendChild(run);
                if (!heading) continue;
                run.Font.Bold = true;
                paragraph.ParagraphFormat.Alignment = ParagraphAlignment.Center;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
            doc.Save(file);
        }
    }
}
