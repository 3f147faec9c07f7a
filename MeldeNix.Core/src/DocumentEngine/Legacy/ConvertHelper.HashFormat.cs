/*
 * Turns a source exam document into a new document whose content sits in one six-column index
 * table, with rows for questions, part headings and passages. ConvertDeThiZalbeTra first edits the
 * source in place: it replaces tag text, splits tag lines and unwraps answer-choice tables. It
 * then flattens the body into a node list and makes one pass that cuts the list into ranges, each
 * tagged with a type code, using the classifier methods below on accent-folded text. A second pass
 * turns each range into rows. That pass tracks the part type in force for later questions and
 * whether a passage is open, so that an end row can be added. Question numbering runs through ref
 * counters shared with AddQuestionRow.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using NPOI.OpenXmlFormats;
using ZalbeTra.Words;
using ZalbeTra.Words.Tables;

namespace MeldeNix.Core.DocumentEngine.Legacy
{
    public partial class ConvertHelper
    {
        /// <summary>
        /// asTitle chooses the letter case used to detect option tables (0 gives capitals, anything
        /// else lowercase), asSign is the separator that must follow the letter, and lang selects
        /// the header texts. The source document is changed by this method: text is replaced, tag
        /// lines are split, tables are removed and nodes are removed from its list.
        /// </summary>
        private ZalbeTra.Words.Document ConvertDeThiZalbeTra(ZalbeTra.Words.Document src, int asTitle, string asSign, string lang)
        {
            // Question lines are those whose text begins with '#', e.g. "#Câu 1"; the pattern is
            // anchored, so a '#' later in a line does not count.
            string csTestNameMark = "#";
            string testPrefix = "^" + csTestNameMark;
            var regTestName = new Regex(testPrefix);
            // Starts at 1 and is advanced by AddQuestionRow through ref, so numbers continue
            // across parts and passages.
            int questionNumber = 1;
            var dst = new ZalbeTra.Words.Document();

            // These run replacements must run before SplitPrTagLines
            src.Range.Replace("&l<g", "&p<g");
            // The tab and space variants map to the same "&p<g" text, so all three spellings end
            // up identical before tag splitting.
            src.Range.Replace("&l\t<g", "&p<g");
            src.Range.Replace("&l <g", "&p<g");

            // Put every pr/mpr/dvt open and close tag on its own line.
            SplitPrTagLines(src, false);

            var bodyCollection = src.GetChildNodes(NodeType.Body, true);

            // Unwrap tables that hold answer choices (A. B. C. D. ... in cells): move their content before the table and remove it.
            for (int b = 0; b < bodyCollection.Count; b++)
            {
                // The tables are collected into a list first, nested ones included, so the loop
                // runs over a fixed set while tables are removed.
                var tables = ((Body)bodyCollection[b]).GetChildNodes(NodeType.Table, true).ToList();
                for (int t = 0; t < tables.Count; t++)
                {
                    int optionCellCount = 0;
                    // The expected label starts at A (or a) and moves on only when a cell begins
                    // with it, so labels count only in order: cells "A.", "B.", "C.", "D." with
                    // asSign "." give 4, while cells "B.", "A." count only the A.
                    char labelPos = (asTitle == 0) ? 'A' : 'a';
                    var table = tables[t] as Table;

                    for (int r = 0; r < table.Rows.Count; r++)
                    {
                        foreach (Cell cell in table.Rows[r].Cells)
                        {
                            string cellText = cell.Range.Text.Trim();
                            if (!string.IsNullOrEmpty(cellText))
                            {
                                // labelPos + asSign builds a string such as "C." before the prefix
                                // test.
                                if (cellText.StartsWith(labelPos + asSign))
                                {
                                    labelPos++;
                                    optionCellCount++;
                                }
                            }
                        }
                    }

                    // More than 3 means at least four labelled cells in sequence; a table with
                    // three options stays a table and its nodes are handled like any other
                    // content.
                    if (optionCellCount > 3)
                    {
                        for (int r = 0; r < table.Rows.Count; r++)
                        {
                            foreach (Cell cell in table.Rows[r].Cells)
                            {
                                // Each cell's direct children are moved, not copied, row by row
                                // and cell by cell, each inserted just before the table, so the
                                // reading order is kept.
                                var paragraphCollection = cell.GetChildNodes(NodeType.Any, false).ToArray();
                                foreach (Node para in paragraphCollection)
                                {
                                    para.Remove();
                                    table.ParentNode.InsertBefore(para, table);
                                }
                            }
                        }
                        // Only the emptied table is removed; its former content now sits in the
                        // body as separate nodes.
                        table.Remove();
                    }
                }
            }

            // --- Build output: index table ---
            var indexTable = new Table(dst);
            dst.FirstSection.Body.AppendChild(indexTable);
            var headerRow = new Row(dst);
            indexTable.Rows.Add(headerRow);
            AddCells(headerRow, 6, false, true); // header row: STT, Mã câu, Nội dung, Đáp án, Loại, Cấp độ

            // Header row has 6 cells: STT, Mã câu, Nội dung, Đáp án, Loại, Cấp độ
            indexTable.PreferredWidth = PreferredWidth.FromPercent(100);
            headerRow.Cells[0].FirstParagraph.Runs[0].Text = LegacyShims.Tr("index_col_label", lang); // STT / No.
            headerRow.Cells[1].FirstParagraph.Runs[0].Text = LegacyShims.Tr("code_col_label", lang); // Mã câu / Code
            headerRow.Cells[2].FirstParagraph.Runs[0].Text = LegacyShims.Tr("content_col_label", lang); // Nội dung/ Content
            headerRow.Cells[3].FirstParagraph.Runs[0].Text = LegacyShims.Tr("key_col_label", lang); // Đáp án/ Key
            headerRow.Cells[4].FirstParagraph.Runs[0].Text = LegacyShims.Tr("type_col_label", lang); // Loại/ Type
            headerRow.Cells[5].FirstParagraph.Runs[0].Text = LegacyShims.Tr("level_col_label", lang); // Cấp độ / Level
            SetQuestionTableWidths(headerRow);

            dst.FirstSection.PageSetup.Orientation = Orientation.Portrait;
            // All four margins are set to 36.0 here and again after the rows are built.
            dst.FirstSection.PageSetup.TopMargin = 36.0;
            dst.FirstSection.PageSetup.LeftMargin = 36.0;
            dst.FirstSection.PageSetup.RightMargin = 36.0;
            dst.FirstSection.PageSetup.BottomMargin = 36.0;

            // Thin black borders for the output table
            indexTable.SetBorders(LineStyle.Single, 0.5, Color.Black);
            indexTable.SetDefaultCellMargins(108);

            // Each header cell also gets its own single 0.5 border on top of the table-wide
            // borders.
            CenterNarrowColumns(headerRow);
            for (int i = 0; i < 6; i++)
            {
                headerRow.Cells[i].CellFormat.Borders.LineStyle = LineStyle.Single;
                headerRow.Cells[i].CellFormat.Borders.LineWidth = 0.5;
            }

            // subNumber is shared with AddQuestionRow by ref, as questionNumber is. romanNumeral
            // holds six lowercase numerals, used both for uppercase part headings such as "II:"
            // and for the word after "Part" or "Phần".
            int subNumber = 1;
            string[] romanNumeral = { "i", "ii", "iii", "iv", "v", "vi" };
            bool hasTaggedParts = TestHelper.FindParagraph(dst, new Regex("^" + Regex.Escape("<g"))) != null;
            if (!hasTaggedParts)
                hasTaggedParts = TestHelper.FindParagraph(dst, RegPrOpenTag) != null;
            if (!hasTaggedParts)
            {
                hasTaggedParts = TestHelper.FindParagraph(dst, new Regex("^" + Regex.Escape("<ud"))) != null;
            }
            // Option lines: an optional single whitespace, an optional '#', the capital letter, an
            // optional space, then a dot; "#B. 4" and "C .x" match, "AB." does not.
            var regOptionA = new Regex(@"^\s?[#]?A[ ]?\.");
            var regOptionB = new Regex(@"^\s?[#]?B[ ]?\.");
            var regOptionC = new Regex(@"^\s?[#]?C[ ]?\.");
            var regOptionD = new Regex(@"^\s?[#]?D[ ]?\.");

            // Lowercase option lines accept '.', ')' or '|' after the letter, since '|' inside a
            // character class is literal; "a) 5" and "#d. x" match.
            var regPhuong1 = new Regex(@"^\s?[#]?a[ ]?[\.|)]");
            var regPhuong2 = new Regex(@"^\s?[#]?b[ ]?[\.|)]");
            var regPhuong3 = new Regex(@"^\s?[#]?c[ ]?[\.|)]");
            var regPhuong4 = new Regex(@"^\s?[#]?d[ ]?[\.|)]");
            // True when the text holds a parenthesised integer without leading zeros anywhere,
            // such as "(1)" or "(12)", but not "(01)" or "( 1)".
            var regNumberedMark = new Regex(@".*\((0|[1-9][0-9]*)\).*");

            // isMcqPart turns true on any option line and false on a question line; it gates the
            // roman-numeral heading test. isInPart is true from a part tag or heading until the
            // next question line, and while it is true, lines that are neither tags nor questions
            // are not examined, so they stay in the preceding range.
            bool isMcqPart = true;
            bool isInPart = false;
            var nodes = new List<Node>();
            // The top-level content of every section goes into one list, and a Section found among
            // body children is expanded one level. The range starts below are indexes into this
            // list.
            foreach (Section sec in src.Sections)
            {
                foreach (Node testNode in sec.Body.GetChildNodes(NodeType.Any, false))
                {
                    if (testNode.NodeType == NodeType.Section)
                    {
                        nodes.AddRange(((CompositeNode)testNode).GetChildNodes(NodeType.Any, false));
                    }
                    else
                    {
                        nodes.Add(testNode);
                    }
                }
            }

            // ranges[k] = { firstNodeIndex, questionType }, questionType in { 0=question, 1=MCQ part,
            // 2=True/False (<dungsai>), 3=fill-in (<traloingan>), 99=<ud>, 100=<pr> passage, 101=close tag, 102=<MPR> mixed-pr passage }
            var ranges = new List<int[]>();
            // Nodes are removed from the list in this pass only at or after i2, so start indexes
            // already stored in ranges stay valid.
            for (int i2 = 0; i2 < nodes.Count; i2++)
            {
                string rawText = nodes[i2].GetText().Trim();
                // Blank nodes start no range and remain inside whichever range precedes them.
                if (rawText.Length == 0)
                {
                    continue;
                }
                int countReplace = 0;
                // Tabs become spaces before double spaces are collapsed. rawText is already trimmed,
                // so a tab can never sit at position 0, and the "> 0" test is enough. The loop stops
                // after 30 passes.
                while (rawText.IndexOf("\t") > 0)
                {
                    rawText = rawText.Replace("\t", " ");
                    countReplace++;
                    if (countReplace > 30)
                    {
                        break;
                    }
                }
                countReplace = 0;
                // One Replace pass halves a run of spaces, so four spaces become two and then one,
                // and longer runs take several passes.
                while (rawText.IndexOf("  ") > 0)
                {
                    rawText = rawText.Replace("  ", " ");
                    countReplace++;
                    if (countReplace > 30)
                    {
                        break;
                    }
                }

                // A line that is only "[<br>]" is dropped. i2-- makes the node that now sits at
                // the same index the next one examined.
                if (rawText.Trim() == "[<br>]")
                {
                    nodes.RemoveAt(i2);
                    i2--;
                    continue;
                }
                // A "TL:" line and the lines after it are removed, up to the next question line or
                // pr open or close tag. The stop test checks '#' on untrimmed text, so an indented
                // question line is removed as well. When "TL:" is the first node, only that line
                // is removed, because the loop needs i2 > 0.
                if (rawText.Trim().StartsWith("TL:"))
                {
                    nodes.RemoveAt(i2);
                    while (i2 > 0 && i2 < nodes.Count)
                    {
                        rawText = nodes[i2].GetText();
                        if (regTestName.IsMatch(rawText) || IsPrOpenTag(rawText.TrimStart()) || IsPrCloseTag(rawText.TrimStart()))
                        {
                            // Stepping back lets the outer loop's increment land on the stop line,
                            // so it is classified normally.
                            i2--;
                            break;
                        }
                        else
                        {
                            nodes.RemoveAt(i2);
                        }
                    }
                    continue;
                }
                // When StripCloseTagKeepRest returns true, the same node is examined again, so
                // text after the close tag can start a range of its own; in that case the 101
                // range covers no nodes.
                if (IsPrCloseTag(rawText))
                {
                    // A </pr>: close any open passage range.
                    ranges.Add(new int[] { i2, 101 });
                    if (StripCloseTagKeepRest(nodes[i2], rawText))
                    {
                        i2--;
                    }
                }
                else if (rawText.StartsWith("<#g") || rawText.StartsWith("<g") || rawText.StartsWith("<g0") || rawText.StartsWith("<g2") || rawText.StartsWith("<g1") || rawText.StartsWith("<g3") || rawText.StartsWith("<gr>") || IsPrOpenTag(rawText) || rawText.StartsWith("<ud>"))
                {
                    // Any line beginning with "<g" or "<#g" (which covers every g variant listed),
                    // a pr open tag, or "<ud>" opens a part or passage range. If there is no '>'
                    // after position 0, no range is added, but isInPart is still set.
                    hasTaggedParts = true; isInPart = true;
                    int gtPos = rawText.IndexOf(">");
                    if (gtPos > 0)
                    {
                        string[] tagParts;
                        int questionType = 1;
                        // The text between '<' and the first '>' is split on '#'. "<g3#2>" gives
                        // type 2, "<g3#3>" 3, "<g2>" 2, "<g1>" 3, "<pr>" PartPr, "<mpr>" or
                        // "<dvt>" PartMixedPr and "<ud>" 99. Anything else keeps type 1, such as
                        // "<g>", "<gr>", "<g3>" or "<#g2>" (which splits into an empty string and
                        // g2). The pr, mpr, dvt and ud comparisons are exact and case-sensitive.
                        tagParts = rawText.Substring(1, gtPos - 1).Split('#');
                        if (tagParts.Length == 2)
                        {
                            if (tagParts[0].Trim() == "g3" && tagParts[1].Trim() == "2")
                            {
                                questionType = 2;
                            }
                            else if (tagParts[0].Trim() == "g3" && tagParts[1].Trim() == "3")
                            {
                                questionType = 3;
                            }
                        }
                        else if (tagParts[0].Trim() == "g2")
                        {
                            questionType = 2;
                        }
                        else if (tagParts[0].Trim() == "g1")
                        {
                            questionType = 3;
                        }
                        else if (tagParts.Length == 1 && tagParts[0] == "pr")
                        {
                            questionType = PartPr;
                        }
                        else if (tagParts.Length == 1 && (tagParts[0] == "mpr" || tagParts[0] == "dvt"))
                        {
                            questionType = PartMixedPr;
                        }
                        else if (tagParts.Length == 1 && tagParts[0] == "ud")
                        {
                            questionType = 99;
                        }
                        ranges.Add(new int[] { i2, questionType });

                        // If questionType is 1 (MCQ), look ahead up to the first question
                        // to find the right part type (e.g., Đúng/Sai). If found, update it.
                        if (questionType == 1)
                        {
                            // This scan moves i2 forward through the heading text. A True/False or
                            // short-answer wording found before the first "#" question overrides
                            // type 1, and the nodes scanned become part of this range. On reaching
                            // a question or a pr open tag, i2 steps back so the outer loop records
                            // it as its own range.
                            while (true)
                            {
                                // The first pass checks the tag line itself: "<#g2>" keeps type 1
                                // above, but StripFixedPartMark inside IsPartDungSai rewrites it
                                // to "<g2", so the range becomes type 2 here. The checks run in
                                // this order, so a question line whose folded text satisfies
                                // IsPartDungSai or IsPartTraLoiNgan is taken into the part range
                                // instead of starting its own.
                                var asc = LegacyShims.ConvertAsc(rawText).Replace(" ", "").Replace("-", "").Replace("–", "").Replace("/", "").ToLower();
                                if (IsPartDungSai(asc)) { ranges[ranges.Count - 1][1] = 2; break; }
                                else if (IsPartTraLoiNgan(asc)) { ranges[ranges.Count - 1][1] = 3; break; }
                                else if (regTestName.IsMatch(rawText) || IsPrOpenTag(rawText)) { i2--; break; }
                                else if (i2 < nodes.Count - 1) { i2++; rawText = nodes[i2].GetText().Trim(); }
                                else break;
                            }
                        }
                    }
                }
                else if (regTestName.Match(rawText).Success)
                {
                    // A '#' line starts a question range and ends the part state, so the lines
                    // after it are examined again.
                    ranges.Add(new int[] { i2, 0 });
                    isMcqPart = false; isInPart = false;
                }
                else if (!isInPart)
                {
                    // Option lines start no range; they only set isMcqPart, which enables the
                    // roman-numeral heading test.
                    bool isOptionLine = false;
                    if (regOptionA.IsMatch(rawText))
                    {
                        isOptionLine = true; isMcqPart = true;
                    }
                    else if (regOptionB.IsMatch(rawText))
                    {
                        isOptionLine = true; isMcqPart = true;
                    }
                    else if (regOptionC.IsMatch(rawText))
                    {
                        isOptionLine = true; isMcqPart = true;
                    }
                    else if (regOptionD.IsMatch(rawText))
                    {
                        isOptionLine = true; isMcqPart = true;
                    }
                    else if (regPhuong1.IsMatch(rawText))
                    {
                        isOptionLine = true; isMcqPart = true;
                    }
                    else if (regPhuong2.IsMatch(rawText))
                    {
                        isOptionLine = true; isMcqPart = true;
                    }
                    else if (regPhuong3.IsMatch(rawText))
                    {
                        isOptionLine = true; isMcqPart = true;
                    }
                    else if (regPhuong4.IsMatch(rawText))
                    {
                        isOptionLine = true; isMcqPart = true;
                    }
                    if (!isOptionLine)
                    {
                        bool isPartHeading = false;
                        string testPart = "";
                        // For a "phần " or "part " prefix, the word after the first space from
                        // index 4 is cut at a space, ':' or '.'. "Part II: True/False" gives "ii"
                        // and "Part 3." gives "3", and both make the line a heading below.
                        if (rawText.ToLower().StartsWith("phần ") || rawText.ToLower().StartsWith("part "))
                        {
                            int startPos = 4;
                            while (startPos < rawText.Length)
                            {
                                if (rawText[startPos] == ' ')
                                {
                                    startPos++;
                                    break;
                                }
                                startPos++;
                            }
                            int endPos = startPos;
                            while (endPos < rawText.Length)
                            {
                                if (rawText[endPos] == ' ' || rawText[endPos] == ':' || rawText[endPos] == '.')
                                {
                                    break;
                                }
                                endPos++;
                            }
                            testPart = rawText.Substring(startPos, endPos - startPos).ToLower();
                        }
                        else if (isMcqPart)
                        {
                            foreach (string rs in romanNumeral)
                            {
                                if (rawText.StartsWith(rs.ToUpper() + ":") || rawText.StartsWith(rs.ToUpper() + ".") || rawText.StartsWith(rs.ToUpper() + "/") || rawText.StartsWith(rs.ToUpper() + " :") || rawText.StartsWith(rs.ToUpper() + " .") || rawText.StartsWith(rs.ToUpper() + " /"))
                                {
                                    isPartHeading = true; break;
                                }
                            }
                        }
                        var unsignedText = LegacyShims.ConvertAsc(rawText).Replace(" ", "").Replace("-", "").Replace("–", "").Replace("/", "").ToLower();
                        // A line also counts as a heading when it is longer than 300 characters,
                        // when its folded text names a choice, True/False or short-answer part, or
                        // when testPart is an integer or one of the six numerals. An empty
                        // testPart passes neither of the last two tests.
                        if (rawText.Length > 300 || IsPartCauHoiLuaChon(unsignedText) || IsPartDungSai(unsignedText) || IsPartTraLoiNgan(unsignedText) || int.TryParse(testPart, out _) || romanNumeral.Contains(testPart))
                        {
                            isPartHeading = true;
                        }
                        if (isPartHeading)
                        {
                            // The loop starts on the heading line itself and gathers following
                            // lines until it can decide the type; since i2 moves past them, the
                            // gathered lines belong to this range.
                            isInPart = true; ranges.Add(new int[] { i2, 1 });
                            string accumulatedText = "";
                            while (true)
                            {
                                if (IsPartDungSai(unsignedText)) { ranges[ranges.Count - 1][1] = 2; break; }
                                else if (IsPartTraLoiNgan(unsignedText)) { ranges[ranges.Count - 1][1] = 3; break; }
                                else if (IsPrOpenTag(rawText) || IsPrCloseTag(rawText)) { i2--; break; }
                                else if (regTestName.IsMatch(rawText))
                                {
                                    // A long block holding a numbered mark like (1) is treated as a passage.
                                    if (accumulatedText.Length > 50 && ranges[ranges.Count - 1][1] == 1 && regNumberedMark.IsMatch(accumulatedText))
                                    {
                                        // E.g. a heading plus an instruction over 50 characters
                                        // such as "Read the text and fill blanks (1) to (5)",
                                        // followed by a question, becomes a PR passage. The text
                                        // tested is the gathered lines, heading included, joined
                                        // with no separator.
                                        ranges[ranges.Count - 1][1] = PartPr;
                                    }
                                    i2--;
                                    break;
                                }
                                else
                                {
                                    accumulatedText += rawText;
                                    // On the last node the loop ends with the range type still 1.
                                    if (i2 < nodes.Count - 1) { i2++; rawText = nodes[i2].GetText().Trim(); }
                                    else break;
                                    // A later heading line can name the part type too. A question or
                                    // pr tag line keeps the old text, so it is left to the checks above.
                                    if (!regTestName.IsMatch(rawText) && !IsPrOpenTag(rawText) && !IsPrCloseTag(rawText)) unsignedText = LegacyShims.ConvertAsc(rawText).Replace(" ", "").Replace("-", "").Replace("–", "").Replace("/", "").ToLower();
                                }
                            }
                        }
                    }
                    else
                    {
                        isInPart = false;
                    }
                }
            }

            // Each range spans from its start index up to the next range's start, or to the end of
            // the list for the last range; nodes before the first range are not emitted.
            int currentPartType = 1;
            bool isInPr = false; // a <pr> passage is open, awaiting its question(s)
            for (int i2 = 0; i2 < ranges.Count; i2++)
            {
                // A type 101 range appends leftover text and ends an open passage. A type 0 range
                // goes to AddQuestionRow with currentPartType; the row it returns is kept in
                // headerRow and its ref counters carry numbering on. Every other type becomes one
                // part or passage row.
                int startNodeIndex = ranges[i2][0];
                int questionType = ranges[i2][1];
                // With ranges starting at 3 and 7, the first covers nodes 3 to 6, so countNodes is
                // 4.
                int endNodeIndex = (i2 == ranges.Count - 1) ? nodes.Count : ranges[i2 + 1][0];
                int countNodes = endNodeIndex - startNodeIndex;

                if (questionType == 101)
                {
                    // Close tag: keep the text after it, then end any open passage.
                    AppendLeftover(indexTable, headerRow, dst, nodes.GetRange(startNodeIndex, countNodes));
                    if (isInPr) AddPassageEndRow(indexTable);
                    isInPr = false;
                }
                else if (questionType == 0)
                {
                    // Question block
                    headerRow = AddQuestionRow(currentPartType, asTitle, asSign, indexTable, nodes.GetRange(startNodeIndex, countNodes), regTestName, null, null, null, ref questionNumber, ref subNumber);
                }
                else
                {
                    // Part or passage block: one row holding its heading and text.
                    if (isInPr) AddPassageEndRow(indexTable);
                    // Together with the end row just before, this means a passage ends at the next
                    // close tag, part, passage or the end of the document, never at a question.
                    isInPr = false;
                    headerRow = new Row(dst);
                    indexTable.Rows.Add(headerRow);
                    AddCells(headerRow, 6, false, true);
                    // The new row's content cell is emptied so only the imported range nodes
                    // appear in it.
                    headerRow.Cells[2].GetChildNodes(NodeType.Any, false).Clear();
                    bool isStripTag = true;
                    foreach (var node in nodes.GetRange(startNodeIndex, countNodes))
                    {
                        // Until the begin tag has been stripped, blank nodes with no visible
                        // content are skipped; after that, they are copied like any other node.
                        if (node.GetText().Trim().Length == 0 && isStripTag && !HasVisibleNode(node))
                        {
                            continue;
                        }

                        // Imported copies go into the output; the source nodes stay in src.
                        var newNode = dst.ImportNode(node, true, ImportFormatMode.UseDestinationStyles);
                        headerRow.Cells[2].GetChildNodes(NodeType.Any, false).Add(newNode);
                        // Remove leading <g...> tag from the passage's first paragraph
                        if (isStripTag && newNode.NodeType == NodeType.Paragraph)
                        {
                            Paragraph newPara = (Paragraph)newNode;
                            // Passage begin tag: <pr>, <g2>, <g1>, <gr>, or <#g...> (numbered fill-in part).
                            string tagPrefix = IsPrPart(questionType) ? PrTagPrefix(questionType, newPara) : questionType == 99 ? "<ud" : "<g";

                            // FindRun looks for the tag start with the chosen prefix and falls
                            // back to "<#". A paragraph with no match leaves isStripTag set, so
                            // later paragraphs of the range are searched and blank ones are still
                            // skipped.
                            Run startRun = FindRun(newPara, tagPrefix, null, true, false, true);
                            if (startRun == null)
                            {
                                startRun = FindRun(newPara, "<#", null, true, false, true);
                            }

                            if (startRun != null)
                            {
                                // When '>' is in the same run, only the run text after it is kept,
                                // e.g. "<g2>Phần II" leaves "Phần II", and a run left blank is
                                // removed. Otherwise the tag spans several runs, and
                                // RemoveFirstTextTo removes text up to the first '>'.
                                int gtPos = startRun.Text.IndexOf(">");
                                if (gtPos > 0)
                                {
                                    startRun.Text = startRun.Text.Substring(gtPos + 1);
                                    if (string.IsNullOrWhiteSpace(startRun.Text))
                                    {
                                        startRun.Remove();
                                    }
                                }
                                else
                                {
                                    RemoveFirstTextTo(newPara, ">", true);
                                }

                                // Remove paragraph completely if it's left empty after stripping the tag
                                if (newPara.GetChildNodes(NodeType.Any, false).Count == 0)
                                {
                                    newPara.Remove();
                                }
                                isStripTag = false;
                            }
                        }
                    }

                    // The type column reads MPR for PartMixedPr and PR for PartPr. Any other type
                    // reads FGR when the range's first node begins with "<#g" and GR otherwise,
                    // "<ud>" ranges included.
                    headerRow.Cells[4].FirstParagraph.Runs.Add(new Run(dst, questionType == PartMixedPr ? "MPR" : questionType == PartPr ? "PR" : IsFixedPartHeading(nodes[startNodeIndex]) ? "FGR" : "GR"));
                    CenterNarrowColumns(headerRow);
                    // Passages leave currentPartType unchanged, so questions inside them keep the
                    // enclosing part's type. Any other block, including a type 99 "<ud>" block,
                    // sets the type for the questions that follow.
                    if (IsPrPart(questionType))
                    {
                        isInPr = true;
                    }
                    else
                    {
                        currentPartType = questionType; // the passage's inner questions use this type
                    }
                }
            }

            // Trailing passage with no closing </pr>.
            if (isInPr)
            {
                AddPassageEndRow(indexTable);
            }

            // The orientation and margins set before the rows are applied again with the same
            // values.
            dst.FirstSection.PageSetup.Orientation = Orientation.Portrait;
            dst.FirstSection.PageSetup.TopMargin = 36.0;
            dst.FirstSection.PageSetup.LeftMargin = 36.0;
            dst.FirstSection.PageSetup.RightMargin = 36.0;
            dst.FirstSection.PageSetup.BottomMargin = 36.0;

            // Keep output table columns at 100% total width (no right-side overflow)
            indexTable.PreferredWidth = PreferredWidth.FromPercent(100);

            return dst;
        }

        /// <summary>
        /// True when the node's text, ignoring leading whitespace, begins with "&lt;#g"; this is
        /// what labels a part row FGR instead of GR.
        /// </summary>
        private static bool IsFixedPartHeading(Node node)
        {
            var text = node.GetText().TrimStart();
            return text.StartsWith("<#g");
        }

        /// <summary>
        /// Lowercases the text and rewrites "&lt;#g" to "&lt;g", so fixed-part tags pass the
        /// "&lt;g1", "&lt;g2" and "&lt;g4" prefix tests, e.g. "&lt;#G2&gt;" becomes "&lt;g2&gt;".
        /// </summary>
        private static string StripFixedPartMark(string asc)
        {
            return asc.ToLower().Replace("<#g", "<g");
        }

        /// <summary>
        /// Callers in this file pass folded text: it has gone through ConvertAsc, had spaces,
        /// hyphens, dashes and slashes removed, and been lowercased. A True/False part matches a
        /// listed phrase, a "&lt;g2" prefix, or a heading that starts, after any tags, with "phan"
        /// or "part" followed by a digit, i, v, x, '.', ':', whitespace or the end, and whose
        /// letters alone contain "dungsai". For example, "phanii:cacmenhdedungsai" meets the last
        /// rule.
        /// </summary>
        private bool IsPartDungSai(string asc)
        {
            asc = StripFixedPartMark(asc);
            if (asc.ToLower().Contains("tracnghiemdungsai") || asc.ToLower().Contains("traloidungsai") || asc.ToLower().Contains("caudungsai") || asc.ToLower().Contains("cauhoidungsai") || asc.ToLower().Contains("phandungsai") || asc.ToLower().Contains("chondunghoacsai") ||
                asc.ToLower().Contains("tndungsai") || asc.ToLower().StartsWith("<g2") || (Regex.IsMatch(asc.ToLower(), @"^\s*(<[^>]*>\s*)*(phan|part)([\divx.:\s]|$)") && Regex.Replace(asc.ToLower(), "[^a-z]", "").Contains("dungsai")))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Short-answer part: folded text containing "traloingan" or "dienketqua", or starting with
        /// "&lt;g1" or "&lt;#g1".
        /// </summary>
        private bool IsPartTraLoiNgan(string asc)
        {
            asc = StripFixedPartMark(asc);
            if (asc.ToLower().Contains("traloingan") || asc.ToLower().Contains("dienketqua") || asc.ToLower().StartsWith("<g1"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Works on raw text, not folded text: after trimming and lowercasing, it needs "phần" or
        /// "part", whitespace, and a token ending before whitespace, ':' or '.', which must be an
        /// integer or in PartRomanNumbers. "Part 3: Essay" gives "3" and is true.
        /// </summary>
        private static bool IsNumberedPartTitle(string text)
        {
            var match = Regex.Match(text.Trim().ToLower(), @"^(?:phần|part)\s+([^\s:.]+)");
            return match.Success && (int.TryParse(match.Groups[1].Value, out _) || PartRomanNumbers.Contains(match.Groups[1].Value));
        }

        /// <summary>
        /// Keeps only ASCII letters and digits of the lowercased folded text and strips leading
        /// digits, so "12. Mon" gives "mon". An empty result, as from a line of only digits or
        /// punctuation, counts as a header line; otherwise the key must start with an entry of
        /// ExamHeaderPrefixes.
        /// </summary>
        private static bool IsExamHeaderLine(string text)
        {
            var key = Regex.Replace(LegacyShims.ConvertAsc(text).ToLower(), "[^a-z0-9]", "").TrimStart('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
            return key.Length == 0 || ExamHeaderPrefixes.Any(key.StartsWith);
        }

        /// <summary>
        /// A line with any digit is never an end line; otherwise its folded letters must be exactly
        /// "het", so "--- HET ---" qualifies and "HET TRANG" does not.
        /// </summary>
        private static bool IsEndOfTestLine(string text)
        {
            return !text.Any(char.IsDigit) && Regex.Replace(LegacyShims.ConvertAsc(text).ToLower(), "[^a-z]", "") == "het";
        }

        /// <summary>
        /// Essay part: after StripFixedPartMark, the text contains one of the listed phrases or
        /// starts with "&lt;g4" or "&lt;#g4".
        /// </summary>
        private bool IsPartTuLuan(string asc)
        {
            string text = StripFixedPartMark(asc);
            if (text.Contains("cautuluan") || text.Contains("cauhoituluan") || text.Contains("phantuluan") || text.StartsWith("<g4"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Choice part: a listed phrase, or any text starting with "&lt;g", which includes "&lt;g1"
        /// and "&lt;g2". No StripFixedPartMark is applied here, so "&lt;#g" text fails the prefix
        /// test. The "markthelettera,b,c" phrase keeps its commas because the folding in this file
        /// does not remove them.
        /// </summary>
        private bool IsPartCauHoiLuaChon(string asc)
        {
            if (asc.ToLower().Contains("chondapandung") || asc.ToLower().Contains("cauhoimotluachon") || asc.ToLower().Contains("cauhoiluachon") || asc.ToLower().Contains("luachondapan")
                || asc.ToLower().Contains("cauhoinhieuluachon") || asc.ToLower().Contains("cauhoichonmot") || asc.ToLower().Contains("chonphuongandung") || asc.ToLower().Contains("choosethebestanswer")
                || asc.ToLower().Contains("markthelettera,b,c") || asc.ToLower().StartsWith("<g"))
            {
                return true;
            }
            return false;
        }
    }
}
