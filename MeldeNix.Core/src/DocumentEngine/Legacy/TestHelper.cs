/*
 * Builds shuffled exam variants, plus a base exam, a solution document, answer-key documents and
 * spreadsheets, from a question bank held in the first table of a word-processing document. DoIt
 * decides whether the source is a question table or free text, converts free text to a table,
 * rewrites option markers, and hands over to MixTestInTable. MixTestInTable reads the table into
 * parts and ranges with the row-code helpers (IsPrCode, IsPartHeaderCode, ReadPassageGroup,
 * IsEmptyEndRow) and writes the base documents. Then, for each variant, it shuffles parts, ranges
 * and options, and records mixRuleTable rows that later turn the source keys into each variant's
 * keys. NormalizePassageRows and SplitQuestionGroupRows are separate static passes over the same
 * layout: column 1 holds the code, column 2 the content, column 3 the key or score, and column 4
 * the row type. Progress goes out through statusText, step and max with onReport, and Stop sets a
 * flag that the loops check between steps.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Globalization;
using ZalbeTra.Words;
using ZalbeTra.Words.Tables;
using ZalbeTra.Words.Replacing;
using ZalbeTra.Words.Drawing;
using ZalbeTra.Words.Math;


namespace MeldeNix.Core.DocumentEngine.Legacy;

    /// <summary>
    /// One instance holds one job's state in fields. MixTestInTable clears dicParts and the result
    /// lists at its start, while logs keeps growing across calls and is shared with the converter
    /// that DoIt creates.
    /// </summary>
    public class TestHelper
    {
        /// <summary>
        /// Set by Stop and cleared at the start of MixTestInTable. The mixing loops check it and
        /// break, and a stopped run skips the final success report.
        /// </summary>
        bool isStop = false;

        /// <summary>
        /// Progress counter for onReport subscribers. It is reset to 0 when questions are drawn and
        /// again for each variant, and it rises by one for each question written into a variant.
        /// </summary>
        public int step = 0;
        /// <summary>
        /// Progress limit for onReport subscribers: the part count while questions are drawn, and
        /// the question count of the base exam while a variant is mixed.
        /// </summary>
        public int max = 100;
        /// <summary>
        /// Invoked directly, with this instance as sender, each time statusText changes, so a
        /// subscriber runs on the mixing thread and delays the mix while it runs.
        /// </summary>
        public EventHandler onReport = null;
        /// <summary>
        /// When true, each variant also permutes the parts that own a header row, and renumbers the
        /// part labels and the question citations inside those headers.
        /// </summary>
        public bool ShuffleParts = false;

        /// <summary>
        /// Mixed passage codes (MPR/DVT), whose child questions are shuffled inside the passage.
        /// </summary>
        static bool IsMixedPrCode(string code)
        {
            string ma = LegacyShims.ConvertAsc(code.Trim().ToUpper());
            // Only these two codes make a passage's children shuffle among themselves. A plain PR
            // passage keeps its child order in every variant.
            return ma == "MPR" || ma == "DVT";
        }

        /// <summary>
        /// The code is normalised with ConvertAsc first, so forms with and without diacritics
        /// compare the same. "1" is accepted as a passage code along with PR and the mixed forms.
        /// </summary>
        public static bool IsPrCode(string code)
        {
            string ma = LegacyShims.ConvertAsc(code.Trim().ToUpper());
            // IsMixedPrCode normalises its argument again, so the already converted code can be
            // passed on as it is.
            return ma == "PR" || ma == "1" || IsMixedPrCode(ma);
        }

        /// <summary>
        /// This is compared without ConvertAsc or trimming, so callers must pass an already
        /// normalised upper-case code.
        /// </summary>
        static bool IsGroupCode(string code)
        {
            return code == "GR" || code == "FGR";
        }

        /// <summary>
        /// Part headers are NH rows and the group codes GR and FGR. The code is trimmed,
        /// upper-cased and converted here before IsGroupCode sees it, which that method needs
        /// because it compares raw strings.
        /// </summary>
        public static bool IsPartHeaderCode(string code)
        {
            string ma = LegacyShims.ConvertAsc(code.Trim().ToUpper());
            return ma == "NH" || IsGroupCode(ma);
        }

        /// <summary>
        /// Raw cell text can arrive here, so null is treated as an empty code, and an empty code is
        /// not an end code.
        /// </summary>
        public static bool IsEndCode(string code)
        {
            // Normalise with- and without-diacritic forms before comparing.
            string ma = LegacyShims.ConvertAsc((code ?? "").Trim().ToUpper());
            // END, KT and 0 all close a passage group in ReadPassageGroup, and IsEmptyEndRow
            // accepts any of them in the type column.
            return ma == "END" || ma == "KT" || ma == "0";
        }

        /// <summary>
        /// A row counts as an "empty end" marker only if it has at least 5 cells, its type cell
        /// (col 4) is blank or an end code, the code cell (col 1) and content cell (col 2) are
        /// empty, and the content has no shapes or equations. When the type is blank, a non-empty
        /// col 3 also disqualifies the row. Rows with fewer than 5 cells never match.
        /// </summary>
        public static bool IsEmptyEndRow(Row row)
        {
            if (row == null || row.Cells.Count < 5)
            {
                return false;
            }
            string code = VisibleText(row.Cells[4]);
            if (code.Length > 0 && !IsEndCode(code))
            {
                return false;
            }
            if (code.Length == 0 && VisibleText(row.Cells[3]).Length > 0)
            {
                return false;
            }
            if (VisibleText(row.Cells[1]).Length > 0)
            {
                return false;
            }
            // Shapes and equations carry no visible text, so they are checked separately. A
            // content cell holding only an image keeps the row from counting as an end row.
            Cell contentCell = row.Cells[2];
            return VisibleText(contentCell).Length == 0
                   && contentCell.GetChildNodes(NodeType.Shape, true).Count == 0
                   && contentCell.GetChildNodes(NodeType.OfficeMath, true).Count == 0;
        }

        /// <summary>
        /// Used for every type and code lookup in the static helpers. The instance methods use
        /// RemoveControlChar with Trim, which drops the same characters.
        /// </summary>
        static string VisibleText(Cell cell)
        {
            // Control characters and U+F02D are dropped before trimming, so cell-end marks and
            // that symbol-font character do not make a cell look non-empty.
            var chars = (cell.Range.Text ?? "").Where(ch => !char.IsControl(ch) && ch != '\uF02D');
            return new string(chars.ToArray()).Trim();
        }

        /// <summary>
        /// Collects the data rows whose code column begins with '#' (fixed questions) and strips
        /// that '#' from the first non-blank run, so the marker does not show in the output. Row 0
        /// is the header and is skipped.
        /// </summary>
        HashSet<int> TakeFixedQuestionRows(Table table, int codeCol)
        {
            HashSet<int> fixedRows = new HashSet<int>();
            for (int i = 1; i < table.Rows.Count; i++)
            {
                CellCollection cells = table.Rows[i].Cells;
                // Rows with too few cells to reach the code column are skipped, not indexed, so a
                // short row cannot throw here.
                if (cells.Count <= codeCol)
                {
                    continue;
                }
                Cell codeCell = cells[codeCol];
                if (!RemoveControlChar(codeCell.Range.Text).Trim().StartsWith("#"))
                {
                    continue;
                }
                // The set holds table row indexes. MixTestInTable compares each range's first row
                // against it to set keepPosition, and to force source order in the part that
                // contains the row.
                fixedRows.Add(i);
                foreach (Run run in codeCell.GetChildNodes(NodeType.Run, true))
                {
                    // The leading whitespace is trimmed before the test, so a run of spaces before
                    // the '#' does not hide the marker.
                    string text = run.Text.TrimStart();
                    if (text.Length == 0)
                    {
                        continue;
                    }
                    // Leading whitespace of every run it visits, blank ones included, is trimmed
                    // until the first run with remaining text. After that the loop stops, so only
                    // the first '#' is removed.
                    run.Text = text.StartsWith("#") ? text.Substring("#".Length).TrimStart() : text;
                    if (run.Text.Length > 0)
                    {
                        break;
                    }
                }
            }
            return fixedRows;
        }

        /// <summary>
        /// Shuffles only the ranges that are not keepPosition, so fixed ranges keep their slots.
        /// Slots are grouped by block size (the number of numbered questions a range uses) and
        /// swapping happens only inside a group. A 3-question passage can therefore only trade
        /// places with another 3-question block, and the numbering of every slot keeps its length.
        /// </summary>
        static void ShuffleAroundFixed(List<QuestionRange> ranges, List<int> stts,
                                       Dictionary<int, int> sizes, Random rand)
        {
            // ranges and stts are parallel lists. If the lengths differ, nothing is shuffled.
            if (ranges.Count != stts.Count)
            {
                return;
            }
            // Only movable ranges take part. An stt missing from sizes counts as size 1, so such
            // ranges form their own group.
            foreach (var sizeGroup in Enumerable.Range(0, ranges.Count)
                         .Where(i => !ranges[i].keepPosition)
                         .GroupBy(i => sizes.TryGetValue(stts[i], out int size) ? size : 1))
            {
                var slots = sizeGroup.ToList();
                // Each group is permuted with ShuffledOrder and written back into the same slots,
                // so every stt travels with its range. Example: slots {1,3,4} with order {2,0,1}
                // put range 4 at slot 1, range 1 at slot 3 and range 3 at slot 4.
                int[] order = ShuffledOrder(slots.Count, rand);
                // Both projections are turned into lists before the write-back below, because the
                // lazy queries would otherwise read slots that were already overwritten.
                var shuffledRanges = order.Select(o => ranges[slots[o]]).ToList();
                var shuffledStts = order.Select(o => stts[slots[o]]).ToList();
                for (int k = 0; k < slots.Count; k++)
                {
                    ranges[slots[k]] = shuffledRanges[k];
                    stts[slots[k]] = shuffledStts[k];
                }
            }
        }

        /// <summary>
        /// Fisher–Yates shuffle. It returns a permutation of 0..n-1, and for n of 0 or 1 the
        /// identity.
        /// </summary>
        static int[] ShuffledOrder(int n, Random rand)
        {
            // The identity is built first. Each step swaps position i with a random position at or
            // below it.
            int[] order = Enumerable.Range(0, n).ToArray();
            for (int i = n - 1; i > 0; i--)
            {
                // j is drawn from 0..i inclusive, which gives each permutation the same chance.
                int j = rand.Next(i + 1);
                (order[i], order[j]) = (order[j], order[i]);
            }
            return order;
        }

        /// <summary>
        /// Permutes only the parts that have a header row (keys of dicHeader). Parts without a
        /// header keep their index in the list.
        /// </summary>
        static List<int> ShufflePartOrder(List<int> parts, Dictionary<int, int> dicHeader, Random rand)
        {
            // movable holds positions in the parts list, not part keys. The header test uses the
            // part key at each position.
            var movable = Enumerable.Range(0, parts.Count).Where(i => dicHeader.ContainsKey(parts[i])).ToList();
            int[] order = ShuffledOrder(movable.Count, rand);
            var result = new List<int>(parts);
            for (int i = 0; i < movable.Count; i++)
            {
                // Example: parts {0,1,2} with headers on 0 and 2 and order {1,0} give {2,1,0}, so
                // part 1 stays in the middle.
                result[movable[i]] = parts[movable[order[i]]];
            }
            return result;
        }

        /// <summary>
        /// Flattens a node list to paragraphs. A paragraph stands for itself, a composite node
        /// (such as a table) contributes every nested paragraph, and any other node contributes
        /// none.
        /// </summary>
        static List<Paragraph> ParagraphsOf(IEnumerable<Node> nodes)
        {
            return nodes.SelectMany<Node, Paragraph>(n =>
                n is Paragraph p ? new List<Paragraph> { p } :
                (n is CompositeNode comp ? comp.GetChildNodes(NodeType.Paragraph, true).Cast<Paragraph>().ToList()
                                         : new List<Paragraph>())).ToList();
        }

        /// <summary>
        /// Returns the first paragraph whose run text matches PartLabelRegex, together with the
        /// capture of the numeral, so the caller can replace exactly that span.
        /// </summary>
        static (Paragraph, Group)? FindPartLabel(IEnumerable<Paragraph> paragraphs)
        {
            foreach (Paragraph para in paragraphs)
            {
                // Run text is used and not GetText, so the match indexes line up with the offsets
                // that ReplaceRunSpan counts.
                Match match = PartLabelRegex.Match(RunsText(para));
                if (match.Success)
                {
                    return (para, match.Groups[1]);
                }
            }
            return null;
        }

        /// <summary>
        /// Renumbers the header of a part that moved: replaces its own part label with the label of
        /// the part that held this position originally, then shifts every question mention inside
        /// [firstNumber, lastNumber] by shift. With shift 0 only the label is replaced.
        /// </summary>
        static void RenumberMovedPartHeader(List<Paragraph> paragraphs, string? partNumber, int shift,
                                            int firstNumber, int lastNumber)
        {
            (Paragraph, Group)? label = partNumber != null ? FindPartLabel(paragraphs) : null;
            if (label != null)
            {
                // The captured group covers only the numeral. "Phần II" therefore becomes, for
                // example, "Phần I", and the word itself keeps its runs and formatting.
                ReplaceRunSpan(label.Value.Item1, label.Value.Item2.Index, label.Value.Item2.Length, partNumber!);
            }
            if (shift == 0)
            {
                return;
            }
            foreach (Paragraph para in paragraphs)
            {
                // Mentions are searched in run text as well, so the group indexes below are
                // offsets that ReplaceRunSpan understands.
                MatchCollection matches = QuestionMentionRegex.Matches(RunsText(para));
                // Matches are applied from last to first, so that when a replacement is longer or
                // shorter than the number it replaces, the indexes of earlier matches are still
                // valid.
                foreach (Match match in matches.Cast<Match>().Reverse())
                {
                    int number;
                    // Only numbers inside this part's own range move, so citations of questions in
                    // other parts keep their value. Example: range 5..8, shift +10 gives "câu 6" →
                    // "câu 16" and leaves "câu 3" as it is.
                    if (int.TryParse(match.Groups[1].Value, out number) && number >= firstNumber && number <= lastNumber)
                    {
                        ReplaceRunSpan(para, match.Groups[1].Index, match.Groups[1].Length, (number + shift).ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Concatenates the paragraph's runs in order. This is the coordinate system for
        /// ReplaceRunSpan, so both must read the same run list.
        /// </summary>
        internal static string RunsText(Paragraph para)
        {
            return string.Concat(para.Runs.Cast<Run>().Select(r => r.Text));
        }

        /// <summary>
        /// Replaces the character span [start, start+length) of the paragraph's concatenated run
        /// text, even when the span crosses several runs. The replacement goes into the first run
        /// that overlaps, and the overlapped part of every later run is removed, so the formatting
        /// of each run is kept.
        /// </summary>
        internal static void ReplaceRunSpan(Paragraph para, int start, int length, string replacement)
        {
            int pos = 0;
            bool replaced = false;
            // The runs are listed first, and each run is edited in place. No run is added or
            // removed, so a run that becomes empty stays in the paragraph.
            foreach (Run run in para.Runs.Cast<Run>().ToList())
            {
                string text = run.Text;
                int runStart = pos;
                pos += text.Length;
                // Example: runs "câu 1" and "2 là", with span 4..6 (the "12") replaced by "15",
                // become "câu 15" and " là". The second run loses only its "2".
                int overlapStart = Math.Max(start, runStart);
                int overlapEnd = Math.Min(start + length, pos);
                if (overlapStart >= overlapEnd)
                {
                    continue;
                }
                // After the first overlapping run, later runs only lose their overlapped
                // characters, so the replacement never appears twice.
                run.Text = text.Substring(0, overlapStart - runStart) + (replaced ? "" : replacement)
                           + text.Substring(overlapEnd - runStart);
                replaced = true;
            }
        }

        /// <summary>
        /// Same filter as VisibleText but without the trim. Null gives an empty string, so callers
        /// can chain Trim safely on cell text.
        /// </summary>
        string RemoveControlChar(string ma)
        {
            if (ma == null)
                return "";
            char[] chars = ma.ToCharArray();
            string kq = "";
            for (int i = 0; i < chars.Length; i++)
            {
                if (!(char.IsControl(chars[i]) || chars[i] == '\uF02D'))
                {
                    kq += chars[i];

                }
            }
            return kq;

        }

        // A passage row range starting at `start` (a PR row) up to its child rows; returns the last child row.
        public static int ReadPassageGroup(Table table, int start, int typeCol, out List<string> childTypes, out int lastRow)
        {
            // groupEnd and lastRow both start at the passage row. A passage directly followed by a
            // header therefore returns start for both, with no child types.
            childTypes = new List<string>();
            int groupEnd = start;
            lastRow = start;
            for (int r = start + 1; r < table.Rows.Count; r++)
            {
                Row row = table.Rows[r];
                // Each following row's type cell is normalised the same way as in the callers
                // before it is classified.
                string code = LegacyShims.ConvertAsc(VisibleText(row.Cells[typeCol]).ToUpper());
                if (IsPartHeaderCode(code) || IsPrCode(code))
                {
                    // The next header or passage is not part of this group and is left out of both
                    // lastRow and groupEnd.
                    break;
                }
                // lastRow also advances for an empty end row, so the caller skips that row, but
                // groupEnd and childTypes leave it out. Example: PR at row 10, questions at 11–12
                // and an empty end row at 13 give 12, lastRow 13 and two child types.
                lastRow = r;
                if (IsEmptyEndRow(row))
                {
                    break;
                }
                childTypes.Add(code);
                groupEnd = r;
                // An END/KT/0 row that still has content is recorded as a child before this test,
                // and then it closes the group.
                if (IsEndCode(code))
                {
                    break;
                }
            }
            return groupEnd;
        }

        /// <summary>
        /// Recognises a leading instruction sentence, English or Vietnamese without diacritics
        /// after ConvertAsc, so it can be split off into its own part-header row.
        /// </summary>
        static bool IsInstructionLine(string text)
        {
            // Diacritics are removed and the text lower-cased, so the Vietnamese phrases below are
            // written in plain ASCII.
            string t = LegacyShims.ConvertAsc(text.Trim()).ToLower();
            return (t.Contains("mark the letter") && (t.StartsWith("read ") || t.StartsWith("mark the letter")))
                || (t.StartsWith("doc ")
                    && (t.Contains("tra loi") || t.Contains("chon") || t.Contains("khoanh")));
        }

        /// <summary>
        /// Same emptiness rule as the content test in IsEmptyEndRow, applied to any cell. A cell
        /// with only an image or equation is not blank.
        /// </summary>
        static bool IsBlankContent(Cell cell)
        {
            return VisibleText(cell).Length == 0
                   && cell.GetChildNodes(NodeType.Shape, true).Count == 0
                   && cell.GetChildNodes(NodeType.OfficeMath, true).Count == 0;
        }

        /// <summary>
        /// Replaces all cell content with a single paragraph holding one run of text.
        /// </summary>
        static void SetCellText(Cell cell, string text)
        {
            // Only direct children are cleared, so nested tables go as well. The new paragraph and
            // run are created with default formatting in the cell's document.
            cell.GetChildNodes(NodeType.Any, false).Clear();
            var paragraph = new Paragraph(cell.Document);
            cell.AppendChild(paragraph);
            paragraph.AppendChild(new Run(cell.Document, text));
        }

        // Prepares passage rows before the mix pipeline: splits a leading instruction line into its own GR row,
        // labels the passage with its child question codes and renames its cloze placeholders to those codes.
        public static void NormalizePassageRows(Table table, bool detectParts = true)
        {
            // Row i is re-read after inserting the split row. i++ below keeps pointing at the
            // passage row, which has moved down by one.
            for (int i = 1; i < table.Rows.Count; i++)
            {
                Row row = table.Rows[i];
                // Rows without a type column (4 cells or fewer) are left alone.
                if (row.Cells.Count <= 4)
                {
                    continue;
                }
                string typeText = VisibleText(row.Cells[4]);
                if (IsPrCode(LegacyShims.ConvertAsc(typeText.ToUpper())))
                {
                    // Only direct paragraphs of the content cell are searched, so an instruction
                    // inside a nested table is never split off.
                    Paragraph? firstContent = row.Cells[2].GetChildNodes(NodeType.Paragraph, false)
                        .Cast<Paragraph>().FirstOrDefault(p => p.GetText().Trim().Length > 0);
                    // With detectParts false, both the split and the clean-up pass are skipped.
                    // Labelling and placeholder renaming still run.
                    if (detectParts && firstContent != null && IsInstructionLine(firstContent.GetText()))
                    {
                        // The clone keeps the row's cell layout and formatting. Every cell is
                        // blanked, GR goes in the type column, and the instruction paragraph is
                        // moved into the content cell.
                        var splitRow = (Row)row.Clone(true);
                        for (int col = 0; col < splitRow.Cells.Count; col++)
                        {
                            SetCellText(splitRow.Cells[col], col == 4 ? "GR" : "");
                        }
                        // The empty paragraph that SetCellText just put in the content cell is
                        // cleared again, so the cell ends up holding only the moved instruction
                        // paragraph.
                        splitRow.Cells[2].GetChildNodes(NodeType.Any, false).Clear();
                        firstContent.Remove();
                        splitRow.Cells[2].AppendChild(firstContent);
                        // Inserted above the passage, so the instruction becomes a GR part header,
                        // which opens a new part in MixTestInTable.
                        table.InsertBefore(splitRow, row);
                        // A cell has to contain at least one paragraph, so an empty one is added
                        // when the instruction was its only content.
                        if (row.Cells[2].GetChildNodes(NodeType.Paragraph, false).Count == 0)
                        {
                            row.Cells[2].AppendChild(new Paragraph(row.Document));
                        }
                        i++;
                    }
                    List<string> childTypes;
                    // Called with the passage's current index, after any i++, and with column 4 as
                    // the type column.
                    int tieuDeDoanEnd = ReadPassageGroup(table, i, 4, out childTypes, out _);
                    // Child rows run from i+1 to the returned group end. Example: passage at 5 and
                    // end 8 give rows 6, 7 and 8, while a passage without children gives an empty
                    // list.
                    List<string> childCodes = Enumerable.Range(i + 1, tieuDeDoanEnd - i)
                        .Select(k => VisibleText(table.Rows[k].Cells[1])).ToList();
                    // A label and placeholder mapping are applied only when every child row has a
                    // code, so a partial list never produces a wrong range.
                    if (childCodes.Count > 0 && !childCodes.Any(c => c.Length == 0))
                    {
                        if (VisibleText(row.Cells[1]).Length == 0)
                        {
                            // Label "first-last" from the child codes, e.g. "Q12-Q15". An existing
                            // code is kept.
                            SetCellText(row.Cells[1], childCodes[0] + "-" + childCodes[childCodes.Count - 1]);
                        }
                        // Placeholders are searched in every nested paragraph of the passage
                        // content, using run text so that the offsets suit ReplaceRunSpan.
                        var placeholders = row.Cells[2].GetChildNodes(NodeType.Paragraph, true).Cast<Paragraph>()
                            .SelectMany(p => ClozeBlank.Matches(RunsText(p)).Cast<Match>()
                                .Select(m => (para: p, match: m))).ToList();
                        // Group "n" holds 1 to 3 digits in both alternatives of ClozeBlank, so
                        // int.Parse cannot fail here.
                        var positions = placeholders.Select(b => int.Parse(b.match.Groups["n"].Value)).OrderBy(n => n).ToList();
                        // Placeholders are renamed only when their numbers are distinct,
                        // consecutive and as many as the children. Example: blanks (31)..(34) with
                        // 4 children map 31→child 0 … 34→child 3.
                        if (positions.Count == childCodes.Count && positions.Distinct().Count() == positions.Count
                            && positions[positions.Count - 1] - positions[0] == positions.Count - 1)
                        {
                            // Replaced in descending index order, so that earlier match offsets in
                            // the same paragraph stay valid.
                            foreach (var item in placeholders.OrderByDescending(b => b.match.Index))
                            {
                                // The bracket form "[n]" is also rewritten, always to "(code)".
                                // After this step the passage carries bank codes that
                                // ReplaceClozeTokens and FillClozeBlanks look for.
                                ReplaceRunSpan(item.para, item.match.Index, item.match.Length,
                                    "(" + childCodes[int.Parse(item.match.Groups["n"].Value) - positions[0]] + ")");
                            }
                        }
                    }
                }
            }
            // Drop an empty part-header row that is directly followed by another part header (or ends the table).
            for (int i = table.Rows.Count - 1; detectParts && i >= 1; i--)
            {
                // Walked from the bottom, so removing a row does not shift the indexes still to be
                // visited.
                Row headerRow = table.Rows[i];
                // The header's content is judged with IsBlankContent, so a header holding only an
                // image is kept.
                if (headerRow.Cells.Count > 4 &&
                    IsPartHeaderCode(VisibleText(headerRow.Cells[4])) &&
                    IsBlankContent(headerRow.Cells[2]))
                {
                    // A header in the last row has no next row and is removed as well.
                    Row next = i + 1 < table.Rows.Count ? table.Rows[i + 1] : null;
                    if (next == null || (next.Cells.Count > 4 && IsPartHeaderCode(VisibleText(next.Cells[4]))))
                    {
                        // If we're removing a FGR the next GR must become FGR to stay fixed.
                        if (next != null && VisibleText(headerRow.Cells[4]).ToUpper() == "FGR")
                            SetCellText(next.Cells[4], "FGR");
                        headerRow.Remove();
                    }
                }
            }

        }

        // Split combined GR question rows into separate GR + QG + child rows before the mix pipeline.
        public static void SplitQuestionGroupRows(Table table)
        {
            // A row is split when a direct paragraph of its content begins with "<qg>". That
            // paragraph and everything after it move into a new QG row inserted below.
            for (int i = 1; i < table.Rows.Count; i++)
            {
                Row row = table.Rows[i];
                if (row.Cells.Count <= 4) continue;
                Cell content = row.Cells[2];
                // Closing "</qg>" paragraphs are removed first, so they do not travel into the
                // split row.
                foreach (Paragraph p in content.GetChildNodes(NodeType.Paragraph, false)
                                               .Cast<Paragraph>()
                                               .Where(p => p.GetText().Trim().Equals("</qg>", StringComparison.OrdinalIgnoreCase))
                                               .ToList())
                    p.Remove();
                Paragraph? openTagParagraph = content.GetChildNodes(NodeType.Paragraph, false).Cast<Paragraph>()
                                        .FirstOrDefault(p => QuestionGroupOpenTag.IsMatch(p.GetText()));
                if (openTagParagraph == null) continue;
                var suffix = new List<Node>();
                // The suffix is collected before any node moves, because Remove would break the
                // NextSibling walk.
                for (Node? n = openTagParagraph; n != null; n = n.NextSibling) suffix.Add(n);
                // The clone keeps the cell layout. Every cell is then reset to a single empty
                // paragraph, and the type column is set to QG.
                Row splitRow = (Row)row.Clone(true);
                for (int col = 0; col < splitRow.Cells.Count; col++)
                    SetCellText(splitRow.Cells[col], col == 4 ? "QG" : "");
                Cell splitContent = splitRow.Cells[2];
                splitContent.GetChildNodes(NodeType.Any, false).Clear();
                foreach (Node n in suffix) { n.Remove(); splitContent.AppendChild(n); }
                // The opening-tag pattern is applied to the first moved paragraph, so the tag text
                // does not stay at the start of the QG content.
                ConvertHelper.RemoveFirstText(splitContent.FirstParagraph, QuestionGroupOpenTag, true);
                // The original row keeps an empty paragraph when all of its content has moved, as
                // NormalizePassageRows does after a split.
                if (content.GetChildNodes(NodeType.Paragraph, false).Count == 0)
                    content.AppendChild(new Paragraph(row.Document));
                // The new row sits right after the original, so the loop visits it on the next
                // step.
                table.InsertAfter(splitRow, row);
            }
        }

        /// <summary>
        /// Byte-level wrapper: uses only the first table in the document, and returns the input
        /// array itself when there is none.
        /// </summary>
        public static byte[] NormalizePassageRows(byte[] docx)
        {
            // detectParts takes its default of true here, so instructions are split off and empty
            // headers are dropped as well.
            using (var stream = new MemoryStream(docx))
            {
                var doc = new ZalbeTra.Words.Document(stream);
                var table = doc.GetChild(NodeType.Table, 0, true) as Table;
                if (table == null)
                {
                    return docx; // no question table; leave the bytes untouched
                }
                NormalizePassageRows(table);
                using (var output = new MemoryStream())
                {
                    // The result is always saved in Docx format, whatever format the input had.
                    doc.Save(output, ZalbeTra.Words.SaveFormat.Docx);
                    return output.ToArray();
                }
            }
        }

        // Fill each cloze placeholder "(code)" in the given passage nodes with the number of the question
        // whose bank code it names.
        static void FillClozeBlanks(IEnumerable<Node> passageNodes, IEnumerable<(string bankCode, int stt)> children)
        {
            // The cloze token "(bankCode)" is replaced with the question's printed number.
            ReplaceClozeTokens(ParagraphsOf(passageNodes), children.Select(c => (c.bankCode, c.stt.ToString())));
        }

        /// <summary>
        /// Renames "(bankCode)" tokens to "(sessionCode)" in the content of every passage row. Rows
        /// with 4 cells or fewer are skipped.
        /// </summary>
        public static void RenameClozeCodes(Table table, IEnumerable<(string bankCode, string sessionCode)> codes) {
            // The range starts at row 1 and takes Count−1 rows, which skips the header row.
            var passages = Enumerable.Range(1, table.Rows.Count - 1)
                .Select(r => table.Rows[r])
                .Where(row => row.Cells.Count > 4 && IsPrCode(LegacyShims.ConvertAsc(VisibleText(row.Cells[4]).ToUpper())))
                .SelectMany(row => row.Cells[2].GetChildNodes(NodeType.Paragraph, true).Cast<Paragraph>())
                .ToList();
            ReplaceClozeTokens(passages, codes);
        }

        /// <summary>
        /// Every "(bankCode)" in the paragraphs becomes "(sessionCode)". Empty bank codes are
        /// skipped. Each paragraph gets at most 20 replacements per token, which also stops the
        /// loop when a session code contains its own token.
        /// </summary>
        static void ReplaceClozeTokens(List<Paragraph> paragraphs, IEnumerable<(string bankCode, string sessionCode)> tokens)
        {
            foreach (var (bankCode, sessionCode) in tokens.Where(c => !string.IsNullOrEmpty(c.bankCode)))
            {
                string token = "(" + bankCode + ")";
                foreach (var paragraph in paragraphs)
                {
                    int hit;
                    // Each pass re-reads the run text, because the previous replacement changed
                    // the offsets. IndexOf is ordinal, so case and culture do not affect the
                    // match.
                    for (int guard = 0; guard < 20 && (hit = RunsText(paragraph).IndexOf(token, StringComparison.Ordinal)) >= 0; guard++)
                    {
                        ReplaceRunSpan(paragraph, hit, token.Length, "(" + sessionCode + ")");
                    }
                }
            }
        }

        /// <summary>
        /// Counts the questions in the source table and fills dicParts (part index → question
        /// count). Part headers open a new part. A passage opens one only while no header has been
        /// seen yet. The count only works when the first row has more than 5 cells.
        /// </summary>
        int CalculateQuestionCount(ZalbeTra.Words.Document doc)
        {
            int count = 0;
            Node n = doc.GetChild(NodeType.Table, 0, true);
            if (n != null)
            {
                Table t = (Table)n;
                int rowCount = t.Rows.Count;
                int part = -1;
                bool haveHeader = false;
                // The cell-count test looks at FirstRow, the header. Data rows are then read at
                // cotLoai, which is column 4.
                if (t.FirstRow.Cells.Count > 5)
                {
                    for (int i = 1; i < rowCount; i++)
                    {
                        Row r = t.Rows[i];
                        // Not upper-cased or converted here, because IsPartHeaderCode and IsPrCode
                        // do that themselves.
                        string shcCode = RemoveControlChar(r.Cells[cotLoai].Range.Text).Trim();
                        if (IsPartHeaderCode(shcCode))
                        {
                            part++;
                            haveHeader = true;
                        }
                        else if (IsPrCode(shcCode))
                        {
                            // After the first header, passages belong to the current part and no
                            // longer start a part of their own.
                            if (!haveHeader)
                            {
                                part++;
                            }
                        }
                        else if (IsEmptyEndRow(r))
                        {
                            continue;
                        }
                        else
                        {
                            // Every other row counts as one question, passage children included,
                            // one row at a time.
                            count++;
                            if (part < 0)
                                part = 0;
                            if (!dicParts.ContainsKey(part))
                            {
                                dicParts.Add(part, 1);
                            }
                            else
                            {
                                dicParts[part]++;
                            }
                        }
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Entry point for one job. It prepares src, chooses between the table path and the
        /// free-text path, and passes everything on to MixTestInTable with lang and resetIndex
        /// possibly updated.
        /// </summary>
        public void DoIt(ZalbeTra.Words.Document src, bool removeTable, string folder, string templateFile, string templateAnswerFile, string manageOrg, string org, string examTitle, string subject, int duration, bool isOneFileOutput, bool resetAtNewSection, string qsTitle, string qsSign, double spaceQ, double spaceA, double indentA, int lineHeight, int testCount, string lang, List<string> testCodes)
        {
            logs.Add("convert-bullet");
            // Runs before table detection, so both paths see the converted document.
            ConvertHelper.ConvertBulletToText(src);
            logs.Add("detect-table");
            bool resetIndex = resetAtNewSection;
            // Only the first table anywhere in the document is considered as the question bank.
            Node tbl = src.GetChild(NodeType.Table, 0, true);
            if (tbl != null)
            {
                // Counts the nodes before and after the table by walking up to parents whenever a
                // sibling chain ends. With more than 20 surrounding nodes the table is not treated
                // as the question bank, and the document is parsed as free text.
                int surroundingNodeCount = 0;
                Node node = tbl;
                while (node != null)
                {
                    // At the start of a sibling chain the walk climbs to the parent without
                    // counting it. The parent's own earlier siblings are then counted, so the
                    // total covers the nodes beside the table and beside each of its ancestors.
                    if (node.PreviousSibling == null && node.ParentNode != null)
                        node = node.ParentNode;
                    else
                    {
                        node = node.PreviousSibling;
                        surroundingNodeCount++;
                    }
                }
                node = tbl;
                while (node != null)
                {
                    if (node.NextSibling == null && node.ParentNode != null)
                        node = node.ParentNode;
                    else
                    {
                        node = node.NextSibling;
                        surroundingNodeCount++;
                    }
                }
                // The count covers nodes at the level of the table or of its ancestors, not their
                // descendants. The limit of 20 therefore means about 20 surrounding blocks such as
                // paragraphs, not characters.
                if (surroundingNodeCount > 20)
                {
                    tbl = null;
                }
            }
            // Free-text path: looks for the first paragraph that begins "Câu n", then "Câu hỏi n",
            // then "Question n", to pick the keyword and the language, then converts the document
            // to a table.
            if (tbl == null || ((Table)tbl).FirstRow.Cells.Count < 5)
            {
                string keyword = "Câu";
                // After the keyword there must be whitespace, a tab or a no-break space, and then
                // a digit.
                string numberPattern = "[ |\u00A0|\\s|\t]+[0-9]";
                // An optional leading '#', with spaces after it, is accepted before the keyword,
                // so fixed questions are found as well.
                Regex reg = new Regex("^(?:#\\s*)?" + keyword + numberPattern);
                Paragraph cau = FindParagraph(src, reg);
                // "Câu hỏi 1" does not match the "Câu" pattern, because a space and a digit must
                // follow "Câu" directly. So the second search can still find it.
                if (cau == null)
                {
                    keyword = "Câu hỏi";
                    reg = new Regex("^(?:#\\s*)?" + keyword + numberPattern);
                    cau = FindParagraph(src, reg);
                }
                if (cau == null)
                {
                    keyword = "Question";
                    reg = new Regex("^(?:#\\s*)?" + keyword + numberPattern);
                    cau = FindParagraph(src, reg);
                    // Without a Vietnamese keyword the language is English. Reaching the
                    // blank-keyword fallback also leaves lang at "en".
                    lang = "en";
                }
                else
                {
                    lang = "vi";
                }
                // The last fallback uses an empty keyword, so ConvertDeThi receives no keyword at
                // all.
                if (cau == null)
                {
                    keyword = "";
                    reg = new Regex("^" + keyword + numberPattern);
                    cau = FindParagraph(src, reg);
                }
                else
                {
                    // More than one "… 1:" or "… 1." heading means numbering restarts in each
                    // section, so question numbering resets.
                    int firstQuestionHeadingCount = FindCount(src, keyword + " 1:");
                    // The dot form is added only when the colon form alone has not already shown a
                    // restart.
                    if (firstQuestionHeadingCount <= 1)
                    {
                        firstQuestionHeadingCount += FindCount(src, keyword + " 1.");
                    }
                    if (firstQuestionHeadingCount > 1)
                    {
                        resetIndex = true;
                    }
                }

                logs.Add("convert to table");
                // The converted document replaces src, and the converter writes into this
                // instance's log list.
                src = new ConvertHelper()
                {
                    logs = this.logs
                }.ConvertDeThi(src, keyword, 0, ".", lang);
            }
            else
            {
                logs.Add("replace enter table");
                Table t = (Table)tbl;

                // Table path: rewrites the various spacings of the "&l"/"&p" option-line markers
                // and of tab/three-space separated options B–E into the compact "&pX." form, so
                // that FindAnswer later sees each option as its own paragraph start. Option A is
                // covered by the "&" forms only.
                for (int i = 1; i < t.Rows.Count; i++)
                {
                    // Column 2 of every data row holds the question and its options.
                    Cell c = t.Rows[i].Cells[2];

                    // For each letter A–E, the "&l"/"&p" variants with tabs or one to three spaces
                    // are collapsed. The '#' variants keep the fixed marker right before the
                    // letter.
                    for (char j = 'A'; j <= 'E'; j++)
                    {
                        // Replacements are case-sensitive, so lower-case option letters, such as
                        // those of true/false statements, are left as they are.
                        c.Range.Replace("&l" + j + ".", "&p" + j + ".", new FindReplaceOptions() { MatchCase = true });
                        c.Range.Replace("&l\t" + j + ".", "&p" + j + ".", new FindReplaceOptions() { MatchCase = true });
                        c.Range.Replace("&p\t" + j + ".", "&p" + j + ".", new FindReplaceOptions() { MatchCase = true });
                        c.Range.Replace("&p " + j + ".", "&p" + j + ".", new FindReplaceOptions() { MatchCase = true });
                        c.Range.Replace("&p  " + j + ".", "&p" + j + ".", new FindReplaceOptions() { MatchCase = true });
                        c.Range.Replace("&p   " + j + ".", "&p" + j + ".", new FindReplaceOptions() { MatchCase = true });
                        c.Range.Replace("&l#" + j + ".", "&p#" + j + ".", new FindReplaceOptions() { MatchCase = true });
                        c.Range.Replace("&l\t#" + j + ".", "&p#" + j + ".", new FindReplaceOptions() { MatchCase = true });
                        c.Range.Replace("&p\t#" + j + ".", "&p#" + j + ".", new FindReplaceOptions() { MatchCase = true });
                        c.Range.Replace("&p #" + j + ".", "&p#" + j + ".", new FindReplaceOptions() { MatchCase = true });
                        c.Range.Replace("&p  #" + j + ".", "&p#" + j + ".", new FindReplaceOptions() { MatchCase = true });
                        c.Range.Replace("&p   #" + j + ".", "&p#" + j + ".", new FindReplaceOptions() { MatchCase = true });
                    }

                    // These patterns need a tab, optionally followed by one whitespace character,
                    // right before the letter, and the letter must be followed by a dot.
                    c.Range.Replace(new Regex("\t\\s?B\\."), @"&pB.", new FindReplaceOptions { MatchCase = true });
                    c.Range.Replace(new Regex("\t\\s?C\\."), @"&pC.", new FindReplaceOptions { MatchCase = true });
                    c.Range.Replace(new Regex("\t\\s?D\\."), @"&pD.", new FindReplaceOptions { MatchCase = true });
                    c.Range.Replace(new Regex("\t\\s?E\\."), @"&pE.", new FindReplaceOptions { MatchCase = true });
                    // Three literal spaces before the letter. With four spaces, only the last
                    // three are consumed, so one space stays before the new marker.
                    c.Range.Replace(new Regex("   B\\."), @"&pB.", new FindReplaceOptions { MatchCase = true });
                    c.Range.Replace(new Regex("   C\\."), @"&pC.", new FindReplaceOptions { MatchCase = true });
                    c.Range.Replace(new Regex("   D\\."), @"&pD.", new FindReplaceOptions { MatchCase = true });
                    c.Range.Replace(new Regex("   E\\."), @"&pE.", new FindReplaceOptions { MatchCase = true });
                    c.Range.Replace(new Regex("\t\\s?#B\\."), @"&p#B.", new FindReplaceOptions { MatchCase = true });
                    c.Range.Replace(new Regex("\t\\s?#C\\."), @"&p#C.", new FindReplaceOptions { MatchCase = true });
                    c.Range.Replace(new Regex("\t\\s?#D\\."), @"&p#D.", new FindReplaceOptions { MatchCase = true });
                    c.Range.Replace(new Regex("\t\\s?#E\\."), @"&p#E.", new FindReplaceOptions { MatchCase = true });
                    c.Range.Replace(new Regex("   #B\\."), @"&p#B.", new FindReplaceOptions { MatchCase = true });
                    c.Range.Replace(new Regex("   #C\\."), @"&p#C.", new FindReplaceOptions { MatchCase = true });
                    c.Range.Replace(new Regex("   #D\\."), @"&p#D.", new FindReplaceOptions { MatchCase = true });
                    c.Range.Replace(new Regex("   #E\\."), @"&p#E.", new FindReplaceOptions { MatchCase = true });
                }

            }
            // resetIndex may have been turned on by the restart check above, and lang may have
            // been overwritten by the free-text keyword search.
            MixTestInTable(src, removeTable, folder, templateFile, templateAnswerFile, manageOrg, org, examTitle, subject, duration, isOneFileOutput, qsTitle, qsSign, spaceQ, spaceA, indentA, lineHeight, testCount, resetIndex, lang, testCodes);
        }
        /// <summary>
        /// Only sets the flag. Work stops at the next check, and files already written stay on
        /// disk.
        /// </summary>
        public void Stop()
        {
            isStop = true;
        }
        /// <summary>
        /// Last progress or error message, localised through LegacyShims.Tr. It is overwritten at
        /// each stage.
        /// </summary>
        public string statusText = "";
        /// <summary>
        /// Part index → number of questions to draw. CalculateQuestionCount fills it, and
        /// MixTestInTable adjusts it when it folds empty parts into earlier ones.
        /// </summary>
        Dictionary<int, int> dicParts = new Dictionary<int, int>();
        /// <summary>
        /// Cleared only by the catch in MixTestInTable. A stopped run leaves it true but skips the
        /// success message.
        /// </summary>
        public bool isSucceeded = true;
        public bool isFinished = true;

        /// <summary>
        /// Grows across calls and is never cleared here. DoIt and the converter it creates write
        /// into the same list.
        /// </summary>
        public List<string> logs = new List<string>();
        /// <summary>
        /// Filled with variant file paths only when isOneFileOutput is set, and cleared at the
        /// start of MixTestInTable.
        /// </summary>
        public List<string> ResultTestFiles = new List<string>();
        public List<string> ResultAnswerFiles = new List<string>();

        public void MixTestInTable(ZalbeTra.Words.Document docSourceQuestions, bool removeTable, string folder, string templateFile, string templateAnswerFile, string manageOrg, string org, string examTitle, string subject, int duration, bool isOneFileOutput, string qsTitle, string qsSign, double spaceQ, double spaceA, double indentA, int lineHeight, int testCount, bool resetIndex, string lang, List<string> testCodes)
        {
            // Builds testCount shuffled variants from the first table of docSourceQuestions. One
            // round (extract = 1) picks the questions and writes the base exam, solution and key.
            // Then every variant reshuffles parts, ranges and options and writes its file, its
            // mixing rows and the answer-sheet rows.
            int answerStyle = 0;

            // The run state is reset first, so a new call after Stop runs normally.
            isStop = false;
            isSucceeded = true;
            isFinished = false;
            int variantNumber = 0;

            ZalbeTra.Words.Document solutionDoc = null;
            ZalbeTra.Words.Document examDoc = null;
            ZalbeTra.Words.Document keyDoc = null;
            ZalbeTra.Words.Document variantDoc = null;
            ResultTestFiles.Clear();
            ResultAnswerFiles.Clear();
            var resultTestFiles = ResultTestFiles;
            var resultAnswerFiles = ResultAnswerFiles;
            // tuCau is an offset added to STT for printed numbers: printed number = STT + tuCau −
            // 1. With tuCau 1 the printed numbers equal STT.
            int tuCau = 1;
            try
            {
                dicParts.Clear();
                logs.Add("calculate question count");
                // Fills dicParts, which decides which parts exist and how many questions each one
                // draws.
                CalculateQuestionCount(docSourceQuestions);
                // Detects options that cite other option letters, such as "Cả A và B" or "answer
                // A, B & C", and captures up to three letters. It is applied to lower-cased option
                // text in which single letters have been upper-cased again.
                string textMaxAnswer = lang == "vi"
                    ? "(cả|các|phương án|đáp án).+([A-Z])[ ,&].*?([A-Z])[ ,&]?.*?([A-Z]?)"
                    : "(all|answer).+([A-Z])[ ,&].*?([A-Z])[ ,&]?.*?([A-Z]?)";
                // Detects "all of the above"-style options that cite no letter. Such an option
                // stays in its place.
                string textMaxAnswerAll = lang == "vi"
                    ? "tất.*(phương|đáp)\\sán|các.*(phương|đáp)\\sán.*trên|cả.*(phương|đáp)\\sán|cả.*(phương|đáp)\\sán.*đều.*"
                    : "all.*(above|others)";
                Regex regexMaxAnswer = new Regex(textMaxAnswer);
                Regex regexMaxAnswerAll = new Regex(textMaxAnswerAll);

                string questionTitle = qsTitle; //"Câu ";
                string questionSign = qsSign; // ".";
                // A non-empty title gets a trailing space, so "Câu" prints as "Câu 1". An empty or
                // blank title stays as it is.
                if (questionTitle.Trim().Length > 0 && questionTitle[questionTitle.Length - 1] != ' ')
                {
                    questionTitle += " ";
                }
                int separatorStyle = 0;


                // answerStyle is 0, so options are always read with upper-case bullets ('A') and "."
                // (separatorStyle is 0).
                int bulletBegin = answerStyle < 2 ? 'A' : 'a';
                int variantCount = testCount;
                // With extract 1 the round loop below runs once, with t = 1.
                int extract = 1;
                string bulletSymbol = separatorStyle % 2 == 0 ? "." : ")";

                // shuffleAsOnePool is true only when no parts were counted. Then all ranges are
                // shuffled as one pool, not per part.
                bool shuffleAsOnePool = dicParts.Count < 1;
                // Parts introduced by FGR. Their entries are drawn in source order and never
                // shuffled within the part.
                HashSet<int> fixedOrderParts = new HashSet<int>();
                // Replaced by TakeFixedQuestionRows once the source table is found.
                HashSet<int> fixedRows = new HashSet<int>();

                int extractEnd = extract;

                // HTML error report, converted to a .docx only when reportedKeys is not empty.
                StringBuilder sbError = new StringBuilder();
                List<string> reportedKeys = new List<string>();
                sbError.Append("<html><head><meta charset='utf-8'/><style>.cell-h-l{border:1px solid #000} .cell-h{border-top:1px solid #000;border-bottom:1px solid #000;border-right:1px solid #000} .cell-l{border-bottom:1px solid #000;border-right:1px solid #000;border-left:1px solid #000} .cell{border-bottom:1px solid #000;border-right:1px solid #000}</style></head><body><table style='width:100%'><tr><th class='cell-h-l'>" + LegacyShims.Tr("question_code", lang) + "</th><th class='cell-h'>" + LegacyShims.Tr("error", lang) + "</th></tr>");
                // Lower-case codes drawn in earlier rounds. While it and allExportCode are empty,
                // the candidate loop prefers nothing, and the fallback then takes every entry.
                List<string> allOriginalPartCode = new List<string>();
                List<string> allExportCode = new List<string>();
                // Both tables are created on the first pass and shared by all variants. The
                // vertical table gets one row per printed question of every variant.
                DataTable dtAnswerVertical = null;
                // One row per base question and one column per variant.
                DataTable dtAnswerHorizontal = null;
                // Part index → source row of its header. Parts opened by a passage have no entry,
                // so they never move under ShuffleParts.
                Dictionary<int, int> dicHeader = new Dictionary<int, int>();
                List<string> alreadyShuffleCode = new List<string>();
                List<string> answerStrings = new List<string>();
                List<string> selectedCodes = new List<string>();

                //Tao file de va gan cac thong tin cua de
                int firstTest = 1;
                // Keys, mixing rules, solutions and the error report go into a localised subfolder
                // of folder, which is created when missing.
                string directoryExport = System.IO.Path.Combine(folder.ToString(), LegacyShims.Tr("answer_key", lang));
                if (!System.IO.Directory.Exists(directoryExport))
                {
                    System.IO.Directory.CreateDirectory(directoryExport);
                }
                Random rand;
                int resultIndex;
                // Seeded from the millisecond, so two runs in the same millisecond draw the same
                // questions and orders.
                rand = new Random(DateTime.Now.Millisecond);
                resultIndex = 0;
                // One iteration per extraction round. Each round builds its own base exam,
                // solution, key and mixing-rule spreadsheet.
                for (int t = firstTest; t < firstTest + extractEnd; t++)
                {
                    logs.Add("BatDau:" + t.ToString());
                    // One row per printed question of every variant. MADE is the variant counter,
                    // and the TRONCLn columns start as the identity letters A–H.
                    DataTable mixRuleTable = new DataTable();
                    mixRuleTable.Columns.Add("MAMON").Caption = LegacyShims.Tr("subject_col", lang);
                    mixRuleTable.Columns.Add("MADE").Caption = LegacyShims.Tr("test_col", lang);
                    mixRuleTable.Columns.Add("CAUHOI").Caption = LegacyShims.Tr("mixed_question_col", lang);
                    mixRuleTable.Columns.Add("CAUTRON").Caption = LegacyShims.Tr("question_col", lang);
                    mixRuleTable.Columns.Add("TRONCL1").Caption = LegacyShims.Tr("mixed_answer_col1", lang);
                    mixRuleTable.Columns.Add("TRONCL2").Caption = LegacyShims.Tr("mixed_answer_col2", lang);
                    mixRuleTable.Columns.Add("TRONCL3").Caption = LegacyShims.Tr("mixed_answer_col3", lang);
                    mixRuleTable.Columns.Add("TRONCL4").Caption = LegacyShims.Tr("mixed_answer_col4", lang);
                    mixRuleTable.Columns.Add("TRONCL5").Caption = LegacyShims.Tr("mixed_answer_col5", lang);
                    mixRuleTable.Columns.Add("TRONCL6").Caption = LegacyShims.Tr("mixed_answer_col6", lang);
                    mixRuleTable.Columns.Add("TRONCL7").Caption = LegacyShims.Tr("mixed_answer_col7", lang);
                    mixRuleTable.Columns.Add("TRONCL8").Caption = LegacyShims.Tr("mixed_answer_col8", lang);

                    // Key of the base exam in source numbering, saved as a spreadsheet after the
                    // variants.
                    DataTable keyTable = new DataTable();
                    keyTable.Columns.Add("MAMON").Caption = LegacyShims.Tr("subject_col", lang);
                    keyTable.Columns.Add("CAUHOI").Caption = LegacyShims.Tr("question_col", lang);
                    keyTable.Columns.Add("DAPAN").Caption = LegacyShims.Tr("correct_col", lang);

                    List<string> arrayFixed = new List<string>();
                    if (isStop)
                    {
                        break;
                    }

                    // Codes of the drawn entries, in draw order. After the round they go into
                    // selectedCodes and allOriginalPartCode.
                    List<string> drawnCodes = new List<string>();

                    //tao file de
                    string examFile = System.IO.Path.Combine(folder.ToString(), LegacyShims.Tr("original_test", lang) + t.ToString() + ".docx");
                    if (System.IO.File.Exists(examFile))
                    {
                        System.IO.File.Delete(examFile);
                    }
                    // File.Copy throws when the target exists, which is why any earlier file is
                    // deleted first.
                    System.IO.File.Copy(templateFile, examFile);
                    examDoc = new ZalbeTra.Words.Document(examFile);
                    // Loading the same copied file again gives a second, independent document with
                    // the template content. It is later saved under its own solution name.
                    solutionDoc = new ZalbeTra.Words.Document(examFile);
                    string keyFile = System.IO.Path.Combine(directoryExport.ToString(), LegacyShims.Tr("original_test_key", lang) + t.ToString() + ".docx");
                    if (System.IO.File.Exists(keyFile))
                    {
                        System.IO.File.Delete(keyFile);
                    }
                    System.IO.File.Copy(templateAnswerFile, keyFile);
                    keyDoc = new ZalbeTra.Words.Document(keyFile);

                    // FixLength with fixTyped 0 pads to 3 characters with a leading '0'. Example:
                    // 1 → "001".
                    string madeTest = FixLength(t.ToString(), 3, 0, new List<int>());
                    CompositeNode examBody = GetBody(examDoc);


                    // Each placeholder is replaced in the body and, with isWholeStory, in the
                    // first section's first-page and primary headers. English and Vietnamese
                    // placeholder names are both supported.
                    ReplaceAll(examDoc, "{MADE}", madeTest, true);
                    ReplaceAll(examDoc, "{CODE}", madeTest, true);
                    ReplaceAll(examDoc, "{DURATION}", duration.ToString(), true);
                    ReplaceAll(examDoc, "{THOI_GIAN}", duration.ToString(), true);
                    ReplaceAll(examDoc, "{ORGANIZATION}", org, true);
                    ReplaceAll(examDoc, "{PARENT_ORG}", manageOrg, true);
                    ReplaceAll(examDoc, "{DON_VI}", org, true);
                    ReplaceAll(examDoc, "{BO_QUAN_LY}", manageOrg, true);
                    ReplaceAll(examDoc, "{SUBJECT}", subject, true);
                    ReplaceAll(examDoc, "{MON_THI}", subject, true);
                    ReplaceAll(examDoc, "{TITLE}", examTitle, true);
                    ReplaceAll(examDoc, "{KY_THI}", examTitle, true);

                    // {NOIDUNG} is tried first and {CONTENT} second.
                    Paragraph ndPara = GetParagraph(examDoc, "{NOIDUNG}");
                    if (ndPara == null)
                    {
                        ndPara = GetParagraph(examDoc, "{CONTENT}");
                    }
                    // The content of each generated document is inserted before the node that
                    // followed the {NOIDUNG}/{CONTENT} placeholder, which is removed. A template
                    // without either placeholder throws here.
                    examBody = ndPara.ParentNode;
                    Node examNextNode = ndPara.NextSibling;
                    ndPara.Remove();

                    CompositeNode solutionBody = GetBody(solutionDoc);

                    ReplaceAll(solutionDoc, "{MADE}", madeTest, true);
                    ReplaceAll(solutionDoc, "{CODE}", madeTest, true);
                    ReplaceAll(solutionDoc, "{DURATION}", duration.ToString(), true);
                    ReplaceAll(solutionDoc, "{THOI_GIAN}", duration.ToString(), true);
                    ReplaceAll(solutionDoc, "{ORGANIZATION}", org, true);
                    ReplaceAll(solutionDoc, "{PARENT_ORG}", manageOrg, true);
                    ReplaceAll(solutionDoc, "{DON_VI}", org, true);
                    ReplaceAll(solutionDoc, "{BO_QUAN_LY}", manageOrg, true);
                    ReplaceAll(solutionDoc, "{SUBJECT}", subject, true);
                    ReplaceAll(solutionDoc, "{MON_THI}", subject, true);
                    ReplaceAll(solutionDoc, "{TITLE}", examTitle, true);
                    ReplaceAll(solutionDoc, "{KY_THI}", examTitle, true);

                    ndPara = GetParagraph(solutionDoc, "{NOIDUNG}");
                    if (ndPara == null)
                    {
                        ndPara = GetParagraph(solutionDoc, "{CONTENT}");
                    }
                    solutionBody = ndPara.ParentNode;
                    Node solutionNextNode = ndPara.NextSibling;
                    ndPara.Remove();
                    // Part index → the ranges drawn for it, in draw order. Each variant shuffles
                    // copies of these lists, so the base order stays available.
                    Dictionary<int, List<QuestionRange>> procResult = new Dictionary<int, List<QuestionRange>>();

                    // Running id for each range, stepped after every draw.
                    int startPoint = 0;
                    // Counts the numbered questions written to the base exam, in draw order. Each
                    // variant later resets it to 1 and counts its printed questions.
                    int STT = 0;
                    statusText = string.Format(LegacyShims.Tr("select_question_test", lang), t.ToString());
                    step = 0;
                    max = dicParts.Count;
                    if (onReport != null)
                    {
                        onReport(this, new EventArgs());
                    }

                    ReplaceAll(keyDoc, "{MADE}", madeTest, true);
                    ReplaceAll(keyDoc, "{CODE}", madeTest, true);
                    ReplaceAll(keyDoc, "{DURATION}", duration.ToString(), true);
                    ReplaceAll(keyDoc, "{THOI_GIAN}", duration.ToString(), true);
                    ReplaceAll(keyDoc, "{ORGANIZATION}", org, true);
                    ReplaceAll(keyDoc, "{PARENT_ORG}", manageOrg, true);
                    ReplaceAll(keyDoc, "{DON_VI}", org, true);
                    ReplaceAll(keyDoc, "{BO_QUAN_LY}", manageOrg, true);
                    ReplaceAll(keyDoc, "{SUBJECT}", subject, true);
                    ReplaceAll(keyDoc, "{MON_THI}", subject, true);
                    ReplaceAll(keyDoc, "{TITLE}", examTitle, true);
                    ReplaceAll(keyDoc, "{KY_THI}", examTitle, true);

                    ndPara = GetParagraph(keyDoc, "{NOIDUNG}");
                    if (ndPara == null)
                    {
                        ndPara = GetParagraph(keyDoc, "{CONTENT}");
                    }
                    CompositeNode keyBody = ndPara.ParentNode;
                    Node keyNextNode = ndPara.NextSibling;
                    ndPara.Remove();

                    //Ghi table header vao answer key file
                    ZalbeTra.Words.Tables.Table tableAnswers = new ZalbeTra.Words.Tables.Table(keyDoc);
                    // The key table is placed where the template's content placeholder was.
                    keyBody.InsertBefore(tableAnswers, keyNextNode);

                    Row keyHeaderRow = new Row(keyDoc);
                    tableAnswers.Rows.Add(keyHeaderRow);
                    // AddCells gives each cell one paragraph with one empty run, which the header
                    // text below fills through FirstChild and Runs[0].
                    AddCells(keyHeaderRow, 3, true, true);
                    ndPara = (Paragraph)keyHeaderRow.Cells[0].FirstChild;
                    ((Run)ndPara.FirstChild).Text = LegacyShims.Tr("question_col_index", lang);
                    ndPara.Runs[0].Font.Bold = true;
                    ndPara.ParagraphFormat.Alignment = ParagraphAlignment.Center;
                    ndPara = (Paragraph)keyHeaderRow.Cells[1].FirstChild;
                    ((Run)ndPara.FirstChild).Text = LegacyShims.Tr("correct_col_label", lang);
                    ndPara.Runs[0].Font.Bold = true;
                    ndPara.ParagraphFormat.Alignment = ParagraphAlignment.Center;
                    ndPara = (Paragraph)keyHeaderRow.Cells[2].FirstChild;
                    ((Run)ndPara.FirstChild).Text = LegacyShims.Tr("score", lang);
                    ndPara.Runs[0].Font.Bold = true;
                    ndPara.ParagraphFormat.Alignment = ParagraphAlignment.Center;
                    BorderCell(keyHeaderRow.Cells[0]);
                    BorderCell(keyHeaderRow.Cells[1]);
                    BorderCell(keyHeaderRow.Cells[2]);
                    // Widths of the number and score columns are in points.
                    keyHeaderRow.Cells[0].CellFormat.Width = 40;
                    keyHeaderRow.Cells[2].CellFormat.Width = 40;
                    tableAnswers.PreferredWidth = PreferredWidth.FromPercent(100);
                    // One entry per numbered base question, in draw order: {column 3 key,
                    // upper-cased type, score, option count}. Index i is number i + tuCau, or i +
                    // 1 with resetIndex, which the variant key lookup relies on.
                    var orderedQuestions = new List<string[]>();
                    // Answer keys of the drawn entries. Only the dictionary keys are used, to
                    // steer later draws away from entries with the same key.
                    Dictionary<string, List<string>> usedAnswerKeys = new Dictionary<string, List<string>>();
                    if (resetIndex)
                    {
                        // STT is 0 here, so tuCau becomes 1.
                        tuCau = -STT + 1;
                    }
                    List<string> shuffledParentCodes = new List<string>();

                    // The first table in the source body is the question bank.
                    Node nodeNDDeThi = GetBody(docSourceQuestions).GetChild(NodeType.Table, 0, true);
                    // Part index → entries {first row, last row, code, mode, answer, type[, child
                    // types]}. Every entry read below has mode "1" and an empty answer.
                    Dictionary<int, List<object[]>> partRange = new Dictionary<int, List<object[]>>();
                    Table tableSrcQuestions = null;
                    // Counters for the default scoring below, taken from the type code of each row
                    // the outer scan visits.
                    int fillCount = 0, trueFalseCount = 0;
                    int totalQuestionCount = 0;
                    logs.Add("Lay danh sach cau hoi");
                    Dictionary<int, string> partScores = new Dictionary<int, string>();
                    if (nodeNDDeThi != null)
                    {


                        tableSrcQuestions = (Table)nodeNDDeThi;
                        //Lay danh sach TNKQ theo tung phan
                        fixedRows = TakeFixedQuestionRows(tableSrcQuestions, 1);
                        int rowCount = tableSrcQuestions.Rows.Count;
                        // part stays −1 until a header or passage appears, and a plain question
                        // first moves it to 0.
                        int part = -1;
                        bool seenPartHeader = false;
                        for (int i = 1; i < rowCount; i++)
                        {
                            Row r = tableSrcQuestions.Rows[i];
                            if (isStop)
                            {
                                break;
                            }

                            // Rows that continue a vertical merge belong to the question above and
                            // are never read as questions.
                            if (r.Cells[0].CellFormat.VerticalMerge != CellMerge.Previous)
                            {
                                // Column 1 holds the question code, used for duplicate checks and
                                // cloze tokens.
                                string ndCauhoi = RemoveControlChar(r.Cells[1].Range.Text).Trim();
                                string dapan = "";
                                string typeCode = "";
                                // The type code is normalised the same way as in
                                // NormalizePassageRows, so the code tests agree.
                                typeCode = LegacyShims.ConvertAsc(RemoveControlChar(r.Cells[cotLoai].Range.Text).Trim().ToUpper());

                                bool partHeader = IsPartHeaderCode(typeCode);
                                bool passageParent = IsPrCode(typeCode);
                                // Until the first header row, every passage row starts a new part.
                                // After that, only headers start parts.
                                if (partHeader || (passageParent && !seenPartHeader))
                                {
                                    // Part indexes grow by one per opened part, matching how
                                    // CalculateQuestionCount numbered the parts in dicParts.
                                    part++;
                                    // `FGR` marks a part whose questions keep their order.
                                    if (typeCode == "FGR") fixedOrderParts.Add(part);
                                    // Column 3 of the header row gives the score used for every
                                    // question in that part.
                                    partScores[part] = RemoveControlChar(r.Cells[3].Range.Text).Trim();
                                }
                                else if (part < 0)
                                {
                                    // Rows that come before any header or passage fall into part
                                    // 0.
                                    part = 0;
                                }
                                if (partHeader)
                                {
                                    seenPartHeader = true;
                                }
                                if (typeCode == "DS" || typeCode == "TF")
                                    trueFalseCount++;
                                else if (typeCode == "DT" || typeCode == "FILL")
                                    fillCount++;
                                if (!partRange.ContainsKey(part))
                                    partRange.Add(part, new List<object[]>());
                                if (passageParent)
                                {
                                    List<string> childTypes;
                                    int lastRow;
                                    // lastRow can be one row past groupEnd when an empty end row
                                    // closes the group.
                                    int groupEnd = ReadPassageGroup(tableSrcQuestions, i, cotLoai, out childTypes, out lastRow);
                                    // Passage entry: {first row, last child row, code, mode,
                                    // answer, type, child types}. Index 6 is present only for
                                    // passages.
                                    partRange[part].Add(new object[] { i, groupEnd, ndCauhoi, "1", dapan, typeCode, childTypes });
                                    // Counts only the child rows, because the passage row itself
                                    // is not a numbered question.
                                    totalQuestionCount += groupEnd - i;
                                    // Continue after the group, including any trailing empty end
                                    // row.
                                    i = lastRow;
                                }
                                else if (partHeader)
                                {
                                    // A part header is followed by its questions up to the next header or passage.
                                    if (!dicHeader.ContainsKey(part))
                                        dicHeader.Add(part, i);
                                    // sumEnd scans forward from the row after the header until it
                                    // reaches a header row, a passage row or the end of the table.
                                    // Example: a header at 3 and a passage at 9 give questions 4
                                    // to 8.
                                    int sumEnd = i + 1;
                                    for (; sumEnd < tableSrcQuestions.Rows.Count; sumEnd++)
                                    {
                                        // Raw code, not upper-cased, because IsPartHeaderCode and
                                        // IsPrCode normalise it themselves.
                                        string sc = RemoveControlChar(tableSrcQuestions.Rows[sumEnd].Cells[cotLoai].Range.Text).Trim();
                                        if (IsPartHeaderCode(sc) || IsPrCode(sc)) break;
                                    }
                                    // Back off to the last row before the next header or passage.
                                    sumEnd--; // last question row of this part
                                    for (int k = i + 1; k <= sumEnd; k++)
                                    {
                                        Row kr = tableSrcQuestions.Rows[k];
                                        // Merged continuation rows and empty end rows inside the
                                        // block are skipped.
                                        if (kr.Cells[0].CellFormat.VerticalMerge == CellMerge.Previous || IsEmptyEndRow(kr))
                                            continue;
                                        typeCode = LegacyShims.ConvertAsc(RemoveControlChar(kr.Cells[cotLoai].Range.Text).Trim().ToUpper());
                                        ndCauhoi = RemoveControlChar(kr.Cells[1].Range.Text).Trim();
                                        // Each question under a header becomes its own single-row
                                        // entry, so those rows are drawn and shuffled one by one.
                                        partRange[part].Add(new object[] { k, k, ndCauhoi, "1", dapan, typeCode });
                                        totalQuestionCount++;
                                    }
                                    // The header's question rows are already queued, so the scan
                                    // resumes after them.
                                    i = sumEnd;
                                }
                                else
                                {
                                    if (IsEmptyEndRow(r))
                                        continue;
                                    partRange[part].Add(new object[] { i, i, ndCauhoi, "1", dapan, typeCode });
                                    totalQuestionCount++;
                                }
                            }
                        }
                    }
                    // Fold any counted part without questions into the preceding populated part.
                    List<int> emptyParts = new List<int>();
                    // Parts are folded in ascending order. Each empty part adds its quota to the
                    // nearest lower part that has entries, or the quota is dropped when there is
                    // none. Example: parts 0, 1 and 2 with part 1 empty give dicParts[0] +=
                    // dicParts[1].
                    foreach (int k in dicParts.Keys)
                    {
                        if (!partRange.ContainsKey(k))
                        {
                            emptyParts.Add(k);
                        }
                    }
                    emptyParts.Sort();
                    foreach (int k in emptyParts)
                    {
                        int host = -1;
                        foreach (int p in dicParts.Keys)
                        {
                            if (p < k && partRange.ContainsKey(p)) host = p;
                        }
                        if (host >= 0) dicParts[host] += dicParts[k];
                        dicParts.Remove(k);
                    }
                    // Scores used when the part header gives none: 1 for ordinary questions, the
                    // list "0 0.25 0.5 1" for DS/TF, and 0.5 for fill questions.
                    string defaultScoreStr = "1", listScoreDefault = "0 0.25 0.5 1", fillScoreStr = "0.5";
                    if (trueFalseCount > 0)
                    {
                        // With true/false (DS/TF) items present, the remainder of a 10-point total
                        // is spread over the ordinary questions. Example: 4 DS and 2 DT with 30
                        // questions gives reservedScore = 5 and (10−5)/24 ≈ 0.2083 each. From 10 on, a
                        // flat 0.25 is used.
                        double reservedScore = trueFalseCount + (fillCount * 0.5d);
                        if (reservedScore < 10)
                        {
                            double perQuestionScore = (10d - reservedScore) / (totalQuestionCount - trueFalseCount - fillCount);
                            // Formatted with the current culture, so the decimal separator follows
                            // the machine settings.
                            defaultScoreStr = perQuestionScore.ToString();
                        }
                        else
                            defaultScoreStr = "0.25";
                    }


                    // Only parts in dicParts are drawn. After the folding above, every key here
                    // has an entry in partRange.
                    foreach (int key in dicParts.Keys)
                    {
                        procResult.Add(key, new List<QuestionRange>());
                        statusText = string.Format(LegacyShims.Tr("select_part_question", lang), t.ToString(), (key + 1).ToString());
                        logs.Add(statusText);
                        if (onReport != null)
                        {
                            onReport(this, new EventArgs());
                        }

                        // stt is the number of questions still to draw for this part, and every
                        // drawn range subtracts copyRow.
                        int stt = dicParts[key];
                        int dem = 0;
                        if (partRange.ContainsKey(key))
                            foreach (object[] entry in partRange[key])
                            {
                                // Number of questions in an entry: 1 for a single row, and for a
                                // passage the span minus the passage row itself.
                                int tamStt = (int)entry[1] - (int)entry[0] + 1;
                                if (tamStt > 1)
                                    tamStt--;
                                dem += tamStt;
                            }
                        // Indexes into partRange[key] that have not been drawn yet. It starts in
                        // ascending order, and removing items keeps that order.
                        List<int> undrawn = new List<int>();
                        for (int i = 0; i < partRange[key].Count; i++)
                            undrawn.Add(i);

                        // partSorted holds entries that must be drawn first, ordered by
                        // partTakenSequence. partTaken holds the candidates preferred for random
                        // draws.
                        List<int> partSorted = new List<int>();
                        List<int> partTaken = new List<int>();
                        List<int> partTakenSequence = new List<int>();
                        for (int i = 0; i < partRange[key].Count; i++)
                        {
                            object[] entry = partRange[key][i];
                            if (entry[3].ToString() == "FIXED")
                            {
                                partSorted.Add(i);
                                partTakenSequence.Add(partSorted.Count - 1);
                                continue;
                            }
                            string code = entry[2].ToString().ToLower();
                            if (alreadyShuffleCode.Contains(code))
                                shuffledParentCodes.Add(code);
                            // An entry is preferred when its code is missing from a non-empty
                            // allOriginalPartCode or from a non-empty allExportCode.
                            if ((allOriginalPartCode.Count > 0 && !allOriginalPartCode.Contains(code))
                                || (allExportCode.Count > 0 && !allExportCode.Contains(code)))
                            {
                                partTaken.Add(i);
                            }
                            if (shuffledParentCodes.Count > 0 && shuffledParentCodes.Contains(code))
                            {
                                partSorted.Add(i);
                                partTakenSequence.Add(shuffledParentCodes.IndexOf(code));
                            }
                        }

                        // Fallback: if the duplicate-filter above dropped every candidate, take them all again.
                        if (partTaken.Count == 0)
                        {
                            for (int i = 0; i < partRange[key].Count; i++)
                            {
                                object[] entry = partRange[key][i];
                                string stMa = entry[2].ToString().ToLower();
                                // The codes of this part are also removed from
                                // allOriginalPartCode, so they no longer count as drawn earlier.
                                allOriginalPartCode.RemoveAll(s => stMa.Equals(s));
                                partTaken.Add(i);
                            }
                        }
                        // Skips entries whose answer key has already been used, unless that would
                        // leave none.
                        if (usedAnswerKeys.Count > 0)
                        {
                            var take = new List<int>(partTaken);
                            for (var i = 0; i < take.Count; i++)
                            {
                                object[] entry = partRange[key][take[i]];
                                if (entry[4].ToString() != "" && usedAnswerKeys.ContainsKey(entry[4].ToString()))
                                {
                                    take.RemoveAt(i);
                                    i--;
                                }
                            }
                            if (take.Count > 0)
                            {
                                partTaken = take;
                            }
                        }
                        logs.Add("Chon cau hoi");
                        // Stable ordering of partSorted by the sequence value (selection-style
                        // swap).
                        for (int i = 0; i < partTakenSequence.Count - 1; i++)
                        {
                            if (isStop)
                            {
                                break;
                            }

                            for (var j = i + 1; j < partTakenSequence.Count; j++)
                            {
                                if (isStop)
                                {
                                    break;
                                }

                                if (partTakenSequence[i] > partTakenSequence[j])
                                {
                                    int tam = partTakenSequence[i];
                                    partTakenSequence[i] = partTakenSequence[j];
                                    partTakenSequence[j] = tam;
                                    tam = partSorted[i];
                                    partSorted[i] = partSorted[j];
                                    partSorted[j] = tam;
                                }
                            }
                        }

                        // A part with a fixed question (or an FGR part) takes its questions in source order.
                        bool keepOrderPart = fixedOrderParts.Contains(key) ||
                            partRange[key].Any(a => fixedRows.Contains((int)a[0]));

                        // Draws ranges until the part's quota is used up or the candidates run
                        // out.
                        while (undrawn.Count > 0 && partRange[key].Count > 0 && stt > 0)
                        {
                            if (isStop)
                            {
                                break;
                            }

                            string entryCode = "";
                            // In a keep-order part, index 0 of undrawn is taken, which is the
                            // lowest remaining entry, so entries follow source order.
                            int sortedPick = keepOrderPart ? 0 : rand.Next(undrawn.Count);
                            int entryIndex = undrawn[sortedPick];
                            // Forced entries go first, then preferred candidates, then any undrawn
                            // entry.
                            if (partSorted.Count > 0)
                            {
                                entryIndex = partSorted[0];
                                entryCode = partRange[key][entryIndex][2].ToString().Trim();
                                partSorted.Remove(entryIndex);
                                partTaken.Remove(entryIndex);
                                undrawn.Remove(entryIndex);
                            }
                            else if (partTaken.Count > 0)
                            {
                                int takenPick = keepOrderPart ? 0 : rand.Next(partTaken.Count);
                                // In a keep-order part the first preferred candidate is taken, and
                                // partTaken is in ascending order as well.
                                entryIndex = partTaken[takenPick];
                                entryCode = partRange[key][entryIndex][2].ToString().Trim();
                                partTaken.Remove(entryIndex);
                                undrawn.Remove(entryIndex);
                            }
                            else
                            {
                                // Fallback: the entry picked from undrawn above is used as it is.
                                entryCode = partRange[key][entryIndex][2].ToString().Trim();
                                undrawn.Remove(entryIndex);
                            }

                            arrayFixed.Add(entryCode);
                            entryCode = partRange[key][entryIndex][2].ToString().Trim();
                            drawnCodes.Add(entryCode);
                            var readyForMixContent = new List<QuestionRangeContent>();
                            //Chen cau hoi tron

                            if (!usedAnswerKeys.ContainsKey(partRange[key][entryIndex][4].ToString().Trim()))
                            {
                                usedAnswerKeys.Add(partRange[key][entryIndex][4].ToString().Trim(), new List<string>());
                            }

                            // Header rows and multi-row entries (passages) are "pass" entries, and
                            // their first row is not numbered. copyRow is then the number of child
                            // rows.
                            bool isPass = IsGroupCode(partRange[key][entryIndex][5].ToString())
                                          || partRange[key][entryIndex][5].ToString() == "NH"
                                          || (int)partRange[key][entryIndex][0] < (int)partRange[key][entryIndex][1];
                            int copyRow = 1;
                            if (isPass)
                            {
                                // Example: a passage entry {10, 13} gives copyRow 3, one for each
                                // child row.
                                copyRow = (int)partRange[key][entryIndex][1] - (int)partRange[key][entryIndex][0];
                            }

                            // copyRow is 0 only for a header/passage entry without children. Such
                            // an entry is output as raw content (see contents below) and gets no
                            // sub-questions.
                            if (copyRow != 0)
                            {
                                int i0 = (int)partRange[key][entryIndex][0];
                                // Placeholders of the whole passage, filled once after the inner loop closes.
                                List<Node> passagePlaceholderSrc = null;
                                List<(string bankCode, int stt)> passageChildren = new List<(string bankCode, int stt)>();
                                // Only passage entries carry child types, at index 6.
                                List<string> originalChildTypes = partRange[key][entryIndex].Length > 6
                                    ? (List<string>)partRange[key][entryIndex][6] : null;
                                // The rows of the entry are written into the base exam in source
                                // order. For a pass entry, the first row is the passage itself.
                                for (int i = i0; i <= (int)partRange[key][entryIndex][1]; i++)
                                {
                                    if (isStop)
                                    {
                                        break;
                                    }

                                    QuestionRangeContent content = new QuestionRangeContent();
                                    // A passage child takes its own type from the child-types
                                    // list, offset by the passage row.
                                    if (i > i0
                                        && (IsPrCode(partRange[key][entryIndex][5] as string)
                                            || (string)partRange[key][entryIndex][5] == "ĐV"
                                            || (string)partRange[key][entryIndex][5] == "DV"))
                                    {
                                        // Example: with the passage at row 10, row 12 takes
                                        // originalChildTypes[1].
                                        content.qtype = originalChildTypes[i - i0 - 1];
                                    }
                                    else
                                    {
                                        content.qtype = (string)partRange[key][entryIndex][5];
                                    }
                                    // content.code is the row's bank code, used later to fill the
                                    // passage's cloze tokens with printed numbers.
                                    content.code = RemoveControlChar(tableSrcQuestions.Rows[i].Cells[1].Range.Text).Trim();
                                    readyForMixContent.Add(content);
                                    // A key row is added for every row of the entry, the passage
                                    // row included. Only numbered rows get a number and a score
                                    // below.
                                    Row keyTableRow = new Row(tableAnswers.Document);
                                    tableAnswers.Rows.Add(keyTableRow);
                                    AddCells(keyTableRow, 3, true, true);
                                    Row sourceRow = tableSrcQuestions.Rows[i];
                                    string score = "";
                                    // Score from the part header row, else by question type or the row's own score (column D).
                                    if (partScores.ContainsKey(key) && !string.IsNullOrWhiteSpace(partScores[key]))
                                    {
                                        score = partScores[key];
                                    }
                                    else
                                    {
                                        score = content.qtype == "DS" || content.qtype == "TF" ? listScoreDefault
                                            : content.qtype == "DT" || content.qtype == "FILL" ? fillScoreStr : defaultScoreStr;
                                        if (content.qtype != "DS" && content.qtype != "TF"
                                            && content.qtype != "DT" && content.qtype != "FILL")
                                        {
                                            // A column 3 text such as "0,5đ" replaces the default
                                            // when it gives a positive number. A letter key in
                                            // column 3 reads as 0 and leaves the default.
                                            double paperScore = GetScoreFromText(sourceRow.Cells[3].GetText().Trim());
                                            if (paperScore > 0) score = paperScore.ToString();
                                        }
                                    }
                                    // Index 0 holds the question with its options, and index 1 the
                                    // solution together with any merged rows below.
                                    List<List<Node>> questionParts = ParseQuestionContent(sourceRow.Cells[2]);
                                    if (!isPass)
                                    {
                                        // STT counts only numbered rows, so passages do not use up
                                        // a number.
                                        STT++;
                                        // Remembered so the passage's cloze tokens can be filled
                                        // with the child numbers once all children are written.
                                        passageChildren.Add((content.code, STT + tuCau - 1));

                                        //Ghi ra file dap an (diem)
                                        ndPara = keyTableRow.Cells[0].FirstParagraph;
                                        // Printed number = STT + tuCau − 1. With tuCau 1, the
                                        // first question prints as 1.
                                        ndPara.Runs[0].Text = questionTitle + (STT + tuCau - 1);
                                        ndPara.Runs[0].Font.Bold = true;
                                        ndPara = keyTableRow.Cells[2].FirstParagraph;
                                        ndPara.Runs[0].Text = score;
                                        ndPara.Runs[0].Font.Bold = true;

                                        BorderCell(keyTableRow.Cells[0]);
                                        BorderCell(keyTableRow.Cells[1]);
                                        BorderCell(keyTableRow.Cells[2]);

                                        //Ghi ra file de thi
                                        ndPara = AddParagraph(examBody, questionTitle + (STT + tuCau - 1) + questionSign, examNextNode);
                                        ndPara.Runs[0].Font.Bold = true;
                                        //Ghi ra file loi giai
                                        ndPara = AddParagraph(solutionBody, questionTitle + (STT + tuCau - 1) + questionSign, solutionNextNode);
                                        ndPara.Runs[0].Font.Bold = true;
                                        ndPara.ParagraphFormat.Alignment = ParagraphAlignment.Left;
                                    }

                                    List<Node> questionNodes = new List<Node>();
                                    //Ghi noi dung cot 2
                                    for (int j = 0; j < questionParts[0].Count; j++)
                                    {
                                        questionNodes.Add(ImportNode(examBody, questionParts[0][j], examNextNode));
                                    }
                                    // The solution part goes only into the solution document,
                                    // under the same heading.
                                    for (int j = 0; j < questionParts[1].Count; j++)
                                    {
                                        ImportNode(solutionBody, questionParts[1][j], solutionNextNode);
                                    }
                                    // The first row of a pass entry is the passage text, so option
                                    // parsing runs only for question rows.
                                    if (!isPass || i != (int)partRange[key][entryIndex][0])
                                    {
                                        content.answers = new List<AnswerContent>();
                                        // FindAnswer returns the index of the node where the
                                        // options start. Everything before it is the stem.
                                        int dapAnIndex = FindAnswer(questionNodes, bulletBegin, bulletSymbol, content.answers);
                                        if (content.qtype == "DS" || content.qtype == "TF")
                                        {
                                            // For DS/TF rows with no upper-case options,
                                            // lower-case bullets "a)" and then "a." are tried.
                                            // Adding 32 turns 'A' into 'a'.
                                            if (content.answers.Count == 0 && bulletBegin < 97)
                                            {
                                                dapAnIndex = FindAnswer(questionNodes, bulletBegin + 32, ")", content.answers);
                                                if (content.answers.Count == 0)
                                                {
                                                    dapAnIndex = FindAnswer(questionNodes, bulletBegin + 32, ".", content.answers);
                                                }
                                            }
                                        }

                                        if (dapAnIndex >= 0)
                                        {
                                            // Example: with the stem in nodes 0–1 and options from
                                            // node 2, contents holds nodes 0 and 1, and the option
                                            // nodes live in content.answers.
                                            content.contents = questionNodes.GetRange(0, dapAnIndex);
                                        }
                                        else
                                        {
                                            content.contents = questionNodes;
                                        }
                                    }
                                    else
                                    {
                                        content.answers = new List<AnswerContent>();
                                        passagePlaceholderSrc = questionNodes;
                                        // The passage keeps a clone for the variants, so filling
                                        // the cloze blanks in the base exam does not change what
                                        // the variants copy.
                                        content.contents = questionNodes.Select(n => n.Clone(true)).ToList<Node>();
                                    }
                                    // A separate solution goes into a new key row labelled "1",
                                    // copied from its second node on.
                                    if (questionParts[1].Count > 0)
                                    {
                                        keyTableRow = new Row(keyTableRow.Document);
                                        tableAnswers.Rows.Add(keyTableRow);
                                        AddCells(keyTableRow, 3, true, true);
                                        keyTableRow.Cells[0].FirstParagraph.Runs[0].Text = "1";
                                        keyTableRow.Cells[1].GetChildNodes(NodeType.Any, false).Clear();
                                        for (int j = 1; j < questionParts[1].Count; j++)
                                        {
                                            keyTableRow.Cells[1].AppendChild(keyTableRow.Document.ImportNode(questionParts[1][j], true, ImportFormatMode.KeepSourceFormatting));
                                        }
                                    }
                                    else
                                    {
                                        logs.Add("Chen dap an cho de goc");
                                        // For mode "1" or "FIXED", the whole content cell of the
                                        // source row is copied into the key's middle column.
                                        if (partRange[key][entryIndex][3].ToString() == "1" || partRange[key][entryIndex][3].ToString() == "FIXED")
                                        {
                                            keyTableRow.Cells[1].GetChildNodes(NodeType.Any, false).Clear();
                                            foreach (Node transNode in sourceRow.Cells[2].GetChildNodes(NodeType.Any, false))
                                            {
                                                keyTableRow.Cells[1].AppendChild(keyTableRow.Document.ImportNode(transNode, true, ImportFormatMode.KeepSourceFormatting));
                                            }
                                        }
                                        else
                                        {
                                            // Copy the answer rows merged below the question row.
                                            int mergeOffset = 0;
                                            // Copies the answer rows merged below the question.
                                            // The first merged row reuses the key row just added,
                                            // and each continuation adds its own row. The scan
                                            // stops at the first row that is neither.
                                            for (bool isFirstMergedRow = true; mergeOffset + i < tableSrcQuestions.Rows.Count; mergeOffset++)
                                            {
                                                try
                                                {
                                                    Row? mergedRow = tableSrcQuestions.Rows[mergeOffset + i];

                                                    // A merged block starts with CellMerge.First on the
                                                    // question row and continues with CellMerge.Previous
                                                    // rows.
                                                    if ((mergedRow.Cells[0].CellFormat.VerticalMerge == CellMerge.First && isFirstMergedRow)
                                                        || mergedRow.Cells[0].CellFormat.VerticalMerge == CellMerge.Previous)
                                                    {
                                                        if (!isFirstMergedRow)
                                                        {
                                                            keyTableRow = new Row(tableAnswers.Document);
                                                            tableAnswers.Rows.Add(keyTableRow);
                                                            AddCells(keyTableRow, 3, true, true);
                                                            // Continuation rows are labelled with their offset
                                                            // from the question row.
                                                            keyTableRow.Cells[0].FirstParagraph.Runs[0].Text = mergeOffset.ToString();
                                                        }
                                                        else
                                                        {
                                                            isFirstMergedRow = false;
                                                            keyTableRow = tableAnswers.Rows[tableAnswers.Rows.Count - 1];
                                                        }

                                                        keyTableRow.Cells[1].GetChildNodes(NodeType.Any, false).Clear();
                                                        foreach (Node transNode in mergedRow.Cells[2].GetChildNodes(NodeType.Any, false))
                                                        {
                                                            keyTableRow.Cells[1].AppendChild(keyTableRow.Document.ImportNode(transNode, true, ImportFormatMode.KeepSourceFormatting));
                                                        }
                                                        // The score cell receives column 3's raw range text,
                                                        // control characters included.
                                                        keyTableRow.Cells[2].FirstParagraph.Runs[0].Text = mergedRow.Cells[3].Range.Text; //lay thong tin diem
                                                    }
                                                    else
                                                    {
                                                        break;
                                                    }
                                                }
                                                catch
                                                {
                                                }
                                            }
                                        }
                                    }
                                    if (!isPass)
                                    {
                                        // Numbered rows only. The order of this list defines the
                                        // base numbering that the variant key lookup uses.
                                        string questionType = content.qtype.ToUpper();
                                        orderedQuestions.Add(new string[] { RemoveControlChar(tableSrcQuestions.Rows[i].Cells[3].Range.Text).Trim(), questionType, score, content.answers.Count.ToString() });
                                    }
                                    // Only the first row of a pass entry is treated as the
                                    // passage, and every later row is numbered.
                                    isPass = false;


                                }
                                // The passage's cloze tokens in the base exam become the base
                                // numbers of its children.
                                if (passagePlaceholderSrc != null)
                                {
                                    FillClozeBlanks(passagePlaceholderSrc, passageChildren);
                                }

                            }

                            //lay dap an cua cac cau tron
                            stt -= copyRow;
                            // keepPosition comes from fixedRows on the entry's first row, and
                            // subQuestions holds the passage, if any, followed by its questions.
                            procResult[key].Add(new QuestionRange()
                            {
                                id = startPoint,
                                subQuestions = readyForMixContent,
                                mixChildren = IsMixedPrCode((string)partRange[key][entryIndex][5]),
                                keepPosition = fixedRows.Contains((int)partRange[key][entryIndex][0]),
                                type = (string)partRange[key][entryIndex][3],
                                contents = copyRow == 0 ? tableSrcQuestions.Rows[int.Parse(partRange[key][entryIndex][0].ToString())].Cells[2].GetChildNodes(NodeType.Any, false).ToList() : new List<Node>()
                            });
                            // Ids step by copyRow + 5, so ids of different ranges never collide.
                            startPoint += copyRow + 5;
                        }
                    }
                    string variantFile = "";
                    // Variants are built only when at least one part was drawn.
                    if (procResult.Count > 0)
                    {
                        if (dtAnswerHorizontal == null)
                        {
                            dtAnswerHorizontal = new DataTable();
                            dtAnswerHorizontal.Columns.Add("Câu hỏi").Caption = LegacyShims.Tr("question_col_label", lang);
                            for (int i = 0; i < orderedQuestions.Count; i++)
                            {
                                if (isStop)
                                {
                                    break;
                                }
                                DataRow questionRow = dtAnswerHorizontal.NewRow();
                                // Rows are numbered as in the base exam. Example: tuCau 1 gives
                                // rows 1, 2, 3 and so on.
                                questionRow["Câu hỏi"] = i + (resetIndex ? 1 : tuCau);
                                dtAnswerHorizontal.Rows.Add(questionRow);
                            }
                            dtAnswerVertical = new DataTable();
                            dtAnswerVertical.Columns.Add("Mã đề").Caption = LegacyShims.Tr("test_code", lang);
                            dtAnswerVertical.Columns.Add("Câu hỏi").Caption = LegacyShims.Tr("question_col_label", lang);
                            dtAnswerVertical.Columns.Add("Đáp án").Caption = LegacyShims.Tr("correct_col_label", lang);
                            dtAnswerVertical.Columns.Add("Điểm").Caption = LegacyShims.Tr("score", lang);
                        }
                        // One pass per variant. variantCount is testCount.
                        for (int subTest = 1; subTest <= variantCount; subTest++)
                        {
                            logs.Add("Tron de con:" + subTest.ToString());
                            if (isStop)
                            {
                                break;
                            }
                            variantNumber++;
                            // Supplied test codes are used in order, and after those run out, a
                            // 3-digit number from the running counter variantNumber.
                            string testCode = resultIndex < testCodes.Count ? testCodes[resultIndex] : FixLength(variantNumber.ToString(), 3, 0, new List<int>());
                            resultIndex++;
                            // Example: two variants with code 101 give the columns "Đề 101" and
                            // "Đề 101_2".
                            string columnName = "Đề " + testCode;
                            // Duplicate codes get a "_subTest" suffix on the column name, and
                            // this variant's keys are written to that column.
                            if (dtAnswerHorizontal.Columns.Contains(columnName))
                            {
                                columnName = columnName + "_" + subTest.ToString();
                            }
                            dtAnswerHorizontal.Columns.Add(columnName).Caption = testCode;
                            // Set after each option block. When the previous question had no
                            // options, a blank paragraph is added before a question that is a
                            // table only.
                            bool noAnswers = false;
                            // In a variant, STT is the printed position and starts at 1. Printed
                            // number = STT + tuCau − 1.
                            STT = 1;
                            // Named "<round>.<variant>_<code>.docx" in folder, for example
                            // "1.2_102.docx".
                            variantFile = System.IO.Path.Combine(folder.ToString(), t.ToString() + "." + subTest.ToString() + "_" + testCode + ".docx");
                            if (System.IO.File.Exists(variantFile))
                            {
                                System.IO.File.Delete(variantFile);
                            }
                            System.IO.File.Copy(templateFile, variantFile);
                            variantDoc = new ZalbeTra.Words.Document(variantFile);
                            // Variant paths are collected only for merging them into one file
                            // later.
                            if (isOneFileOutput)
                            {
                                resultTestFiles.Add(variantFile);
                            }
                            ReplaceAll(variantDoc, "{MADE}", testCode, true);
                            ReplaceAll(variantDoc, "{CODE}", testCode, true);
                            ReplaceAll(variantDoc, "{DURATION}", duration.ToString(), true);
                            ReplaceAll(variantDoc, "{THOI_GIAN}", duration.ToString(), true);
                            ReplaceAll(variantDoc, "{ORGANIZATION}", org, true);
                            ReplaceAll(variantDoc, "{PARENT_ORG}", manageOrg, true);
                            ReplaceAll(variantDoc, "{DON_VI}", org, true);
                            ReplaceAll(variantDoc, "{BO_QUAN_LY}", manageOrg, true);
                            ReplaceAll(variantDoc, "{SUBJECT}", subject, true);
                            ReplaceAll(variantDoc, "{MON_THI}", subject, true);
                            ReplaceAll(variantDoc, "{TITLE}", examTitle, true);
                            ReplaceAll(variantDoc, "{KY_THI}", examTitle, true);
                            ndPara = GetParagraph(variantDoc, "{NOIDUNG}");
                            if (ndPara == null)
                            {
                                ndPara = GetParagraph(variantDoc, "{CONTENT}");
                            }
                            CompositeNode variantBody = ndPara.ParentNode;
                            Node variantNextNode = ndPara.NextSibling;
                            ndPara.Remove();

                            List<QuestionRange> mixedRanges = new List<QuestionRange>();
                            List<string> mixedAnswers = new List<string>();
                            // Starts as the source keys in base order and is overwritten below for
                            // each printed number.
                            mixedAnswers.AddRange(orderedQuestions.Select(x => x[0]));
                            List<int> partStarts = new List<int>();
                            List<int> mixedStts = new List<int>();
                            // Index of this variant's first row in mixRuleTable. Rows are added in
                            // source order and then rewritten in printed order from this index.
                            int mixRuleStart = mixRuleTable.Rows.Count;
                            List<DataRow> mixRows = new List<DataRow>();
                            // Source numbering in draw order, shared by all parts. Each range
                            // takes size consecutive numbers starting here.
                            int sttIndex = 1;
                            // First stt of a range → number of numbered questions it holds. Used
                            // by ShuffleAroundFixed and when CAUHOI is rewritten.
                            Dictionary<int, int> sizes = new Dictionary<int, int>();
                            // Child permutations keyed by the first stt, for the CAUHOI rewrite.
                            Dictionary<int, int[]> childOrders = new Dictionary<int, int[]>();
                            // The same permutations keyed by the range object, for reordering
                            // sub-questions when they are written.
                            Dictionary<QuestionRange, int[]> rangeChildOrders = new Dictionary<QuestionRange, int[]>();
                            step = 0;
                            max = orderedQuestions.Count;
                            statusText = string.Format(LegacyShims.Tr("mixing_test_number", lang), t.ToString() + " - " + subTest.ToString() + ":" + testCode);
                            logs.Add(statusText);
                            if (onReport != null)
                            {
                                onReport(this, new EventArgs());
                            }

                            List<int> partKeys = new List<int>();
                            foreach (int partKey in dicParts.Keys)
                            {
                                partKeys.Add(partKey);
                            }
                            var partRanges = new Dictionary<int, List<QuestionRange>>();
                            var partStts = new Dictionary<int, List<int>>();
                            var partFirstStt = new Dictionary<int, int>();
                            var partSize = new Dictionary<int, int>();
                            foreach (int partKey in partKeys)
                            {
                                if (isStop)
                                {
                                    break;
                                }
                                var ranges = new List<QuestionRange>(procResult[partKey]);
                                var stts = new List<int>();
                                partFirstStt[partKey] = sttIndex;
                                for (int r = 0; r < ranges.Count; r++)
                                {
                                    if (isStop)
                                    {
                                        break;
                                    }
                                    // Ranges without sub-questions get no number and no stt.
                                    if (ranges[r].subQuestions.Count == 0)
                                    {
                                        continue;
                                    }
                                    stts.Add(sttIndex);
                                    // A passage with n entries (passage + n−1 children) takes n−1
                                    // numbers. A single question takes 1.
                                    int size = ranges[r].subQuestions.Count > 1 ? ranges[r].subQuestions.Count - 1 : 1;
                                    sizes.Add(sttIndex, size);
                                    // Mixed passages (MPR/DVT) draw a permutation of their
                                    // children, keyed by both the first stt and the range object.
                                    if (ranges[r].mixChildren && size > 1)
                                    {
                                        int[] childOrder = ShuffledOrder(size, rand);
                                        childOrders[sttIndex] = childOrder;
                                        rangeChildOrders[ranges[r]] = childOrder;
                                    }
                                    // One mixRuleTable row per numbered question, added in source
                                    // order.
                                    for (int s = 0; s < size; s++)
                                    {
                                        if (isStop)
                                        {
                                            break;
                                        }
                                        DataRow mixRow = mixRuleTable.NewRow();
                                        mixRuleTable.Rows.Add(mixRow);
                                        mixRow["MAMON"] = "TN";
                                        mixRow["MADE"] = variantNumber.ToString();
                                        // CAUTRON is the number printed in this variant. CAUHOI is
                                        // overwritten below with the source number once the order
                                        // is known.
                                        mixRow["CAUHOI"] = sttIndex + (resetIndex ? 0 : tuCau - 1);
                                        mixRow["CAUTRON"] = sttIndex + (resetIndex ? 0 : tuCau - 1);
                                        mixRow["TRONCL1"] = "A";
                                        mixRow["TRONCL2"] = "B";
                                        mixRow["TRONCL3"] = "C";
                                        mixRow["TRONCL4"] = "D";
                                        mixRow["TRONCL5"] = "E";
                                        mixRow["TRONCL6"] = "F";
                                        mixRow["TRONCL7"] = "G";
                                        mixRow["TRONCL8"] = "H";
                                        mixRows.Add(mixRow);
                                        sttIndex++;
                                    }
                                }
                                // Parts are shuffled one at a time, except FGR parts and the case
                                // where shuffleAsOnePool is true, where the shuffle runs after all parts are
                                // concatenated.
                                if (!shuffleAsOnePool && stts.Count > 0 && !fixedOrderParts.Contains(partKey) && ranges.Any(q => q.keepPosition))
                                {
                                    ShuffleAroundFixed(ranges, stts, sizes, rand);
                                }
                                else if (!shuffleAsOnePool && stts.Count > 0 && !fixedOrderParts.Contains(partKey))
                                {
                                    var shuffledRanges = new List<QuestionRange>();
                                    var remainingStts = new List<int>(stts);
                                    stts = new List<int>();
                                    // Ranges are picked at random without replacement, and each
                                    // range's stt moves with it.
                                    while (ranges.Count > 0)
                                    {
                                        int pick = rand.Next(ranges.Count);
                                        shuffledRanges.Add(ranges[pick]);
                                        ranges.RemoveAt(pick);
                                        stts.Add(remainingStts[pick]);
                                        remainingStts.RemoveAt(pick);
                                    }
                                    ranges = shuffledRanges;
                                }
                                partRanges[partKey] = ranges;
                                partStts[partKey] = stts;
                                // Number of question numbers the part uses.
                                partSize[partKey] = sttIndex - partFirstStt[partKey];
                            }
                            // Parts in dicParts order that were processed. A stop can leave some
                            // out.
                            List<int> originalParts = partKeys.Where(partRanges.ContainsKey).ToList();
                            // Only parts with a header row move, and the numbering is rebuilt from
                            // the new order.
                            List<int> partOrder = ShuffleParts ? ShufflePartOrder(originalParts, dicHeader, rand) : originalParts;
                            List<int> orderedPartKeys = new List<int>();
                            var newPartFirstStt = new Dictionary<int, int>();
                            // New first number of each part after reordering. Example: part sizes
                            // 5 and 3 with order {1, 0} put part 1 at 1 and part 0 at 4.
                            int nextStt = 1;
                            foreach (int partKey in partOrder)
                            {
                                // Printed positions where a part starts. Header output is keyed on
                                // these positions.
                                partStarts.Add(nextStt);
                                orderedPartKeys.Add(partKey);
                                newPartFirstStt[partKey] = nextStt;
                                nextStt += partSize[partKey];
                                // Ranges and stts are concatenated in the new part order.
                                mixedRanges.AddRange(partRanges[partKey]);
                                mixedStts.AddRange(partStts[partKey]);
                            }
                            var partHeaders = new Dictionary<int, List<int>>();
                            var partNumbers = new Dictionary<int, string>();
                            for (int i = 0; i < originalParts.Count; i++)
                            {
                                int previousPart = i > 0 ? originalParts[i - 1] : -1;
                                int currentPart = originalParts[i];
                                // Every header with an index in (previous part, current part] is
                                // printed before the current part. This also takes in headers of
                                // parts that ended up with no questions.
                                List<int> headers = dicHeader.Keys.Where(h => h > previousPart && h <= currentPart).OrderBy(h => h).ToList();
                                partHeaders[currentPart] = headers;
                                if (ShuffleParts)
                                {
                                    // The label is read from the source header rows, so it shows
                                    // the part's source position.
                                    var label = FindPartLabel(headers.SelectMany(h =>
                                        tableSrcQuestions.Rows[dicHeader[h]].Cells[2].GetChildNodes(NodeType.Paragraph, true).Cast<Paragraph>()));
                                    if (label.HasValue)
                                    {
                                        // Only the numeral is kept, for example "II" from "Phần
                                        // II".
                                        partNumbers[currentPart] = label.Value.Item2.Value;
                                    }
                                }
                            }
                            // labeledParts lists labelled parts in source order and labeledOrder
                            // in the new order. A moved part takes the label at its new index.
                            // Example: {0,2} reordered to {2,0} gives part 2 the label of part 0.
                            List<int> labeledParts = originalParts.Where(partNumbers.ContainsKey).ToList();
                            List<int> labeledOrder = partOrder.Where(partNumbers.ContainsKey).ToList();
                            if (shuffleAsOnePool && mixedRanges.Any(q => q.keepPosition))
                            {
                                ShuffleAroundFixed(mixedRanges, mixedStts, sizes, rand);
                            }
                            else if (shuffleAsOnePool)
                            {
                                var shuffledRanges = new List<QuestionRange>();
                                var shuffledStts = new List<int>();
                                while (mixedRanges.Count > 0)
                                {
                                    int pick = rand.Next(mixedRanges.Count);
                                    shuffledRanges.Add(mixedRanges[pick]);
                                    mixedRanges.RemoveAt(pick);
                                    shuffledStts.Add(mixedStts[pick]);
                                    mixedStts.RemoveAt(pick);
                                }
                                mixedStts = shuffledStts;
                                mixedRanges = shuffledRanges;
                            }
                            // Rows are written in the printed order. For each range, the source
                            // number of each sub-question goes into CAUHOI, permuted for a mixed
                            // passage. Example: first stt 5, childOrder {2,0,1} → 7, 5, 6.
                            int mixRowIndex = mixRuleStart;
                            for (int r = 0; r < mixedStts.Count; r++)
                            {
                                if (isStop)
                                {
                                    break;
                                }
                                int firstStt = mixedStts[r];
                                int size = sizes[firstStt];
                                int[] childOrder;
                                // Ranges that are not mixed passages have no child order, so their
                                // sources map in order.
                                childOrders.TryGetValue(firstStt, out childOrder);
                                for (int s = 0; s < size; s++)
                                {
                                    if (isStop)
                                    {
                                        break;
                                    }
                                    mixRuleTable.Rows[mixRowIndex]["CAUHOI"] = firstStt + (childOrder != null ? childOrder[s] : s) + (resetIndex ? 0 : tuCau - 1);
                                    mixRowIndex++;
                                }
                            }

                            // Ranges are written in printed order, and STT advances once per
                            // numbered question.
                            for (int r = 0; r < mixedRanges.Count; r++)
                            {
                                if (isStop)
                                {
                                    break;
                                }
                                List<QuestionRangeContent> subQuestions = mixedRanges[r].subQuestions;
                                int[] childOrder;
                                // For a mixed passage, the passage stays first and the children
                                // follow in the drawn order. Example: childOrder {2,0,1} gives
                                // passage, child 2, child 0, child 1.
                                if (rangeChildOrders.TryGetValue(mixedRanges[r], out childOrder))
                                {
                                    List<QuestionRangeContent> subs = subQuestions;
                                    subQuestions = new List<QuestionRangeContent>() { subs[0] };
                                    subQuestions.AddRange(childOrder.Select(o2 => subs[1 + o2]));
                                }
                                if (!shuffleAsOnePool)
                                {
                                    // A header/passage without children is output as-is and not
                                    // numbered.
                                    if (mixedRanges[r].subQuestions.Count == 0 && mixedRanges[r].contents.Count > 0)
                                    {
                                        foreach (Node node in mixedRanges[r].contents)
                                        {
                                            Node imported = ImportNode(variantBody, node, variantNextNode);
                                            if (imported.NodeType == NodeType.Paragraph)
                                            {
                                                Paragraph para = (Paragraph)imported;
                                                para.ParagraphFormat.LineSpacingRule = LineSpacingRule.Multiple;
                                                para.ParagraphFormat.LineSpacing = 12 + lineHeight * 6;
                                                para.ParagraphFormat.Alignment = ((Paragraph)node).ParagraphFormat.Alignment;
                                            }
                                        }
                                        continue;
                                    }
                                    // Headers are printed only when the current number STT is
                                    // exactly where a part starts.
                                    int partIndex = partStarts.IndexOf(STT);
                                    // Each part start has its list of header indexes, which can be
                                    // empty when the part was opened by a passage.
                                    List<int> headers = partIndex < 0 ? new List<int>() : partHeaders[orderedPartKeys[partIndex]];
                                    if (headers.Count > 0)
                                    {
                                        var headerNodes = new List<Node>();
                                        foreach (int header in headers)
                                        {
                                            Row headerRow = tableSrcQuestions.Rows[dicHeader[header]];
                                            // Header content of two characters or fewer, such as a
                                            // bare numeral, is not printed.
                                            if (headerRow.Cells[2].GetText().Trim().Length > 2)
                                            {
                                                foreach (Node node in headerRow.Cells[2].GetChildNodes(NodeType.Any, false))
                                                {
                                                    Node imported = ImportNode(variantBody, node, variantNextNode);
                                                    if (imported.NodeType == NodeType.Paragraph)
                                                    {
                                                        Paragraph para = (Paragraph)imported;
                                                        para.ParagraphFormat.LineSpacingRule = LineSpacingRule.Multiple;
                                                        para.ParagraphFormat.LineSpacing = 12 + lineHeight * 6;
                                                        para.ParagraphFormat.Alignment = ((Paragraph)node).ParagraphFormat.Alignment;
                                                    }
                                                    // The imported copies are collected so that their
                                                    // part label and citations can be renumbered.
                                                    headerNodes.Add(imported);
                                                }
                                            }
                                        }
                                        if (ShuffleParts)
                                        {
                                            int movedPart = orderedPartKeys[partIndex];
                                            // firstNumber is the part's numbering in source order.
                                            // The shift to its new position is applied only when
                                            // numbering does not restart.
                                            int firstNumber = partFirstStt[movedPart] + tuCau - 1;
                                            RenumberMovedPartHeader(ParagraphsOf(headerNodes),
                                                partNumbers.ContainsKey(movedPart) ? partNumbers[labeledParts[labeledOrder.IndexOf(movedPart)]] : null,
                                                resetIndex ? 0 : newPartFirstStt[movedPart] - partFirstStt[movedPart],
                                                firstNumber, firstNumber + partSize[movedPart] - 1);
                                        }
                                        if (resetIndex)
                                        {
                                            // The next question then prints as 1 after a part
                                            // header.
                                            tuCau = -STT + 2;
                                        }
                                    }
                                }
                                int subCount = subQuestions.Count;
                                int firstSub = 0;
                                // A range with more than one sub-question is a passage. Its first
                                // entry is printed unnumbered between blank paragraphs, and the
                                // children start at index 1.
                                if (subCount > 1)
                                {
                                    firstSub = 1;
                                    AddParagraph(variantBody, "", variantNextNode);
                                    var passageNodes = new List<Node>();
                                    foreach (Node node in subQuestions[0].contents)
                                    {
                                        Node imported = ImportNode(variantBody, node, variantNextNode);
                                        if (imported.NodeType == NodeType.Paragraph)
                                        {
                                            Paragraph para = (Paragraph)imported;
                                            para.ParagraphFormat.LineSpacingRule = LineSpacingRule.Multiple;
                                            para.ParagraphFormat.LineSpacing = 12 + lineHeight * 6;
                                            para.ParagraphFormat.Alignment = ((Paragraph)node).ParagraphFormat.Alignment;
                                        }
                                        passageNodes.Add(imported);
                                    }
                                    // The imported passage text is joined so that its "câu N"
                                    // citations can be found.
                                    string passageText = "";
                                    foreach (Node node in passageNodes)
                                    {
                                        passageText += node.Range.Text;
                                    }
                                    // In a mixed passage, RenumberMixedPassage maps the cited
                                    // numbers to the shuffled children. Otherwise the first n−1
                                    // "câu N" citations are renumbered sequentially in ascending
                                    // order of their old numbers.
                                    if (childOrder != null)
                                    {
                                        // The first child's printed number is the base for the
                                        // renumbered citations.
                                        RenumberMixedPassage(passageNodes, passageText, childOrder, STT + tuCau - 1);
                                    }
                                    else
                                    {
                                        MatchCollection mentions = new Regex("[Cc]âu\\s+(\\d+)").Matches(passageText);
                                        var oldNumbers = new List<string>();
                                        var newNumbers = new List<string>();
                                        // Only as many citations as there are children are mapped,
                                        // in text order, to consecutive new numbers starting at
                                        // the first child's number.
                                        for (int m = 0; m < mentions.Count && m < subCount - 1; m++)
                                        {
                                            oldNumbers.Add(mentions[m].Groups[1].Value);
                                            newNumbers.Add((STT + m + tuCau - 1).ToString());
                                        }
                                        // The swaps move each old number together with its new
                                        // number, so the pairs are reordered by old number only
                                        // for the replacement passes. Example: "câu 7" and then
                                        // "câu 5" at STT 20 map 7→20 and 5→21.
                                        for (int a = 0; a < oldNumbers.Count - 1; a++)
                                        {
                                            for (int b = a + 1; b < oldNumbers.Count; b++)
                                            {
                                                int na, nb;
                                                if (int.TryParse(oldNumbers[a], out na) && int.TryParse(oldNumbers[b], out nb) && na > nb)
                                                {
                                                    string tam = oldNumbers[a];
                                                    oldNumbers[a] = oldNumbers[b];
                                                    oldNumbers[b] = tam;
                                                    tam = newNumbers[a];
                                                    newNumbers[a] = newNumbers[b];
                                                    newNumbers[b] = tam;
                                                }
                                            }
                                        }
                                        // Two-phase replacement through "#MPRm#" placeholders,
                                        // largest old number first, so a new number is never
                                        // rewritten again and "Câu 1" never hits "Câu 12".
                                        for (int m = oldNumbers.Count - 1; m >= 0; m--)
                                        {
                                            ReplaceTextInNodes(passageNodes, "Câu " + oldNumbers[m], "Câu #MPR" + m + "#");
                                            ReplaceTextInNodes(passageNodes, "câu " + oldNumbers[m], "câu #MPR" + m + "#");
                                        }
                                        for (int m = 0; m < oldNumbers.Count; m++)
                                        {
                                            ReplaceTextInNodes(passageNodes, "Câu #MPR" + m + "#", "Câu " + newNumbers[m]);
                                            ReplaceTextInNodes(passageNodes, "câu #MPR" + m + "#", "câu " + newNumbers[m]);
                                        }
                                    }
                                    // Children get consecutive numbers from STT in printed order,
                                    // so the tokens follow the shuffled children.
                                    FillClozeBlanks(passageNodes, subQuestions.Skip(1).Select((q, index) => (q.code, STT + index + tuCau - 1)));
                                }
                                for (int s = firstSub; s < subCount; s++)
                                {
                                    if (isStop)
                                    {
                                        break;
                                    }
                                    statusText = string.Format(LegacyShims.Tr("mix_test_number", lang), t, subTest, testCode, STT);
                                    logs.Add(statusText);
                                    step++;
                                    if (onReport != null)
                                    {
                                        onReport(this, new EventArgs());
                                    }
                                    double scale = 1;
                                    QuestionRangeContent question = subQuestions[s];
                                    // A question whose only content is a table of one or two
                                    // columns, directly or as the first child of a composite, is
                                    // treated as a table question. Its heading is not given the
                                    // font settings below.
                                    bool hasContent = question.contents.Count > 0;
                                    Table contentTable = null;
                                    if (question.contents.Count == 1)
                                    {
                                        if (question.contents[0] is Table firstTable)
                                        {
                                            if (firstTable.FirstRow.Cells.Count == 1 || firstTable.FirstRow.Cells.Count == 2)
                                            {
                                                contentTable = firstTable;
                                            }
                                        }
                                        else if (question.contents[0] is CompositeNode composite)
                                        {
                                            if (composite.FirstChild is Table innerTable)
                                            {
                                                if (innerTable.FirstRow.Cells.Count == 1 || innerTable.FirstRow.Cells.Count == 2)
                                                {
                                                    contentTable = innerTable;
                                                }
                                            }
                                        }
                                    }
                                    bool firstNode = true;
                                    if (noAnswers && hasContent && contentTable != null)
                                    {
                                        AddParagraph(variantBody, "", variantNextNode);
                                    }
                                    if (hasContent)
                                    {
                                        if (subCount > 1 && s == firstSub)
                                        {
                                            AddParagraph(variantBody, "", variantNextNode);
                                        }
                                        if (contentTable == null)
                                        {
                                            ndPara = AddParagraph(variantBody, questionTitle + (STT + tuCau - 1) + questionSign, variantNextNode);
                                            ndPara.ParagraphFormat.SpaceBefore = (float)spaceQ;
                                            ndPara.ParagraphFormat.LineSpacingRule = LineSpacingRule.Multiple;
                                            ndPara.ParagraphFormat.LineSpacing = 12 + lineHeight * 6;
                                            ndPara.ParagraphFormat.LeftIndent = 0;
                                            ndPara.ParagraphFormat.Style.Font.Bold = false;
                                            ndPara.Runs[0].Font.Bold = true;
                                            ndPara.Runs[0].Font.Size = 12;
                                            ndPara.Runs[0].Font.Name = "Times New Roman";
                                        }
                                        else
                                        {
                                            ndPara = AddParagraph(variantBody, questionTitle + (STT + tuCau - 1) + questionSign, variantNextNode);
                                            ndPara.ParagraphFormat.SpaceBefore = (float)spaceQ;
                                            ndPara.ParagraphFormat.LineSpacingRule = LineSpacingRule.Multiple;
                                            ndPara.ParagraphFormat.LineSpacing = 12 + lineHeight * 6;
                                        }
                                        foreach (Node node in question.contents)
                                        {
                                            // The first paragraph of the question is merged into
                                            // the heading paragraph, so the number and the stem
                                            // share one line. Later nodes follow as their own
                                            // blocks.
                                            if (firstNode && node is Paragraph)
                                            {
                                                Paragraph para = (Paragraph)node;
                                                ndPara.ParagraphFormat.Alignment = para.ParagraphFormat.Alignment;
                                                foreach (Node child in para.GetChildNodes(NodeType.Any, false))
                                                {
                                                    ImportNode(ndPara, child);
                                                }
                                            }
                                            else
                                            {
                                                ImportNode(variantBody, node, variantNextNode);
                                            }
                                            firstNode = false;
                                        }
                                    }
                                    logs.Add("Dan dap an");
                                    // DT and CAL questions get no option table. Only the identity
                                    // letters are recorded for each parsed option.
                                    if (question.qtype.ToUpper() == "DT" || question.qtype.ToUpper() == "CAL")
                                    {
                                        for (int a = 0; a < question.answers.Count; a++)
                                        {
                                            if (isStop)
                                            {
                                                break;
                                            }
                                            if (!mixRuleTable.Columns.Contains("TRONCL" + (a + 1)))
                                            {
                                                mixRuleTable.Columns.Add("TRONCL" + (a + 1));
                                            }
                                            // DT/CAL answers are not shuffled. The identity
                                            // letters are recorded for the row of this printed
                                            // number.
                                            mixRuleTable.Rows[mixRuleStart + STT - 1]["TRONCL" + (a + 1)] = ((char)(bulletBegin + a)).ToString();
                                        }
                                    }
                                    else
                                    {
                                        List<AnswerContent> answers = question.answers;
                                        float maxLength = 0;
                                        float averageLength = 0;
                                        int columns = 1;
                                        // DS statements skip the width estimate, so columns stays
                                        // 1 and they are laid out one per row.
                                        if (question.qtype != "DS")
                                        {
                                            for (int a = 0; a < answers.Count; a++)
                                            {
                                                if (isStop)
                                                {
                                                    break;
                                                }
                                                // Estimated length in characters: the run text of
                                                // paragraphs, the trimmed range text of other nodes,
                                                // plus the width of shapes.
                                                float length = 0;
                                                foreach (Node node in answers[a].contents)
                                                {
                                                    List<RectangleF> shapes = new List<RectangleF>();
                                                    GetShapes(node, shapes);
                                                    foreach (RectangleF shape in shapes)
                                                    {
                                                        // A picture or equation counts as one character per
                                                        // 6 points of width.
                                                        length += (int)(shape.Width / 6d);
                                                    }
                                                    if (node is Paragraph)
                                                    {
                                                        foreach (Run run in ((Paragraph)node).Runs)
                                                        {
                                                            length += run.GetText().Length;
                                                        }
                                                        continue;
                                                    }
                                                    length += node.Range.Text.Trim().Length;
                                                }
                                                maxLength = Math.Max(length, maxLength);
                                                averageLength = length + averageLength;
                                            }
                                            if (answers.Count > 0)
                                            {
                                                averageLength /= answers.Count;
                                                noAnswers = false;
                                            }
                                            else
                                            {
                                                noAnswers = true;
                                            }
                                            // A floor of 10 characters limits how many columns
                                            // short options can produce.
                                            if (averageLength < 10)
                                            {
                                                averageLength = 10;
                                            }
                                            if (averageLength > 0)
                                            {
                                                // Number of answer columns: about 80 characters less
                                                // the indent, divided by the average answer length
                                                // (at least 10). 3 columns are cut to 2. Answers
                                                // longer than 44 force 1 column, and those of 22 or
                                                // more cap it at 2. Example: average 12, no indent →
                                                // ceil(6.67) = 7, then capped at the number of
                                                // answers.
                                                columns = (int)Math.Ceiling((80d * scale - indentA) / averageLength);
                                                if (columns == 3)
                                                {
                                                    columns = 2;
                                                }
                                            }
                                            // Example: 4 options averaging 25 characters with a
                                            // longest of 30 give ceil(3.2) = 4, and a longest of
                                            // 22 or more then caps this at 2.
                                            if (maxLength > 44d * scale - indentA)
                                            {
                                                columns = 1;
                                            }
                                            else if (maxLength >= 22d * scale - indentA / 2d && columns > 2)
                                            {
                                                columns = 2;
                                            }
                                            if (columns > answers.Count)
                                            {
                                                columns = answers.Count;
                                            }
                                        }
                                        // Printed letters always run from 'A' in printed order,
                                        // and the source letter comes from answerOrder.
                                        int letter = 65;
                                        int col = 0;
                                        int rowIndex = 0;
                                        // answerOrder[a] is the source index shown at printed
                                        // position a.
                                        List<int> answerOrder = new List<int>();
                                        List<int> chosenOrder = new List<int>();
                                        for (int a = 0; a < answers.Count; a++)
                                        {
                                            answerOrder.Add(a);
                                        }
                                        if (answers.Count > 0)
                                        {
                                            // Example: 4 options in 2 columns need 2 rows.
                                            int rows = (int)Math.Ceiling((double)((float)answers.Count / (float)columns));
                                            // Without question text, an extra first column holds
                                            // the question number.
                                            if (!hasContent)
                                            {
                                                columns++;
                                                col = 1;
                                            }
                                            Table answerTable = new Table(variantBody.Document);
                                            // GC/UD answer tables are never inserted, so the
                                            // removeTable conversion below skips them.
                                            if (question.qtype != "GC" && question.qtype != "UD")
                                            {
                                                if (variantNextNode != null)
                                                {
                                                    variantBody.InsertBefore(answerTable, variantNextNode);
                                                }
                                                else
                                                {
                                                    variantBody.AppendChild(answerTable);
                                                }
                                            }
                                            for (int a = 0; a < rows; a++)
                                            {
                                                Row answerRow = new Row(variantBody.Document);
                                                answerTable.Rows.Add(answerRow);
                                                AddCells(answerRow, columns, true, true);
                                                foreach (Cell cell in answerRow.Cells)
                                                {
                                                    cell.CellFormat.Borders.LineStyle = LineStyle.None;
                                                    cell.CellFormat.SetPaddings(2, 0, 0, 0);
                                                    cell.CellFormat.VerticalAlignment = CellVerticalAlignment.Center;
                                                }
                                            }
                                            // Example: an indent of 52.5 pt gives a width of 90 %.
                                            if (Math.Abs(indentA) > 0.01)
                                            {
                                                answerTable.LeftIndent = indentA;
                                                // The width is reduced by the indent share, taking
                                                // 525 pt as full width.
                                                answerTable.PreferredWidth = PreferredWidth.FromPercent(100d - 100d * indentA / 525d);
                                            }
                                            else
                                            {
                                                answerTable.PreferredWidth = PreferredWidth.FromPercent(100);
                                            }
                                            if (!hasContent)
                                            {
                                                answerTable.Rows[0].Cells[0].GetChildNodes(NodeType.Any, false).Clear();
                                                // Example: the title "Câu " gives 40 + 4 × 5 = 60 pt
                                                // for the number column.
                                                answerTable.Rows[0].Cells[0].CellFormat.PreferredWidth = PreferredWidth.FromPoints(40 + questionTitle.Length * 5);
                                                ndPara = AddParagraph(answerTable.Rows[0].Cells[0], questionTitle + (STT + tuCau - 1) + questionSign);
                                                ndPara.Runs[0].Font.Bold = true;
                                            }
                                            List<AnswerContent> shuffledAnswers = new List<AnswerContent>(answers.ToArray());
                                            List<int> fixedAnswers = new List<int>();
                                            List<int> movableAnswers = new List<int>();
                                            for (int a = 0; a < shuffledAnswers.Count; a++)
                                            {
                                                // Fixed options ('#'), every GC/UD option, and
                                                // options naming others ("all of the above", "A and
                                                // B") stay in place, along with the letters they
                                                // cite.
                                                if (shuffledAnswers[a].isFixed || question.qtype == "GC" || question.qtype == "UD")
                                                {
                                                    fixedAnswers.Add(a);
                                                }
                                                else if (question.qtype != "DS")
                                                {
                                                    string answerText = "";
                                                    foreach (Node node in shuffledAnswers[a].contents)
                                                    {
                                                        answerText = answerText + " " + node.GetText();
                                                    }
                                                    string[] words = answerText.ToLower().Split(' ');
                                                    for (int w = 0; w < words.Length; w++)
                                                    {
                                                        if (words[w].Length == 1 && words[w][0] >= 'a' && words[w][0] <= 'm')
                                                        {
                                                            words[w] = words[w].ToUpper();
                                                        }
                                                    }
                                                    // Single letters a–m are upper-cased, so the
                                                    // regex's [A-Z] groups match only cited letters.
                                                    answerText = string.Join(" ", words).Trim().TrimStart((char)(a + 97)).TrimStart('.');
                                                    Match match = regexMaxAnswer.Match(answerText);
                                                    if (match.Success)
                                                    {
                                                        if (match.Groups.Count >= 2)
                                                        {
                                                            for (int g = 0; g < match.Groups.Count; g++)
                                                            {
                                                                if (match.Groups[g].Value.Length == 1 && match.Groups[g].Value[0] >= 'A' && match.Groups[g].Value[0] <= 'M')
                                                                {
                                                                    // Both the cited option (letter − 'A') and the
                                                                    // citing option are pinned. Example: option D "Cả A
                                                                    // và B" pins A, B and D.
                                                                    fixedAnswers.Add(match.Groups[g].Value[0] - 65);
                                                                    fixedAnswers.Add(a);
                                                                }
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        match = regexMaxAnswerAll.Match(answerText);
                                                        if (match.Success)
                                                        {
                                                            fixedAnswers.Add(a);
                                                        }
                                                    }
                                                }
                                            }
                                            // Every option not pinned above takes part in the
                                            // swaps.
                                            for (int a = 0; a < shuffledAnswers.Count; a++)
                                            {
                                                if (!fixedAnswers.Contains(a))
                                                {
                                                    movableAnswers.Add(a);
                                                }
                                            }
                                            logs.Add("Tron dap an");
                                            for (int a = 0; a < movableAnswers.Count; a++)
                                            {
                                                if (isStop)
                                                {
                                                    break;
                                                }
                                                int first = movableAnswers[a];
                                                // Random swap with another movable option. The order
                                                // is not a uniform permutation.
                                                int second = movableAnswers[rand.Next(movableAnswers.Count)];
                                                if (first != second && first < answerOrder.Count && second < answerOrder.Count)
                                                {
                                                    AnswerContent tamAnswer = shuffledAnswers[first];
                                                    shuffledAnswers[first] = shuffledAnswers[second];
                                                    shuffledAnswers[second] = tamAnswer;
                                                    int tam = answerOrder[first];
                                                    answerOrder[first] = answerOrder[second];
                                                    answerOrder[second] = tam;
                                                }
                                            }
                                            for (int a = 0; a < shuffledAnswers.Count; a++)
                                            {
                                                if (isStop)
                                                {
                                                    break;
                                                }
                                                // source is the original index of the option now at
                                                // printed position a.
                                                int source = answerOrder[a];
                                                chosenOrder.Add(source);
                                                // When a row is full, filling moves to the next row,
                                                // and it restarts at column 1 when column 0 holds
                                                // the question number.
                                                if (col >= columns)
                                                {
                                                    col = !hasContent ? 1 : 0;
                                                    rowIndex++;
                                                    if (!hasContent && rowIndex < answerTable.Rows.Count)
                                                    {
                                                        answerTable.Rows[rowIndex].Cells[0].CellFormat.PreferredWidth = PreferredWidth.FromPoints(40);
                                                    }
                                                }
                                                Cell answerCell = answerTable.Rows[rowIndex].Cells[col];
                                                answerCell.CellFormat.VerticalAlignment = CellVerticalAlignment.Center;
                                                if (!hasContent)
                                                {
                                                    // Without question text, the option cells share 97 %
                                                    // less the title's share. Example: "Câu " and 3
                                                    // columns give (97 − 8) / 2 = 44 %.
                                                    answerCell.CellFormat.PreferredWidth = PreferredWidth.FromPercent((97 - questionTitle.Length * 2) / (columns - 1));
                                                }
                                                else
                                                {
                                                    // Integer division: 3 columns give 33 %.
                                                    answerCell.CellFormat.PreferredWidth = PreferredWidth.FromPercent(100 / columns);
                                                }
                                                logs.Add("Dan noi dung da");
                                                answerCell.GetChildNodes(NodeType.Any, false).Clear();
                                                ndPara = AddParagraph(answerCell, "", null);
                                                ndPara.ParagraphFormat.SpaceBefore = (float)spaceA;
                                                ndPara.ParagraphFormat.LineSpacing = 12 + lineHeight * 6;
                                                ndPara.ParagraphFormat.LineSpacingRule = LineSpacingRule.Multiple;
                                                List<Node> importedNodes = new List<Node>();
                                                foreach (Node node in shuffledAnswers[a].contents)
                                                {
                                                    // An option's paragraphs are merged into one
                                                    // paragraph per cell, and other nodes such as tables
                                                    // are appended to the cell after it.
                                                    if (node is Paragraph)
                                                    {
                                                        Paragraph para = (Paragraph)node;
                                                        ndPara.ParagraphFormat.Alignment = para.ParagraphFormat.Alignment;
                                                        foreach (Node child in para)
                                                        {
                                                            Node importedChild = ndPara.Document.ImportNode(child, true, ImportFormatMode.KeepSourceFormatting);
                                                            ndPara.AppendChild(importedChild);
                                                            importedNodes.Add(importedChild);
                                                        }
                                                        continue;
                                                    }
                                                    Node imported = ndPara.Document.ImportNode(node, true, ImportFormatMode.KeepSourceFormatting);
                                                    answerCell.AppendChild(imported);
                                                    importedNodes.Add(imported);
                                                }
                                                // The original "X." (or "#X.") label is removed, and
                                                // the new letter is inserted as a bold run.
                                                if (!ConvertHelper.RemoveFirstText(ndPara, new Regex("^\\s?" + (char)(65 + source) + "\\."), true))
                                                {
                                                    ConvertHelper.RemoveFirstText(ndPara, new Regex("^\\s?#" + (char)(65 + source) + "\\."), true);
                                                }
                                                // DS statements may also be labelled "a)" or "a.",
                                                // with or without '#'.
                                                if (question.qtype == "DS")
                                                {
                                                    if (!ConvertHelper.RemoveFirstText(ndPara, new Regex("^\\s?" + (char)(97 + source) + "\\)"), true))
                                                    {
                                                        if (!ConvertHelper.RemoveFirstText(ndPara, new Regex("^\\s?" + (char)(97 + source) + "\\."), true))
                                                        {
                                                            if (!ConvertHelper.RemoveFirstText(ndPara, new Regex("^\\s?#" + (char)(97 + source) + "\\)"), true))
                                                            {
                                                                ConvertHelper.RemoveFirstText(ndPara, new Regex("^\\s?#" + (char)(97 + source) + "\\."), true);
                                                            }
                                                        }
                                                    }
                                                }
                                                Run labelRun = new Run(ndPara.Document);
                                                // DS labels print in lower case with ")". letter is
                                                // below 97 here, so 32 is added. Example: the third
                                                // statement gets "c) ".
                                                labelRun.Text = question.qtype != "DS"
                                                    ? ((char)letter).ToString() + ". "
                                                    : ((char)(letter + (letter >= 97 ? 0 : 32))).ToString() + ") ";
                                                labelRun.Font.Bold = true;
                                                // Inserted as the first child, ahead of the imported
                                                // option text.
                                                ndPara.GetChildNodes(NodeType.Any, false).Insert(0, labelRun);
                                                // Trailing blank runs are trimmed, descending into
                                                // the last composite node.
                                                while (importedNodes.Count > 0)
                                                {
                                                    Node lastNode = importedNodes[importedNodes.Count - 1];
                                                    if (lastNode is Run)
                                                    {
                                                        Run lastRun = (Run)lastNode;
                                                        if (lastRun.Text.Trim().Length != 0 || lastRun.HasShape)
                                                        {
                                                            break;
                                                        }
                                                        lastNode.Remove();
                                                        importedNodes.RemoveAt(importedNodes.Count - 1);
                                                    }
                                                    else
                                                    {
                                                        if (!(lastNode is CompositeNode))
                                                        {
                                                            break;
                                                        }
                                                        importedNodes = ((CompositeNode)lastNode).GetChildNodes(NodeType.Any, false).ToList();
                                                    }
                                                }
                                                letter++;
                                                col++;
                                            }
                                            // Trim trailing empty runs and paragraphs from every answer cell.
                                            foreach (Row answerRow in answerTable.Rows)
                                            {
                                                foreach (Cell cell in answerRow.Cells)
                                                {
                                                    while (cell.GetChildNodes(NodeType.Any, false).Count > 0
                                                           && cell.LastChild.NodeType == NodeType.Paragraph)
                                                    {
                                                        Paragraph lastPara = (Paragraph)cell.LastChild;
                                                        while (lastPara.GetChildNodes(NodeType.Any, false).Count > 0
                                                               && lastPara.LastChild.NodeType == NodeType.Run)
                                                        {
                                                            Run lastRun = (Run)lastPara.LastChild;
                                                            if (lastRun.HasShape)
                                                            {
                                                                break;
                                                            }
                                                            lastRun.Text = lastRun.Text.TrimEnd();
                                                            if (lastRun.Text.Length > 0)
                                                            {
                                                                break;
                                                            }
                                                            lastRun.Remove();
                                                        }
                                                        if (lastPara.GetChildNodes(NodeType.Any, false).Count != 0)
                                                        {
                                                            break;
                                                        }
                                                        lastPara.Remove();
                                                    }
                                                }
                                            }
                                            // removeTable turns the finished table into paragraphs
                                            // with left tab stops, so the options keep their
                                            // columns without a table.
                                            if (removeTable && answerTable.ParentNode != null)
                                            {
                                                // Turn each answer row into a tab-separated paragraph.
                                                foreach (Row answerRow in answerTable.Rows)
                                                {
                                                    Paragraph linePara = new Paragraph(answerTable.Document);
                                                    linePara.ParagraphFormat.SpaceAfter = spaceA;
                                                    linePara.ParagraphFormat.SpaceBefore = spaceA;
                                                    linePara.ParagraphFormat.LeftIndent = indentA;
                                                    linePara.ParagraphFormat.LineSpacingRule = LineSpacingRule.Multiple;
                                                    linePara.ParagraphFormat.LineSpacing = 12 + lineHeight * 6;
                                                    if (answerRow.Cells.Count > 1)
                                                    {
                                                        Section section = variantDoc.FirstSection;
                                                        double pageWidth = section.PageSetup.PageWidth - (section.PageSetup.LeftMargin + section.PageSetup.RightMargin);
                                                        int cellCount = answerRow.Cells.Count;
                                                        // Example: a text width of 450 pt and 4 cells give
                                                        // stops at 112.5, 225 and 337.5 pt.
                                                        double tabWidth = pageWidth / cellCount;
                                                        for (int c = 1; c < answerRow.Cells.Count; c++)
                                                        {
                                                            linePara.ParagraphFormat.TabStops.Add(tabWidth * c, TabAlignment.Left, TabLeader.None);
                                                        }
                                                    }
                                                    answerTable.ParentNode.InsertBefore(linePara, answerTable);
                                                    Node lastInserted = linePara;
                                                    int cellIndex = 0;
                                                    foreach (Cell cell in answerRow.Cells)
                                                    {
                                                        foreach (Node node in cell.GetChildNodes(NodeType.Any, false).ToArray())
                                                        {
                                                            if (node.NodeType == NodeType.Paragraph)
                                                            {
                                                                linePara.ParagraphFormat.Alignment = ((Paragraph)node).ParagraphFormat.Alignment;
                                                                foreach (Node child in ((Paragraph)node).GetChildNodes(NodeType.Any, false).ToArray())
                                                                {
                                                                    linePara.GetChildNodes(NodeType.Any, false).Add(child.Clone(true));
                                                                }
                                                            }
                                                            else if (node.NodeType == NodeType.Table)
                                                            {
                                                                // A nested table breaks the line. A copy is inserted
                                                                // after the current paragraph, and a new paragraph
                                                                // with the same format carries on with the rest of
                                                                // the row.
                                                                Node tableCopy = node.Clone(true);
                                                                lastInserted.ParentNode.InsertAfter(tableCopy, lastInserted);
                                                                lastInserted = tableCopy;
                                                                Paragraph nextPara = new Paragraph(answerTable.Document);
                                                                nextPara.ParagraphFormat.SpaceAfter = linePara.ParagraphFormat.SpaceAfter;
                                                                nextPara.ParagraphFormat.SpaceBefore = linePara.ParagraphFormat.SpaceBefore;
                                                                nextPara.ParagraphFormat.LeftIndent = linePara.ParagraphFormat.LeftIndent;
                                                                nextPara.ParagraphFormat.LineSpacingRule = linePara.ParagraphFormat.LineSpacingRule;
                                                                nextPara.ParagraphFormat.LineSpacing = linePara.ParagraphFormat.LineSpacing;
                                                                nextPara.ParagraphFormat.Alignment = linePara.ParagraphFormat.Alignment;
                                                                lastInserted.ParentNode.InsertAfter(nextPara, lastInserted);
                                                                lastInserted = nextPara;
                                                                linePara = nextPara;
                                                            }
                                                            else
                                                            {
                                                                string nodeText = null;
                                                                try
                                                                {
                                                                    linePara.GetChildNodes(NodeType.Any, false).Add(node.Clone(true));
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    // A node that cannot be a paragraph child is
                                                                    // replaced by its plain text, and the case is
                                                                    // logged.
                                                                    nodeText = node.ToString(SaveFormat.Text).Trim();
                                                                    if (!string.IsNullOrEmpty(nodeText))
                                                                    {
                                                                        linePara.GetChildNodes(NodeType.Any, false).Add(new Run(answerTable.Document) { Text = nodeText });
                                                                    }
                                                                    LegacyShims.LogError($"[TableToText] Unexpected NodeType: {node.NodeType} | Text: '{nodeText}' | {ex.Message}");
                                                                }
                                                            }
                                                        }
                                                        cellIndex++;
                                                        // A tab run separates cells, except after the last
                                                        // one.
                                                        if (answerRow.Cells.Count > 1 && cellIndex != answerRow.Cells.Count)
                                                        {
                                                            linePara.GetChildNodes(NodeType.Any, false).Add(new Run(answerTable.Document) { Text = "\t" });
                                                        }
                                                    }
                                                }
                                                answerTable.Remove();
                                            }
                                            else if (Math.Abs(indentA) > 0.01)
                                            {
                                                answerTable.LeftIndent = indentA;
                                                answerTable.PreferredWidth = PreferredWidth.FromPercent(100d - 100d * indentA / 525d);
                                            }
                                            else
                                            {
                                                answerTable.PreferredWidth = PreferredWidth.FromPercent(100);
                                            }
                                        }
                                        for (int a = 0; a < chosenOrder.Count; a++)
                                        {
                                            if (isStop)
                                            {
                                                break;
                                            }
                                            if (!mixRuleTable.Columns.Contains("TRONCL" + (a + 1)))
                                            {
                                                mixRuleTable.Columns.Add("TRONCL" + (a + 1));
                                            }
                                            // The letter of the source option is recorded for each
                                            // printed position, e.g. "C" in TRONCL1 when source
                                            // option C is printed first.
                                            mixRuleTable.Rows[mixRuleStart + STT - 1]["TRONCL" + (a + 1)] = ((char)(bulletBegin + chosenOrder[a])).ToString();
                                        }
                                    }
                                    STT++;
                                }
                                if (mixedRanges[r].type == "0")
                                {
                                    AddParagraph(variantBody, "", variantNextNode);
                                }
                            }
                            // Turns each source key into this variant's key, using the mixing rows
                            // written above.
                            for (int r = 0; r < mixRows.Count; r++)
                            {
                                if (isStop)
                                {
                                    break;
                                }
                                DataRow mixRow = mixRows[r];
                                int questionNo = int.Parse(mixRow["CAUHOI"].ToString());
                                int mixedNo = int.Parse(mixRow["CAUTRON"].ToString());
                                // Turns numbers into 0-based indexes. With tuCau 1, number 1 gives
                                // index 0.
                                int offset = resetIndex ? 1 : tuCau;
                                // The key of the original question is read by its source number.
                                string[] questionInfo = orderedQuestions[questionNo - offset];
                                if (LegacyShims.ConvertAsc(questionInfo[1]).ToUpper() == "DT" || LegacyShims.ConvertAsc(questionInfo[1]).ToUpper() == "CAL")
                                {
                                    // Fill and calculation keys are copied unchanged.
                                    mixedAnswers[mixedNo - offset] = questionInfo[0];
                                    dtAnswerHorizontal.Rows[mixedNo - offset][columnName] = questionInfo[0];
                                }
                                else
                                {
                                    string answerKey = LegacyShims.ConvertAsc(questionInfo[0]).ToUpper().Trim();
                                    bool isTrueFalseKey = false;
                                    // A key made only of T/F/Đ/S letters is a true/false key, even
                                    // without a DS/TF type.
                                    if (answerKey.Length > 1)
                                    {
                                        // Example: a key such as "TFTF" counts as true/false
                                        // because every letter is T, F, D or S.
                                        int tfCount = answerKey.Count(ch => ch == 'T' || ch == 'F' || ch == 'D' || ch == 'S');
                                        isTrueFalseKey = tfCount == answerKey.Length;
                                    }
                                    if (isTrueFalseKey || LegacyShims.ConvertAsc(questionInfo[1]).ToUpper() == "DS" || LegacyShims.ConvertAsc(questionInfo[1]).ToUpper() == "TF")
                                    {
                                        char[] keyLetters = LegacyShims.ConvertAsc(questionInfo[0]).ToUpper().ToCharArray()
                                            .Where(x => x == 'D' || x == 'S' || x == 'T' || x == 'F').ToArray();
                                        char[] mixedLetters = new char[keyLetters.Length];
                                        for (int c = 1; c <= keyLetters.Length; c++)
                                        {
                                            if (!mixRuleTable.Columns.Contains("TRONCL" + c))
                                            {
                                                mixRuleTable.Columns.Add("TRONCL" + c);
                                            }
                                            string mixedLetter = mixRow["TRONCL" + c].ToString();
                                            // Each true/false letter follows its statement's new
                                            // position. Letters out of range fall back to the same
                                            // position and the question is logged in the error
                                            // table.
                                            int sourceIndex = mixedLetter.Length > 0 ? mixedLetter[0] - 65 : c - 1;
                                            if (sourceIndex < 0 || sourceIndex >= keyLetters.Length)
                                            {
                                                sourceIndex = c - 1;
                                                if (!reportedKeys.Contains(questionInfo[0]))
                                                {
                                                    reportedKeys.Add(questionInfo[0]);
                                                    sbError.Append("<tr><td class='cell-l'>");
                                                    sbError.Append(questionNo.ToString());
                                                    sbError.Append("</td><td class='cell'>");
                                                    sbError.Append(string.Format(LegacyShims.Tr("answer_no_score", lang), questionNo));
                                                    sbError.Append("</td></tr>");
                                                }
                                            }
                                            mixedLetters[c - 1] = keyLetters[sourceIndex];
                                        }
                                        string mixedKey = new string(mixedLetters);
                                        // Vietnamese "Đúng" uses Đ, and it is written back after
                                        // ASCII normalisation.
                                        mixedKey = mixedKey.Replace("D", "Đ");
                                        mixedAnswers[mixedNo - offset] = mixedKey;
                                        dtAnswerHorizontal.Rows[mixedNo - offset][columnName] = mixedKey;
                                    }
                                    else
                                    {
                                        List<string> correctLetters = new List<string>();
                                        // Always checks at least 5 option columns.
                                        int answerCount = int.Parse(questionInfo[3]);
                                        if (answerCount < 5)
                                        {
                                            answerCount = 5;
                                        }
                                        for (int c = 1; c <= answerCount; c++)
                                        {
                                            if (isStop)
                                            {
                                                break;
                                            }
                                            if (!mixRuleTable.Columns.Contains("TRONCL" + c))
                                            {
                                                mixRuleTable.Columns.Add("TRONCL" + c);
                                            }
                                            // Marks the printed letters whose source letter
                                            // appears in the key. Only the first is exported.
                                            if (questionInfo[0].Contains(mixRow["TRONCL" + c].ToString()))
                                            {
                                                correctLetters.Add(((char)(c + 64)).ToString());
                                            }
                                        }
                                        mixedAnswers[mixedNo - offset] = correctLetters.Count > 0 ? correctLetters[0] : "";
                                        dtAnswerHorizontal.Rows[mixedNo - offset][columnName] = mixedAnswers[mixedNo - offset];
                                    }
                                }
                                DataRow answerRow = dtAnswerVertical.NewRow();
                                answerRow["Mã đề"] = testCode;
                                answerRow["Câu hỏi"] = mixedNo;
                                answerRow["Đáp án"] = mixedAnswers[mixedNo - offset];
                                // The score defaults to 1 when none was recorded.
                                if (string.IsNullOrEmpty(questionInfo[2]))
                                {
                                    answerRow["Điểm"] = 1;
                                }
                                else
                                {
                                    answerRow["Điểm"] = questionInfo[2];
                                }
                                dtAnswerVertical.Rows.Add(answerRow);
                            }
                            // Fields are updated, so values such as page counts reflect the
                            // inserted content before saving.
                            variantDoc.UpdateFields();
                            variantDoc.Save(variantFile);
                            variantDoc = null;
                        }
                        logs.Add("Luu file");
                        // The base exam, solution and key are saved after the variant loop, so a
                        // stop during the variants still writes them.
                        examDoc.UpdateFields();
                        examDoc.Save(examFile);
                        solutionDoc.UpdateFields();
                        // The solution file goes next to the key, named "LoiGiai-<code>".
                        string solutionFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(keyFile), "LoiGiai-" + madeTest + ".docx");
                        solutionDoc.Save(solutionFile);
                        // Records the base code followed by the concatenated keys.
                        answerStrings.Add(madeTest + string.Join("", orderedQuestions.Select(x => x[0]).ToArray()));
                        selectedCodes.Add(madeTest + string.Join(",", drawnCodes.ToArray()));
                        foreach (string code in drawnCodes)
                        {
                            if (isStop)
                            {
                                break;
                            }
                            // The codes used here are remembered, so later rounds prefer different
                            // questions.
                            allOriginalPartCode.Add(code.ToLower());
                        }
                        for (int i = 0; i < orderedQuestions.Count; i++)
                        {
                            if (isStop)
                            {
                                break;
                            }
                            DataRow keyRow = keyTable.NewRow();
                            keyRow["MAMON"] = "TN";
                            // Same numbering as the rows of the horizontal table.
                            keyRow["CAUHOI"] = i + (resetIndex ? 1 : tuCau);
                            keyRow["DAPAN"] = orderedQuestions[i][0];
                            keyTable.Rows.Add(keyRow);
                        }
                        keyDoc.UpdateFields();
                        keyDoc.Save(keyFile);
                        if (mixRuleTable.Rows.Count > 0)
                        {
                            mixRuleTable.TableName = LegacyShims.Tr("mix_rule", lang);
                            ExcelHelper.SaveExcel(System.IO.Path.Combine(directoryExport.ToString(), LegacyShims.Tr("mix_rule", lang) + "_" + t.ToString() + ".xlsx"), mixRuleTable);
                        }
                        if (keyTable.Rows.Count > 0)
                        {
                            keyTable.TableName = LegacyShims.Tr("answer_key", lang);
                            ExcelHelper.SaveExcel(System.IO.Path.Combine(directoryExport.ToString(), LegacyShims.Tr("answer_key", lang) + "_" + t.ToString() + ".xlsx"), keyTable);
                        }
                        examDoc = null;
                        keyDoc = null;
                        examBody = null;
                    }
                }
                // Job-wide outputs are written only when the run was not stopped.
                if (!isStop)
                {
                    if (dtAnswerHorizontal != null && !isStop)
                    {
                        dtAnswerHorizontal.TableName = LegacyShims.Tr("answer_key", lang);
                        ExcelHelper.SaveExcel(System.IO.Path.Combine(directoryExport, LegacyShims.Tr("horizontal_answer_key", lang) + ".xlsx"), dtAnswerHorizontal);
                    }
                    if (dtAnswerVertical != null && !isStop)
                    {
                        dtAnswerVertical.TableName = LegacyShims.Tr("answer_key", lang);
                        ExcelHelper.SaveExcel(System.IO.Path.Combine(directoryExport, LegacyShims.Tr("vertical_answer_key", lang) + ".xlsx"), dtAnswerVertical);
                    }
                    if (reportedKeys.Count > 0)
                    {
                        sbError.Append("</table></body>");
                        // The HTML report is loaded as a document and saved as .docx.
                        using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(sbError.ToString())))
                            new Document(ms, new ZalbeTra.Words.Loading.HtmlLoadOptions() { LoadFormat = LoadFormat.Html }).Save(System.IO.Path.Combine(directoryExport, LegacyShims.Tr("error_question_list", lang) + ".docx"));
                    }
                    if (isOneFileOutput && resultTestFiles.Count > 0 && !isStop)
                    {
                        // The first variant file is renamed to the merged name and the remaining
                        // ones are appended to it, then the part files are deleted.
                        string mergedFile = System.IO.Path.Combine(folder, LegacyShims.Tr("tests", lang) + System.IO.Path.GetExtension(resultTestFiles[0]));
                        if (System.IO.File.Exists(mergedFile)) { System.IO.File.Delete(mergedFile); }
                        System.IO.File.Move(resultTestFiles[0], mergedFile);
                        var docMerge = new ZalbeTra.Words.Document(mergedFile);
                        MergeDocs(docMerge, resultTestFiles);
                        docMerge.Save(mergedFile);

                        if (resultAnswerFiles.Count > 0)
                        {
                            mergedFile = System.IO.Path.Combine(directoryExport, LegacyShims.Tr("answer_key", lang) + System.IO.Path.GetExtension(resultAnswerFiles[0]));
                            if (System.IO.File.Exists(mergedFile)) { System.IO.File.Delete(mergedFile); }
                            System.IO.File.Move(resultAnswerFiles[0], mergedFile);
                            var docMerge1 = new ZalbeTra.Words.Document(mergedFile);
                            MergeDocs(docMerge1, resultAnswerFiles);
                            docMerge1.Save(mergedFile);
                        }
                        foreach (var item in resultTestFiles)
                        {
                            try
                            {
                                if (System.IO.File.Exists(item)) { System.IO.File.Delete(item); }
                            }
                            catch (System.Exception)
                            {
                            }
                        }
                        foreach (var item in resultAnswerFiles)
                        {
                            try
                            {
                                if (System.IO.File.Exists(item)) { System.IO.File.Delete(item); }
                            }
                            catch (System.Exception)
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the job. The message goes to the log, statusText and
                // onReport, and nothing is rethrown to the caller.
                isSucceeded = false;
                LegacyShims.LogError(ex.ToString());
                logs.Add("Lỗi trộn: " + ex.Message);
                statusText = string.Format(LegacyShims.Tr("error_message", lang), ex.Message);
                if (onReport != null)
                {
                    onReport(this, new EventArgs());
                }
            }
            // Success is reported only when no exception occurred and no stop was requested.
            if (isSucceeded && !isStop)
            {
                statusText = LegacyShims.Tr("generate_test_success_message", lang);
                if (onReport != null)
                {
                    onReport(this, new EventArgs());
                }
            }

        }

        /// <summary>
        /// Sets the line style and width of the cell's border collection to single at 0.5 pt.
        /// </summary>
        public static void BorderCell(Cell cell)
        {
            cell.CellFormat.Borders.LineStyle = LineStyle.Single;
            cell.CellFormat.Borders.LineWidth = 0.5;
        }

        /// <summary>
        /// Returns the first number in the text after unifying ',' and '.' to the culture's
        /// separator, or 0 if there is none. Example: "Điểm 0,25" → 0.25 with a '.' culture.
        /// </summary>
        public static double GetScoreFromText(string st)
        {
            // The currency decimal separator of the current culture is used, and spaces are
            // removed first, so "0 , 5" reads as 0.5 with a '.' culture.
            st = st.Replace(" ", "").Replace(",", CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator)
                   .Replace(".", CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator);
            int start = -1, dot = -1;
            for (int i = 0; i < st.Length; i++)
            {
                if (start < 0)
                {
                    if (char.IsDigit(st[i]))
                        start = i;
                }
                else if (st[i] == CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator[0])
                {
                    // A second separator ends the number, so "1.2.3" gives 1.2.
                    if (++dot > 0)
                        return double.Parse(st.Substring(start, i - start));
                }
                else if (!char.IsDigit(st[i]) || st[i] < '0' || st[i] > '9')
                {
                    // Any other character ends the number. char.IsDigit also accepts non-ASCII
                    // digits, which the range test rejects.
                    return double.Parse(st.Substring(start, i - start));
                }
            }
            // With no digit the result is 0. A number running to the end of the text is parsed
            // whole.
            if (start >= st.Length || start < 0)
                return 0;
            return double.Parse(st.Substring(start));
        }

        /// <summary>
        /// Multiplies the first number in the text by factor and keeps the text around it. Example:
        /// "(0.5 đ)" × 2 → "(1 đ)".
        /// </summary>
        public static string MultipleScoreInText(string st, double factor)
        {
            if (string.IsNullOrEmpty(st))
                return st;
            int start = -1;
            for (int i = 0; i < st.Length; i++)
            {
                if (start < 0)
                {
                    if (char.IsDigit(st[i]))
                        start = i;
                }
                else if (!char.IsDigit(st[i]) && st[i] != ',' && st[i] != '.')
                {
                    double d = 0;
                    // Both ',' and '.' are read as the decimal point with the invariant culture,
                    // and an unparsable number counts as 0.
                    double.TryParse(st.Substring(start, i - start).Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
                    // The product is rounded to 2 decimals and formatted with the current culture.
                    return st.Substring(0, start) + Math.Round(d * factor, 2) + st.Substring(i);
                }
            }
            if (start >= 0)
            {
                double d = 0;
                double.TryParse(st.Substring(start).Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
                return (start > 0 ? st.Substring(0, start) : "") + Math.Round(d * factor, 2);
            }
            return st;
        }

        /// <summary>
        /// The distinct cited numbers are sorted. With one citation per child, citation i moves to
        /// the slot of its child, unless the citations form a "1, 2 và 3"-style list, which stays
        /// consecutive. If the counts differ, citations are spread from the first to the last slot.
        /// </summary>
        void RenumberMixedPassage(List<Node> nodes, string text, int[] childOrder, int firstNumber)
        {
            // Rewrite the question numbers cited in a passage whose child questions were shuffled, so they
            // continue from the first question number of the passage.
            var mentions = Regex.Matches(text, @"[Cc]âu\s+(\d+)").Cast<Match>().ToList();
            int[] numbers = mentions.Select(m => int.TryParse(m.Groups[1].Value, out int n) ? n : -1).Where(n => n >= 0)
                .Distinct().OrderBy(n => n).ToArray();
            if (numbers.Length == 0)
            {
                return;
            }
            int size = childOrder.Length;
            // slotOfCited inverts childOrder: child c prints at slot slotOfCited[c]. Example:
            // childOrder {2,0,1} gives {1,2,0}.
            int[] slotOfCited = new int[size];
            for (int slot = 0; slot < size; slot++)
            {
                slotOfCited[childOrder[slot]] = slot;
            }
            // Citations that form a list ("câu 1, 2 và 3") keep their consecutive order.
            bool consecutive = mentions.Count > 1
                && Enumerable.Range(1, mentions.Count - 1).All(k =>
                {
                    int prevEnd = mentions[k - 1].Index + mentions[k - 1].Length;
                    // PassageListGap accepts only separators and joining words between two
                    // citations.
                    return PassageListGap.IsMatch(text.Substring(prevEnd, mentions[k].Index - prevEnd));
                });
            // Example: citations 5, 6 and 7 for 3 children, with childOrder {2,0,1}, first number
            // 20 and no list, give 21, 22 and 20. With 2 citations for 4 children, they go to the
            // first and last slots, 20 and 23.
            int[] renumbered = Enumerable.Range(0, numbers.Length).Select(i => firstNumber +
                (numbers.Length != size ? (i > 0 && i == numbers.Length - 1 ? size - 1 : Math.Min(i, size - 1))
                 : consecutive ? i : slotOfCited[i])).ToArray();
            // Two-phase replacement through "#MPRi#" placeholders, so a renumbered value can never
            // be picked up again as another old number.
            for (int i = numbers.Length - 1; i >= 0; i--)
            {
                ReplaceTextInNodes(nodes, "Câu " + numbers[i], "Câu #MPR" + i + "#");
                ReplaceTextInNodes(nodes, "câu " + numbers[i], "câu #MPR" + i + "#");
            }
            for (int i = 0; i < numbers.Length; i++)
            {
                ReplaceTextInNodes(nodes, "Câu #MPR" + i + "#", "Câu " + renumbered[i]);
                ReplaceTextInNodes(nodes, "câu #MPR" + i + "#", "câu " + renumbered[i]);
            }
        }

        /// <summary>
        /// Every node must be a paragraph or a composite, because other nodes are cast to
        /// CompositeNode.
        /// </summary>
        void ReplaceTextInNodes(List<Node> nodes, string oldText, string newText)
        {
            foreach (Node node in nodes)
            {
                List<Paragraph> paragraphs;
                if (node is Paragraph paragraph)
                {
                    paragraphs = new List<Paragraph> { paragraph };
                }
                else
                {
                    paragraphs = ((CompositeNode)node).GetChildNodes(NodeType.Paragraph, true).Cast<Paragraph>().ToList();
                }
                foreach (Paragraph para in paragraphs)
                {
                    ReplaceInParagraph(para, oldText, newText);
                }
            }
        }

        /// <summary>
        /// Concatenates the runs so matches can span run boundaries. The result goes into the first
        /// run and the rest are removed, which drops any per-run formatting in the paragraph.
        /// </summary>
        void ReplaceInParagraph(Paragraph paragraph, string oldText, string newText)
        {
            List<Run> runs = paragraph.Runs.Cast<Run>().ToList();
            if (runs.Count == 0)
            {
                return;
            }
            string text = string.Concat(runs.Select(r => r.Text));
            if (!text.Contains(oldText))
            {
                return;
            }
            // All occurrences in the paragraph are replaced at once.
            runs[0].Text = text.Replace(oldText, newText);
            for (int i = 1; i < runs.Count; i++)
            {
                runs[i].Remove();
            }
        }

        /// <summary>
        /// Matches "Phần" or "Part" at the start of a line, with 1–4 non-space characters between
        /// "ph" and "n" so that diacritic forms fit, followed by a Roman or Arabic numeral. Group 1
        /// is the numeral.
        /// </summary>
        private static readonly Regex PartLabelRegex = new Regex(
            @"^[ \t]*(?:ph\S{1,4}n|part)\s+([ivxlcdm]+|\d+)\b", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        /// <summary>
        /// Group 1 is the number after "câu" or "question(s)". Only the first letter is
        /// case-insensitive.
        /// </summary>
        private static readonly Regex QuestionMentionRegex = new Regex(
            @"(?:[Cc]âu|[Qq]uestions?)\s+(\d+)");
        private static readonly Regex ClozeBlank = new Regex(
            // "(n)" or "[n]", optionally with a "question"/"câu"/"q" prefix.
            @"\((?:(?:question|câu|q)\.?\s*)?(?<n>\d{1,3})\)|\[(?:(?:question|câu|q)\.?\s*)?(?<n>\d{1,3})\]", RegexOptions.IgnoreCase);
        /// <summary>
        /// Anchored at both ends, so the whole gap between two citations must be separators and
        /// joining words.
        /// </summary>
        private static readonly Regex PassageListGap = new Regex(
            @"^[\s,;\-–—]*(?:(?:và|đến|tới|hoặc)[\s,;\-–—]*)*$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Appends every file after the first one to mainDoc. listFiles[0] must be the file that
        /// mainDoc was loaded from.
        /// </summary>
        public static void MergeDocs(ZalbeTra.Words.Document mainDoc, List<string> listFiles)
        {
            Document doc;
            // Index 0 is the main document itself. Each further file starts a section with its own
            // headers and with page numbering restarted.
            for (int i = 1; i < listFiles.Count; i++)
            {
                doc = new ZalbeTra.Words.Document(listFiles[i]);
                doc.FirstSection.HeadersFooters.LinkToPrevious(HeaderFooterType.HeaderPrimary, false);
                doc.FirstSection.HeadersFooters.LinkToPrevious(HeaderFooterType.HeaderFirst, false);
                doc.FirstSection.PageSetup.RestartPageNumbering = true;

                // KeepSourceFormatting keeps the styles of each appended file.
                mainDoc.AppendDocument(doc, ImportFormatMode.KeepSourceFormatting);

                //Unlink the appended section's header and footer from the previous section
                mainDoc.LastSection.HeadersFooters.LinkToPrevious(HeaderFooterType.HeaderPrimary, false);
                mainDoc.LastSection.HeadersFooters.LinkToPrevious(HeaderFooterType.HeaderFirst, false);
            }
        }
        /// <summary>
        /// Returns the first Body node anywhere in the document.
        /// </summary>
        public static CompositeNode GetBody(ZalbeTra.Words.Document doc)
        {
            return (CompositeNode)doc.GetChild(NodeType.Body, 0, true);
        }

        /// <summary>
        /// The text is UTF-8 encoded. Content that is not detected as RTF is ignored without error.
        /// </summary>
        public static void InsertRTFIntoDocument(CompositeNode parent, string rtfString, Node beforeThisNode)
        {
            MemoryStream rtfMemStream = new MemoryStream(new UTF8Encoding().GetBytes(rtfString));
            if (ZalbeTra.Words.FileFormatUtil.DetectFileFormat(rtfMemStream).LoadFormat == LoadFormat.Rtf)
            {
                ZalbeTra.Words.Document rtfDoc = new ZalbeTra.Words.Document(rtfMemStream);
                CompositeNode body = GetBody(rtfDoc);
                NodeCollection children = body.GetChildNodes(NodeType.Any, false);
                // Each top-level body node is imported and inserted before beforeThisNode, which
                // keeps their order.
                foreach (Node n in children)
                {
                    if (beforeThisNode != null)
                    {
                        parent.InsertBefore(parent.Document.ImportNode(n, true, ImportFormatMode.KeepSourceFormatting), beforeThisNode);
                    }
                    else
                    {
                        parent.AppendChild(parent.Document.ImportNode(n, true, ImportFormatMode.KeepSourceFormatting));
                    }
                }
            }
        }

        /// <summary>
        /// An empty text gives a paragraph without runs, so callers that use Runs[0] must pass
        /// text.
        /// </summary>
        public static Paragraph AddParagraph(CompositeNode node, string text = "", Node insertBeforeThis = null)
        {
            Paragraph para = new Paragraph(node.Document);
            if (insertBeforeThis == null)
            {
                node.AppendChild(para);
            }
            else
            {
                node.InsertBefore(para, insertBeforeThis);
            }

            if (!string.IsNullOrEmpty(text))
            {
                para.AppendChild(new Run(node.Document, text));
            }
            return para;
        }

        /// <summary>
        /// Deep import that keeps the source formatting. The imported copy is returned so callers
        /// can format it.
        /// </summary>
        public static Node ImportNode(CompositeNode parent, Node node, Node insertBeforeThis = null)
        {
            Node rtn = parent.Document.ImportNode(node, true, ImportFormatMode.KeepSourceFormatting);
            if (insertBeforeThis == null)
            {
                parent.AppendChild(rtn);
            }
            else
            {
                parent.InsertBefore(rtn, insertBeforeThis);
            }
            return rtn;
        }

        /// <summary>
        /// With addRun true, each cell gets one empty run, which callers fill through Runs[0].
        /// </summary>
        public static void AddCells(Row row, int count, bool addParagraph = true, bool addRun = true)
        {
            for (int i = 0; i < count; i++)
            {
                Cell cell = new Cell(row.Document);
                row.Cells.Add(cell);
                if (addParagraph || addRun)
                {
                    Paragraph para = new Paragraph(row.Document);
                    cell.AppendChild(para);
                    if (addRun)
                    {
                        Run run = new Run(row.Document);
                        para.AppendChild(run);
                    }
                }
            }
        }

        /// <summary>
        /// Counts paragraphs at any depth whose trimmed text starts with text, using the
        /// culture-sensitive StartsWith.
        /// </summary>
        public static int FindCount(CompositeNode node, string text)
        {
            int count = 0;
            NodeCollection nodeCollection = node.GetChildNodes(NodeType.Any, false);
            foreach (Node n in nodeCollection)
            {
                if (n is Paragraph)
                {
                    var paragraph = (Paragraph)n;
                    if (paragraph.GetText().Trim().StartsWith(text))
                    {
                        count++;
                    }
                }
                else if (n is CompositeNode)
                {
                    count += FindCount((CompositeNode)n, text);
                }
            }
            return count;
        }
        /// <summary>
        /// Depth-first search that returns the first match in document order, or null.
        /// </summary>
        public static Paragraph FindParagraph(CompositeNode node, string text, bool isCaseSensitive = true)
        {
            NodeCollection nodeCollection = node.GetChildNodes(NodeType.Any, false);
            Paragraph rtn = null;
            foreach (Node n in nodeCollection)
            {
                if (n is Paragraph)
                {
                    var paragraph = (Paragraph)n;
                    if (paragraph.GetText().Trim().StartsWith(text, isCaseSensitive ? StringComparison.Ordinal : StringComparison.CurrentCultureIgnoreCase))
                    {
                        rtn = paragraph;
                        break;
                    }
                }
                else if (n is CompositeNode)
                {
                    rtn = FindParagraph((CompositeNode)n, text, isCaseSensitive);
                    if (rtn != null)
                    {
                        break;
                    }
                }
            }
            return rtn;
        }
        /// <summary>
        /// The regex is tested against the trimmed text, so "^" anchors at the first visible
        /// character.
        /// </summary>
        public static Paragraph FindParagraph(CompositeNode node, Regex regex)
        {
            NodeCollection nodeCollection = node.GetChildNodes(NodeType.Any, false);
            Paragraph rtn = null;
            foreach (Node n in nodeCollection)
            {
                if (n is Paragraph)
                {
                    var paragraph = (Paragraph)n;
                    if (regex.IsMatch(paragraph.GetText().Trim()))
                    {
                        rtn = paragraph;
                        break;
                    }
                }
                else if (n is CompositeNode)
                {
                    rtn = FindParagraph((CompositeNode)n, regex);
                    if (rtn != null)
                    {
                        break;
                    }
                }
            }
            return rtn;
        }

        /// <summary>
        /// Splits the cell into the question (list 0) and the solution (list 1) at the first
        /// boundary paragraph found. For "Đáp án:"/"Đáp số:" the marker paragraph stays in the
        /// solution, and other markers are dropped. Rows merged below are appended to the solution.
        /// </summary>
        public static List<List<Node>> ParseQuestionContent(Cell contentCell)
        {
            List<List<Node>> parts = new List<List<Node>>();
            parts.Add(new List<Node>());
            parts.Add(new List<Node>());
            string textBoundary = null;
            // Markers are tried in this order, and the first one found anywhere in the cell wins,
            // even when another marker appears earlier in the text.
            foreach (var item in new string[] { "#DAPAN", "Đáp án:", "Đáp số:", "Lời giải:", "Bài giải:", "Bài làm:", "Hướng dẫn:" })
            {
                if (FindParagraph(contentCell, item, false) != null)
                {
                    textBoundary = item;
                    break;
                }
            }
            bool keepMarker = textBoundary == "Đáp án:" || textBoundary == "Đáp số:";
            bool inSolution = false;
            NodeCollection nodeCollection = contentCell.GetChildNodes(NodeType.Any, false);
            foreach (var node in nodeCollection)
            {
                if (!inSolution && textBoundary != null)
                {
                    if (node is Paragraph)
                    {
                        // Only direct paragraphs are checked for the boundary. A marker inside a
                        // nested table is found by FindParagraph but never splits the cell.
                        if (((Paragraph)node).GetText().Trim().StartsWith(textBoundary, StringComparison.CurrentCultureIgnoreCase))
                        {
                            inSolution = true;
                            if (!keepMarker)
                            {
                                continue;
                            }
                        }
                    }
                }
                if (inSolution)
                {
                    parts[1].Add(node);
                }
                else
                {
                    parts[0].Add(node);
                }

            }
            // Rows vertically merged below the question row belong to its answer part.
            if (contentCell.ParentRow != null && contentCell.ParentRow.NextSibling != null && contentCell.ParentRow.NextSibling is Row && ((Row)contentCell.ParentRow.NextSibling).FirstCell.CellFormat.VerticalMerge == CellMerge.Previous)
            {
                Row nextRow = contentCell.ParentRow;
                do
                {
                    nextRow = (Row)nextRow.NextSibling;
                    // Column 2 of each continuation row is added by reference, without moving the
                    // nodes.
                    parts[1].AddRange(nextRow.Cells[2].GetChildNodes(NodeType.Any, false).ToArray());
                } while (nextRow.NextSibling != null && nextRow.NextSibling is Row && ((Row)nextRow.NextSibling).FirstCell.CellFormat.VerticalMerge == CellMerge.Previous);
            }
            return parts;
        }
        /// <summary>
        /// Depth-first: returns the first table among the nodes or inside a composite node, or
        /// null.
        /// </summary>
        public static Table FindAnswerTable(List<Node> nodes)
        {
            Table answerTable;
            foreach (var item in nodes)
            {
                if (item is Table)
                {
                    return (Table)item;
                }
                else if (item is CompositeNode)
                {
                    answerTable = FindAnswerTable(new List<Node>(((CompositeNode)item).GetChildNodes(NodeType.Any, false).ToArray()));
                    if (answerTable != null)
                    {
                        return answerTable;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Adds the bounds of every nested shape and equation. A node that is not composite adds
        /// nothing.
        /// </summary>
        public static void GetShapes(Node node, List<RectangleF> shapes)
        {
            if (node is CompositeNode)
            {
                //Check images
                NodeCollection nodes = ((CompositeNode)node).GetChildNodes(NodeType.Shape, true);
                foreach (Node item in nodes)
                {
                    Shape shape = (Shape)item;
                    shapes.Add(shape.BoundsInPoints);
                }
                // Check formulas
                nodes = ((CompositeNode)node).GetChildNodes(NodeType.OfficeMath, true);
                foreach (Node item in nodes)
                {
                    OfficeMath formula = (OfficeMath)item;
                    shapes.Add(formula.GetMathRenderer().BoundsInPoints);
                }
            }
        }
        /// <summary>
        /// Pads to len characters with a leading prefix digit. fixTyped 10 draws a random digit 1–9
        /// not yet in usedPrefix, and clears the list once all are used. Values at least len long
        /// are returned unchanged. Example: ("7", 3, 0) → "007".
        /// </summary>
        public static string FixLength(string s, int len, int fixTyped, List<int> usedPrefix)
        {
            if (s.Length < len)
            {
                if (fixTyped != 10)
                    return fixTyped + ("00000000000000000000000000000000".Substring(0, len - s.Length - 1)) + s;

                // A new generator seeded from the millisecond is created on every call.
                Random random = new Random(DateTime.Now.Millisecond);
                int prefix = random.Next(1, 10);
                int firstPrefix = prefix;
                while (usedPrefix.Contains(prefix))
                {
                    prefix++;
                    if (prefix == 10) prefix = 1;
                    // After a full cycle through the digits, the list is cleared and a fresh
                    // random digit is used.
                    if (prefix == firstPrefix)
                    {
                        prefix = random.Next(1, 10);
                        usedPrefix.Clear();
                        break;
                    }
                }
                usedPrefix.Add(prefix);
                return prefix + ("00000000000000000000000000000000".Substring(0, len - s.Length - 1)) + s;
            }
            return s;
        }

        /// <summary>
        /// Collects the options that start with the bullet, advancing one letter per option ("A.",
        /// "B.", …). "#" marks an option as fixed, and "X ." has its spacing normalised. A solution
        /// paragraph ends the current option. Returns the index of the first option node, or −1.
        /// </summary>
        public static int FindAnswer(List<Node> sourceNodes, int answerBullet,string dapAnEnd, List<AnswerContent> answers)
        {
            int result = -1;
            AnswerContent item = null;
            // The expected letter advances after each option, so options must appear in letter
            // order. A paragraph with an out-of-order letter is taken as part of the previous
            // option.
            char charBullet = (char)answerBullet;
            for (int j = 0; j < sourceNodes.Count; j++)
            {
                if (sourceNodes[j] is Paragraph)
                {
                    string srcBullet = charBullet + dapAnEnd;
                    string spacedBullet = charBullet +" "+ dapAnEnd;
                    var para = (Paragraph)sourceNodes[j];
                    // A solution paragraph ends the current answer.
                    if(regexSolution.IsMatch(para.Range.Text.TrimStart()))
                    {
                        item = null;
                        continue;
                    }
                    if (para.Range.Text.Trim().StartsWith(srcBullet) || para.Range.Text.Trim().StartsWith("#" + srcBullet))
                    {
                        item = new AnswerContent();
                        item.contents = new List<Node>();
                        if (para.Range.Text.Trim().StartsWith("#" + srcBullet))
                        {
                            item.isFixed = true;
                        }
                        answers.Add(item);
                        charBullet++;

                        if (result < 0)
                        {
                            result = j;
                        }
                    }
                    else if (para.Range.Text.Trim().StartsWith(spacedBullet) || para.Range.Text.Trim().StartsWith("#" + spacedBullet))
                    {
                        item = new AnswerContent();
                        item.contents = new List<Node>();
                        answers.Add(item);
                        // "# A ." marks the option fixed, and the '#' goes with the spacing.
                        if (para.Range.Text.Trim().StartsWith("#" + spacedBullet))
                        {
                            item.isFixed = true;
                            // The paragraph is rewritten to the compact "A." form, so the later
                            // label removal finds it. For "# A ." the '#' is dropped, and isFixed
                            // keeps the mark.
                            para.Range.Replace(new Regex(@"^" + Regex.Escape("#" + charBullet + " " + dapAnEnd)), srcBullet);
                        }
                        else
                        {
                            para.Range.Replace(new Regex(@"^" + Regex.Escape(charBullet + " " + dapAnEnd)), srcBullet);
                        }

                        charBullet++;

                        if (result < 0)
                        {
                            result = j;
                        }
                    }
                }
                // Every node from the first option on, non-paragraph nodes included, joins the
                // current option until a solution paragraph ends it.
                if (item != null)
                {
                    item.contents.Add(sourceNodes[j]);
                }
            }
            return result;
        }

        public static Paragraph GetParagraph(ZalbeTra.Words.Document doc, string findText)
        {
            return GetParagraph(GetBody(doc), findText);
        }

        /// <summary>
        /// Matches the text anywhere in the paragraph, depth-first, and the first match wins.
        /// </summary>
        public static Paragraph GetParagraph(CompositeNode node, string findText)
        {
            NodeCollection nodeCollection = node.GetChildNodes(NodeType.Any, false);
            Paragraph rtn = null;
            foreach (Node n in nodeCollection)
            {
                if (n is Paragraph)
                {
                    var paragraph = (Paragraph)n;
                    if (paragraph.GetText().TrimEnd('\r').TrimEnd('\n').Contains(findText))
                    {
                        rtn = paragraph;
                        break;
                    }
                }
                else if (n is CompositeNode)
                {
                    rtn = GetParagraph((CompositeNode)n, findText);
                    if (rtn != null)
                    {
                        break;
                    }
                }
            }
            return rtn;
        }
        /// <summary>
        /// Replaces text in the body, and with isWholeStory also in the first-page and primary
        /// header/footer of the first section. Returns whether anything was replaced.
        /// </summary>
        public static bool ReplaceAll(ZalbeTra.Words.Document doc, string findText, string replaceText, bool isWholeStory = false)
        {
            // Case-sensitive and not limited to whole words, so a placeholder inside a longer
            // token is replaced as well.
            FindReplaceOptions opts = new FindReplaceOptions
            {
                FindWholeWordsOnly = false,
                MatchCase = true
            };
            int count = doc.Range.Replace(findText, replaceText, opts);
            if (isWholeStory)
            {
                HeaderFooterCollection headersFooters = doc.FirstSection.HeadersFooters;
                HeaderFooter firstHeader = headersFooters[HeaderFooterType.HeaderFirst];
                if (firstHeader != null)
                    count += firstHeader.Range.Replace(findText, replaceText, opts);
                HeaderFooter primaryHeader = headersFooters[HeaderFooterType.HeaderPrimary];
                if (primaryHeader != null)
                    count += primaryHeader.Range.Replace(findText, replaceText, opts);
            }
            return count > 0;
        }
        /// <summary>
        /// Case-insensitive "&lt;qg&gt;" at the start of a paragraph, with the whitespace around it
        /// consumed.
        /// </summary>
        private static readonly Regex QuestionGroupOpenTag = new Regex(
            @"^\s*<qg>\s*", RegexOptions.IgnoreCase);

        /// <summary>
        /// A solution heading must end with ':' or '.' and start the paragraph, optionally after
        /// whitespace.
        /// </summary>
        private static readonly Regex regexSolution = new Regex(@"^\s*(?:Lời\s*giải|Bài\s*giải|Hướng\s*dẫn(?:\s*giải)?|Giải\s*thích|Đáp\s*án\s*chi\s*tiết)\s*[:.]", RegexOptions.IgnoreCase);
        /// <summary>
        /// Column of the type code in the source table, read by CalculateQuestionCount and
        /// MixTestInTable. The static helpers use column 4 directly.
        /// </summary>
        private int cotLoai = 4;
    }
