using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using ZalbeTra.Words;
using ZalbeTra.Words.Tables;

namespace MeldeNix.Core.DocumentEngine.Legacy;

public partial class ConvertHelper
{
    /// <summary>
    /// Builds a six-column question table (index, code, content, key, type, level) from an exam
    /// document. qsTitle is the question prefix, asTitle picks upper-case (0) or lower-case option
    /// letters, asSign is the character after the option letter.
    /// </summary>
    private Document ConvertDeThiNormal(Document src, string qsTitle, int asTitle, string asSign, string lang)
    {
        string str1 = qsTitle.TrimEnd();
        string str2 = "[ |\u00A0|\\s|\t]";
        string str3 = str1.Length > 0 ? "(?:#" + str2 + "*)?" : "";
        // A trailing space on qsTitle makes whitespace between prefix and number mandatory ("+");
        // without one it is optional ("?"). When qsTitle is non-empty, an optional "#" and spaces
        // may come before it.
        string pattern1 = str3 + Regex.Escape(str1) + str2 + (str1.Length != qsTitle.Length ? "+" : "?") + "[0-9]+";
        string pattern2 = pattern1 + "[" + Regex.Escape(":") + "|" + Regex.Escape(".") + "]";
        Regex regex1 = new Regex("^" + pattern1);
        Regex TitlePattern = new Regex("^" + pattern2);
        Regex AltTitlePattern = new Regex("^" + Regex.Escape("<") + "[0-9]+" + Regex.Escape(">") + pattern2);
        // Matches a question heading followed by a bracketed score before the ":" or ".", e.g.
        // "Question 3 (0.5):".
        Regex regex3 = new Regex("^" + pattern1 + str2 + "?\\(.*[0-9][,|\\.]?[0-9]?.*\\)[" + Regex.Escape(":") + "|" + Regex.Escape(".") + "]");
        int iIndex = 1;
        // "&l" marks a line break and "&p" a paragraph break. Turning line breaks before question
        // titles and part tags into paragraph breaks puts each on its own paragraph, which the
        // line-by-line scan below needs.
        src.Range.Replace("&l" + str1, "&p" + str1);
        if (str1.Length > 0)
            src.Range.Replace("&l#" + str1, "&p#" + str1);
        src.Range.Replace("&l<g", "&p<g");
        src.Range.Replace("&l\t<g", "&p<g");
        src.Range.Replace("&l <g", "&p<g");
        // Runs between the "<g" and "<ud" rewrites, so PR tags are split onto their own lines
        // before the "<ud" breaks are changed.
        SplitPrTagLines(src, false);
        src.Range.Replace("&l<ud", "&p<ud");
        src.Range.Replace("&l\t<ud", "&p<ud");
        src.Range.Replace("&l <ud", "&p<ud");
        Document doc = new Document();
        // convert word table to text
        NodeCollection childNodes = ((CompositeNode) src).GetChildNodes(NodeType.Body, true);
        logs.Add("Convert answer table to text");
        for (int j = 0; j < childNodes.Count; j++)
        {
            List<Node> list1 = ((CompositeNode) childNodes[j]).GetChildNodes(NodeType.Table, true).ToList();
            for (int i = 0; i < list1.Count; i++)
            {
                int num = 0;
                // Option letters are walked in order from 'A' or 'a'. ch1 only moves forward when
                // the next expected letter is found, so options out of order are not counted.
                char ch1 = asTitle == 0 ? 'A' : (char)97;
                Table table = list1[i] as Table;
                for (int index1 = 0; index1 < table.Rows.Count; ++index1)
                {
                    foreach (Cell cell in table.Rows[index1].Cells)
                    {
                        string s = cell.Range.Text.Trim();
                        if (!string.IsNullOrEmpty(s))
                        {
                            // A cell may hold one option at its start and up to three more after a
                            // tab or three spaces. That makes at most four increments per cell,
                            // e.g. "A. x\tB. y\tC. z\tD. w" counts 4.
                            if (s.StartsWith(ch1 + asSign))
                            {
                                ++ch1;
                                ++num;
                            }
                            if (s.Contains("\t" + ch1 + asSign) || s.Contains("\t " + ch1 + asSign) || s.Contains("\t  " + ch1 + asSign) || s.Contains("   " + ch1 + asSign))
                            {
                                ++ch1;
                                ++num;
                            }
                            if (s.Contains("\t" + ch1 + asSign) || s.Contains("\t " + ch1 + asSign) || s.Contains("\t  " + ch1 + asSign) || s.Contains("   " + ch1 + asSign))
                            {
                                ++ch1;
                                ++num;
                            }
                            if (!s.Contains("\t" + ch1 + asSign) && !s.Contains("\t " + ch1 + asSign) && !s.Contains("\t  " + ch1 + asSign) && !s.Contains("   " + ch1 + asSign))
                                continue;
                            ++ch1;
                            ++num;
                        }
                    }
                }
                // Only tables with more than three options are unwrapped; smaller tables stay as
                // tables. Cell contents are moved in front of the table in row, then cell order,
                // so option order is kept before the table is dropped.
                if (num > 3)
                {
                    for (int index2 = 0; index2 < table.Rows.Count; ++index2)
                    {
                        foreach (Cell cell in table.Rows[index2].Cells)
                        {
                            foreach (Node node in ((CompositeNode) cell).GetChildNodes(NodeType.Any, false).ToArray())
                            {
                                node.Remove();
                                table.ParentNode.InsertBefore(node, table);
                            }
                        }
                    }
                    table.Remove();
                }
            }
        }

        Table question = new Table(doc);
        ((CompositeNode) doc.FirstSection.Body).AppendChild(question);
        Row row1 = new Row(doc);
        question.Rows.Add(row1);
        AddCells(row1, 6, false, true);
        question.PreferredWidth = PreferredWidth.FromPercent(100.0);
        ((CompositeNode) row1.Cells[0]).FirstParagraph.Runs[0].Text = LegacyShims.Tr("index_col_label", lang);
        ((CompositeNode) row1.Cells[1]).FirstParagraph.Runs[0].Text = LegacyShims.Tr("code_col_label", lang);
        ((CompositeNode) row1.Cells[2]).FirstParagraph.Runs[0].Text = LegacyShims.Tr("content_col_label", lang);
        ((CompositeNode) row1.Cells[3]).FirstParagraph.Runs[0].Text = LegacyShims.Tr("key_col_label", lang);
        ((CompositeNode) row1.Cells[4]).FirstParagraph.Runs[0].Text = LegacyShims.Tr("type_col_label", lang);
        ((CompositeNode) row1.Cells[5]).FirstParagraph.Runs[0].Text = LegacyShims.Tr("level_col_label", lang);
        SetQuestionTableWidths(row1);
        doc.FirstSection.PageSetup.Orientation = Orientation.Landscape;
        doc.FirstSection.PageSetup.TopMargin = 36.0;
        doc.FirstSection.PageSetup.LeftMargin = 36.0;
        doc.FirstSection.PageSetup.RightMargin = 36.0;
        doc.FirstSection.PageSetup.BottomMargin = 36.0;
        question.SetBorders(LineStyle.Single, 0.5, Color.Black);
        question.SetDefaultCellMargins(108);
        // Header borders are also set per cell so the header row is outlined even where
        // table-level borders do not apply.
        CenterNarrowColumns(row1);
        for (int index = 0; index < 6; ++index)
        {
            row1.Cells[index].CellFormat.Borders.LineStyle = LineStyle.Single;
            row1.Cells[index].CellFormat.Borders.LineWidth = 0.5;
        }
        int num1 = 1;
        int by = 0;
        // Roman numerals up to vi are recognized as part headings, matched in upper case below.
        string[] strArray = { "i", "ii", "iii", "iv", "v", "vi" };
        bool flag1 = false;
        foreach (Section section in src.Sections)
        {
            // flag1 means the document uses explicit part tags ("<g", PR open or "<ud"). When it
            // is set, untagged heading guesses are suppressed further down.
            flag1 = TestHelper.FindRange(section.Body, new Regex("^" + Regex.Escape("<g"))) != null;
            if (flag1)
                break;
        }

        if (!flag1)
            flag1 = TestHelper.FindRange(src, RegPrOpenTag) != null;
        if (!flag1)
            flag1 = TestHelper.FindRange(src, new Regex("^" + Regex.Escape("<ud"))) != null;
        // Option-line patterns: upper-case letters need ".", lower-case letters take "." or ")".
        // An optional leading "#" and space are allowed.
        List<Regex> regexList = new List<Regex>
        {
            new Regex("^\\s?[#]?A[ ]?\\."),
            new Regex("^\\s?[#]?B[ ]?\\."),
            new Regex("^\\s?[#]?C[ ]?\\."),
            new Regex("^\\s?[#]?D[ ]?\\."),
            new Regex("^\\s?[#]?E[ ]?\\."),
            new Regex("^\\s?[#]?F[ ]?\\."),
            new Regex("^\\s?[#]?G[ ]?\\."),
            new Regex("^\\s?[#]?a[ ]?[\\.|)]"),
            new Regex("^\\s?[#]?b[ ]?[\\.|)]"),
            new Regex("^\\s?[#]?c[ ]?[\\.|)]"),
            new Regex("^\\s?[#]?d[ ]?[\\.|)]"),
            new Regex("^\\s?[#]?e[ ]?[\\.|)]"),
            new Regex("^\\s?[#]?f[ ]?[\\.|)]"),
            new Regex("^\\s?[#]?g[ ]?[\\.|)]")
        };
        // Matches any text holding a whole number in brackets, e.g. "(20)". A long untagged part
        // intro with such a number is treated as a reading passage.
        Regex regex4 = new Regex(".*\\((0|[1-9][0-9]*)\\).*");
        bool flag2 = true;
        bool flag3 = false;
        bool flag4 = false;
        List<Node> nodeList1 = new List<Node>();
        foreach (Section section in src.Sections)
        {
            // Nested section nodes are flattened one level, so the scan works on a single ordered
            // node list.
            foreach (Node node in ((CompositeNode) section.Body).GetChildNodes(NodeType.Any, false))
            {
                if (node.NodeType == NodeType.Section)
                    nodeList1.AddRange(((CompositeNode) node).GetChildNodes(NodeType.Any, false));
                else
                    nodeList1.Add(node);
            }
        }
        // Slide exam part title before first PR
        int firstPrIndex = nodeList1.FindIndex(n => n is Paragraph p && p.GetText().TrimStart().TrimStart('\u0015').ToLower().StartsWith("<gr ") || n is Paragraph p2 && p2.GetText().TrimStart().TrimStart('\u0015').ToLower().StartsWith("<pr>") || n is Paragraph p3 && p3.GetText().TrimStart().TrimStart('\u0015').ToLower().StartsWith("<ps>"));
        int firstPrTitleCount = 0;
        if (firstPrIndex > 0 && !flag1)
        {
            // With no explicit tags, a numbered part title found before the first passage is kept
            // at the front together with the lines before it, minus exam header lines.
            // firstPrIndex is moved by the number of lines dropped.
            int titleIndex = nodeList1.FindIndex(0, firstPrIndex, n => IsNumberedPartTitle(NormalizeSpacing(n)));
            if (titleIndex > 0)
            {
                List<Node> titleBlock = nodeList1.Take(titleIndex)
                    .Where(n => !IsExamHeaderLine(NormalizeSpacing(n)))
                    .ToList();
                nodeList1.RemoveRange(0, titleIndex);
                nodeList1.InsertRange(0, titleBlock);
                firstPrIndex += titleBlock.Count - titleIndex;
                firstPrTitleCount = titleBlock.Count;
            }
        }
        // After the first passage, each end-of-test line starts a deletion that runs up to the
        // next end-of-test line, or to the end of the list. Everything in that span is left out of
        // the output.
        for (int index = Math.Max(firstPrIndex, 0) + 1; firstPrIndex >= 0 && index < nodeList1.Count; ++index)
        {
            if (IsEndOfTestLine(NormalizeSpacing(nodeList1[index])))
            {
                int i = nodeList1.FindIndex(index + 1, n => IsEndOfTestLine(n.GetText().TrimStart().TrimStart('\u0015')));
                nodeList1.RemoveRange(index, (i < 0 ? nodeList1.Count : i) - index);
            }
        }

        logs.Add("Add question nodes");
        // Each entry is {node index, kind}. Kind 0 is a question, 101 closes a passage, 99 is
        // "<ud", and other values are part types (1 to 4, PartPr, PartMixedPr).
        List<int[]> intArrayList = new List<int[]>();
        int last_part_type = 1;
        for (int index3 = 0; index3 < nodeList1.Count; ++index3)
        {
            string lower1 = nodeList1[index3].GetText().TrimStart().TrimStart('\u0015');
            if (lower1.Length != 0)
            {
                // The line just after the moved title block starts normal question scanning again.
                if (firstPrTitleCount > 0 && index3 == firstPrTitleCount)
                    flag4 = false;
                while (lower1.IndexOf("\t") > 0)
                    lower1 = lower1.Replace("\t", " ");
                int num2 = 0;
                // Double spaces are squeezed to single, with at most 51 passes.
                while (lower1.IndexOf("  ") > 0)
                {
                    ++num2;
                    lower1 = lower1.Replace("  ", " ");
                    if (num2 > 50)
                        break;
                }
                if (lower1.Trim() == "[<br>]")
                {
                    nodeList1.RemoveAt(index3);
                    --index3;
                }
                else
                {
                    // lower2 is an accent-free, lower-case form with spaces, hyphens, dashes and
                    // slashes removed, used for part-type keyword checks.
                    string lower2 = LegacyShims.ConvertAsc(lower1).Replace(" ", "").Replace("-", "").Replace("–", "").Replace("/", "").ToLower();
                    if (Regex.IsMatch(lower1.Trim(), @"^</#?g[^>]*>$", RegexOptions.IgnoreCase))
                    {
                        nodeList1.RemoveAt(index3);
                        --index3;
                    }
                    else if (IsPrCloseTag(lower1))
                    {
                        // A passage close is recorded before the tag is stripped. If text is left
                        // after the tag, the same node is scanned again.
                        intArrayList.Add(new[] { index3, 101 });
                        if (StripCloseTagKeepRest(nodeList1[index3], lower1))
                            --index3;
                    }
                    else if (lower1.StartsWith("<#g") || lower1.StartsWith("<g") || lower1.StartsWith("<g0") || lower1.StartsWith("<g2") || lower1.StartsWith("<g1") || lower1.StartsWith("<g3") || lower1.StartsWith("<gr>") || IsPrOpenTag(lower1) || lower1.StartsWith("<ud>"))
                    {
                        flag3 = false;
                        flag1 = true;
                        flag4 = true;
                        var num3 = lower1.IndexOf(">");
                        if (num3 > 0)
                        {
                            // The tag body is split on '#': "g3#2" gives type 2 and "g3#3" gives
                            // type 3, "g2" gives 2, "g1" gives 3.
                            string[] strArray1 = lower1.Substring(1, num3 - 1).Split('#');
                            int part_type = 1;
                            string tagName = strArray1.FirstOrDefault(x => x.Length > 0)?.ToLower();
                            if (strArray1.Length == 2)
                            {
                                if (tagName == "g3" && strArray1[1].Trim() == "2")
                                    part_type = 2;
                                else if (tagName == "g3" && strArray1[1].Trim() == "3")
                                    part_type = 3;
                            }
                            else if (tagName == "g2")
                                part_type = 2;
                            else if (tagName == "g1")
                                part_type = 3;
                            else if (strArray1.Length == 1 && strArray1[0] == "pr")
                                part_type = PartPr;
                            else if (strArray1.Length == 1 && (strArray1[0] == "mpr" || strArray1[0] == "dvt"))
                                part_type = PartMixedPr;
                            else if (strArray1.Length == 1 && strArray1[0] == "ud")
                                part_type = 99;
                            intArrayList.Add(new[] { index3, part_type });

                            // A generic part (type 1) is refined by reading ahead until a type
                            // keyword or the first question title. A title steps index3 back so
                            // that line is handled as a question. A PR open tag met while reading
                            // ahead is recorded as its own entry.
                            if (part_type == 1)
                            {
                                while (true)
                                {
                                    if (IsPartDungSai(lower2))
                                    {
                                        intArrayList[intArrayList.Count - 1][1] = 2;
                                        break;
                                    }
                                    if (IsPartTuLuan(lower2))
                                    {
                                        intArrayList[intArrayList.Count - 1][1] = 4;
                                        break;
                                    }
                                    if (IsPartTraLoiNgan(lower2))
                                    {
                                        intArrayList[intArrayList.Count - 1][1] = 3;
                                        break;
                                    }
                                    if (TitlePattern.IsMatch(lower1) || regex1.IsMatch(lower1) || regex3.IsMatch(lower1) || AltTitlePattern.IsMatch(lower1))
                                    {
                                        --index3;
                                        break;
                                    }
                                    if (index3 >= nodeList1.Count - 1)
                                        break;
                                    ++index3;
                                    lower1 = nodeList1[index3].GetText().Trim();
                                    if (IsPrOpenTag(lower1))
                                        intArrayList.Add(new[] { index3, IsMixedPrOpenTag(lower1) ? PartMixedPr : PartPr });
                                    lower2 = LegacyShims.ConvertAsc(lower1.ToLower()).Replace(" ", "").Replace("-", "").Replace("–", "").Replace("/", "");
                                }
                            }
                        }
                    }
                    else
                    {
                        Match match1 = TitlePattern.Match(lower1);
                        var match2 = AltTitlePattern.Match(lower1);
                        Match match3 = regex1.Match(lower1);
                        // A question line matched only by regex1 (no ":" or "." after the number)
                        // is accepted just when its number is one more than the highest seen so
                        // far. This keeps in-text references such as "Question 5" from starting a
                        // new question.
                        if (match2.Success || match1.Success || match3.Success && (int) TestHelper.GetScoreFromText(match3.Value) == by + 1)
                        {
                            if (match3.Success)
                                by = Math.Max((int) TestHelper.GetScoreFromText(match3.Value), by);
                            intArrayList.Add(new[] { index3, 0 });
                            flag2 = false;
                            flag4 = false;
                            flag3 = true;
                        }
                        else if (!flag4)
                        {
                            bool flag5 = false;
                            // Inside a question, option lines and true/false key lines stay with
                            // that question and mark that a part heading may follow.
                            if (flag3)
                            {
                                foreach (Regex regex5 in regexList)
                                {
                                    if (regex5.IsMatch(lower1))
                                    {
                                        flag5 = true;
                                        flag2 = true;
                                        break;
                                    }
                                }
                                if (!flag5 && TrueFalseKeyLine.IsMatch(lower1))
                                {
                                    flag5 = true;
                                    flag2 = true;
                                }
                            }

                            if (!flag5)
                            {
                                bool flag6 = false;
                                string empty = "";
                                // For "Phần X" or "Part X", the word after the keyword is taken up
                                // to a space, ':' or '.'. A number or roman numeral there makes
                                // the line a part heading.
                                if (lower1.ToLower().StartsWith("phần ") || lower1.ToLower().StartsWith("part "))
                                {
                                    int index4 = 4;
                                    if (index4 < lower1.Length && lower1[index4] == ' ')
                                        ++index4;
                                    int index5;
                                    for (index5 = index4; index5 < lower1.Length && lower1[index5] != ' ' && lower1[index5] != ':' && lower1[index5] != '.'; ++index5)
                                    {
                                    }

                                    empty = lower1.Substring(index4, index5 - index4).ToLower();
                                }
                                else if (flag2)
                                {
                                    foreach (string roman in strArray)
                                    {
                                        if (lower1.StartsWith(roman.ToUpper() + ":") || lower1.StartsWith(roman.ToUpper() + ".") || lower1.StartsWith(roman.ToUpper() + "/") || lower1.StartsWith(roman.ToUpper() + " :") || lower1.StartsWith(roman.ToUpper() + " .") || lower1.StartsWith(roman.ToUpper() + " /"))
                                        {
                                            flag6 = true;
                                            break;
                                        }
                                    }
                                }

                                // Solution and answer lines ("loigiai", "baigiai", "dapan",
                                // "dapso") are never part headings, and they end the current
                                // question context.
                                if (!lower2.Trim().StartsWith("loigiai") && !lower2.Trim().StartsWith("baigiai") && !lower2.Trim().StartsWith("dapan") && !lower2.Trim().StartsWith("dapso"))
                                {
                                    // An untagged line right after options becomes a part heading
                                    // only when the document has no tags and the last part was not
                                    // short-answer (3) or essay (4). Any part-type keyword also
                                    // qualifies.
                                    if (flag2 && !flag1 && last_part_type != 3 && last_part_type != 4 || IsPartDungSai(lower2) || IsPartTuLuan(lower2) || IsPartTraLoiNgan(lower2) || IsPartCauHoiLuaChon(lower2) || int.TryParse(empty, out _) || ((IEnumerable<string>) strArray).Contains(empty))
                                        flag6 = true;
                                }
                                else
                                    flag3 = false;
                                if (flag6)
                                {
                                    flag3 = false;
                                    flag4 = true;
                                    intArrayList.Add(new[] { index3, 1 });
                                    string str4 = "";
                                    int i = index3;
                                    while (true)
                                    {
                                        // Keeps the part scan from crossing into the moved title
                                        // block at its boundary.
                                        if (firstPrTitleCount > 0 && i < firstPrTitleCount && index3 == firstPrTitleCount)
                                        {
                                            --index3;
                                            break;
                                        }
                                        if (IsPartDungSai(lower2))
                                        {
                                            intArrayList[intArrayList.Count - 1][1] = 2;
                                            break;
                                        }
                                        if (IsPartTuLuan(lower2))
                                        {
                                            intArrayList[intArrayList.Count - 1][1] = 4;
                                            break;
                                        }
                                        if (IsPartTraLoiNgan(lower2))
                                        {
                                            intArrayList[intArrayList.Count - 1][1] = 3;
                                            break;
                                        }
                                        if (IsPrOpenTag(lower1) || IsPrCloseTag(lower1))
                                        {
                                            --index3;
                                            break;
                                        }
                                        if (regex1.IsMatch(lower1))
                                        {
                                            // An untagged part whose text runs over 50 characters
                                            // and holds a bracketed number is turned into a
                                            // passage (PartPr) when the first question is reached.
                                            if (str4.Length > 50 && intArrayList[intArrayList.Count - 1][1] == 1 && regex4.IsMatch(str4))
                                                intArrayList[intArrayList.Count - 1][1] = PartPr;
                                            --index3;
                                            break;
                                        }
                                        str4 += lower1;
                                        if (index3 >= nodeList1.Count - 1)
                                            break;
                                        ++index3;
                                        lower1 = nodeList1[index3].GetText().Trim();
                                        // A later heading line can name the part type too. A
                                        // question or pr tag line keeps the old text, so it is left
                                        // to the checks above.
                                        if (!regex1.IsMatch(lower1) && !IsPrOpenTag(lower1) && !IsPrCloseTag(lower1))
                                            lower2 = LegacyShims.ConvertAsc(lower1).Replace(" ", "").Replace("-", "").Replace("–", "").Replace("/", "").ToLower();
                                    }

                                    last_part_type = intArrayList[intArrayList.Count - 1][1];
                                }
                                else
                                    flag2 = false;
                            }
                            else
                                flag4 = false;
                        }
                    }
                }
            }
        }
        logs.Add("Add question rows");
        int last_level = 1;
        bool flag7 = false;
        for (int j = 0; j < intArrayList.Count; j++)
        {
            int i1 = intArrayList[j][0];
            int n1 = intArrayList[j][1];
            // Each entry owns the nodes up to the next entry's start, or to the end of the list
            // for the last one. For example, entries at 3 and 7 give the first entry 4 nodes.
            int n2 = (j == intArrayList.Count - 1 ? nodeList1.Count : intArrayList[j + 1][0]) - i1;
            if (n1 == 101)
            {
                logs.Add("Close PR package");
                AppendLeftover(question, row1, doc, nodeList1.GetRange(i1, n2));
                // Passage rows are closed with an end row exactly once, either at an explicit
                // close, at the next part, or at the end of the document.
                if (flag7)
                    AddPassageEndRow(question);
                flag7 = false;
            }
            else if (n1 == 0)
            {
                logs.Add("Add qs:" + iIndex);
                row1 = AddQuestionRow(last_level, asTitle, asSign, question, nodeList1.GetRange(i1, n2), TitlePattern, regex1, regex3, AltTitlePattern, ref iIndex, ref num1);
                logs.Add("End:" + iIndex);
            }
            else
            {
                logs.Add("Add Part");
                if (flag7)
                    AddPassageEndRow(question);
                flag7 = false;
                row1 = new Row(doc);
                question.Rows.Add(row1);
                AddCells(row1, 6, false, true);
                ((CompositeNode) row1.Cells[2]).GetChildNodes(NodeType.Any, false).Clear();
                bool flag8 = true;
                foreach (Node nodeList2 in nodeList1.GetRange(i1, n2))
                {
                    // Leading empty paragraphs are skipped unless they hold visible content such
                    // as images. After the first content, everything is copied.
                    if (nodeList2.GetText().Trim().Length != 0 || !flag8 || HasVisibleNode(nodeList2))
                    {
                        Node node = doc.ImportNode(nodeList2, true, ImportFormatMode.KeepSourceFormatting);
                        ((CompositeNode) row1.Cells[2]).GetChildNodes(NodeType.Any, false).Add(node);
                        if (flag8 && node.NodeType == NodeType.Paragraph)
                        {
                            Paragraph paragraph = (Paragraph) node;
                            string str = "<g";
                            if (IsPrPart(n1))
                                str = PrTagPrefix(n1, paragraph);
                            else if (n1 == 99)
                                str = "<ud";
                            // Only the opening tag in the first content paragraph is stripped, up
                            // to ">". If ">" is in a later run, removal goes on across runs. A
                            // paragraph left empty is removed.
                            Run run = FindRun(paragraph, str, null, true, false, true);
                            if (run == null)
                                run = FindRun(paragraph, "<#", null, true, false, true);
                            if (null != run)
                            {
                                int num4 = run.Text.IndexOf(">");
                                if (num4 > 0)
                                {
                                    run.Text = run.Text.Substring(num4 + 1);
                                    if (string.IsNullOrWhiteSpace(run.Text))
                                        run.Remove();
                                }
                                else
                                    RemoveFirstTextTo(paragraph, ">", true);
                                if (((CompositeNode) paragraph).GetChildNodes(NodeType.Any, false).Count == 0)
                                    ((Node) paragraph).Remove();
                                flag8 = false;
                            }
                        }
                    }
                }
                ((CompositeNode) row1.Cells[4]).FirstParagraph.Runs.Add(new Run(doc, n1 == PartMixedPr ? "MPR" : n1 == PartPr ? "PR" : IsFixedPartHeading(nodeList1[i1]) ? "FGR" : "GR"));
                CenterNarrowColumns(row1);
                // Passages leave last_level unchanged, so questions inside a passage take the
                // level of the surrounding part.
                if (IsPrPart(n1))
                {
                    flag7 = true;
                }
                else
                    last_level = n1;
                logs.Add("End part");
            }
        }

        if (flag7)
            AddPassageEndRow(question);
        // Page setup and width are applied again at the end, after all rows have been added.
        doc.FirstSection.PageSetup.Orientation = Orientation.Landscape;
        doc.FirstSection.PageSetup.TopMargin = 36.0;
        doc.FirstSection.PageSetup.LeftMargin = 36.0;
        doc.FirstSection.PageSetup.RightMargin = 36.0;
        doc.FirstSection.PageSetup.BottomMargin = 36.0;
        question.PreferredWidth = PreferredWidth.FromPercent(100.0);
        return doc;
    }
}
