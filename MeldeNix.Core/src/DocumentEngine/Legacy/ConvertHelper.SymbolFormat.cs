/*
 * Converts a tagged exam document into a six-column question table, and prepares source documents
 * for that conversion. ConvertDeThi first runs four rewrite passes on the source in place through
 * NormalizeTags. It then hands the source to ConvertDeThiByFormat and post-processes the first
 * table of the result, ending with MarkMatchingRows, which types pairing-table rows as "MC".
 * ConvertDeThiSymbol builds such a table itself: it scans each source section for group and
 * question tags, records each start with a part type, and emits one row per recorded range. Its
 * inPrPart flag links rows across the loop, so a passage block gets its closing row before the
 * next group row or at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using ZalbeTra.Words;
using ZalbeTra.Words.Tables;


namespace MeldeNix.Core.DocumentEngine.Legacy
{
    public partial class ConvertHelper
    {
        /// <summary>
        /// Returns a new document, but src is also changed by SplitPrTagLines before scanning.
        /// asTitle, asSign and the two numbering counters reach only AddQuestionRow, which handles
        /// type 0 ranges.
        /// </summary>
        ZalbeTra.Words.Document ConvertDeThiSymbol(ZalbeTra.Words.Document src, string qsTitle, int asTitle, string asSign, string lang)
        {
            // questionNumber and subNumber are passed by ref, so AddQuestionRow can advance them
            // across every range and every section.
            int questionNumber = 1;

            var dest = new ZalbeTra.Words.Document();

            // Runs on src before its body nodes are collected, so the scan below sees its result.
            SplitPrTagLines(src, true);

            var tbl = new ZalbeTra.Words.Tables.Table(dest);
            dest.FirstSection.Body.AppendChild(tbl);

            var row = new ZalbeTra.Words.Tables.Row(dest);
            tbl.Rows.Add(row);
            // Every header cell is created with a run, so the label lines below can set
            // Runs[0].Text directly.
            AddCells(row, 6, isSymbolColumn: false, addRun: true);

            tbl.PreferredWidth = PreferredWidth.FromPercent(100);

            row.Cells[0].FirstParagraph.Runs[0].Text = LegacyShims.Tr("index_col_label", lang);
            row.Cells[1].FirstParagraph.Runs[0].Text = LegacyShims.Tr("code_col_label", lang);
            row.Cells[2].FirstParagraph.Runs[0].Text = LegacyShims.Tr("content_col_label", lang);
            row.Cells[3].FirstParagraph.Runs[0].Text = LegacyShims.Tr("key_col_label", lang);
            row.Cells[4].FirstParagraph.Runs[0].Text = LegacyShims.Tr("type_col_label", lang);
            row.Cells[5].FirstParagraph.Runs[0].Text = LegacyShims.Tr("level_col_label", lang);
            SetQuestionTableWidths(row);

            dest.FirstSection.PageSetup.Orientation = Orientation.Portrait;
            dest.FirstSection.PageSetup.TopMargin = 36;
            dest.FirstSection.PageSetup.LeftMargin = 36;
            dest.FirstSection.PageSetup.RightMargin = 36;
            dest.FirstSection.PageSetup.BottomMargin = 36;

            tbl.SetBorders(LineStyle.Single, 0.5, Color.Black);
            tbl.SetDefaultCellMargins(108);
            CenterNarrowColumns(row);

            // Gives each header cell its own single 0.5 border on top of the table-wide SetBorders
            // call.
            for (int i = 0; i < 6; i++)
            {
                row.Cells[i].CellFormat.Borders.LineStyle = LineStyle.Single;
                row.Cells[i].CellFormat.Borders.LineWidth = 0.5;
            }

            int subNumber = 1;
            bool inPrPart = false;   // true while inside a PR/MPR passage block
            // Each source section is scanned and emitted on its own, so a group or question never
            // spans a section boundary; inPrPart alone carries over, so a passage block
            // still open closes in the next section or at the end.
            foreach (Section srcSection in src.Sections)
            {
                // Paragraphs and existing tables are both block-level body children.
                NodeCollection srcNodes = srcSection.Body.GetChildNodes(NodeType.Any, false);
                // srcItems is a working list. Removing close tags from it below changes no
                // document, and every recorded start index and every GetRange call refers to a
                // position in this list.
                var srcItems = new List<ZalbeTra.Words.Node>();
                foreach (Node node in srcNodes)
                {
                    // A Section child is flattened into its own children, so srcItems holds only
                    // block-level nodes.
                    if (node.NodeType == NodeType.Section)
                    {
                        srcItems.AddRange(((ZalbeTra.Words.CompositeNode)node).GetChildNodes(NodeType.Any, false));
                    }
                    else
                    {
                        srcItems.Add(node);
                    }
                }
                // Each entry is {index in srcItems, part type}. A range runs from its start up to
                // the next entry's start, or to the end of the list.
                var listStart = new List<int[]>();
                for (int i = 0; i < srcItems.Count; i++)
                {
                    string nodeText = srcItems[i].GetText().Trim();

                    // loại bỏ kiểu <//pr>
                    if (IsPrCloseTag(nodeText))
                    {
                        // Removing at i and stepping back makes the loop revisit the item that
                        // moved into slot i. Starts already recorded lie before i, so their
                        // indexes stay valid.
                        srcItems.RemoveAt(i);
                        i--;
                        continue;
                    }

                    // tìm các đoạn đọc hiểu
                    if (nodeText.StartsWith("<g2") || nodeText.StartsWith("<g1") || nodeText.StartsWith("<g3") ||
                        nodeText.StartsWith("<g>") || nodeText.StartsWith("<gr>") ||
                        IsPrOpenTag(nodeText) ||
                        nodeText.StartsWith("<ud>"))
                    {
                        // The tag name is the text between '<' and the first '>', split on '#';
                        // for example "<g3#2>" gives parts {"g3", "2"} and "<ud>" gives {"ud"}.
                        int iEnd = nodeText.IndexOf(">");
                        if (iEnd > 0)
                        {
                            string[] parts = nodeText.Substring(1, iEnd - 1).Split('#');
                            // Part type 1 is the default for "<g>", "<gr>", an unmatched "<g3#n>"
                            // and a bare "<g3>". Only type 1 goes on to the scan below.
                            int partType = 1;

                            if (parts.Length == 2)
                            {
                                // <g3#2>: true/false part (type 2).
                                if (parts[0].Trim() == "g3" && parts[1].Trim() == "2")
                                {
                                    partType = 2;
                                }
                                // <g3#3>: short-answer part (type 3).
                                else if (parts[0].Trim() == "g3" && parts[1].Trim() == "3")
                                {
                                    partType = 3;
                                }
                            }
                            else if (parts[0].Trim() == "g2")
                                partType = 2;
                            else if (parts[0].Trim() == "g1")
                                partType = 3;
                            else if (parts.Length == 1 && parts[0] == "pr")
                            {
                                partType = PartPr;   // passage, no clue/labels
                            }
                            else if (parts.Length == 1)
                            {
                                if (parts[0] == "mpr" || parts[0] == "dvt")
                                {
                                    partType = PartMixedPr; // mixed pr (tr/c/dc/qm)
                                }
                                else if (parts[0] == "ud")
                                    partType = 99;
                            }

                            // The start is recorded before the type 1 scan, so that scan can
                            // overwrite the type of this last entry in place.
                            listStart.Add(new int[] { i, partType });

                            if (partType == 1)
                            {
                                // if doan hoi dap
                                // tim xem doan ket thuc hay chua
                                string asciiKey = LegacyShims.ConvertAsc(nodeText).Replace(" ", "").Replace("-", "").Replace("–", "").Replace("/", "").ToLower();
                                int iStart = i;
                                while (true)
                                {
                                    // On a match, i stays on the matching line, so the outer loop
                                    // resumes just after it; lines passed over here are never
                                    // examined as starts.
                                    if (IsPartDungSai(asciiKey))
                                    {
                                        listStart[listStart.Count - 1][1] = 2;
                                        break;
                                    }

                                    if (IsPartTraLoiNgan(asciiKey))
                                    {
                                        listStart[listStart.Count - 1][1] = 3;
                                        break;
                                    }

                                    // The next tag line ends the group. i steps back so the outer
                                    // loop's increment lands on that tag and processes it, for
                                    // example a question tag or a close tag to remove.
                                    if (i > iStart && nodeText.ToLower().StartsWith("<"))
                                    {
                                        i--;
                                        break;
                                    }

                                    // At the last item the scan ends and the group keeps type 1.
                                    if (i >= srcItems.Count - 1) break;

                                    i++;
                                    nodeText = srcItems[i].GetText().Trim();
                                    // A tag line keeps the old text, so the check above stops there.
                                    if (!nodeText.ToLower().StartsWith("<"))
                                        asciiKey = LegacyShims.ConvertAsc(nodeText).Replace(" ", "").Replace("-", "").Replace("–", "").Replace("/", "").ToLower();
                                }
                            }
                        }
                        // Every group-tag line ends here, including one with no '>', which then
                        // records no start.
                        continue;
                    }

                    // Any other line starting with '<' that is not an answer marker (<$>, <Đ>,
                    // <D>, <T>, <F>, <S>) starts a question.
                    if (nodeText.Trim().StartsWith("<") &&
                        !nodeText.Trim().StartsWith("<$>") &&
                        !nodeText.Trim().StartsWith("<Đ>") &&
                        !nodeText.Trim().StartsWith("<D>") &&
                        !nodeText.Trim().StartsWith("<T>") &&
                        !nodeText.Trim().StartsWith("<F>") &&
                        !nodeText.Trim().StartsWith("<S>"))
                    {
                        int partType = 1;
                        if (nodeText.Trim().StartsWith("<#>"))
                        {
                            // kiểu tra lời ngắn
                            partType = 3;
                        }
                        else
                        {
                            // The type comes from the first marker found from this line onward: a
                            // true/false marker gives 2 and <$> keeps 1. A group tag ends the scan
                            // with type 1, and so does the end of the list. The scan passes over
                            // other question tags, and it only reassigns nodeText, so i is
                            // unchanged.
                            for (int iRow = i; iRow < srcItems.Count; iRow++)
                            {
                                nodeText = srcItems[iRow].GetText().Trim();

                                if (nodeText.StartsWith("<g2") || nodeText.StartsWith("<g1") || nodeText.StartsWith("<g3") || nodeText.StartsWith("<g>") || nodeText.StartsWith("<gr>") || IsPrOpenTag(nodeText) || nodeText.StartsWith("<ud>"))
                                {
                                    iRow--;
                                    break;
                                }

                                // doán <D>, <S>,...
                                if (nodeText.Trim().StartsWith("<Đ>") ||
                                    nodeText.Trim().StartsWith("<D>") ||
                                    nodeText.Trim().StartsWith("<T>") ||
                                    nodeText.Trim().StartsWith("<F>") ||
                                    nodeText.Trim().StartsWith("<S>"))
                                {
                                    partType = 2;
                                    break;
                                }

                                if (nodeText.Trim().StartsWith("<$>"))
                                {
                                    partType = 1;
                                    break;
                                }
                            }
                        }

                        // Lines that start with no tag record nothing and become part of the
                        // preceding range.
                        listStart.Add(new int[] { i, partType });
                    }
                }

                // in ra đề thi
                for (int i = 0; i < listStart.Count; i++)
                {
                    int qStart = listStart[i][0];
                    int qType = listStart[i][1];
                    // qCount is the item count of the range, which is what GetRange takes. For
                    // example, starts 3 and 7 give a count of 4.
                    int qCount = (i == listStart.Count - 1 ? srcItems.Count : listStart[i + 1][0]) - qStart;
                    // Only a type 0 range goes through AddQuestionRow. Every other range, the
                    // question ranges of types 1 to 3 included, becomes a row whose content cell
                    // holds the imported range.
                    if (qType == 0)
                    {
                        // import vào bảng
                        row = AddQuestionRow(
                            qType,
                            asTitle,
                            asSign,
                            tbl,
                            srcItems.GetRange(qStart, qCount),
                            null,
                            null,
                            null,
                            null,
                            ref questionNumber,
                            ref subNumber);
                    }
                    else
                    {
                        // Closing row of the previous passage block, if any.
                        if (inPrPart) AddPassageEndRow(tbl);

                        // Import vào cột thứ 2
                        row = new ZalbeTra.Words.Tables.Row(dest);
                        tbl.Rows.Add(row);
                        AddCells(row, 6, isSymbolColumn: false, addRun: true);
                        // Clears the new content cell completely, so the imported nodes are its
                        // only content.
                        row.Cells[2].GetChildNodes(NodeType.Any, false).Clear();

                        // tagPending stays true until a tag run is found and stripped. When the
                        // first paragraph has no matching run, the next imported paragraph is
                        // tried.
                        bool tagPending = true;

                        foreach (Node srcNode in srcItems.GetRange(qStart, qCount))
                        {
                            Node importedNode = dest.ImportNode(srcNode, true, ImportFormatMode.KeepSourceFormatting);
                            row.Cells[2].GetChildNodes(NodeType.Any, false).Add(importedNode);

                            if (tagPending && importedNode.NodeType == NodeType.Paragraph)
                            {
                                var tagPara = (ZalbeTra.Words.Paragraph)importedNode;
                                // Strip the group tag at run level: the printed
                                // essay can start with other markup in the same
                                // paragraph, and deleting the node would lose it.
                                var tagPrefix = "<g";
                                // The prefix FindRun looks for is "<g" for groups, "<ud" for type
                                // 99, and, for passage parts, whatever PrTagPrefix returns for
                                // this paragraph.
                                if (IsPrPart(qType))
                                    tagPrefix = PrTagPrefix(qType, tagPara);
                                else if (qType == 99)
                                    tagPrefix = "<ud";
                                var tagRun = FindRun(tagPara, tagPrefix, null, true, false, true);
                                if (tagRun != null)
                                {
                                    // When '>' lies past the first character, the whole tag sits
                                    // in this run; for example "<gr>Read" has close 3 and becomes
                                    // "Read". A close of 0 or -1 goes to the split-tag branch.
                                    int close = tagRun.Text.IndexOf('>');
                                    if (close > 0)
                                    {
                                        tagRun.Text = tagRun.Text.Substring(close + 1);
                                        if (string.IsNullOrWhiteSpace(tagRun.Text)) tagRun.Remove();
                                    }
                                    else
                                    {
                                        // The tag is split across runs (e.g. "<pr" + ">"
                                        // in separate ProofErr runs). Drop the runs up to
                                        // and including the one carrying the closing ">"
                                        // instead of clearing only the first fragment.
                                        var fragments = new List<ZalbeTra.Words.Run> { tagRun };
                                        bool closed = false;
                                        while (tagRun.NextSibling != null && tagRun.NextSibling.NodeType == NodeType.Run)
                                        {
                                            tagRun = (ZalbeTra.Words.Run)tagRun.NextSibling;
                                            fragments.Add(tagRun);
                                            if (tagRun.Text.IndexOf('>') > -1)
                                            {
                                                closed = true;
                                                break;
                                            }
                                        }
                                        // If no following run holds '>', no run is changed and the
                                        // tag text stays in the paragraph.
                                        if (closed)
                                        {
                                            int close2 = fragments[fragments.Count - 1].Text.IndexOf('>');
                                            fragments[fragments.Count - 1].Text =
                                                fragments[fragments.Count - 1].Text.Substring(close2 + 1);
                                            // The earlier fragments hold only tag text, so all of
                                            // them are removed once the last one has been trimmed
                                            // after its '>'.
                                            for (int fi = 0; fi < fragments.Count - 1; fi++) fragments[fi].Remove();
                                            if (string.IsNullOrWhiteSpace(fragments[fragments.Count - 1].Text))
                                                fragments[fragments.Count - 1].Remove();
                                        }
                                    }
                                    // If stripping left the paragraph empty, drop it too.
                                    if (tagPara.GetChildNodes(NodeType.Any, false).Count == 0) tagPara.Remove();
                                    // Reached only when a tag run was found, so later paragraphs
                                    // of the range keep any '<' text they hold.
                                    tagPending = false;
                                }
                            }
                        }

                        row.Cells[4].FirstParagraph.Runs.Add(new ZalbeTra.Words.Run(dest,
                            qType == PartMixedPr ? "MPR"
                            : qType == PartPr ? "PR"
                            : IsFixedPartHeading(srcItems[qStart]) ? "FGR"
                            : "GR"));
                        CenterNarrowColumns(row);
                        // Set after this row is emitted, so the next non-type-0 range, or the end
                        // of the source, adds the passage's closing row first. A non-passage group
                        // clears the flag after its own row, and type 0 rows leave it alone, so
                        // they stay inside an open passage block.
                        inPrPart = IsPrPart(qType);
                    }
                }
            }

            // Close a passage block still open at the end of the source.
            if (inPrPart) AddPassageEndRow(tbl);

            dest.FirstSection.PageSetup.Orientation = Orientation.Portrait;

            dest.FirstSection.PageSetup.TopMargin = 36;
            dest.FirstSection.PageSetup.LeftMargin = 36;
            dest.FirstSection.PageSetup.RightMargin = 36;
            dest.FirstSection.PageSetup.BottomMargin = 36;
            tbl.PreferredWidth = PreferredWidth.FromPercent(100);
            return dest;
        }

        /// <summary>
        /// src is rewritten in place before anything else, so the group-tag test and the conversion
        /// both read the normalized text.
        /// </summary>
        public Document ConvertDeThi(Document src, string qsTitle, int asTitle, string asSign, string lang)
        {
            NormalizeTags(src);

            // The test looks, in any case, for a paragraph that starts with '<' followed by g, #g,
            // pr, mpr, dvt or ud. When one exists, NormalizePassageRows is told not to detect
            // parts on its own.
            bool hasGroupTags = TestHelper.FindParagraph(src,
                new Regex(@"^\s*<(#?g|pr|mpr|dvt|ud)", RegexOptions.IgnoreCase)) != null;
            Document dest = ConvertDeThiByFormat(src, qsTitle, asTitle, asSign, lang);
            ClearRedText(dest);
            ClearLabelUnderline(dest);

            // Only the first table that dest returns is post-processed. With no table, dest is
            // returned as converted and cleaned.
            if (dest.GetChild(NodeType.Table, 0, true) is ZalbeTra.Words.Tables.Table table)
            {
                // Legacy/Soft-format imports can put question marks and the
                // blank/answer marker in one source paragraph. The table
                // importer treats such a cell as one long prose item; split it
                // before later normalization and export steps read it.
                TestHelper.SplitQuestionGroupRows(table);
                TestHelper.NormalizePassageRows(table, detectParts: !hasGroupTags);
                // Runs last, so it sees rows after splitting and passage normalization and fills
                // only type cells that are still empty.
                MarkMatchingRows(table);
            }
            return dest;
        }

        /// <summary>
        /// Each pass edits src in place, and they run in this fixed order. The three Open XML
        /// passes shown read only the first section's body.
        /// </summary>
        public static void NormalizeTags(Document src)
        {
            LowercaseGroupTags(src);
            NormalizeQuestionTitleCase(src);
            MoveMatchingTagAfterTitle(src);
            LabelBareOptionTables(src);
        }

        /// <summary>
        /// Rewrites an upper-case question title to title case without changing the run layout.
        /// </summary>
        private static void NormalizeQuestionTitleCase(Document src)
        {
            var body = src?.FirstSection?.Body?.OpenXmlElement;
            if (body == null) return;

            foreach (var para in body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>())
            {
                var texts = para.Descendants<DocumentFormat.OpenXml.Wordprocessing.Text>().ToList();
                // The title can be split across runs, so the regex runs on the concatenated text
                // and the match is mapped back by counting absolute character positions.
                var combined = string.Concat(texts.Select(t => t.Text));
                var m = UpperQuestionTitle.Match(combined);
                if (!m.Success) continue;

                // Only the first match in each paragraph is rewritten. A group 2 of "CÂU" becomes
                // "Câu", and any other match becomes "Question".
                string replacement = m.Groups[2].Value == "CÂU" ? "Câu" : "Question";
                int matchStart = m.Groups[2].Index;
                int absPos = 0;
                foreach (var t in texts)
                {
                    var chars = t.Text.ToCharArray();
                    bool changed = false;
                    // Characters are overwritten one for one, so each text element keeps its
                    // length and its run's formatting. For example, with the title at position 0
                    // split as "CÂ" + "U 1", the runs become "Câ" and "u 1".
                    for (int i = 0; i < chars.Length; i++, absPos++)
                    {
                        if (absPos >= matchStart && absPos < matchStart + replacement.Length
                            && chars[i] != replacement[absPos - matchStart])
                        {
                            chars[i] = replacement[absPos - matchStart];
                            changed = true;
                        }
                    }
                    // Only text elements whose characters differ are reassigned.
                    if (changed) t.Text = new string(chars);
                }
            }
        }

        /// <summary>
        /// Adds "A. ", "B. " and so on to the cells of an option table that follows a question
        /// title but has no option labels.
        /// </summary>
        private static void LabelBareOptionTables(Document src)
        {
            var body = src?.FirstSection?.Body?.OpenXmlElement;
            if (body == null) return;

            // Only direct children of the body are scanned, so a table inside another table is
            // never labelled. The list is a snapshot; the loop adds runs inside cells but never
            // adds or removes blocks.
            var blocks = body.ChildElements.ToList();
            for (int ti = 0; ti < blocks.Count; ti++)
            {
                if (blocks[ti] is not DocumentFormat.OpenXml.Wordprocessing.Table tbl) continue;
                if (!IsBareOptionTable(tbl)) continue;

                bool questionBefore = false;
                bool optionLabelBefore = false;
                // Walks back to the nearest question title. Any paragraph along the way, the title
                // block included, that starts with an option label shows that the options are
                // already labelled.
                for (int bi = ti - 1; bi >= 0; bi--)
                {
                    var text = blocks[bi].InnerText;
                    if (blocks[bi] is DocumentFormat.OpenXml.Wordprocessing.Paragraph
                        && OptionLabelStart.IsMatch(text))
                        optionLabelBefore = true;
                    if (QuestionTitleStart.IsMatch(text))
                    {
                        questionBefore = true;
                        break;
                    }
                }
                // A following non-empty block that starts with an option label also leaves the
                // table unlabelled, as does a table with no question title before it.
                var next = blocks.Skip(ti + 1).FirstOrDefault(b => b.InnerText.Trim().Length > 0);
                if (!questionBefore || optionLabelBefore)
                    continue;
                if (next != null && OptionLabelStart.IsMatch(next.InnerText))
                    continue;
                char label = 'A';
                // Cells are labelled in document order, row by row; a 2x2 table gets A and B in
                // its first row and C and D in its second.
                foreach (var tc in tbl.Descendants<DocumentFormat.OpenXml.Wordprocessing.TableCell>())
                {
                    // The label goes into the first paragraph that has text or any run, falling
                    // back to the cell's first paragraph.
                    var p = tc.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>()
                            .FirstOrDefault(x => x.InnerText.Trim().Length > 0 || x.Descendants<DocumentFormat.OpenXml.Wordprocessing.Run>().Any())
                            ?? tc.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().FirstOrDefault();
                    // A cell with no paragraph is skipped without using up a letter.
                    if (p == null) continue;
                    var run = new DocumentFormat.OpenXml.Wordprocessing.Run(
                        new DocumentFormat.OpenXml.Wordprocessing.Text($"{label}. ") { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve });
                    var pPr = p.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties>();
                    // Inserting after the paragraph properties puts the label ahead of all content
                    // while leaving pPr as the first child, where Open XML requires it.
                    if (pPr != null) pPr.InsertAfterSelf(run);
                    else p.PrependChild(run);
                    label++;
                }
            }
        }

        /// <summary>
        /// Accepts a table only if every cell looks like one short, unlabelled option.
        /// </summary>
        static bool IsBareOptionTable(DocumentFormat.OpenXml.Wordprocessing.Table tbl)
        {
            if (tbl.Descendants<DocumentFormat.OpenXml.Wordprocessing.Table>().Any())
                return false;
            var cells = tbl.Descendants<DocumentFormat.OpenXml.Wordprocessing.TableCell>().ToList();
            // All cells in all rows are counted, so for example a 1x4, 2x2 or 1x5 table passes,
            // while 3 or 6 cells fail.
            if (cells.Count < 4 || cells.Count > 5)
                return false;
            foreach (var c in cells)
            {
                var text = c.InnerText.Trim();
                if (OptionLabelStart.IsMatch(text))
                    return false;
                // A cell holding an embedded object, a drawing or math counts as an option only
                // when its text is empty; object plus text rejects the table.
                var hasObject = c.Descendants<DocumentFormat.OpenXml.Wordprocessing.EmbeddedObject>().Count()
                    + c.Descendants<DocumentFormat.OpenXml.Wordprocessing.Drawing>().Count()
                    + c.Descendants<DocumentFormat.OpenXml.Math.OfficeMath>().Count() > 0;
                if (hasObject)
                {
                    if (text.Length == 0)
                        continue;
                    return false;
                }
                // A text cell needs 1 to 40 characters after trimming and at most one non-empty
                // paragraph.
                if (text.Length == 0 || text.Length > 40)
                    return false;
                if (c.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Count(p => p.InnerText.Trim().Length > 0) > 1)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Moves a matching tag that stands before a question title to just after the title, in
        /// lower case.
        /// </summary>
        private static void MoveMatchingTagAfterTitle(Document src)
        {
            var body = src?.FirstSection?.Body?.OpenXmlElement;
            if (body == null) return;

            foreach (var para in body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>())
            {
                var texts = para.Descendants<DocumentFormat.OpenXml.Wordprocessing.Text>().ToList();
                string combined = string.Concat(texts.Select(t => t.Text));
                var m = MatchingTagBeforeTitle.Match(combined);
                if (!m.Success) continue;

                // Positions refer to the paragraph's concatenated text, so the edit works even
                // when the tag and the title span several runs.
                int tagStart = m.Groups[1].Index;
                int titleStart = m.Groups[2].Index;
                int titleEnd = m.Groups[2].Index + m.Groups[2].Length;
                string tag = m.Groups[1].Value.ToLowerInvariant();

                int absPos = 0;
                bool inserted = false;
                foreach (var t in texts)
                {
                    var chars = t.Text.ToCharArray();
                    var sb = new System.Text.StringBuilder();
                    // Characters from tagStart up to titleStart are dropped, which removes the tag
                    // and anything between it and the title, and " tag " is appended after the
                    // title's last character. For example, with the tag at 0–3 and a title of
                    // length 5 at 5, positions 0–4 are dropped and the tag follows position 9.
                    for (int i = 0; i < chars.Length; i++, absPos++)
                    {
                        if (absPos < tagStart || absPos >= titleStart)
                        {
                            sb.Append(chars[i]);
                            // inserted keeps the tag from being added twice, because this loop
                            // spans every text element of the paragraph.
                            if (!inserted && absPos == titleEnd - 1)
                            {
                                sb.Append(' ').Append(tag).Append(' ');
                                inserted = true;
                            }
                        }
                    }
                    if (sb.ToString() != t.Text)
                    {
                        t.Text = sb.ToString();
                        // Preserve is set so that the spaces added around the tag, or now at an
                        // element's edge, are kept.
                        t.Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve;
                    }
                }
            }
        }

        /// <summary>
        /// Marks untyped rows that hold a nested pairing table as matching questions ("MC").
        /// </summary>
        static void MarkMatchingRows(ZalbeTra.Words.Tables.Table table)
        {
            // Starts at 1 to skip the header row.
            for (int i = 1; i < table.Rows.Count; i++)
            {
                ZalbeTra.Words.Tables.Row row = table.Rows[i];
                // Rows with fewer than five cells are skipped, as are rows whose type cell still
                // holds text after trimming the cell-end mark and whitespace, so an existing type
                // is never replaced.
                if (row.Cells.Count < 5 || row.Cells[4].GetText().Trim('\x07', '\r', '\n', ' ', '\t').Length > 0)
                {
                    continue;
                }

                ZalbeTra.Words.Tables.Cell qCell = row.Cells[2];
                // Only a table directly inside the content cell counts, and its first row needs at
                // least two cells.
                ZalbeTra.Words.Tables.Table nested = qCell.GetChildNodes(NodeType.Table, false).Cast<ZalbeTra.Words.Tables.Table>().FirstOrDefault();
                if (nested == null || nested.Rows.Count == 0 || nested.Rows[0].Cells.Count < 2)
                {
                    continue;
                }

                // The text comes from the cell's direct paragraphs only, so text inside the nested
                // table never makes the row match.
                string nodeText = string.Concat(qCell.GetChildNodes(NodeType.Paragraph, false)
                    .Cast<ZalbeTra.Words.Paragraph>()
                    .Select(p => p.GetText()));
                if (!MatchingTagRegex.IsMatch(nodeText) && !MatchingPhraseRegex.IsMatch(nodeText))
                {
                    continue;
                }

                foreach (ZalbeTra.Words.Paragraph para in qCell.GetChildNodes(NodeType.Paragraph, false))
                {
                    foreach (Run run in para.Runs)
                    {
                        // The tag is removed run by run, and the rest of the run is trimmed at its
                        // start.
                        if (MatchingTagRegex.IsMatch(run.Text))
                        {
                            run.Text = MatchingTagRegex.Replace(run.Text, "").TrimStart();
                        }
                    }
                }

                ZalbeTra.Words.Tables.Cell typeCell = row.Cells[4];
                // The type cell is emptied and rebuilt with one paragraph holding "MC".
                typeCell.GetChildNodes(NodeType.Any, false).Clear();
                ZalbeTra.Words.Paragraph typePara = new ZalbeTra.Words.Paragraph(table.Document);
                typeCell.AppendChild(typePara);
                typePara.AppendChild(new Run(table.Document, "MC"));
            }
        }
    }
}
