using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ZalbeTra.Words;
using ZalbeTra.Words.Tables;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace MeldeNix.Core.DocumentEngine.Legacy
{
    public partial class ConvertHelper
    {
        // Part types of the converter's ranges, after 0-4 and 99 (ConvertHelper.HashFormat.cs).
        public const int PartPr = 100;
        public const int PartMixedPr = 102;

        /// <summary>Adds count cells, each with one paragraph. The header text of the question table is
        /// written into Runs[0], so addRun adds an empty run to each paragraph. No
        /// caller sets isSymbolColumn.</summary>
        private static void AddCells(Row row, int count, bool isSymbolColumn, bool addRun)
            => TestHelper.AddCells(row, count, true, addRun);

        /// <summary>The node itself when it is a paragraph, else its first paragraph with text.</summary>
        private static Paragraph TextParagraph(Node node) =>
            node as Paragraph ?? (node as CompositeNode)?.GetChildNodes(NodeType.Paragraph, true).Cast<Paragraph>()
                .FirstOrDefault(p => p.GetText().Trim().Length > 0);

        /// <summary>Removes the first match of regex, matched against the paragraph text without its
        /// leading whitespace; trimStart also removes the whitespace around it when it opens the text.
        /// Returns whether something was removed.</summary>
        public static bool RemoveFirstText(Node node, Regex regex, bool trimStart)
        {
            Paragraph p = TextParagraph(node);
            if (p == null) return false;
            string text = TestHelper.RunsText(p);
            int lead = text.Length - text.TrimStart().TrimStart('\u0015').Length;
            Match m = regex.Match(text.Substring(lead));
            if (!m.Success) return false;
            int start = lead + m.Index, end = start + m.Length;
            if (trimStart && m.Index == 0)
            {
                start = 0;
                while (end < text.Length && char.IsWhiteSpace(text[end])) end++;
            }
            TestHelper.ReplaceRunSpan(p, start, end - start, "");
            return true;
        }

        /// <summary>Removes the paragraph text up to and including the first occurrence of text
        /// (e.g. a tag up to its "&gt;"); trimStart also removes the whitespace after it.</summary>
        public static void RemoveFirstTextTo(Node node, string text, bool trimStart)
        {
            Paragraph p = TextParagraph(node);
            if (p == null) return;
            string all = TestHelper.RunsText(p);
            int end = all.IndexOf(text, StringComparison.Ordinal);
            if (end < 0) return;
            end += text.Length;
            while (trimStart && end < all.Length && char.IsWhiteSpace(all[end])) end++;
            TestHelper.ReplaceRunSpan(p, 0, end, "");
        }

        /// <summary>Splits every paragraph of the cell where regex matches after some text: the match
        /// (without its leading whitespace) and what follows go to a new paragraph after it.</summary>
        private static void MoveToNewParagraph(Cell cell, Regex regex)
        {
            foreach (Paragraph para in cell.GetChildNodes(NodeType.Paragraph, true).Cast<Paragraph>().ToList())
            {
                Paragraph p = para;
                while (true)
                {
                    string text = TestHelper.RunsText(p);
                    Match m = regex.Match(text);
                    if (!m.Success || text.Substring(0, m.Index).Trim().Length == 0) break;
                    // The run holding the split point is cut in two; it and everything after it move.
                    int pos = 0;
                    Run? splitAt = null;
                    foreach (Run run in p.Runs)
                    {
                        int len = run.Text.Length;
                        if (m.Index < pos + len)
                        {
                            splitAt = m.Index == pos ? run : SplitRun(run, m.Index - pos);
                            break;
                        }
                        pos += len;
                    }
                    if (splitAt == null || splitAt.ParentNode != p) break;
                    Paragraph next = (Paragraph)p.Clone(true);
                    foreach (Node child in next.GetChildNodes(NodeType.Any, false).ToList())
                        child.Remove();
                    p.ParentNode.InsertAfter(next, p);
                    for (Node n = splitAt; n != null;)
                    {
                        Node following = n.NextSibling;
                        next.AppendChild(n);
                        n = following;
                    }
                    TestHelper.ReplaceRunSpan(next, 0, m.Value.Length - m.Value.TrimStart().Length, "");
                    p = next;
                }
            }
        }

        /// <summary>The last paragraph of the cell (not nested) that has text.</summary>
        private static Paragraph LastTextParagraph(Cell cell) =>
            cell.GetChildNodes(NodeType.Paragraph, false).Cast<Paragraph>().LastOrDefault(p => p.GetText().Trim().Length > 0);

        /// <summary>Removes the whitespace before an option label and between the label and its text,
        /// so "  A.   text" reads "A.text" and the label rewrite gives "A. text".</summary>
        private static void RemoveSpace(Paragraph p)
        {
            string text = TestHelper.RunsText(p);
            int lead = text.Length - text.TrimStart().Length;
            if (lead > 0)
            {
                TestHelper.ReplaceRunSpan(p, 0, lead, "");
                text = text.Substring(lead);
            }
            Match m = OptionLabelStart.Match(text);
            if (!m.Success) return;
            int end = m.Length;
            while (end < text.Length && char.IsWhiteSpace(text[end])) end++;
            TestHelper.ReplaceRunSpan(p, m.Length, end - m.Length, "");
        }

        /// <summary>The key of a text answer line such as "Đáp án: B" or "Answer: A, C" (the last one
        /// in the cell), which is removed from the content; "" when there is none.</summary>
        private static string ExtractMcqAnswerByText(Cell cell)
        {
            foreach (Paragraph p in cell.GetChildNodes(NodeType.Paragraph, false).Cast<Paragraph>().Reverse())
            {
                Match m = regexMcqAnswerLine.Match(p.GetText().Trim());
                if (!m.Success) continue;
                p.Remove();
                return string.Join(",", m.Groups[1].Value.ToUpperInvariant().Where(c => c >= 'A' && c <= 'D').Distinct());
            }
            return "";
        }

        /// <summary>Turns Word list numbering into literal text at the paragraph start ("A. ", "1. ",
        /// "Câu 3: "), so the converter sees the labels. Bullets are left as they are.</summary>
        public static void ConvertBulletToText(Document doc)
        {
            var body = doc?.FirstSection?.Body?.OpenXmlElement;
            var main = body?.Ancestors<W.Document>().FirstOrDefault()?.MainDocumentPart;
            var numbering = main?.NumberingDefinitionsPart?.Numbering;
            if (numbering == null) return;
            var styles = main.StyleDefinitionsPart?.Styles;
            var counters = new Dictionary<int, int[]>();
            foreach (var para in body.Descendants<W.Paragraph>().ToList())
            {
                var numPr = para.ParagraphProperties?.NumberingProperties;
                bool fromStyle = false;
                for (string styleId = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value; numPr == null && styleId != null;)
                {
                    var style = styles?.Elements<W.Style>().FirstOrDefault(s => s.StyleId?.Value == styleId);
                    numPr = style?.StyleParagraphProperties?.NumberingProperties;
                    fromStyle = numPr != null;
                    styleId = style?.BasedOn?.Val?.Value;
                }
                int numId = numPr?.NumberingId?.Val?.Value ?? 0;
                if (numId == 0) continue;
                int ilvl = Math.Clamp(numPr.NumberingLevelReference?.Val?.Value ?? 0, 0, 8);
                var num = numbering.Elements<W.NumberingInstance>().FirstOrDefault(n => n.NumberID?.Value == numId);
                var abs = numbering.Elements<W.AbstractNum>()
                    .FirstOrDefault(a => a.AbstractNumberId?.Value == num?.AbstractNumId?.Val?.Value);
                if (abs == null) continue;
                W.Level LevelAt(int i) => abs.Elements<W.Level>().FirstOrDefault(l => l.LevelIndex?.Value == i);
                var lvl = LevelAt(ilvl);
                var format = lvl?.NumberingFormat?.Val?.Value;
                if (lvl == null || format == W.NumberFormatValues.Bullet || format == W.NumberFormatValues.None) continue;

                if (!counters.TryGetValue(numId, out var count))
                {
                    count = new int[9];
                    for (int i = 0; i < 9; i++)
                    {
                        var start = num.Elements<W.LevelOverride>().FirstOrDefault(o => o.LevelIndex?.Value == i)?.StartOverrideNumberingValue?.Val?.Value
                                    ?? LevelAt(i)?.StartNumberingValue?.Val?.Value ?? 1;
                        count[i] = start - 1;
                    }
                    counters[numId] = count;
                }
                count[ilvl]++;
                for (int i = ilvl + 1; i < 9; i++)
                    count[i] = (LevelAt(i)?.StartNumberingValue?.Val?.Value ?? 1) - 1;

                string label = Regex.Replace(lvl.LevelText?.Val?.Value ?? "", "%([1-9])", k =>
                {
                    int i = k.Groups[1].Value[0] - '1';
                    return NumberText(Math.Max(count[i], 1), LevelAt(i)?.NumberingFormat?.Val?.Value);
                });
                var labelRun = new W.Run(new W.Text(label + " ") { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve });
                var markProps = para.ParagraphProperties?.ParagraphMarkRunProperties;
                if (markProps != null)
                    labelRun.PrependChild(new W.RunProperties(markProps.ChildElements.Select(e => e.CloneNode(true))));
                if (para.ParagraphProperties != null)
                    para.InsertAfter(labelRun, para.ParagraphProperties);
                else
                    para.PrependChild(labelRun);
                // The numbering is switched off: a style's numbering by numId 0, a direct one by removal.
                if (fromStyle)
                    para.ParagraphProperties.NumberingProperties = new W.NumberingProperties(new W.NumberingId { Val = 0 });
                else
                    numPr.Remove();
            }
        }

        private static string NumberText(int n, W.NumberFormatValues? format)
        {
            if (format == W.NumberFormatValues.UpperLetter || format == W.NumberFormatValues.LowerLetter)
            {
                // Word repeats the letter past Z: 27 → "AA".
                string s = new string((char)('A' + (n - 1) % 26), (n - 1) / 26 + 1);
                return format == W.NumberFormatValues.LowerLetter ? s.ToLowerInvariant() : s;
            }
            if (format == W.NumberFormatValues.UpperRoman || format == W.NumberFormatValues.LowerRoman)
            {
                string s = "";
                foreach (var (v, r) in new[] { (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"),
                                               (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I") })
                    for (; n >= v; n -= v) s += r;
                return format == W.NumberFormatValues.LowerRoman ? s.ToLowerInvariant() : s;
            }
            return n.ToString();
        }
    }
}
