/*
 * Converts an exam document into a new landscape document holding one six-column table, with a
 * header row followed by one row per question or part. The source is changed in place first:
 * marker text is rewritten, and word tables that look like grids of answer options are unwrapped
 * into plain paragraphs. The body nodes are then flattened into one list, a numbered part title
 * ahead of the first PR-style tag is moved up, and end-of-test blocks after that tag are cut out.
 * A single scan of that list records entries of start index and kind in `ranges`. A second pass
 * then turns each entry into table rows, where questions go through AddQuestionRow and parts are
 * imported into the content column with their opening tag stripped.
 */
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
    /// `qsTitle` is the question title prefix used to build every title regex. `asTitle` picks
    /// upper-case (0) or lower-case option letters, `asSign` is the text that follows an option
    /// letter, and `lang` selects the header labels. Only the returned document is new. `src` is
    /// edited in place.
    /// </summary>
    private Document ConvertDeThiNormal(Document src, string qsTitle, int asTitle, string asSign, string lang)
    {
        string titlePrefix = qsTitle.TrimEnd();
        // Inside the brackets every character is literal, so this class matches a space, a
        // no-break space, a tab, any whitespace, and also the '|' character.
        string spaceClass = "[ |\u00A0|\\s|\t]";
        // An optional '#' followed by spacing is allowed before the title, but only when there is
        // a prefix to attach it to.
        string hashPrefix = titlePrefix.Length > 0 ? "(?:#" + spaceClass + "*)?" : "";
        string numberedTitle = hashPrefix + Regex.Escape(titlePrefix) + spaceClass + (titlePrefix.Length != qsTitle.Length ? "+" : "?") + "[0-9]+";
        // The title followed by ':' or '.', for example "Question 3:" or "Q3.".
        string numberedTitleSep = numberedTitle + "[" + Regex.Escape(":") + "|" + Regex.Escape(".") + "]";
        Regex bareTitlePattern = new Regex("^" + numberedTitle);
        Regex titlePattern = new Regex("^" + numberedTitleSep);
        // A title preceded by a number in angle brackets, for example "<2>Question 5:".
        Regex jumpTitlePattern = new Regex("^" + Regex.Escape("<") + "[0-9]+" + Regex.Escape(">") + numberedTitleSep);
        // A title followed by parentheses containing a digit and then ':' or '.', for example
        // "Question 3 (0.5):".
        Regex scoredTitlePattern = new Regex("^" + numberedTitle + spaceClass + "?\\(.*[0-9][,|\\.]?[0-9]?.*\\)[" + Regex.Escape(":") + "|" + Regex.Escape(".") + "]");
        int questionNumber = 1;
        // Each "&l" sequence directly before a title prefix (or "#" plus prefix), a "<g" tag or a
        // "<ud" tag is rewritten to "&p". For the tags, a single tab or space in between is also
        // accepted. The '#' form is only rewritten when a prefix exists.
        src.Range.Replace("&l" + titlePrefix, "&p" + titlePrefix);
        if (titlePrefix.Length > 0)
            src.Range.Replace("&l#" + titlePrefix, "&p#" + titlePrefix);
        src.Range.Replace("&l<g", "&p<g");
        src.Range.Replace("&l\t<g", "&p<g");
        src.Range.Replace("&l <g", "&p<g");
        SplitPrTagLines(src, false);
        src.Range.Replace("&l<ud", "&p<ud");
        src.Range.Replace("&l\t<ud", "&p<ud");
        src.Range.Replace("&l <ud", "&p<ud");
        Document doc = new Document();
        // convert word table to text
        NodeCollection bodies = src.GetChildNodes(NodeType.Body, true);
        logs.Add("Convert answer table to text");
        // Each body's tables are copied into a list before the loop, because qualifying tables are
        // removed from the tree while it runs.
        for (int j = 0; j < bodies.Count; j++)
        {
            List<Node> tables = ((CompositeNode) bodies[j]).GetChildNodes(NodeType.Table, true).ToList();
            for (int i = 0; i < tables.Count; i++)
            {
                // Counts option labels found in order across every cell of this table.
                int optionCount = 0;
                // Option letters are walked in order from 'A' or 'a'. expectedLabel only moves forward when
                // the next expected letter is found, so options out of order are not counted.
                char expectedLabel = asTitle == 0 ? 'A' : 'a';
                Table table = tables[i] as Table;
                for (int index1 = 0; index1 < table.Rows.Count; ++index1)
                {
                    foreach (Cell cell in table.Rows[index1].Cells)
                    {
                        // Cell text is trimmed, so a label at the start of the cell can be tested
                        // with StartsWith.
                        string s = cell.Range.Text.Trim();
                        if (!string.IsNullOrEmpty(s))
                        {
                            // A cell whose text starts with the expected label and sign, such as
                            // "A." with asSign ".", counts one option.
                            if (s.StartsWith(expectedLabel + asSign))
                            {
                                ++expectedLabel;
                                ++optionCount;
                            }
                            // Up to three more labels in the same cell count when preceded by a
                            // tab, a tab and one or two spaces, or three spaces. For "A. 1\tB.
                            // 2\tC. 3\tD. 4", the labels A, B, C and D are all counted and
                            // expectedLabel ends at 'E'.
                            if (s.Contains("\t" + expectedLabel + asSign) || s.Contains("\t " + expectedLabel + asSign) || s.Contains("\t  " + expectedLabel + asSign) || s.Contains("   " + expectedLabel + asSign))
                            {
                                ++expectedLabel;
                                ++optionCount;
                            }
                            if (s.Contains("\t" + expectedLabel + asSign) || s.Contains("\t " + expectedLabel + asSign) || s.Contains("\t  " + expectedLabel + asSign) || s.Contains("   " + expectedLabel + asSign))
                            {
                                ++expectedLabel;
                                ++optionCount;
                            }
                            // If the next label is not present, the cell adds nothing more.
                            // Otherwise the fourth possible in-cell label is counted below.
                            if (!s.Contains("\t" + expectedLabel + asSign) && !s.Contains("\t " + expectedLabel + asSign) && !s.Contains("\t  " + expectedLabel + asSign) && !s.Contains("   " + expectedLabel + asSign))
                                continue;
                            ++expectedLabel;
                            ++optionCount;
                        }
                    }
                }
                // At least four options in order (A to D) mark the table as an option grid. All
                // child nodes of each cell are moved before the table, row by row and cell by
                // cell, and then the table is removed. Tables with three or fewer options stay as
                // they are.
                if (optionCount > 3)
                {
                    for (int index2 = 0; index2 < table.Rows.Count; ++index2)
                    {
                        foreach (Cell cell in table.Rows[index2].Cells)
                        {
                            // ToArray takes a snapshot, because each node is detached from the
                            // cell inside the loop.
                            foreach (Node node in cell.GetChildNodes(NodeType.Any, false).ToArray())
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

        // Holds the result. The columns are index, code, content, key, type and level. Content (2)
        // and type (4) are filled for parts further down.
        Table question = new Table(doc);
        doc.FirstSection.Body.AppendChild(question);
        Row row1 = new Row(doc);
        question.Rows.Add(row1);
        AddCells(row1, 6, false, true);
        question.PreferredWidth = PreferredWidth.FromPercent(100.0);
        // Header labels come from LegacyShims.Tr in the requested language.
        row1.Cells[0].FirstParagraph.Runs[0].Text = LegacyShims.Tr("index_col_label", lang);
        row1.Cells[1].FirstParagraph.Runs[0].Text = LegacyShims.Tr("code_col_label", lang);
        row1.Cells[2].FirstParagraph.Runs[0].Text = LegacyShims.Tr("content_col_label", lang);
        row1.Cells[3].FirstParagraph.Runs[0].Text = LegacyShims.Tr("key_col_label", lang);
        row1.Cells[4].FirstParagraph.Runs[0].Text = LegacyShims.Tr("type_col_label", lang);
        row1.Cells[5].FirstParagraph.Runs[0].Text = LegacyShims.Tr("level_col_label", lang);
        SetQuestionTableWidths(row1);
        // The same page setup and width are applied again just before returning.
        doc.FirstSection.PageSetup.Orientation = Orientation.Landscape;
        doc.FirstSection.PageSetup.TopMargin = 36.0;
        doc.FirstSection.PageSetup.LeftMargin = 36.0;
        doc.FirstSection.PageSetup.RightMargin = 36.0;
        doc.FirstSection.PageSetup.BottomMargin = 36.0;
        question.SetBorders(LineStyle.Single, 0.5, Color.Black);
        question.SetDefaultCellMargins(108);
        CenterNarrowColumns(row1);
        // Gives each header cell a single 0.5 border, as well as the table-wide borders set above.
        for (int index = 0; index < 6; ++index)
        {
            row1.Cells[index].CellFormat.Borders.LineStyle = LineStyle.Single;
            row1.Cells[index].CellFormat.Borders.LineWidth = 0.5;
        }
        // Passed by reference into AddQuestionRow, which can advance it together with
        // questionNumber.
        int subNumber = 1;
        // The highest question number accepted from a bare title match. It guards against in-text
        // references being taken as new questions.
        int maxQuestionNumber = 0;
        // Used both for untagged headings such as "II." or "III /" and for part tokens such as
        // "Part iv".
        string[] romanNumerals = { "i", "ii", "iii", "iv", "v", "vi" };
        bool hasPartTags = false;
        // Stops at the first section that has a paragraph beginning with "<g". The PR open tag and
        // "<ud" checks below are made across the whole document only if none is found.
        foreach (Section section in src.Sections)
        {
            // hasPartTags means the document uses explicit part tags ("<g", PR open or "<ud"). When it
            // is set, untagged heading guesses are suppressed further down.
            hasPartTags = TestHelper.FindParagraph(section.Body, new Regex("^" + Regex.Escape("<g"))) != null;
            if (hasPartTags)
                break;
        }

        if (!hasPartTags)
            hasPartTags = TestHelper.FindParagraph(src, RegPrOpenTag) != null;
        if (!hasPartTags)
            hasPartTags = TestHelper.FindParagraph(src, new Regex("^" + Regex.Escape("<ud"))) != null;
        // Matches option lines from A to G, with optional leading whitespace and '#' and an
        // optional space before the mark. Upper-case letters need '.', while lower-case letters
        // accept '.' or ')' (and, from the class, '|').
        List<Regex> optionLinePatterns = new List<Regex>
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
        // Matches text containing a parenthesised non-negative integer without a leading zero,
        // such as "(1)" or "(12)", but not "(01)".
        Regex numberedMarkPattern = new Regex(".*\\((0|[1-9][0-9]*)\\).*");
        // Allows an untagged line to be guessed as a part heading. It starts true, is cleared
        // after a question title or a non-heading line, and is set again by option lines.
        bool headingMayFollow = true;
        // True after a question title, until a part, a heading or a solution keyword line ends it.
        // Option lines are only recognised while it is set.
        bool inQuestion = false;
        // True while inside a part heading. Lines are then not classified as options or headings
        // until a question title appears.
        bool isInPart = false;
        List<Node> nodes = new List<Node>();
        // Flattens the body children of every section into one list, expanding nested section
        // nodes by one level. All later indexes refer to this list.
        foreach (Section section in src.Sections)
        {
            foreach (Node node in section.Body.GetChildNodes(NodeType.Any, false))
            {
                if (node.NodeType == NodeType.Section)
                    nodes.AddRange(((CompositeNode) node).GetChildNodes(NodeType.Any, false));
                else
                    nodes.Add(node);
            }
        }
        // Slide exam part title before first PR
        int firstPrIndex = nodes.FindIndex(n => n is Paragraph p && p.GetText().TrimStart().TrimStart('\u0015').ToLower().StartsWith("<gr ") || n is Paragraph p2 && p2.GetText().TrimStart().TrimStart('\u0015').ToLower().StartsWith("<pr>") || n is Paragraph p3 && p3.GetText().TrimStart().TrimStart('\u0015').ToLower().StartsWith("<ps>"));
        int firstPrTitleCount = 0;
        if (firstPrIndex > 0 && !hasPartTags)
        {
            // Only the nodes before the first PR-style tag are searched. A title at index 0 is
            // left where it is.
            int titleIndex = nodes.FindIndex(0, firstPrIndex, n => IsNumberedPartTitle(NormalizeSpacing(n)));
            if (titleIndex > 0)
            {
                // The nodes before the title are replaced by the same nodes minus exam header
                // lines, so the title moves up. For example, a title at index 5 with two header
                // lines removed ends up at index 3. firstPrIndex then drops by 2, and
                // firstPrTitleCount becomes 3, which is the title's new index.
                List<Node> titleBlock = nodes.Take(titleIndex)
                    .Where(n => !IsExamHeaderLine(NormalizeSpacing(n)))
                    .ToList();
                nodes.RemoveRange(0, titleIndex);
                nodes.InsertRange(0, titleBlock);
                firstPrIndex += titleBlock.Count - titleIndex;
                firstPrTitleCount = titleBlock.Count;
            }
        }
        // Runs only when a PR-style tag exists. It starts after that tag.
        for (int index = Math.Max(firstPrIndex, 0) + 1; firstPrIndex >= 0 && index < nodes.Count; ++index)
        {
            if (IsEndOfTestLine(NormalizeSpacing(nodes[index])))
            {
                // The block from this end-of-test line up to, but not including, the next one (or
                // up to the end of the list) is removed. The next marker stays, and the scan
                // continues after it.
                int i = nodes.FindIndex(index + 1, n => IsEndOfTestLine(n.GetText().TrimStart().TrimStart('\u0015')));
                nodes.RemoveRange(index, (i < 0 ? nodes.Count : i) - index);
            }
        }

        logs.Add("Add question nodes");
        // Each entry is {start node index, kind}. Kind 0 is a question, 101 is a PR close, and 1
        // is a generic part. Kinds 2, 3 and 4 come from the part keyword checks, 99 from "<ud",
        // and PartPr or PartMixedPr from PR tags. An entry covers the nodes up to the next entry's
        // start.
        List<int[]> ranges = new List<int[]>();
        // The kind of the last untagged heading. After a part of kind 3 or 4, a plain line is no
        // longer guessed as a heading.
        int last_part_type = 1;
        for (int nodeIndex = 0; nodeIndex < nodes.Count; ++nodeIndex)
        {
            string lineText = nodes[nodeIndex].GetText().TrimStart().TrimStart('\u0015');
            if (lineText.Length != 0)
            {
                // At the moved part title, the part state from the block before it is cleared, so
                // that the title can start a heading of its own.
                if (firstPrTitleCount > 0 && nodeIndex == firstPrTitleCount)
                    isInPart = false;
                while (lineText.IndexOf("\t") > 0)
                    lineText = lineText.Replace("\t", " ");
                int passCount = 0;
                // Collapses runs of spaces, with a limit of 51 passes.
                while (lineText.IndexOf("  ") > 0)
                {
                    ++passCount;
                    lineText = lineText.Replace("  ", " ");
                    if (passCount > 50)
                        break;
                }
                if (lineText.Trim() == "[<br>]")
                {
                    // The node is dropped and the index stepped back, so the node that shifts into
                    // this slot is read next.
                    nodes.RemoveAt(nodeIndex);
                    --nodeIndex;
                }
                else
                {
                    // asciiKey is an accent-free, lower-case form with spaces, hyphens, dashes and
                    // slashes removed, used for part-type keyword checks.
                    string asciiKey = LegacyShims.ConvertAsc(lineText).Replace(" ", "").Replace("-", "").Replace("–", "").Replace("/", "").ToLower();
                    // Closing g tags such as "</g>" or "</#g2>" carry no content and are removed
                    // in the same way.
                    if (Regex.IsMatch(lineText.Trim(), @"^</#?g[^>]*>$", RegexOptions.IgnoreCase))
                    {
                        nodes.RemoveAt(nodeIndex);
                        --nodeIndex;
                    }
                    else if (IsPrCloseTag(lineText))
                    {
                        // Opens a kind 101 entry. When StripCloseTagKeepRest returns true, the
                        // index is stepped back and this node is scanned again on the next pass.
                        ranges.Add(new[] { nodeIndex, 101 });
                        if (StripCloseTagKeepRest(nodes[nodeIndex], lineText))
                            --nodeIndex;
                    }
                    else if (lineText.StartsWith("<#g") || lineText.StartsWith("<g") || lineText.StartsWith("<g0") || lineText.StartsWith("<g2") || lineText.StartsWith("<g1") || lineText.StartsWith("<g3") || lineText.StartsWith("<gr>") || IsPrOpenTag(lineText) || lineText.StartsWith("<ud>"))
                    {
                        inQuestion = false;
                        hasPartTags = true;
                        isInPart = true;
                        // If there is no '>' after the first character, the flags are still set
                        // but no entry is added.
                        var gtPos = lineText.IndexOf(">");
                        if (gtPos > 0)
                        {
                            // The text between '<' and '>' is split on '#'. "<g3#2>" gives kind 2,
                            // "<g3#3>" gives 3, "<g2>" gives 2 and "<g1>" gives 3. "<pr>" gives
                            // PartPr, "<mpr>" or "<dvt>" give PartMixedPr, and "<ud>" gives 99.
                            // Anything else stays 1, including "<#g2>", which splits into two
                            // parts whose name is not g3.
                            string[] tagParts = lineText.Substring(1, gtPos - 1).Split('#');
                            int part_type = 1;
                            string tagName = tagParts.FirstOrDefault(x => x.Length > 0)?.ToLower();
                            if (tagParts.Length == 2)
                            {
                                if (tagName == "g3" && tagParts[1].Trim() == "2")
                                    part_type = 2;
                                else if (tagName == "g3" && tagParts[1].Trim() == "3")
                                    part_type = 3;
                            }
                            else if (tagName == "g2")
                                part_type = 2;
                            else if (tagName == "g1")
                                part_type = 3;
                            else if (tagParts.Length == 1 && tagParts[0] == "pr")
                                part_type = PartPr;
                            else if (tagParts.Length == 1 && (tagParts[0] == "mpr" || tagParts[0] == "dvt"))
                                part_type = PartMixedPr;
                            else if (tagParts.Length == 1 && tagParts[0] == "ud")
                                part_type = 99;
                            ranges.Add(new[] { nodeIndex, part_type });

                            // A generic part (type 1) is refined by reading ahead until a type
                            // keyword or the first question title. A title steps nodeIndex back so
                            // that line is handled as a question. A PR open tag met while reading
                            // ahead is recorded as its own entry.
                            if (part_type == 1)
                            {
                                while (true)
                                {
                                    if (IsPartDungSai(asciiKey))
                                    {
                                        ranges[ranges.Count - 1][1] = 2;
                                        break;
                                    }
                                    if (IsPartTuLuan(asciiKey))
                                    {
                                        ranges[ranges.Count - 1][1] = 4;
                                        break;
                                    }
                                    if (IsPartTraLoiNgan(asciiKey))
                                    {
                                        ranges[ranges.Count - 1][1] = 3;
                                        break;
                                    }
                                    if (titlePattern.IsMatch(lineText) || bareTitlePattern.IsMatch(lineText) || scoredTitlePattern.IsMatch(lineText) || jumpTitlePattern.IsMatch(lineText))
                                    {
                                        --nodeIndex;
                                        break;
                                    }
                                    // Stops at the last node, so nodeIndex never goes past the
                                    // list.
                                    if (nodeIndex >= nodes.Count - 1)
                                        break;
                                    ++nodeIndex;
                                    lineText = nodes[nodeIndex].GetText().Trim();
                                    if (IsPrOpenTag(lineText))
                                        ranges.Add(new[] { nodeIndex, IsMixedPrOpenTag(lineText) ? PartMixedPr : PartPr });
                                    // The next line's key is built from its lower-cased, trimmed
                                    // text, ready for the keyword checks on the next loop pass.
                                    asciiKey = LegacyShims.ConvertAsc(lineText.ToLower()).Replace(" ", "").Replace("-", "").Replace("–", "").Replace("/", "");
                                }
                            }
                        }
                    }
                    else
                    {
                        Match titleMatch = titlePattern.Match(lineText);
                        var jumpMatch = jumpTitlePattern.Match(lineText);
                        Match bareTitleMatch = bareTitlePattern.Match(lineText);
                        // A question line matched only by bareTitlePattern (no ":" or "." after the number)
                        // is accepted just when its number is one more than the highest seen so
                        // far. This keeps in-text references such as "Question 5" from starting a
                        // new question.
                        if (jumpMatch.Success || titleMatch.Success || bareTitleMatch.Success && (int) TestHelper.GetScoreFromText(bareTitleMatch.Value) == maxQuestionNumber + 1)
                        {
                            // The bare match is checked separately. A line accepted through
                            // titleMatch or jumpMatch still raises maxQuestionNumber when the bare
                            // pattern also matches it.
                            if (bareTitleMatch.Success)
                                maxQuestionNumber = Math.Max((int) TestHelper.GetScoreFromText(bareTitleMatch.Value), maxQuestionNumber);
                            // After a question title, headings are not guessed until an option
                            // line is seen.
                            ranges.Add(new[] { nodeIndex, 0 });
                            headingMayFollow = false;
                            isInPart = false;
                            inQuestion = true;
                        }
                        else if (!isInPart)
                        {
                            bool isOptionLine = false;
                            // Option lines are only recognised inside a question. They also allow
                            // the next untagged line to be a heading, such as a new part that
                            // follows the options.
                            if (inQuestion)
                            {
                                foreach (Regex optionPattern in optionLinePatterns)
                                {
                                    if (optionPattern.IsMatch(lineText))
                                    {
                                        isOptionLine = true;
                                        headingMayFollow = true;
                                        break;
                                    }
                                }
                                if (!isOptionLine && TrueFalseKeyLine.IsMatch(lineText))
                                {
                                    isOptionLine = true;
                                    headingMayFollow = true;
                                }
                            }

                            if (!isOptionLine)
                            {
                                bool isPartHeading = false;
                                string partToken = "";
                                // The token starts at index 4, right after the four-letter word,
                                // and skips one space. It ends at a space, ':' or '.'. "Part 2:
                                // ..." yields "2", and "Phần II." yields "ii".
                                if (lineText.ToLower().StartsWith("phần ") || lineText.ToLower().StartsWith("part "))
                                {
                                    int tokenStart = 4;
                                    if (tokenStart < lineText.Length && lineText[tokenStart] == ' ')
                                        ++tokenStart;
                                    int tokenEnd;
                                    for (tokenEnd = tokenStart; tokenEnd < lineText.Length && lineText[tokenEnd] != ' ' && lineText[tokenEnd] != ':' && lineText[tokenEnd] != '.'; ++tokenEnd)
                                    {
                                    }

                                    partToken = lineText.Substring(tokenStart, tokenEnd - tokenStart).ToLower();
                                }
                                else if (headingMayFollow)
                                {
                                    // Roman headings are only considered when a heading may
                                    // follow. The numeral can be followed by ':', '.' or '/', with
                                    // or without one space before it.
                                    foreach (string roman in romanNumerals)
                                    {
                                        if (lineText.StartsWith(roman.ToUpper() + ":") || lineText.StartsWith(roman.ToUpper() + ".") || lineText.StartsWith(roman.ToUpper() + "/") || lineText.StartsWith(roman.ToUpper() + " :") || lineText.StartsWith(roman.ToUpper() + " .") || lineText.StartsWith(roman.ToUpper() + " /"))
                                        {
                                            isPartHeading = true;
                                            break;
                                        }
                                    }
                                }

                                // Lines whose key starts with one of these four keywords never
                                // become headings, and they end the current question state.
                                if (!asciiKey.Trim().StartsWith("loigiai") && !asciiKey.Trim().StartsWith("baigiai") && !asciiKey.Trim().StartsWith("dapan") && !asciiKey.Trim().StartsWith("dapso"))
                                {
                                    // && binds tighter than ||. A free guess needs
                                    // headingMayFollow, no part tags, and a previous part kind
                                    // other than 3 or 4. Any part keyword, a numeric token or a
                                    // roman token makes the line a heading on its own.
                                    if (headingMayFollow && !hasPartTags && last_part_type != 3 && last_part_type != 4 || IsPartDungSai(asciiKey) || IsPartTuLuan(asciiKey) || IsPartTraLoiNgan(asciiKey) || IsPartCauHoiLuaChon(asciiKey) || int.TryParse(partToken, out _) || ((IEnumerable<string>) romanNumerals).Contains(partToken))
                                        isPartHeading = true;
                                }
                                else
                                    inQuestion = false;
                                if (isPartHeading)
                                {
                                    inQuestion = false;
                                    isInPart = true;
                                    // Starts as a generic part. The loop below reads heading lines
                                    // forward, may refine the kind, and stops so that the next
                                    // question or tag is handled by the outer loop.
                                    ranges.Add(new[] { nodeIndex, 1 });
                                    // Collects the heading lines read so far. Only its length and
                                    // "(n)" marks are used.
                                    string headingText = "";
                                    int i = nodeIndex;
                                    while (true)
                                    {
                                        // If the heading started inside the block before the moved
                                        // title and has now reached that title, the loop steps
                                        // back so the title gets its own entry.
                                        if (firstPrTitleCount > 0 && i < firstPrTitleCount && nodeIndex == firstPrTitleCount)
                                        {
                                            --nodeIndex;
                                            break;
                                        }
                                        if (IsPartDungSai(asciiKey))
                                        {
                                            ranges[ranges.Count - 1][1] = 2;
                                            break;
                                        }
                                        if (IsPartTuLuan(asciiKey))
                                        {
                                            ranges[ranges.Count - 1][1] = 4;
                                            break;
                                        }
                                        if (IsPartTraLoiNgan(asciiKey))
                                        {
                                            ranges[ranges.Count - 1][1] = 3;
                                            break;
                                        }
                                        // A PR tag ends the heading, and stepping back lets the
                                        // tag line be classified on the next pass.
                                        if (IsPrOpenTag(lineText) || IsPrCloseTag(lineText))
                                        {
                                            --nodeIndex;
                                            break;
                                        }
                                        // A question title ends the heading. A generic heading
                                        // that collected more than 50 characters and contains a
                                        // mark like "(3)" is reclassified as PartPr.
                                        if (bareTitlePattern.IsMatch(lineText))
                                        {
                                            if (headingText.Length > 50 && ranges[ranges.Count - 1][1] == 1 && numberedMarkPattern.IsMatch(headingText))
                                                ranges[ranges.Count - 1][1] = PartPr;
                                            // Stepping back makes the title line be read again as
                                            // a question.
                                            --nodeIndex;
                                            break;
                                        }
                                        headingText += lineText;
                                        if (nodeIndex >= nodes.Count - 1)
                                            break;
                                        ++nodeIndex;
                                        lineText = nodes[nodeIndex].GetText().Trim();
                                        // A later heading line can name the part type too. A
                                        // question or pr tag line keeps the old text, so it is left
                                        // to the checks above.
                                        if (!bareTitlePattern.IsMatch(lineText) && !IsPrOpenTag(lineText) && !IsPrCloseTag(lineText))
                                            asciiKey = LegacyShims.ConvertAsc(lineText).Replace(" ", "").Replace("-", "").Replace("–", "").Replace("/", "").ToLower();
                                    }

                                    // Keeps the final kind, which decides whether later plain
                                    // lines may still be guessed as headings.
                                    last_part_type = ranges[ranges.Count - 1][1];
                                }
                                else
                                    headingMayFollow = false;
                            }
                            else
                                isInPart = false;
                        }
                    }
                }
            }
        }
        logs.Add("Add question rows");
        // The level passed to each question row. It is taken from the last non-PR part kind, so a
        // "<g2>" part gives level 2 to its questions.
        int last_level = 1;
        // True while a PR part is open. It is closed with AddPassageEndRow by a close tag, by the
        // next part, or at the end.
        bool isInPr = false;
        for (int j = 0; j < ranges.Count; j++)
        {
            int startIndex = ranges[j][0];
            int partKind = ranges[j][1];
            // With entries at 3, 5 and 9 and 12 nodes, the counts are 2, 4 and 3.
            int count = (j == ranges.Count - 1 ? nodes.Count : ranges[j + 1][0]) - startIndex;
            if (partKind == 101)
            {
                logs.Add("Close PR package");
                // The nodes after the close tag go to AppendLeftover with the last row. A passage
                // end row is added only if a PR part was actually open.
                AppendLeftover(question, row1, doc, nodes.GetRange(startIndex, count));
                if (isInPr)
                    AddPassageEndRow(question);
                isInPr = false;
            }
            else if (partKind == 0)
            {
                logs.Add("Add qs:" + questionNumber);
                // The returned row becomes row1, so a later close entry appends leftovers to it.
                // questionNumber and subNumber advance by reference.
                row1 = AddQuestionRow(last_level, asTitle, asSign, question, nodes.GetRange(startIndex, count), titlePattern, bareTitlePattern, scoredTitlePattern, jumpTitlePattern, ref questionNumber, ref subNumber);
                logs.Add("End:" + questionNumber);
            }
            else
            {
                logs.Add("Add Part");
                // A new part closes any open PR part before its own row is started.
                if (isInPr)
                    AddPassageEndRow(question);
                isInPr = false;
                row1 = new Row(doc);
                question.Rows.Add(row1);
                AddCells(row1, 6, false, true);
                // The content cell is emptied so that the part's nodes are the only content.
                row1.Cells[2].GetChildNodes(NodeType.Any, false).Clear();
                // Only the first paragraph in which a tag run is found has its tag stripped. Until
                // then, empty nodes without visible content are skipped.
                bool isStripTag = true;
                foreach (Node srcNode in nodes.GetRange(startIndex, count))
                {
                    if (srcNode.GetText().Trim().Length != 0 || !isStripTag || HasVisibleNode(srcNode))
                    {
                        Node node = doc.ImportNode(srcNode, true, ImportFormatMode.KeepSourceFormatting);
                        row1.Cells[2].GetChildNodes(NodeType.Any, false).Add(node);
                        if (isStripTag && node.NodeType == NodeType.Paragraph)
                        {
                            Paragraph paragraph = (Paragraph) node;
                            string tagPrefix = "<g";
                            // The tag searched for depends on the kind: a PR prefix for PR parts,
                            // "<ud" for kind 99, and "<g" otherwise. "<#" is tried if none is
                            // found.
                            if (IsPrPart(partKind))
                                tagPrefix = PrTagPrefix(partKind, paragraph);
                            else if (partKind == 99)
                                tagPrefix = "<ud";
                            Run run = FindRun(paragraph, tagPrefix, null, true, false, true);
                            if (run == null)
                                run = FindRun(paragraph, "<#", null, true, false, true);
                            if (null != run)
                            {
                                // Only the text after '>' is kept, and a run left blank is
                                // removed. If the run has no '>', RemoveFirstTextTo removes text
                                // up to the first '>' in the paragraph.
                                int gtPos = run.Text.IndexOf(">");
                                if (gtPos > 0)
                                {
                                    run.Text = run.Text.Substring(gtPos + 1);
                                    if (string.IsNullOrWhiteSpace(run.Text))
                                        run.Remove();
                                }
                                else
                                    RemoveFirstTextTo(paragraph, ">", true);
                                // A paragraph that held only the tag is removed.
                                if (paragraph.GetChildNodes(NodeType.Any, false).Count == 0)
                                    paragraph.Remove();
                                isStripTag = false;
                            }
                        }
                    }
                }
                // The type column is "MPR", "PR", "FGR" when IsFixedPartHeading holds for the
                // part's first node, or "GR" otherwise.
                row1.Cells[4].FirstParagraph.Runs.Add(new Run(doc, partKind == PartMixedPr ? "MPR" : partKind == PartPr ? "PR" : IsFixedPartHeading(nodes[startIndex]) ? "FGR" : "GR"));
                CenterNarrowColumns(row1);
                // PR parts open a passage but leave last_level unchanged.
                if (IsPrPart(partKind))
                {
                    isInPr = true;
                }
                else
                    last_level = partKind;
                logs.Add("End part");
            }
        }

        // A PR part still open when the entries run out is closed here.
        if (isInPr)
            AddPassageEndRow(question);
        // The page setup and table width from the start are applied again before the document is
        // returned.
        doc.FirstSection.PageSetup.Orientation = Orientation.Landscape;
        doc.FirstSection.PageSetup.TopMargin = 36.0;
        doc.FirstSection.PageSetup.LeftMargin = 36.0;
        doc.FirstSection.PageSetup.RightMargin = 36.0;
        doc.FirstSection.PageSetup.BottomMargin = 36.0;
        question.PreferredWidth = PreferredWidth.FromPercent(100.0);
        return doc;
    }
}
