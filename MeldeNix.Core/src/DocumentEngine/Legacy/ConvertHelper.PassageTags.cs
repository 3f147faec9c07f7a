/*
 * Helpers for reading pr, mpr and dvt tag blocks out of a word-processing document and placing
 * their content into table rows. SplitPrTagLines first rewrites the '&l' markers in front of tags
 * and then calls SplitPartAndPassageTags, which splits each paragraph matched by
 * RegTagThenPassageTag in two. The tag predicates expect text that has already been trimmed. The
 * visibility checks decide whether a node carries content, and the row helpers fill and center
 * cells.
 */
using ZalbeTra;
using ZalbeTra.Words;
using ZalbeTra.Words.Drawing;
using ZalbeTra.Words.Tables;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using static ZalbeTra.Words.Tables.Row;

namespace MeldeNix.Core.DocumentEngine.Legacy
{
    public partial class ConvertHelper
    {

        private static void AddPassageEndRow(ZalbeTra.Words.Tables.Table table)
        {
            ZalbeTra.Words.Tables.Row row = 
                new ZalbeTra.Words.Tables.Row(table.Document);
            table.Rows.Add(row);
            // Setting the END label relies on AddCells having given cell 4 a first paragraph
            // holding at least one run.
            AddCells(row, 6, false, true);
            row.Cells[4].FirstParagraph.Runs[0].Text = "END";
            CenterNarrowColumns(row);
        }

        public static void CenterNarrowColumns(ZalbeTra.Words.Tables.Row row)
        {
            if (row == null) return;
            // Columns 0, 3, 4 and 5 are centered, and indexes past the row's cell count are
            // skipped, so a four-cell row centers only columns 0 and 3. The deep search also
            // reaches paragraphs inside nested tables.
            int[] narrowCols = new int[] { 0, 3, 4, 5 };
            foreach (int col in narrowCols)
            {
                if (col >= row.Cells.Count) continue;
                foreach (ZalbeTra.Words.Paragraph p in
                    row.Cells[col].GetChildNodes(ZalbeTra.Words.NodeType.Paragraph, true))
                    p.ParagraphFormat.Alignment = ZalbeTra.Words.ParagraphAlignment.Center;
            }
        }

        public static bool HasVisibleNode(ZalbeTra.Words.Node node)
        {
            if (node == null) return false;
            // Any non-whitespace text decides at once; the structural checks below only matter
            // when the text is blank.
            if (node.GetText().Trim().Length > 0) return true;
            // Paragraph is tested before CompositeNode because a paragraph is also composite.
            // Paragraphs get the stricter shape rule, while other composites count any shape or
            // table below them, including empty text boxes.
            if (node is ZalbeTra.Words.Paragraph p)
                return HasVisibleContentExtended(p);
            if (node is ZalbeTra.Words.CompositeNode comp)
                return comp.GetChildNodes(ZalbeTra.Words.NodeType.Shape, true).Count > 0 ||
                       comp.GetChildNodes(ZalbeTra.Words.NodeType.Table, true).Count > 0;
            return false;
        }

        public static bool HasVisibleContentExtended(ZalbeTra.Words.Paragraph paragraph)
        {
            if (paragraph == null) return false;

            if (paragraph.GetChildNodes(ZalbeTra.Words.NodeType.Table, true).Count > 0) return true;

            // A shape counts when it has an image or its shape type is not TextBox.
            if (paragraph.GetChildNodes(ZalbeTra.Words.NodeType.Shape, true)
                    .OfType<ZalbeTra.Words.Drawing.Shape>()
                    .Any(s => s.HasImage || s.ShapeType != ShapeType.TextBox)) return true;

            // A field start counts even when the field shows no text.
            if (paragraph.GetChildNodes(ZalbeTra.Words.NodeType.FieldStart, true).Count > 0) return true;
            return false;
        }

        private static ZalbeTra.Words.Run SplitRun(ZalbeTra.Words.Run run, int position)
        {
            // The deep clone keeps the run's formatting. For "abcdef" at position 2, the original
            // keeps "ab" and the returned run holds "cdef", placed right after it. The run must
            // have a parent, and position must lie between 0 and the text length.
            ZalbeTra.Words.Run afterRun = (ZalbeTra.Words.Run)run.Clone(true);
            afterRun.Text = run.Text.Substring(position);
            run.Text = run.Text.Substring(0, position);
            run.ParentNode.InsertAfter(afterRun, run);
            return afterRun;
        }

        private bool IsByte(string st)
        {
            for (int i = 0; i < st.Length; i++)
            {
                // Only ASCII digits pass and an empty string fails, so "0420" and "999" give true
                // while "-1" and "" give false.
                if (st[i] < '0' || st[i] > '9') return false;
            }
            return (st.Length > 0);
        }
        private static bool IsPrPart(int type) { return type == PartPr || type == PartMixedPr; }
        private static bool IsMixedPrOpenTag(string text)
        { return text.StartsWith("<mpr>") || text.StartsWith("<dvt>"); }
        private static bool IsPrOpenTag(string text)
        { return text.StartsWith("<pr>") || IsMixedPrOpenTag(text); }
        private static bool IsPrCloseTag(string text)
        { return text.StartsWith("</pr>") || text.StartsWith("</mpr>") || text.StartsWith("</dvt>"); }
        private static string PrTagPrefix(int type, ZalbeTra.Words.Paragraph p)
        {
            // The returned prefixes leave out the closing '>'. For mixed parts, the paragraph's
            // own trimmed text chooses "<dvt" over "<mpr".
            if (type != PartMixedPr) return "<pr";
            return p.GetText().TrimStart().StartsWith("<dvt") ? "<dvt" : "<mpr";
        }
        // Strips a combined close-tag node, keeping the text after ">" as plain content;
        // returns whether the node no longer starts with a close tag.
        private static bool StripCloseTagKeepRest(ZalbeTra.Words.Node node, string text)
        {
            // Non-paragraph nodes, and tags followed only by whitespace, are left untouched and
            // give false. For "</pr>Next" the tag is cut and true is returned. For "</pr></mpr>"
            // the remainder still starts with a close tag, so the result is false.
            if (node.NodeType != ZalbeTra.Words.NodeType.Paragraph || text.Substring(text.IndexOf('>') + 1).Trim().Length == 0)
                return false;
            RemoveFirstTextTo(node, ">", true);
            return !IsPrCloseTag(node.GetText().Trim());
        }
        private static void AppendLeftover(ZalbeTra.Words.Tables.Table table, ZalbeTra.Words.Tables.Row row,
                                            ZalbeTra.Words.Document doc, List<ZalbeTra.Words.Node> nodes)
        {
            // Nothing is appended when there is no row or when the row is the table's first row.
            // Nodes are imported into doc, close-tag nodes are dropped, and the row needs at least
            // three cells.
            if (row == null || row == table.FirstRow) return;
            foreach (ZalbeTra.Words.Node n in nodes)
                if (!IsPrCloseTag(n.GetText().Trim()))
                    row.Cells[2].AppendChild(doc.ImportNode(n, true, ZalbeTra.Words.ImportFormatMode.KeepDifferentStyles));
        }
        private static void SplitPrTagLines(ZalbeTra.Words.Document src, bool closeTagsOnly)
        {
            // With closeTagsOnly set, only the three closing tags are handled; otherwise the
            // opening tags are handled as well.
            string[] tags = closeTagsOnly
                ? new string[] { "</pr", "</mpr", "</dvt" }
                : new string[] { "<pr", "</pr", "<mpr", "</mpr", "<dvt", "</dvt" };
            foreach (string tag in tags)
            {
                // An '&l' before a tag becomes '&p', also when one tab or space sits between them;
                // that separator is dropped by the replacement.
                src.Range.Replace("&l" + tag, "&p" + tag);
                src.Range.Replace("&l\t" + tag, "&p" + tag);
                src.Range.Replace("&l " + tag, "&p" + tag);
            }
            // This runs after the replacements so that the regex sees the rewritten paragraph
            // text.
            SplitPartAndPassageTags(src);
        }

        private static void SplitPartAndPassageTags(ZalbeTra.Words.Document src)
        {
            // The paragraph list is copied with ToArray because the loop inserts new paragraphs.
            // Each original paragraph is split at most once per call, and the inserted paragraphs
            // are not rescanned.
            foreach (ZalbeTra.Words.Paragraph paragraph in src.GetChildNodes(ZalbeTra.Words.NodeType.Paragraph, true).ToArray())
            {
                System.Text.RegularExpressions.Match m = RegTagThenPassageTag.Match(paragraph.GetText().TrimStart());
                if (!m.Success) continue;

                ZalbeTra.Words.Paragraph closePara = new ZalbeTra.Words.Paragraph(src);
                closePara.Runs.Add(new ZalbeTra.Words.Run(src, m.Groups[1].Value));
                paragraph.ParentNode.InsertBefore(closePara, paragraph);
                // The captured group goes into a new paragraph with no formatting, placed before
                // the original. The original then loses its text through the first '>', so that
                // text is not kept twice.
                RemoveFirstTextTo(paragraph, ">", true);
            }
        }
    }
}
