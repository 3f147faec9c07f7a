/*
 * Converts exam documents and recognises which lettered option is marked as the answer. Static
 * OpenXml passes lowercase group tags that are split across runs, strip underline from option
 * labels and remove strongly red text colour. ConvertDeThiByFormat picks a conversion route and
 * appends each step to logs. OptionMarks flattens a cell's runs into one string with a
 * per-character owner map, so regex matches on the text can be traced back to runs; RedIsNotAMark
 * and MarkedOptionsFallback use that map to judge red or underlined labels. FindRun finds the run
 * where a given text starts, even when that text is split across runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ZalbeTra.Words;
using ZalbeTra.Words.Replacing;
using ZalbeTra.Words.Tables;
using MeldeNix.Core.Models;
using MeldeNix.Core.Services;
using Color = System.Drawing.Color;
using Document = ZalbeTra.Words.Document;
using Match = System.Text.RegularExpressions.Match;
using Regex = System.Text.RegularExpressions.Regex;
using Row = ZalbeTra.Words.Tables.Row;
using Table = ZalbeTra.Words.Tables.Table;
using Underline = ZalbeTra.Words.Underline;

namespace MeldeNix.Core.DocumentEngine.Legacy
{
    public partial class ConvertHelper
    {
        /// <summary>
        /// Joins each paragraph's Text elements so a tag split across runs is matched as one
        /// string. Only characters inside tag matches that contain uppercase are lowercased, and
        /// the result is written back run by run.
        /// </summary>
        private static void LowercaseGroupTags(Document src)
        {
            var body = src?.FirstSection?.Body?.OpenXmlElement;
            if (body == null)
                return;
            foreach (var para in body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>())
            {
                var runs = para.Descendants<DocumentFormat.OpenXml.Wordprocessing.Text>().ToList();
                var content = string.Concat(runs.Select(t => t.Text));
                // A cheap check that skips paragraphs that cannot hold any tag.
                if (content.IndexOf('<') < 0)
                    continue;
                var hits = GroupTagRegex.Matches(content).Cast<Match>()
                    .Where(m => m.Value != m.Value.ToLowerInvariant()).ToList();
                if (hits.Count == 0)
                    continue;
                // offset is the start of the current run within the joined content, which maps a
                // match position back to a character in that run.
                int offset = 0;
                foreach (var t in runs)
                {
                    var text = t.Text;
                    int runStart = offset;
                    int runEnd = runStart + text.Length;
                    offset = runEnd;
                    var chars = text.ToCharArray();
                    bool changed = false;
                    foreach (var m in hits)
                    {
                        // Runs over the overlap of the match and this run; an empty overlap runs
                        // no iterations. Example: a run covering 5..9 and a match covering 7..11
                        // touch only 7 and 8.
                        for (int i = Math.Max(runStart, m.Index); i < Math.Min(runEnd, m.Index + m.Length); i++)
                        {
                            var lower = char.ToLowerInvariant(chars[i - runStart]);
                            if (lower != chars[i - runStart])
                            {
                                chars[i - runStart] = lower;
                                changed = true;
                            }
                        }
                    }
                    // Runs whose characters were already lowercase are left unassigned.
                    if (changed)
                        t.Text = new string(chars);
                }
            }
        }

        /// <summary>
        /// Grows the text of each paragraph run by run. While the trimmed text is still a possible
        /// label prefix, such as "b", "b " or "b)" with letters a–h, the underline is removed from
        /// that run. Blank runs match as well. Example: with runs "A", "." and " text", the first
        /// two lose their underline and the loop stops. A single run "A. Paris" fails the pattern
        /// at once and keeps its underline.
        /// </summary>
        private static void ClearLabelUnderline(Document doc)
        {
            var body = doc?.FirstSection?.Body?.OpenXmlElement;
            if (body == null)
                return;
            foreach (var para in body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>())
            {
                var text = "";
                foreach (var run in para.Elements<DocumentFormat.OpenXml.Wordprocessing.Run>())
                {
                    text += run.InnerText;
                    var prefix = text.TrimStart();
                    // Stops as soon as the accumulated text holds more than a label.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(prefix, @"^([a-hA-H]\s*([\).]\s*)?)?$"))
                        break;
                    run.RunProperties?.Underline?.Remove();
                    // Once a full label with ')' or '.' is reached, the option text that follows
                    // keeps its underline.
                    if (System.Text.RegularExpressions.Regex.IsMatch(prefix, @"^[a-hA-H]\s*[\).]"))
                        break;
                }
            }
        }

        /// <summary>
        /// Removes colour elements whose value is a 6-digit hex colour with red at least 176 and
        /// green and blue at most 80. Example: "C00000" gives 192,0,0 and is removed. Values that
        /// are not 6 characters, such as "auto", are skipped. ToList takes a snapshot, so removals
        /// do not alter the sequence being walked.
        /// </summary>
        private static void ClearRedText(Document doc)
        {
            var body = doc?.FirstSection?.Body?.OpenXmlElement;
            if (body == null)
                return;
            foreach (var color in body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Color>().ToList())
            {
                var val = color.Val?.Value;
                if (val == null || val.Length != 6 || !int.TryParse(val,
                        System.Globalization.NumberStyles.HexNumber, null, out var argb))
                    continue;
                int r = (argb >> 16) & 0xff, g = (argb >> 8) & 0xff, b = argb & 0xff;
                if (r >= 176 && g <= 80 && b <= 80)
                    color.Remove();
            }
        }

        /// <summary>
        /// A non-empty qsTitle always leads to normal conversion. Each branch writes its steps to
        /// logs before it delegates.
        /// </summary>
        private Document ConvertDeThiByFormat(ZalbeTra.Words.Document src, string qsTitle,
            int asTitle, string asSign, string lang)
        {
            // Format detection runs only when no question title is given. More than 10 '#'
            // characters selects the zalbetra route, and a paragraph starting "<$>" selects the
            // symbol route.
            if (qsTitle.Length == 0)
            {
                logs.Add("find count #");
                if (TestHelper.FindCount(src, "#") > 10)
                {
                    logs.Add("Convert zalbetra format");
                    return ConvertDeThiZalbeTra(src, asTitle, asSign, lang);
                }

                logs.Add("find symbol");
                // The pattern is escaped so '$' is a literal character, and it is anchored to the
                // paragraph start.
                var regex = new Regex("^" + Regex.Escape("<$>"));
                if (TestHelper.FindParagraph(src, regex) != null)
                {
                    logs.Add("Convert symbol format");
                    return ConvertDeThiSymbol(src, qsTitle, asTitle, asSign, lang);
                }
            }

            logs.Add("Convert normal");
            return ConvertDeThiNormal(src, qsTitle, asTitle, asSign, lang);
        }

        /// <summary>
        /// Reports only whether Range.Replace changed at least one occurrence.
        /// </summary>
        private static bool ReplaceAll(ZalbeTra.Words.Range rg, string findText, string replaceText)
        {
            var count = rg.Replace(findText, replaceText);
            return count > 0;
        }

        /// <summary>
        /// Left-pads with zeros up to len; a string already at len or longer comes back unchanged.
        /// Example: FixLen("7", 3) gives "007".
        /// </summary>
        private static string FixLen(string stt, int len)
        {
            if (stt.Length > len)
                return stt;
            return "000000000000000000000000".Substring(0, len - stt.Length) + stt;
        }

        // Only paragraphs with 2+ option labels are real MCQ option lines; single matches would be prose.
        private static bool IsMultiOptionParagraph(Paragraph p)
        {
            if (p == null)
                return false;
            var text = p.GetText();
            if (string.IsNullOrEmpty(text))
                return false;
            // Counts labels that sit at the start or follow a tab or space. A label is an optional
            // '#', a letter A–E, then '.' or ')'. Example: "A. 1\tB. 2" gives 2, so the result is
            // true.
            return Regex.Matches(text, @"(?:^|[\t ])#?[A-E][.)]").Count >= 2;
        }

        /// <summary>
        /// True only for an underlined run whose trimmed text is the letter ch in either case. The
        /// letter may follow a '#', and it may be followed by nothing, asSign, '.' or ')'. Example:
        /// "#b." with ch 'B' gives true; "B. Paris" gives false.
        /// </summary>
        private static bool UnderlinedMarker(Run r, char ch, string asSign)
        {
            if (r == null || r.Font.Underline == Underline.None)
                return false;
            var text = r.Text.Trim();
            if (text.Length == 0)
                return false;
            if (text.StartsWith("#"))
                text = text.Substring(1).TrimStart();
            if (text.Length == 0 || char.ToUpper(text[0]) != char.ToUpper(ch))
                return false;
            var rest = text.Substring(1).Trim();
            return rest.Length == 0 || rest == asSign || rest == "." || rest == ")";
        }

        /// <summary>
        /// The scope is the nearest enclosing cell, or else the paragraph. Red counts only when
        /// that scope holds at least two distinct colours, so uniformly red text is not a mark.
        /// Example: 200,40,40 is red; 200,150,40 is not.
        /// </summary>
        private static bool RedMarker(Run r)
        {
            CompositeNode block = null!;
            for (var p = r.ParentNode; p != null; p = p.ParentNode)
                if (p.NodeType == NodeType.Cell)
                {
                    block = (CompositeNode)p;
                    break;
                }
            block ??= r.ParentParagraph;
            if (block == null || !HasDistinguishingColor(block))
                return false;
            var c = r.Font.Color;
            return c.R > c.G + 60 && c.R > c.B + 60;
        }

        /// <summary>
        /// The same red test as RedMarker, without the scope check.
        /// </summary>
        private static bool IsRedRun(Run r)
        {
            var c = r.Font.Color;
            return c.R > c.G + 60 && c.R > c.B + 60;
        }

        /// <summary>
        /// Captures the letter list after an answer keyword and an optional separator. Example:
        /// "Answer: B, D" captures "B, D".
        /// </summary>
        private static readonly Regex regexMcqAnswerLine = new Regex(
            @"^\s*(?:Đáp\s*(?:án|số)|Trả\s*lời|Chọn|Key|Answer)\s*[:.=\-]?\s*([A-Da-d][A-Da-d\s,;.&/]*)$"
            , RegexOptions.IgnoreCase);
        /// <summary>
        /// Group v holds either a bare number, with an optional sign (including the Unicode minus)
        /// and a '.' or ',' decimal part, or whatever follows a keyword and a colon. Example:
        /// "-3,5" gives v = "-3,5".
        /// </summary>
        private static readonly Regex ShortAnswerLine = new Regex(
            @"^(?:(?<v>[-+−]?\d+(?:[.,]\d+)?)|(?:Đáp\s*(?:án|số)|Trả\s*lời|Kết\s*quả)\s*:\s*(?<v>.+))$"
            , RegexOptions.IgnoreCase);

        private static readonly Regex RegPrOpenTag = new Regex(@"^<(pr|mpr|dvt)");
        /// <summary>
        /// Group 1 captures the first tag, which must be followed directly by a pr, mpr or dvt
        /// opening tag.
        /// </summary>
        private static readonly Regex RegTagThenPassageTag = new Regex(@"^(<[^<>]*>)\s*<(pr|mpr|dvt)>");
        /// <summary>
        /// Matches lines made only of 2–8 verdict letters, such as "TFTF".
        /// </summary>
        private static readonly Regex TrueFalseKeyLine = new Regex(@"^\s*[ĐđDdSsTtFf]{2,8}\s*$");
        private static readonly Regex TrueFalseAnswerLine = new Regex(@"^\s*(?:→\s*)?(?:Đáp\s*án|Trả\s*lời|Key|Answer)\s*[:.]?", RegexOptions.IgnoreCase);
        /// <summary>
        /// Group 1 is a lazy letter list and group 2 the verdict word. Example: "a) True" gives "a"
        /// and "True".
        /// </summary>
        private static readonly Regex TrueFalseVerdict = new Regex(@"([a-dA-D][a-dA-D\s,;.&/]*?)\s*[-:–—)]?\s*(Đúng|Sai|True|False)", RegexOptions.IgnoreCase);
        private static readonly string[] PartRomanNumbers = new[] { "i", "ii", "iii", "iv", "v", "vi" };
        private static readonly string[] ExamHeaderPrefixes = new[]
        {
            "sogd", "sogiaoduc", "bogd", "bogiaoduc", "phonggd", "phonggiaoduc", "truong", "ubnd", "trungtam",
            "de", "kythi", "kithi", "kiemtra", "namhoc", "mon", "thoigian", "hovaten", "hoten", "sobaodanh", "sbd",
            "lop", "made", "khoi", "chuky", "diem", "nhanxet", "hocvien", "thisinh", "hocsinh", "giamthi", "canbo",
            "cbct", "matran", "cauhoion", "ontap"
        };
        /// <summary>
        /// Case-sensitive, so only the uppercase words match, and only when a number follows. Group
        /// 1 keeps any '#' and the spacing before the word.
        /// </summary>
        private static readonly Regex UpperQuestionTitle = new Regex(@"^(\s*#?\s*)(CÂU|QUESTION)(?=\s*\d)");
        private static readonly Regex QuestionTitleStart = new Regex(@"^\s*#?\s*(?:câu|question)\s*\d+", RegexOptions.IgnoreCase);
        private static readonly Regex OptionLabelStart = new Regex(@"^\s*#?[A-Fa-f][.)]");

        /// <summary>
        /// Matches opening and closing tags with an optional '#'. The g tag may carry digits and a
        /// "#n" suffix, as in "&lt;/G2#1&gt;". IgnoreCase lets LowercaseGroupTags find the
        /// uppercase forms.
        /// </summary>
        private static readonly Regex GroupTagRegex = new Regex(
            @"</?#?(?:g\d*(?:#\d+)?|gr|fgr|pr|mpr|dvt|ud|mc\d*)>", RegexOptions.IgnoreCase);
        private static readonly Regex MatchingTagRegex = new Regex(@"<mc\d*>", RegexOptions.IgnoreCase);
        /// <summary>
        /// The lazy .{0,40}? limits how far the verb may be from the following "với".
        /// </summary>
        private static readonly Regex MatchingPhraseRegex = new Regex(
            @"(hãy\s+nối|nối\s+(cột|mỗi|các|từng|thông tin|ý|nội dung)|nối\s+.{0,40}?\s+với|ghép\s+(đôi|cặp|mỗi|các|cột|từng)|ghép\s+.{0,40}?\s+với)",
            RegexOptions.IgnoreCase);
        private static readonly Regex MatchingTagBeforeTitle = new Regex(
            @"^\s*(<mc\d*>)\s*((?:câu|question)\s*\d+\s*[:.]?)",
            RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches an uppercase letter A–F followed by '.', either at the start of a line or after
        /// whitespace, with an optional '#'. Without IgnoreCase, lowercase labels are ignored.
        /// Multiline makes ^ match after each '\n' that OptionMarks inserts.
        /// </summary>
        private static readonly Regex OptionLabelRegex = new Regex(@"(?<=^|\s)#?([A-F])\.", RegexOptions.Multiline);

        /// <summary>Node text without leading whitespace and \u0015 marks, with tab/space runs collapsed to one space.</summary>
        internal static string NormalizeSpacing(Node n) => Regex.Replace(n.GetText().TrimStart().TrimStart('\u0015'), @"[\t ]+", " ");

        /// <summary>
        /// ConvertDeThiByFormat appends its progress steps here.
        /// </summary>
        public List<string> logs = new List<string>();

        /// <summary>
        /// One instance serves the whole helper, so its count keeps growing because nothing shown
        /// resets it.
        /// </summary>
        private SearchOnlyCallback callback = new SearchOnlyCallback();

        // FindReplace callback that tallies every match without changing anything.
        private class SearchOnlyCallback : IReplacingCallback
        {
            private int mOccurrences;

            public ReplaceAction Replacing(ReplacingArgs args)
            {
                mOccurrences++;
                return ReplaceAction.Skip;
            }

            public int Occurrences => mOccurrences;
        }

        /// <summary>
        /// A snapshot of one cell for answer detection. Owner has one entry per character of Text:
        /// a run index, or -1 for the '\n' that separates paragraphs. Red, Under, UnderText and
        /// Spans are indexed by marker.
        /// </summary>
        private sealed class OptionMarks
        {
            public System.Collections.Generic.List<ZalbeTra.Words.Run> Runs = new System.Collections.Generic.List<ZalbeTra.Words.Run>();
            public System.Collections.Generic.List<int> Owner = new System.Collections.Generic.List<int>();
            public string Text;
            public System.Collections.Generic.List<System.Text.RegularExpressions.Match> Markers
                = new System.Collections.Generic.List<System.Text.RegularExpressions.Match>();
            /// <summary>
            /// Red and Under are true when the label has the trait or at least 90% of the option's
            /// body letters do. UnderText looks only at the body letters.
            /// </summary>
            public bool[] Red, Under, UnderText;
            /// <summary>
            /// Start is the label position, OldEnd is the end of the label, and End is the next
            /// label, the end of the line, or the end of the text.
            /// </summary>
            public (int Start, int End, int OldEnd)[] Spans;
            /// <summary>
            /// True when more than one distinct vivid colour appears on non-red labels, so colour
            /// reads as decoration rather than as a mark.
            /// </summary>
            public bool ColorIsDecoration;

            /// <summary>
            /// Returns null when fewer than two sequential labels are found.
            /// </summary>
            public static OptionMarks Read(ZalbeTra.Words.CompositeNode cell, char start, char end)
            {
                var m = new OptionMarks();
                var sb = new System.Text.StringBuilder();
                ZalbeTra.Words.Paragraph prev = null;
                foreach (ZalbeTra.Words.Run r in cell.GetChildNodes(ZalbeTra.Words.NodeType.Run, true))
                {
                    if (r.ParentParagraph != prev)
                    {
                        if (prev != null)
                        {
                            // Inserting '\n' lets ReadMarkers tell whether a label starts a line.
                            sb.Append('\n');
                            m.Owner.Add(-1);
                        }
                        prev = r.ParentParagraph;
                    }
                    m.Runs.Add(r);
                    var t = r.Text ?? "";
                    for (int i = 0; i < t.Length; i++)
                    {
                        sb.Append(t[i]);
                        m.Owner.Add(m.Runs.Count - 1);
                    }
                }
                m.Text = sb.ToString();
                var s = m.Text;
                // The first pass requires the first label to start a line; if that finds fewer
                // than two labels, a looser pass follows.
                m.Markers = ReadMarkers(s, start, end, true);
                if (m.Markers.Count < 2)
                    m.Markers = ReadMarkers(s, start, end, false);
                int n = m.Markers.Count;
                if (n < 2)
                    return null;
                m.Red = new bool[n];
                m.Under = new bool[n];
                m.UnderText = new bool[n];
                m.Spans = new (int, int, int)[n];
                var rawColors = new System.Collections.Generic.HashSet<int>();
                for (int i = 0; i < n; i++)
                {
                    int spanStart = m.Markers[i].Index, oldEnd = spanStart + m.Markers[i].Length;
                    // The last span ends at the next newline. Example: in "A. x B. y\nmore", B's
                    // span stops before "more".
                    int spanEnd = (i + 1 < n) ? m.Markers[i + 1].Index : (s.IndexOf('\n', oldEnd) is int e && e >= 0 ? e : s.Length);
                    m.Spans[i] = (spanStart, spanEnd, oldEnd);
                    bool red = false, under = false;
                    int letters = 0, redLetters = 0, underLetters = 0, rawColor = -1;
                    for (int c = spanStart; c < spanEnd; c++)
                    {
                        // Paragraph separators and whitespace add nothing to the counts.
                        if (m.Owner[c] < 0 || char.IsWhiteSpace(s[c])) continue;
                        var run = m.Runs[m.Owner[c]];
                        bool rd = IsRedRun(run), un = run.Font.Underline != ZalbeTra.Words.Underline.None;
                        // Label characters set the red and underline flags and give the vivid
                        // colour of the first non-'#' character. Body characters feed the 90%
                        // ratios.
                        if (c < oldEnd) { red |= rd; under |= un; if (rawColor < 0 && s[c] != '#') rawColor = VividColor(run.Font.Color); }
                        else { letters++; if (rd) redLetters++; if (un) underLetters++; }
                    }
                    // Example: 9 underlined letters out of 10 meets 0.9 × 10.
                    m.UnderText[i] = letters > 0 && underLetters >= 0.9 * letters;
                    m.Red[i] = red || (letters > 0 && redLetters >= 0.9 * letters);
                    m.Under[i] = under || m.UnderText[i];
                    // Red labels and grey or black labels (colour 0) are left out of the
                    // decoration count.
                    if (!red && rawColor > 0)
                        rawColors.Add(rawColor);
                }
                m.ColorIsDecoration = rawColors.Count > 1;
                return m;
            }

            /// <summary>
            /// Accepts labels only in sequence from start to end; ch moves forward after each
            /// accepted label. When firstAtLineStart is set, only the first letter must start a
            /// line. A label in mid-line with nothing after it on that line is rejected. Example:
            /// start A and end D over "A. 1 B. 2 C. 3 D. 4" give four matches, then the loop stops.
            /// </summary>
            private static System.Collections.Generic.List<System.Text.RegularExpressions.Match> ReadMarkers(
                string text, char start, char end, bool firstAtLineStart)
            {
                var found = new System.Collections.Generic.List<System.Text.RegularExpressions.Match>();
                char ch = char.ToUpper(start);
                char max = char.ToUpper(end);
                foreach (System.Text.RegularExpressions.Match mm in OptionLabelRegex.Matches(text))
                {
                    if (mm.Groups[1].Value[0] != ch)
                        continue;
                    // Max keeps the search start non-negative; a label at index 0 gives -1 + 1 =
                    // 0.
                    int lineStart = text.LastIndexOf('\n', System.Math.Max(0, mm.Index - 1)) + 1;
                    bool atLineStart = text.Substring(lineStart, mm.Index - lineStart).Trim().Length == 0;
                    if (firstAtLineStart && ch == char.ToUpper(start) && !atLineStart)
                        continue;
                    int nl = text.IndexOf('\n', mm.Index);
                    if (!atLineStart && text.Substring(mm.Index + mm.Length, (nl < 0 ? text.Length : nl) - (mm.Index + mm.Length)).Trim().Length == 0)
                        continue;
                    found.Add(mm);
                    if (ch++ >= max)
                        break;
                }
                return found;
            }
        }

        /// <summary>
        /// True when every label reads as red, or colours are decorative, so red cannot single out
        /// one option. False when fewer than two labels exist.
        /// </summary>
        private static bool RedIsNotAMark(ZalbeTra.Words.CompositeNode cell, char start, char end)
        {
            var m = OptionMarks.Read(cell, start, end);
            return m != null && (m.Red.All(x => x) || m.ColorIsDecoration);
        }

        /// <summary>
        /// Checks red first, then underline; only underline when colour is decoration. A trait on
        /// no options or on all of them is skipped, and a trait on several stops with "". With one
        /// marked option, its red runs take the default font colour and its label underline is
        /// cleared, plus the body underline when UnderText is set. Example: Red = F,F,T,F returns
        /// "C".
        /// </summary>
        internal static string MarkedOptionsFallback(ZalbeTra.Words.CompositeNode cell, char start, char end)
        {
            var m = OptionMarks.Read(cell, start, end);
            if (m == null)
                return "";
            int marked = -1;
            foreach (var decorations in m.ColorIsDecoration ? new[] { m.Under } : new[] { m.Red, m.Under })
            {
                var count = decorations.Count(x => x);
                if (count == 0 || count == decorations.Length)
                    continue;
                if (count > 1)
                    break;
                marked = System.Array.IndexOf(decorations, true);
                break;
            }
            if (marked < 0)
                return "";
            var span = m.Spans[marked];
            for (int c = span.Start; c < span.End; c++)
            {
                if (m.Owner[c] < 0)
                    continue;
                var run = m.Runs[m.Owner[c]];
                if (IsRedRun(run))
                    run.Font.Color = run.Document.Styles.DefaultFont.Color;
                if ((c < span.OldEnd || m.UnderText[marked]) && run.Font.Underline != ZalbeTra.Words.Underline.None)
                    run.Font.Underline = ZalbeTra.Words.Underline.None;
            }
            return m.Markers[marked].Groups[1].Value;
        }

        /// <summary>
        /// Packs RGB into one int and returns as soon as two non-blank runs differ in colour.
        /// </summary>
        private static bool HasDistinguishingColor(ZalbeTra.Words.CompositeNode cell)
        {
            var colors = new System.Collections.Generic.HashSet<int>();
            foreach (ZalbeTra.Words.Run r in cell.GetChildNodes(ZalbeTra.Words.NodeType.Run, true))
            {
                if (string.IsNullOrWhiteSpace(r.Text))
                    continue;
                var c = r.Font.Color;
                colors.Add((c.R << 16) | (c.G << 8) | c.B);
                if (colors.Count >= 2)
                    return true;
            }
            return false;
        }

        /// <summary>A vivid text color as 24-bit RGB; greys and blacks give 0.</summary>
        private static int VividColor(Color c)
        {
            int hi = Math.Max(c.R, Math.Max(c.G, c.B)), lo = Math.Min(c.R, Math.Min(c.G, c.B));
            return hi - lo >= 150 ? (c.ToArgb() & 0xffffff) : 0;
        }

        // Sort consecutive lettered option paragraphs (A. to F.) into alphabetical order when they were laid out of order.
        private static void SortColumnLaidOptions(ZalbeTra.Words.CompositeNode cell)
        {
            // Only direct children are examined, so nested option paragraphs are not reordered.
            var children = cell.GetChildNodes(ZalbeTra.Words.NodeType.Any, false).ToArray();
            int n = children.Length;
            var heads = new System.Collections.Generic.List<int>();
            var letters = new System.Collections.Generic.List<char>();
            for (int i = 0; i < n; i++)
            {
                if (children[i].NodeType != ZalbeTra.Words.NodeType.Paragraph)
                    continue;
                var t = children[i].GetText().TrimStart();
                if (t.StartsWith("#"))
                    t = t.Substring(1).TrimStart();
                if (t.Length >= 2 && t[0] >= 'A' && t[0] <= 'F' && t[1] == '.')
                {
                    heads.Add(i);
                    letters.Add(t[0]);
                }
            }
            // Needs at least three labelled paragraphs, placed next to each other, whose sorted
            // letters run A, B, C… without gaps or repeats. Example: A, A, B fails the check at
            // the second position.
            if (heads.Count < 3)
                return;
            for (int k = 1; k < heads.Count; k++)
                if (heads[k] != heads[k - 1] + 1)
                    return;
            var sorted = letters.OrderBy(c => c).ToList();
            if (letters.SequenceEqual(sorted))
                return;
            for (int k = 0; k < sorted.Count; k++)
                if (sorted[k] != (char)('A' + k))
                    return; // gaps mean the lettered lines are not options
            // Reinserts the paragraphs in letter order, after the node that preceded the first
            // one, or at the cell's start. Example: intro, C., A., B. becomes intro, A., B., C.
            var blocks = heads.Select((idx, k) => (node: children[idx], letter: letters[k])).OrderBy(x => x.letter).Select(x => x.node).ToList();
            ZalbeTra.Words.Node anchor = heads[0] > 0 ? children[heads[0] - 1] : null;
            foreach (var p in blocks)
            {
                if (anchor == null)
                    cell.PrependChild(p);
                else
                    cell.InsertAfter(p, anchor);
                anchor = p;
            }
        }

        // Set the header cell widths (twips, divided by 20)
        private static void SetQuestionTableWidths(ZalbeTra.Words.Tables.Row header)
        {
            // Widths for the first six cells at most; other cells keep their widths. Example:
            // 10200 / 20 = 510.
            var widths = new[] { 700, 1200, 10200, 1300, 1000, 900 };
            for (int i = 0; i < widths.Length && i < header.Cells.Count; i++)
                header.Cells[i].CellFormat.Width = widths[i] / 20d;
        }

        /// <summary>
        /// Searches node, or its paragraphs, from startParagraph onward and returns the run where
        /// text begins. With startWith, text must open the paragraph after leading whitespace.
        /// Otherwise it may appear anywhere, but not right after a '#'. caseCompare chooses between
        /// ordinal and culture case-insensitive comparison.
        /// </summary>
        private static Run FindRun(CompositeNode node, string text, Paragraph startParagraph, bool startWith = true,
            bool spaceBefore = false, bool caseCompare = true)
        {
            var paragraphs = node.NodeType == NodeType.Paragraph
                ? new Node[] { node }
                : node.GetChildNodes(NodeType.Paragraph, true).ToArray();
            bool started = startParagraph == null;
            var comparison = caseCompare ? StringComparison.Ordinal : StringComparison.CurrentCultureIgnoreCase;

            // With spaceBefore, the preceding sibling must be a run ending in three spaces or a
            // tab; a run with no preceding sibling passes.
            bool SpacedBefore(Node run)
            {
                if (!spaceBefore || run.PreviousSibling == null)
                    return true;
                return run.PreviousSibling.NodeType == NodeType.Run
                       && (((Run)run.PreviousSibling).Text.EndsWith("   ") || ((Run)run.PreviousSibling).Text.EndsWith("\t"));
            }

            // Joins runs that hold pieces of text, trimming leading tabs and spaces from the first
            // piece only.
            string JoinPending(List<Run> pending)
            {
                var joined = "";
                for (int i = 0; i < pending.Count; i++)
                {
                    if (i == 0)
                        joined += pending[i].Text.TrimStart('\t').TrimStart(' ').TrimStart('\t').TrimStart(' ');
                    else
                        joined += pending[i].Text;
                }
                return joined;
            }

            foreach (Paragraph para in paragraphs)
            {
                // started stays true from startParagraph onward. It is set before the
                // empty-paragraph test, so an empty start paragraph still enables the search. If
                // startParagraph is not among these paragraphs, the result is null.
                if (startParagraph != null && startParagraph == para)
                    started = true;
                if (para.Runs.Count == 0)
                    continue;
                if (!started)
                    continue;

                // Both are reset for each paragraph, so a match never spans paragraphs.
                var pending = new List<Run>();
                var lineText = "";
                foreach (Run run in para.Runs)
                {
                    var trimmed = run.Text.Trim();
                    if (startWith)
                    {
                        lineText += run.Text;
                        if (lineText.TrimStart().StartsWith(text, comparison) && SpacedBefore(run))
                            return run;
                        // A run whose trimmed text is a prefix of text may be the first piece of a
                        // split match, so it is held in pending.
                        if (trimmed.Length > 0 && text.StartsWith(trimmed, comparison))
                        {
                            pending.Add(run);
                            continue;
                        }
                        if (pending.Count == 0)
                            continue;
                        pending.Add(run);
                        if (JoinPending(pending).StartsWith(text, comparison))
                            return pending[0];
                        continue;
                    }

                    int prevLength = lineText.Length;
                    lineText += run.Text;
                    int index = lineText.IndexOf(text, comparison);
                    // A hit directly after '#' is rejected unless text itself starts with '#'.
                    // Example: "A." does not match in "#A.".
                    if (index > 0 && !text.StartsWith("#") && lineText[index - 1] == '#')
                        index = -1;
                    // The hit must start inside the run just appended, so the returned run is the
                    // one that holds the match.
                    if (index >= 0 && index < prevLength)
                        index = -1;
                    if ((index == 0 && SpacedBefore(run))
                        || (index > 0 && (!spaceBefore
                                          || (index >= 3 && lineText[index - 1] == ' ' && lineText[index - 2] == ' ' && lineText[index - 3] == ' ')
                                          || lineText[index - 1] == '\t')))
                        return run;
                    if (trimmed.Length > 0 && text.StartsWith(trimmed, comparison))
                    {
                        pending.Add(run);
                        continue;
                    }
                    if (pending.Count > 0)
                    {
                        pending.Add(run);
                        // Example: text "C." split into runs "C" and "." returns run "C" through
                        // pending.
                        if (JoinPending(pending).StartsWith(text, comparison) && SpacedBefore(pending[0]))
                            return pending[0];
                    }
                }
            }
            return null;
        }
    }
}
