/*
 * Builds one table row for a single question from a run of source nodes and appends it to the
 * given table. The row holds, in order, a number cell, a code cell, a content cell with the
 * imported question, an answer-key cell, a type label cell and a cell holding "1". The imported
 * nodes first lose their title prefix, and any score in "(...)" or text in "<...>" is saved for
 * the key cell. Depending on type and on whether regexTitle is given, the answer is then read from
 * formatting on lettered options (underline, red, highlight, bold), from an answer label, from
 * tag-prefixed lines or from a trailing key line. The passes edit the content cell in place,
 * clearing the marks they read and splitting, trimming or relabelling option paragraphs, so later
 * passes see the results of earlier ones and their order matters. The caller's stt counter feeds
 * the first two cells and is incremented once per row.
 */
using ZalbeTra.Words;
using ZalbeTra.Words.Helpers;
using ZalbeTra.Words.Replacing;
using ZalbeTra.Words.Tables;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
#pragma warning disable CS0612
#pragma warning disable CS0618

namespace MeldeNix.Core.DocumentEngine.Legacy
{
    public partial class ConvertHelper
    {
        /// <summary>
        /// type picks the answer-detection branch and the label written to the type cell. asTitle 0
        /// with a type other than 2 means option letters A–F; any other value means a–f. asSign is
        /// the text expected right after each letter, such as "." or ")". The title regexes may be
        /// null, and a null regexTitle switches the whole answer section to the tag-prefixed-line
        /// branch.
        /// </summary>
        public Row AddQuestionRow(int type, int asTitle, string asSign, Table table, List<Node> importQuestionNodes, Regex regexTitle, Regex regexBareTitle, Regex regexScoredTitle, Regex regexJumpTitle, ref int stt, ref int subSTT)
        {
            // The row is attached to the table before any cell is built. Each cell is then added
            // in display order: number, code, content, answer, type and the constant "1".
            Row row = new Row(table.Document);
            table.Rows.Add(row);
            Cell cell = new Cell(table.Document);
            row.Cells.Add(cell);
            Paragraph paragraph = new Paragraph(table.Document);
            cell.AppendChild(paragraph);
            // The number cell shows the counter value as is, so stt 7 gives "7". The code run
            // below formats the same value through FixLen with a length of 4.
            paragraph.AppendChild(new Run(table.Document, stt.ToString()));

            cell = new Cell(table.Document);
            row.Cells.Add(cell);
            paragraph = new Paragraph(table.Document);
            cell.AppendChild(paragraph);

            // codeRun is kept in a variable so that the title check just below can rewrite its
            // text after it is already in the paragraph.
            Run codeRun = new Run(table.Document, $"Q.{FixLen(stt.ToString(), 4)}");
            paragraph.AppendChild(codeRun);

            // Thêm câu hỏi
            Cell contentCell = new Cell(table.Document);
            // hadRemoveTitle makes the title removal in the import loop happen at most once, on
            // the first imported node whose text matches. Later nodes that also match keep their
            // text.
            var hadRemoveTitle = false;

            if (regexTitle != null)
            {
                // Only the first node with non-blank text is examined here. String.Trim does not
                // strip the control character U+0015, so it is removed separately before the "#"
                // test. The same trimming is applied before every title match in this method.
                Node firstNotEmptyNode = importQuestionNodes.FirstOrDefault(n => n.Range.Text.Trim().Length > 0);
                if (firstNotEmptyNode != null && firstNotEmptyNode.Range.Text.Trim().TrimStart('\u0015').StartsWith("#"))
                {
                    if (regexTitle.IsMatch(firstNotEmptyNode.Range.Text.Trim().TrimStart('\u0015')) || regexBareTitle != null && regexBareTitle.IsMatch(firstNotEmptyNode.Range.Text.Trim().TrimStart('\u0015')))
                    {
                        // A title that begins with "#" and matches regexTitle or regexBareTitle puts
                        // "#" in front of the code, giving "#Q.0007".
                        codeRun.Text = $"#{codeRun.Text}";
                    }
                }
            }


            // FindAnswerLabel tries "label:" first and then "label :" with a space before the
            // colon, and returns the first hit or null. It captures contentCell, so it searches
            // whatever the cell holds when it is called, which is after the import loop has filled
            // it.
            Run FindAnswerLabel(string label, bool startWith, bool caseCompare)
            {
                return FindRun(contentCell, $"{label}:", null, startWith, spaceBefore: false, caseCompare)
                    ?? FindRun(contentCell, $"{label} :", null, startWith, spaceBefore: false, caseCompare);
            }

            // titleScore holds the score read from a "(...)" group in the title, and jumps holds the
            // text between "<" and ">" in the title. Both are appended to the answer key cell.
            string titleScore = "";
            string jumps = "";

            // Each source node is imported into the table's document with destination styles and
            // appended to the content cell in source order. Paragraphs have their first-line and
            // left indents set to zero as they arrive.
            foreach (Node importNode in importQuestionNodes)
            {

                Node nodeTmp = table.Document.ImportNode(importNode, isImportChildren: true, importFormatMode: ImportFormatMode.UseDestinationStyles);
                contentCell.GetChildNodes(NodeType.Any, false).Add(nodeTmp);

                if (nodeTmp.NodeType == NodeType.Paragraph)
                {
                    Paragraph paragraphq = (Paragraph)nodeTmp;
                    paragraphq.ParagraphFormat.FirstLineIndent = 0;
                    paragraphq.ParagraphFormat.LeftIndent = 0;
                }

                // Title handling runs only when regexTitle is given. A node matching regexTitle is
                // handed to RemoveFirstText with that pattern; otherwise the bare, scored and jump
                // patterns are tried as described below. Once one node has been handled,
                // hadRemoveTitle stays true and no later node is touched.
                if (regexTitle != null)
                {
                    // logs is a list member of the class. Every step here and below appends a
                    // marker to it, including one for each imported node while regexTitle is set.
                    logs.Add("Regex: regtitle");
                    if (!hadRemoveTitle && regexTitle.IsMatch(nodeTmp.Range.Text.Trim().TrimStart('\u0015')))
                    {
                        hadRemoveTitle = true;
                        logs.Add("Remove first: regtitle");
                        RemoveFirstText(nodeTmp, regexTitle, true);
                        logs.Add("End rem");
                    }
                    else
                    {
                        logs.Add("Regex: regtitle0");
                        // regexBareTitle and regexJumpTitle are tested against the trimmed text, but
                        // what is removed depends on which pattern matches next: regexScoredTitle, then
                        // regexJumpTitle, then regexBareTitle.
                        if (!hadRemoveTitle && ((regexBareTitle != null && regexBareTitle.IsMatch(nodeTmp.Range.Text.Trim().TrimStart('\u0015'))) || (regexJumpTitle != null && regexJumpTitle.IsMatch(nodeTmp.Range.Text.Trim().TrimStart('\u0015')))))
                        {
                            hadRemoveTitle = true;
                            logs.Add("Regex: regtitle2");
                            // A null regexScoredTitle yields Match.Empty, whose Success is false,
                            // so control falls through to the jump check instead of failing. The
                            // same guard is used for regexJumpTitle below.
                            Match scoreMatch = regexScoredTitle != null ? regexScoredTitle.Match(nodeTmp.Range.Text.Trim().TrimStart('\u0015')) : Match.Empty;
                            if (scoreMatch.Success)
                            {
                                // The score sits between the first "(" and the following ")" of
                                // the regexScoredTitle match. The substring keeps the "(" and drops the
                                // ")", so "(0.5)" passes "(0.5" to GetScoreFromText.
                                int openIndex = scoreMatch.Value.IndexOf("(");
                                int closeIndex = scoreMatch.Value.IndexOf(")", openIndex);
                                // The score text is converted by TestHelper.GetScoreFromText and
                                // stored in its ToString form. This branch requires hadRemoveTitle
                                // to be false and then sets it, so titleScore is written at most
                                // once per row.
                                titleScore = TestHelper.GetScoreFromText(scoreMatch.Value.Substring(openIndex, closeIndex - openIndex)).ToString();
                                logs.Add("Remove first: regtitle2");
                                RemoveFirstText(nodeTmp, regexScoredTitle, true);
                                logs.Add("End rm");
                            }
                            else
                            {
                                Match jumpMatch = regexJumpTitle != null ? regexJumpTitle.Match(nodeTmp.Range.Text.Trim().TrimStart('\u0015')) : Match.Empty;
                                if (jumpMatch.Success)
                                {
                                    logs.Add("Remove first: regtitle3");
                                    // jumps keeps the text strictly between the first "<" and the
                                    // next ">" of the jump match. For a match value "#<4>", indx1
                                    // is 1 and indx2 is 3, so Substring(2, 1) gives "4".
                                    int indx1 = jumpMatch.Value.IndexOf("<");
                                    int indx2 = jumpMatch.Value.IndexOf(">", indx1);

                                    jumps = jumpMatch.Value.Substring(indx1 + 1, indx2 - indx1 - 1);
                                    RemoveFirstText(nodeTmp, regexJumpTitle, true);
                                }
                                else
                                {
                                    logs.Add("Remove first: regtitle0");
                                    // Reached when the node matched regexBareTitle but neither the
                                    // scored nor the jump pattern yields a match, so the bare
                                    // pattern is the one handed to RemoveFirstText.
                                    RemoveFirstText(nodeTmp, regexBareTitle, true);
                                    logs.Add("End rm");
                                }
                            }
                        }
                    }
                }
            }

            // The content cell joins the row only now, after the number and code cells, which
            // makes it the third cell. Non-breaking spaces become plain spaces so that the
            // patterns below built with ordinary spaces, such as three spaces before "B.", also
            // match text typed with U+00A0.
            row.Cells.Add(contentCell);
            contentCell.Range.Replace("\u00A0", " ");
            contentCell.Range.Replace(".", ".");
            List<Node> contentNodes = new List<Node>();
            // ans collects the answer key. Depending on the path it is a single letter such as
            // "C", a comma list such as "A,C", a string with one "Đ" or "S" per statement, or free
            // text taken from an answer label.
            string ans = "";

            #region Answers
            // Type 2 forces lowercase letters and a ")" sign regardless of the arguments, so its
            // statements are searched as a) to f). For every other type, asTitle 0 gives the range
            // A–F and any other value gives a–f.
            if (type == 2)
            {
                //DS phung D la F
                asTitle = 1;
            }
            var fChar = asTitle == 0 && type != 2 ? 'A' : 'a';
            var lChar = asTitle == 0 && type != 2 ? 'F' : 'f';

            if (type == 2)
            {
                asSign = ")";
            }

            // lastFound is set to the paragraph of each letter found and passed to the next
            // FindRun call; each fallback pass resets it to null before scanning again. ansCnt
            // counts the letters found in the first pass and is later compared with the number of
            // marked and bold options.
            Paragraph lastFound = null;
            var ansCnt = 0;
            var mark = "";
            // Everything up to the matching else assumes lettered options. When regexTitle is
            // null, the else branch instead reads option lines that begin with a tag such as
            // "<Đ>".
            if (regexTitle != null)
            {
                logs.Add("Find answers");

                if (type == 3)
                {
                    // For type 3, an answer label (Đáp án, ĐÁP ÁN, Đáp Án or Đáp số followed by a
                    // colon) is handed to MoveToNewParagraph before any letter search runs. The
                    // pattern needs at least one whitespace character before the label, so a label
                    // at the very start of the cell text does not match.
                    MoveToNewParagraph(contentCell, new Regex(@"\s+(?:Đáp án|ĐÁP ÁN|Đáp Án|Đáp số)\s*:"));
                }

                var boldOptionCount = 0;
                var sawRedMark = false;
                var redMarkedLetters = new List<string>();
                var underlinedLetters = new List<string>();
                // Red text counts as a mark for every type except 1. For type 1 it counts only
                // when RedIsNotAMark returns false for the option range. redMarkedLetters and
                // underlinedLetters keep the two kinds of mark apart so that red can be preferred
                // later.
                bool keepRedAsMark = type != 1 || (!RedIsNotAMark(contentCell, fChar, lChar));
                // The first pass walks the letters in order and stops at the first letter that
                // cannot be found, through the final else. With options A–D and no E, the loop
                // ends at E with ansCnt 4. Types 3 and 4 instead stop at the first letter found,
                // or try the answer labels when fChar itself is missing.
                for (char cc = fChar; cc <= lChar; cc++)
                {
                    // Each letter gets up to three searches: one with flags true, false, true; a
                    // second with false, true, true that is limited to early letters; and a third
                    // for the letter written with a leading "#". In this pass only the "#" search
                    // reaches every letter up to lChar.
                    Run run1 = FindRun(contentCell, cc + asSign, lastFound, true, false, true);
                    if (run1 == null)
                    {
                        // The looser search is used only for letters up to D (or up to d when
                        // labels are lowercase), which limits false hits on later letters.
                        if (cc <= (asTitle == 0 ? 'D' : 'd'))
                        {
                            run1 = FindRun(contentCell, cc + asSign, lastFound, false, true, true);
                        }
                    }
                    if (run1 == null)
                    {
                        run1 = FindRun(contentCell, "#" + cc + asSign, lastFound, false, true, true);
                    }

                    if (run1 != null)
                    {
                        if (type == 3 || type == 4)
                        {
                            // For types 3 and 4 a lettered line holds the answer itself. ans takes
                            // the trimmed paragraph text after the mark, so "A.42" with sign "."
                            // gives "42". That paragraph and every sibling after it are then
                            // removed from the cell, and the letter loop ends.
                            ans = run1.ParentParagraph.GetText().Trim().Substring((cc + asSign).Length);

                            Node pStr = run1.ParentParagraph;
                            while (pStr != null)
                            {
                                var toRemove = pStr;
                                pStr = pStr.NextSibling;
                                toRemove.Remove();
                            }
                            break;
                        }
                        ansCnt++;

                        lastFound = run1.ParentParagraph;

                        var isMarked = false;
                        // When the found run begins with the sign itself, for instance ". text"
                        // after a separate "B" run, the letter lives in an earlier run. Non-run
                        // siblings are skipped and run1 moves back to the nearest previous run.
                        // When the run does not start with the sign, textIndex is -1 and run1 is
                        // kept.
                        var textIndex = run1.Text.StartsWith(asSign) ? 0 : -1;
                        Node mergeNode = run1;
                        while (textIndex >= 0 && mergeNode.PreviousSibling != null && mergeNode.PreviousSibling.NodeType != NodeType.Run)
                        {
                            mergeNode = mergeNode.PreviousSibling;
                        }
                        if (textIndex >= 0 && mergeNode.PreviousSibling != null && mergeNode.PreviousSibling.NodeType == NodeType.Run)
                        {
                            mergeNode = mergeNode.PreviousSibling;
                        }
                        run1 = (Run)mergeNode;

                        // A letter is marked when its run is underlined, or when it is red by
                        // RedMarker while keepRedAsMark holds.
                        var winsByRed = keepRedAsMark && RedMarker(run1);
                        if (run1.Font.Underline != 0 || winsByRed)
                        {
                            isMarked = true;
                            // Outside type 2 the mark is erased from the letter run: underline
                            // off, colour reset to the document default font colour, highlight set
                            // to white.
                            if (type != 2)
                            {
                                run1.Font.Underline = Underline.None;
                                run1.Font.Color = run1.Document.Styles.DefaultFont.Color;
                                run1.Font.HighlightColor = Color.White;

                                // When the letter run holds only the letter, or "#" and the
                                // letter, the sign may sit in the next run. That run is cleared
                                // too when it is shorter than 3 characters, and so is the run
                                // after it when that one is blank.
                                if ((run1.Text.Trim() == cc.ToString() || run1.Text.Trim() == ("#" + cc)) && run1.NextSibling != null && run1.NextSibling.NodeType == NodeType.Run && run1.NextSibling.As<Run>().Text.Length < 3)
                                {
                                    run1.NextSibling.As<Run>().Font.Underline = Underline.None;
                                    run1.NextSibling.As<Run>().Font.Color = run1.Document.Styles.DefaultFont.Color;
                                    run1.NextSibling.As<Run>().Font.HighlightColor = Color.White;
                                }
                                if ((run1.Text.Trim() == cc.ToString() || run1.Text.Trim() == ("#" + cc)) && run1.NextSibling != null && run1.NextSibling.NextSibling != null && run1.NextSibling.NextSibling.NodeType == NodeType.Run && ((Run)run1.NextSibling.NextSibling).Text.Trim() == "")
                                {
                                    ((Run)run1.NextSibling.NextSibling).Font.Underline = Underline.None;
                                    ((Run)run1.NextSibling.NextSibling).Font.Color = run1.Document.Styles.DefaultFont.Color;
                                    ((Run)run1.NextSibling.NextSibling).Font.HighlightColor = Color.White;
                                }
                            }
                        }

                        // fTmp picks the run used to judge whether the option text is bold. When
                        // the letter run has at most 3 characters, the next run and then the one
                        // after it are taken instead. Each bold option adds to boldOptionCount,
                        // which is used at the end of this branch.
                        Run fTmp = run1;
                        if (run1.Text.Length <= 3 && run1.NextSibling != null && run1.NextSibling.NodeType == NodeType.Run)
                        {
                            fTmp = (Run)run1.NextSibling;
                            if (fTmp.NextSibling != null && fTmp.NextSibling.NodeType == NodeType.Run)
                            {
                                fTmp = (Run)fTmp.NextSibling;
                            }
                        }
                        if (fTmp != null && fTmp.Font.Bold)
                        {
                            boldOptionCount++;
                        }
                        if (isMarked)
                        {
                            // For type 2, a marked statement adds "Đ". For other types, each
                            // marked letter is recorded by kind. ans follows the latest red
                            // letter, or the latest underlined letter while no red one has been
                            // seen. With A underlined, C red and D underlined, ans goes "A", then
                            // "C", and stays "C" because sawRedMark is now true.
                            if (type == 2)
                            {
                                ans += "Đ";
                            }
                            else
                            {
                                (winsByRed ? redMarkedLetters : underlinedLetters).Add(cc.ToString());
                                if (winsByRed || !sawRedMark)
                                {
                                    ans = cc.ToString();
                                    sawRedMark |= winsByRed;
                                }
                            }
                            if (type != 2)
                            {
                                // underlinedLength/total is the share of non-blank characters that are
                                // underlined. At 0.9 or more, the whole line is treated as marked
                                // and every underline on it is cleared. If total is 0 the division
                                // gives NaN, the test fails and nothing is cleared.
                                var underlinedLength = 0;
                                var total = 0;

                                foreach (Run run2 in run1.ParentParagraph.Runs)
                                {
                                    if (run2.Font.Underline != Underline.None)
                                    {
                                        underlinedLength += run2.Text.Trim().Length;
                                    }
                                    total += run2.Text.Trim().Length;
                                    run2.Font.Color = run2.Document.Styles.DefaultFont.Color;
                                    run2.Font.HighlightColor = Color.White;
                                }
                                // If the paragraph holds several options, only the letter run
                                // loses its underline, so the other options on the same line keep
                                // their marks for their own letters.
                                if (IsMultiOptionParagraph(run1.ParentParagraph))
                                {
                                    run1.Font.Underline = Underline.None;
                                }
                                else if ((double)underlinedLength / (double)total >= 0.9)
                                {
                                    foreach (var run in run1.ParentParagraph.Runs)
                                    {
                                        if (run.Font.Underline != Underline.None)
                                        {
                                            run.Font.Underline = Underline.None;
                                        }
                                    }
                                }
                            }
                        }
                        else if (type == 2)
                        {
                            ans += "S";
                        }
                        // A run that is exactly the letter, followed by a run that is just the
                        // sign once spaces are ignored, is merged into one run "A." (or "A. " when
                        // the sign run ends with a space), and the sign run is removed. Later text
                        // checks then see the label in a single run.
                        if (run1.Text == (cc.ToString()) && run1.NextSibling != null && run1.NextSibling.NodeType == NodeType.Run && run1.NextSibling.As<Run>().Text.Trim() == asSign)
                        {
                            string s = cc + asSign;
                            if (run1.NextSibling.As<Run>().Text.EndsWith(" "))
                            {
                                s += " ";
                            }
                            run1.Text = s;
                            run1.NextSibling.Remove();
                        }
                    }
                    else if ((type == 3 || type == 4) && cc == fChar)
                    {
                        run1 = FindAnswerLabel("Đáp án", true, false) ?? //Có thể có 2 dau :
                            FindAnswerLabel("ĐÁP ÁN", true, false) ??
                            FindAnswerLabel("Đáp Án", false, true) ??
                            FindAnswerLabel("Đáp số", false, true) ??
                            FindAnswerLabel("Trả lời", false, true);
                        if (run1 != null)
                        {
                            // Collects text from the label run onward, removing each node as it
                            // goes, until it reaches the end of a paragraph. A parent paragraph
                            // left with nothing visible is removed as well.
                            Node nodeTmp = run1;
                            Paragraph refParent = nodeTmp.As<Run>().ParentParagraph;
                            while (nodeTmp != null)
                            {
                                Node nodeTmp2 = nodeTmp;
                                if (nodeTmp != null)
                                {
                                    ans += nodeTmp.GetText();
                                }

                                // The walk stops once some text has been collected and the current
                                // node is either a paragraph or the last sibling. The stopping
                                // node is removed, and its parent too when that parent is a
                                // paragraph left with no children.
                                if (ans.Length > 0 && (nodeTmp.NodeType == NodeType.Paragraph || nodeTmp.NextSibling == null))
                                {
                                    nodeTmp = nodeTmp2.ParentNode;
                                    nodeTmp2.Remove();
                                    if (nodeTmp.NodeType == NodeType.Paragraph && nodeTmp.As<Paragraph>().GetChildNodes(NodeType.Any, false).Count == 0)
                                    {
                                        nodeTmp.Remove();
                                    }
                                    break;
                                }
                                else
                                {
                                    // When the current run is the last in its paragraph and
                                    // nothing has been collected yet, the walk steps up to the
                                    // paragraph, so NextSibling returns the following paragraph
                                    // and collection continues there.
                                    if (nodeTmp.NextSibling == null && nodeTmp.ParentNode.NodeType == NodeType.Paragraph)
                                    {
                                        nodeTmp = nodeTmp.ParentNode;
                                    }
                                    nodeTmp = nodeTmp.NextSibling;
                                    nodeTmp2.Remove();
                                }
                            }
                            if (refParent.ParentNode != null && !HasVisibleNode(refParent))
                            {
                                refParent.Remove();
                            }

                            // ans keeps what follows the first colon and drops a "Lời giải:"
                            // label, so "Đáp án: 12" gives "12". With no colon, IndexOf returns -1
                            // and Substring(0) keeps the whole text.
                            int colonIndex = ans.IndexOf(":");
                            ans = ans.Substring(colonIndex + 1);
                            ans = ans.Replace("Lời giải:", "").Trim();
                        }
                        break;
                    }
                    else
                    {
                        // Every type other than 3 and 4 stops at the first letter that is missing.
                        break;
                    }
                }

                if (type == 1)
                {
                    // For type 1, red marks win over underlines. The chosen list is joined with
                    // commas only when it has more than one letter but fewer letters than were
                    // found. With A and C underlined out of 4 options, ans is "A,C"; with all 4
                    // underlined, ans stays at the last letter recorded, "D".
                    var preferred = redMarkedLetters.Count > 0 ? redMarkedLetters : underlinedLetters;
                    if (preferred.Count > 1 && preferred.Count < ansCnt)
                    {
                        ans = string.Join(",", preferred);
                    }
                }

                if (type == 1 && ans == "")
                {
                    // Type 1 falls back to MarkedOptionsFallback only when the first pass found no
                    // mark. An empty result leaves ans empty for the passes below.
                    ans = MarkedOptionsFallback(contentCell, fChar, lChar);
                    if (ans.Length > 0)
                    {
                        logs.Add("Find marked options:" + ans);
                    }
                }

                // Options B to E that share a line with an earlier option are handed to
                // MoveToNewParagraph one pattern at a time. The patterns cover a tab plus optional
                // whitespace or exactly three spaces before the label, with or without a "#". No
                // pattern is given for A.
                if (type == 1 || type == 2 || IsPrPart(type) || type == 99)
                {
                    logs.Add("Enter B,C,D");
                    MoveToNewParagraph(contentCell, new Regex(@"\t\s?B\."));
                    MoveToNewParagraph(contentCell, new Regex(@"\t\s?C\."));
                    MoveToNewParagraph(contentCell, new Regex(@"\t\s?D\."));
                    MoveToNewParagraph(contentCell, new Regex(@"\t\s?E\."));

                    MoveToNewParagraph(contentCell, new Regex(@"   B\."));
                    MoveToNewParagraph(contentCell, new Regex(@"   C\."));
                    MoveToNewParagraph(contentCell, new Regex(@"   D\."));
                    MoveToNewParagraph(contentCell, new Regex(@"   E\."));

                    MoveToNewParagraph(contentCell, new Regex(@"\t\s?#B\."));
                    MoveToNewParagraph(contentCell, new Regex(@"\t\s?#C\."));
                    MoveToNewParagraph(contentCell, new Regex(@"\t\s?#D\."));
                    MoveToNewParagraph(contentCell, new Regex(@"\t\s?#E\."));

                    MoveToNewParagraph(contentCell, new Regex(@"   #B\."));
                    MoveToNewParagraph(contentCell, new Regex(@"   #C\."));
                    MoveToNewParagraph(contentCell, new Regex(@"   #D\."));
                    MoveToNewParagraph(contentCell, new Regex(@"   #E\."));

                    logs.Add("Rep space A,B,C,D");
                    // For each capital letter A to E, the '&l' sequence in front of the letter,
                    // with or without a tab, becomes '&p', and a tab or one to three spaces
                    // between '&p' and the letter are dropped. The same is done for letters
                    // written with "#". MatchCase keeps lowercase letters out of this step.
                    for (char cc = 'A'; cc <= 'E'; cc = (char)(cc + 1))
                    {
                        contentCell.Range.Replace("&l" + cc + ".", "&p" + cc + ".", new FindReplaceOptions
                        {
                            MatchCase = true
                        });
                        contentCell.Range.Replace("&l\t" + cc + ".", "&p" + cc + ".", new FindReplaceOptions
                        {
                            MatchCase = true
                        });
                        contentCell.Range.Replace("&p\t" + cc + ".", "&p" + cc + ".", new FindReplaceOptions
                        {
                            MatchCase = true
                        });

                        contentCell.Range.Replace("&p " + cc + ".", "&p" + cc + ".", new FindReplaceOptions
                        {
                            MatchCase = true
                        });
                        contentCell.Range.Replace("&p  " + cc + ".", "&p" + cc + ".", new FindReplaceOptions
                        {
                            MatchCase = true
                        });
                        contentCell.Range.Replace("&p   " + cc + ".", "&p" + cc + ".", new FindReplaceOptions
                        {
                            MatchCase = true
                        });

                        //has #
                        contentCell.Range.Replace("&l#" + cc + ".", "&p#" + cc + ".", new FindReplaceOptions
                        {
                            MatchCase = true
                        });
                        contentCell.Range.Replace("&l\t#" + cc + ".", "&p#" + cc + ".", new FindReplaceOptions
                        {
                            MatchCase = true
                        });
                        contentCell.Range.Replace("&p\t#" + cc + ".", "&p#" + cc + ".", new FindReplaceOptions
                        {
                            MatchCase = true
                        });
                        contentCell.Range.Replace("&p #" + cc + ".", "&p#" + cc + ".", new FindReplaceOptions
                        {
                            MatchCase = true
                        });

                        contentCell.Range.Replace("&p  #" + cc + ".", "&p#" + cc + ".", new FindReplaceOptions
                        {
                            MatchCase = true
                        });

                        contentCell.Range.Replace("&p   #" + cc + ".", "&p#" + cc + ".", new FindReplaceOptions
                        {
                            MatchCase = true
                        });
                    }
                    // Three fallback passes follow, each running only while nothing has been
                    // found: highlight, then bold, then underline. For type 2, "nothing" means no
                    // "Đ" yet. Each pass restarts ans and lastFound, scans every letter without
                    // stopping at a gap, and puts the previous ans back when it finds nothing.
                    if (type != 2 && ans == "" || (type == 2 && !ans.Contains("Đ")))
                    {
                        var asTmp = ans;
                        ans = "";
                        lastFound = null;
                        for (char cc = fChar; cc <= lChar; cc = (char)(cc + 1))
                        {
                            logs.Add("Find highlight:" + cc);
                            Run run1 = FindRun(contentCell, cc + asSign, lastFound, true, false, true);
                            if (run1 == null)
                            {
                                // Unlike the first pass, the "#" search here is also limited to
                                // letters up to D or d. A letter that is not found is skipped
                                // rather than ending the loop, so for type 2 it adds neither "Đ"
                                // nor "S".
                                if (cc <= (asTitle == 0 ? 'D' : 'd'))
                                {
                                    run1 = FindRun(contentCell, cc + asSign, lastFound, false, true, true);
                                }
                            }
                            if (run1 == null)
                            {
                                if (cc <= (asTitle == 0 ? 'D' : 'd'))
                                {
                                    run1 = FindRun(contentCell, "#" + cc + asSign, lastFound, false, true, true);
                                }
                            }
                            if (run1 != null)
                            {
                                var textIndex = run1.Text.StartsWith(asSign) ? 0 : -1;
                                Node mergeNode = run1;
                                while (textIndex >= 0 && mergeNode.PreviousSibling != null && mergeNode.PreviousSibling.NodeType != NodeType.Run)
                                {
                                    mergeNode = mergeNode.PreviousSibling;
                                }
                                if (textIndex >= 0 && mergeNode.PreviousSibling != null && mergeNode.PreviousSibling.NodeType == NodeType.Run)
                                {
                                    mergeNode = mergeNode.PreviousSibling;
                                }
                                run1 = (Run)mergeNode;
                                lastFound = run1.ParentParagraph;
                                int hlCnt = 0, totalCnt = 0;
                                foreach (Run run2 in run1.ParentParagraph.Runs)
                                {
                                    totalCnt += run2.Text.Length;
                                    // A run counts as highlighted when its R, G and B channels
                                    // differ by more than 100, which means it is not a grey,
                                    // white or black shade. Highlighting must cover at least 30%
                                    // of the characters in the line.
                                    if (Math.Abs(run2.Font.HighlightColor.R - run2.Font.HighlightColor.G) <= 100 && Math.Abs(run2.Font.HighlightColor.R - run2.Font.HighlightColor.B) <= 100)
                                    {
                                        continue;
                                    }
                                    hlCnt += run2.Text.Length;
                                }
                                // A line with several options counts only when its own letter run
                                // is highlighted and not underlined. Otherwise the highlighted
                                // share of untrimmed characters must reach 0.3: 10 highlighted
                                // characters out of 25 gives 0.4 and marks the letter. Outside
                                // type 2, ans is replaced on each hit, so the last highlighted
                                // letter wins.
                                if (IsMultiOptionParagraph(run1.ParentParagraph) ? (run1.Font.Underline == Underline.None && !(Math.Abs(run1.Font.HighlightColor.R - run1.Font.HighlightColor.G) <= 100 && Math.Abs(run1.Font.HighlightColor.R - run1.Font.HighlightColor.B) <= 100)) : (double)hlCnt / (double)totalCnt >= 0.3)
                                {
                                    ans = type == 2 ? ans + "Đ" : cc.ToString();
                                    foreach (Run run2 in run1.ParentParagraph.Runs)
                                    {
                                        run2.Font.Bold = false;
                                        run2.Font.HighlightColor = Color.White;
                                    }
                                }
                                else if (type == 2)
                                {
                                    ans += "S";
                                }
                            }
                            logs.Add("End");
                        }
                        if (asTmp.Length > 0 && ans.Length == 0)
                        {
                            ans = asTmp;
                        }
                    }
                    if (type != 2 && ans == "" || (type == 2 && !ans.Contains("Đ")))
                    {
                        var asTmp = ans;
                        ans = "";
                        lastFound = null;
                        for (char cc = fChar; cc <= lChar; cc = (char)(cc + 1))
                        {
                            logs.Add("Find bold:" + cc);
                            Run run1 = FindRun(contentCell, cc + asSign, lastFound, true, false, true);
                            if (run1 == null)
                            {
                                if (cc <= (asTitle == 0 ? 'D' : 'd'))
                                {
                                    run1 = FindRun(contentCell, cc + asSign, lastFound, false, true, true);
                                }
                            }
                            if (run1 == null)
                            {
                                if (cc <= (asTitle == 0 ? 'D' : 'd'))
                                {
                                    run1 = FindRun(contentCell, "#" + cc + asSign, lastFound, false, true, true);
                                }
                            }
                            if (run1 != null)
                            {
                                var textIndex = run1.Text.StartsWith(asSign) ? 0 : -1;
                                Node mergeNode = run1;
                                while (textIndex >= 0 && mergeNode.PreviousSibling != null && mergeNode.PreviousSibling.NodeType != NodeType.Run)
                                {
                                    mergeNode = mergeNode.PreviousSibling;
                                }
                                if (textIndex >= 0 && mergeNode.PreviousSibling != null && mergeNode.PreviousSibling.NodeType == NodeType.Run)
                                {
                                    mergeNode = mergeNode.PreviousSibling;
                                }
                                run1 = (Run)mergeNode;

                                lastFound = run1.ParentParagraph;
                                int hlCnt = 0, totalCnt = 0;
                                foreach (Run run2 in run1.ParentParagraph.Runs)
                                {
                                    if (run2.Font.Bold)
                                    {
                                        hlCnt += run2.Text.Trim().Length;
                                    }
                                    totalCnt += run2.Text.Trim().Length;
                                }
                                // Bold must cover at least 70% of the trimmed characters, and
                                // lines with several options never qualify here. 8 bold characters
                                // out of 10 passes; 6 out of 10 does not. A line with no non-blank
                                // text divides 0 by 0, the resulting NaN fails the test and the
                                // letter stays unmarked.
                                if (!IsMultiOptionParagraph(run1.ParentParagraph) && (double)hlCnt / (double)totalCnt >= 0.7)
                                {
                                    ans = type == 2 ? ans + "Đ" : cc.ToString();
                                    foreach (Run run2 in run1.ParentParagraph.Runs)
                                    {
                                        if (run2.Font.Bold)
                                        {
                                            run2.Font.Bold = false;
                                        }
                                        run2.Font.Color = run2.Document.Styles.DefaultFont.Color;
                                        run2.Font.HighlightColor = Color.White;
                                    }

                                }
                                else if (type == 2)
                                {
                                    ans += "S";
                                }
                            }
                        }
                        if (asTmp.Length > 0 && ans.Length == 0)
                        {
                            ans = asTmp;
                        }
                    }

                    if (type != 2 && ans == "" || (type == 2 && !ans.Contains("Đ")))
                    {
                        var asTmp = ans;
                        ans = "";
                        lastFound = null;
                        for (char cc = fChar; cc <= lChar; cc = (char)(cc + 1))
                        {
                            logs.Add("Find underline:" + cc);
                            Run run1 = FindRun(contentCell, cc + asSign, lastFound, true, false, true);
                            if (run1 == null)
                            {
                                if (cc <= (asTitle == 0 ? 'D' : 'd'))
                                {
                                    run1 = FindRun(contentCell, cc + asSign, lastFound, false, true, true);
                                }
                            }
                            if (run1 == null)
                            {
                                if (cc <= (asTitle == 0 ? 'D' : 'd'))
                                {
                                    run1 = FindRun(contentCell, "#" + cc + asSign, lastFound, false, true, true);
                                }
                            }
                            if (run1 != null)
                            {
                                var textIndex = run1.Text.StartsWith(asSign) ? 0 : -1;
                                Node mergeNode = run1;
                                while (textIndex >= 0 && mergeNode.PreviousSibling != null && mergeNode.PreviousSibling.NodeType != NodeType.Run)
                                {
                                    mergeNode = mergeNode.PreviousSibling;
                                }
                                if (textIndex >= 0 && mergeNode.PreviousSibling != null && mergeNode.PreviousSibling.NodeType == NodeType.Run)
                                {
                                    mergeNode = mergeNode.PreviousSibling;
                                }
                                run1 = (Run)mergeNode;
                                // A letter whose own label UnderlinedMarker reports as underlined
                                // is marked outright. Otherwise underline must cover at least 75%
                                // of the trimmed characters, so 6 out of 8 passes. Colour is reset
                                // on every run of the line whether or not the letter is marked.
                                var isUnderlinedLabel = UnderlinedMarker(run1, cc, asSign);
                                var isMultiOption = IsMultiOptionParagraph(run1.ParentParagraph);

                                int hlCnt = 0, totalCnt = 0;
                                foreach (Run run2 in run1.ParentParagraph.Runs)
                                {
                                    if (run2.Font.Underline != Underline.None)
                                    {
                                        hlCnt += run2.Text.Trim().Length;
                                    }
                                    totalCnt += run2.Text.Trim().Length;
                                    run2.Font.Color = run2.Document.Styles.DefaultFont.Color;
                                }

                                if (isUnderlinedLabel || (double)hlCnt / (double)totalCnt >= 0.75)
                                {
                                    ans = type == 2 ? ans + "Đ" : cc.ToString();
                                    // On a line with several options only the letter run is
                                    // cleared, so the other options keep their marks. On a
                                    // single-option line every underlined run is cleared.
                                    if (isMultiOption)
                                    {
                                        run1.Font.Underline = Underline.None;
                                        run1.Font.HighlightColor = Color.White;
                                    }
                                    else
                                    {
                                        foreach (Run run2 in run1.ParentParagraph.Runs)
                                        {
                                            if (run2.Font.Underline != Underline.None)
                                            {
                                                run2.Font.Underline = Underline.None;
                                                run2.Font.HighlightColor = Color.White;
                                            }
                                        }

                                    }
                                }
                                else if (type == 2)
                                {
                                    ans += "S";
                                }
                            }
                            logs.Add("End");
                        }

                        // Last resort outside type 2 when the underline pass found nothing. Any
                        // underlined run in the cell whose text, stripped of spaces, '.', ')' and
                        // '#', is a single letter in range becomes the answer in upper case. A run
                        // "c)" with range a–f gives "C". The break makes the first such run win.
                        if (ans.Length == 0 && type != 2)
                        {
                            char firstChar = Char.ToUpper(fChar);
                            char stopChar = Char.ToUpper(lChar);
                            foreach (Run run in contentCell.GetChildNodes(NodeType.Run, true))
                            {
                                if (run.Font.Underline != Underline.None)
                                {
                                    string letter = run.Text.Trim().Trim('.', ')', '#', ' ');
                                    if (letter.Length == 1)
                                    {
                                        char c = Char.ToUpper(letter[0]);
                                        if (c >= firstChar && c <= stopChar)
                                        {
                                            ans = letter.ToUpper();
                                            logs.Add("Find underline (tab-grid):" + ans);
                                            if (IsMultiOptionParagraph(run.ParentParagraph))
                                            {
                                                run.Font.Underline = Underline.None;
                                            }
                                            else
                                            {
                                                foreach (Run run2 in run.ParentParagraph.Runs)
                                                {
                                                    if (run2.Font.Underline != Underline.None)
                                                    {
                                                        run2.Font.Underline = Underline.None;
                                                    }
                                                }
                                            }
                                            break;

                                        }
                                    }
                                }
                            }
                        }
                        if (asTmp.Length > 0 && ans.Length == 0)
                        {
                            ans = asTmp;
                        }
                    }


                    // ToArray takes a snapshot so blank paragraphs can be removed while iterating.
                    // A paragraph with blank text is still kept when HasVisibleContentExtended
                    // reports visible content.
                    foreach (Paragraph p in contentCell.GetChildNodes(NodeType.Paragraph, false).ToArray())
                    {
                        if (p.NodeType == NodeType.Paragraph && p.Range.Text.Trim().Length == 0 && !HasVisibleContentExtended(p))
                        {
                            p.Remove();
                        }
                    }

                    logs.Add("Remove first space A,B,C");
                    foreach (Paragraph p in contentCell.GetChildNodes(NodeType.Paragraph, false))
                    {
                        if (p.NodeType == NodeType.Paragraph)
                        {
                            var txt = p.GetText();
                            var tp = txt.TrimStart();
                            // Only lines that start with a capital option label from "A." to "E."
                            // are touched. When the text had leading whitespace, leading blank
                            // runs are removed and the first run with text is left-trimmed. A run
                            // holding a shape stops this step, so the shape is kept.
                            if (tp.TrimStart().StartsWith("A.") || tp.TrimStart().StartsWith("B.") || tp.TrimStart().StartsWith("C.") || tp.TrimStart().StartsWith("D.") || tp.TrimStart().StartsWith("E."))
                            {
                                if (tp.Length != txt.Length)
                                {
                                    foreach (Run run in p.As<Paragraph>().Runs.ToArray())
                                    {
                                        if (run.HasShape)
                                        {
                                            break;
                                        }
                                        if (run.Text.Trim().Length == 0)
                                        {
                                            run.Remove();
                                        }
                                        else
                                        {
                                            run.Text = run.Text.TrimStart();
                                            break;
                                        }
                                    }
                                }

                                // When at least one option was bold but fewer than all the options
                                // found, bold is turned off on every capital-labelled option line.
                                // With 4 options of which 1 is bold, all 4 lines become regular;
                                // with all 4 bold, nothing changes.
                                if (ansCnt > boldOptionCount && boldOptionCount > 0)
                                {
                                    foreach (Run run in p.As<Paragraph>().Runs.ToArray())
                                    {
                                        run.Font.Bold = false;
                                    }

                                }
                            }
                        }
                    }
                }
                // For type 1, SortColumnLaidOptions runs only after the splitting, trimming and
                // bold clean-up above have finished.
                if (type == 1)
                {
                    SortColumnLaidOptions(contentCell);
                }
                //Dap an dang S,Đ
                if (type == 2 && ans.Trim().Length < 2)
                {
                    // Type 2 reaches this step when the passes above produced fewer than two Đ/S
                    // characters. Statements that follow a vertical tab (U+000B) as a) to d) or a.
                    // to d. are first handed to MoveToNewParagraph.
                    logs.Add("Find DS Answer");
                    var vtab = Regex.Escape("\u000B");
                    MoveToNewParagraph(contentCell, new Regex(vtab + @"a\)"));
                    MoveToNewParagraph(contentCell, new Regex(vtab + @"b\)"));
                    MoveToNewParagraph(contentCell, new Regex(vtab + @"c\)"));
                    MoveToNewParagraph(contentCell, new Regex(vtab + @"d\)"));

                    MoveToNewParagraph(contentCell, new Regex(vtab + @"a\."));
                    MoveToNewParagraph(contentCell, new Regex(vtab + @"b\."));
                    MoveToNewParagraph(contentCell, new Regex(vtab + @"c\."));
                    MoveToNewParagraph(contentCell, new Regex(vtab + @"d\."));

                    // dsChar is the next expected statement letter and advances only when a node
                    // starts with it, so statements must appear in the order a, b, c, d. A leading
                    // "#" and leading spaces or tabs are skipped, and upper-case labels are also
                    // accepted.
                    var dsChar = 'a';
                    contentNodes = contentCell.GetChildNodes(NodeType.Any, false).ToList();
                    var topLevelCount = contentNodes.Count;
                    List<Table> tables = new List<Table>();
                    var ansTmp = ans;
                    ans = "";
                    for (int inx = 0; inx < contentNodes.Count; inx++)
                    {//check current paragraph contains only a,b,c,d
                        var cnode = contentNodes[inx];
                        if (cnode.NodeType == NodeType.Paragraph || cnode.NodeType == NodeType.Run)
                        {
                            mark = cnode.GetText().TrimStart(' ').TrimStart('\t');
                            if (mark.StartsWith("#"))
                            {
                                mark = mark.Substring(1).TrimStart();
                            }
                            if (mark.StartsWith(dsChar + ")") || mark.StartsWith(dsChar + ".") || mark.StartsWith(dsChar.ToString().ToUpper() + ")") || mark.StartsWith(dsChar.ToString().ToUpper() + "."))

                            {
                                // A statement is marked when its first run, or the run after it,
                                // is underlined or red by RedMarker. The run that carried the mark
                                // loses its underline and colour, the sign runs after a bare
                                // letter are cleared too, and every run on the line gets the
                                // default colour. A top-level Run node matching the letter counts
                                // as "S", because only paragraphs are inspected for marks.
                                bool isMarkedTrue = false;
                                if (cnode.NodeType == NodeType.Paragraph)
                                {
                                    Paragraph p = (Paragraph)cnode;
                                    Run r = p.Runs[0];
                                    if (r.Font.Underline != Underline.None || RedMarker(r))
                                    {
                                        isMarkedTrue = true;
                                    }
                                    if (!isMarkedTrue && r.NextSibling != null && r.NextSibling.NodeType == NodeType.Run)
                                    {
                                        r = (Run)r.NextSibling;
                                        if (r.Font.Underline != Underline.None || RedMarker(r))
                                        {
                                            isMarkedTrue = true;
                                        }
                                    }
                                    if (isMarkedTrue)
                                    {
                                        r.Font.Underline = Underline.None;
                                        r.Font.Color = r.Document.Styles.DefaultFont.Color;

                                        if (r.Text.Trim() == dsChar.ToString() && r.NextSibling != null && r.NextSibling.NodeType == NodeType.Run && r.NextSibling.As<Run>().Text.Length == 1)
                                        {
                                            r.NextSibling.As<Run>().Font.Underline = Underline.None;
                                        }
                                        if (r.Text.Trim() == dsChar.ToString() && r.NextSibling != null && r.NextSibling.NextSibling != null && r.NextSibling.NextSibling.NodeType == NodeType.Run && ((Run)r.NextSibling.NextSibling).Text.Trim() == "")
                                        {
                                            ((Run)r.NextSibling.NextSibling).Font.Underline = Underline.None;
                                            ((Run)r.NextSibling.NextSibling).Font.Color = r.Document.Styles.DefaultFont.Color;
                                            ((Run)r.NextSibling.NextSibling).Font.HighlightColor = Color.White;
                                        }

                                        foreach (Run run in p.Runs)
                                        {
                                            run.Font.Color = r.Document.Styles.DefaultFont.Color;
                                        }
                                    }
                                }
                                // An underlined or red statement is true ("Đ"), otherwise false
                                // ("S").
                                ans += isMarkedTrue ? "Đ" : "S";
                                dsChar = (char)(dsChar + 1);
                            }
                        }
                        // Top-level tables are remembered. If no statement has been found by the
                        // last top-level node, the paragraphs directly inside every cell of those
                        // tables are inserted after it. Because the loop bound is
                        // contentNodes.Count, those paragraphs are then scanned as well. With 5
                        // top-level nodes this happens at inx 4, and insertion starts at index 5.
                        if (cnode.NodeType == NodeType.Table)
                        {
                            Table tableTmp = (Table)cnode;
                            tables.Add(tableTmp);
                        }
                        if (ans.Length == 0 && inx == topLevelCount - 1)
                        {
                            int index = inx + 1;
                            foreach (Table table2 in tables)
                            {
                                foreach (Row row2 in table2.Rows)
                                {
                                    foreach (Cell cell2 in row2.Cells)
                                    {
                                        Node[] nestedParagraphs = cell2.GetChildNodes(NodeType.Paragraph, false).ToArray();
                                        contentNodes.InsertRange(index, nestedParagraphs);
                                        index += nestedParagraphs.Length;
                                    }
                                }
                            }

                        }
                    }

                    // If the re-scan found nothing, the earlier partial result is put back.
                    if (ansTmp.Length > 0 && ans.Length == 0)
                    {
                        ans = ansTmp;
                    }

                    logs.Add("Replace manual enter answers");
                    // Lowercase a to e, followed by "." or ")", get the same '&l' to '&p' rewrite.
                    // The capital-letter rewrite used earlier is then repeated.
                    contentCell.Range.Replace("&la.", "&pa.", new FindReplaceOptions
                    {
                        MatchCase = true
                    });
                    contentCell.Range.Replace("&lb.", "&pb.", new FindReplaceOptions
                    {
                        MatchCase = true
                    });
                    contentCell.Range.Replace("&lc.", "&pc.", new FindReplaceOptions
                    {
                        MatchCase = true
                    });
                    contentCell.Range.Replace("&ld.", "&pd.", new FindReplaceOptions
                    {
                        MatchCase = true
                    });
                    contentCell.Range.Replace("&le.", "&pe.", new FindReplaceOptions
                    {
                        MatchCase = true
                    });

                    contentCell.Range.Replace("&la)", "&pa)", new FindReplaceOptions
                    {
                        MatchCase = true
                    });
                    contentCell.Range.Replace("&lb)", "&pb)", new FindReplaceOptions
                    {
                        MatchCase = true
                    });
                    contentCell.Range.Replace("&lc)", "&pc)", new FindReplaceOptions
                    {
                        MatchCase = true
                    });
                    contentCell.Range.Replace("&ld)", "&pd)", new FindReplaceOptions
                    {
                        MatchCase = true
                    });
                    contentCell.Range.Replace("&le)", "&pe)", new FindReplaceOptions
                    {
                        MatchCase = true
                    });

                    for (char cc = 'A'; cc <= 'E'; cc = (char)(cc + 1))
                    {
                        contentCell.Range.Replace("&l" + cc + ".", "&p" + cc + ".", new FindReplaceOptions
                        {
                            MatchCase = true
                        });
                        contentCell.Range.Replace("&l\t" + cc + ".", "&p" + cc + ".", new FindReplaceOptions
                        {
                            MatchCase = true
                        });
                        contentCell.Range.Replace("&p\t" + cc + ".", "&p" + cc + ".", new FindReplaceOptions
                        {
                            MatchCase = true
                        });
                        contentCell.Range.Replace("&p\t" + cc + ".", "&p" + cc + ".", new FindReplaceOptions
                        {
                            MatchCase = true
                        });

                        contentCell.Range.Replace("&p " + cc + ".", "&p" + cc + ".", new FindReplaceOptions
                        {
                            MatchCase = true
                        });
                        contentCell.Range.Replace("&p  " + cc + ".", "&p" + cc + ".", new FindReplaceOptions
                        {
                            MatchCase = true
                        });
                        contentCell.Range.Replace("&p   " + cc + ".", "&p" + cc + ".", new FindReplaceOptions
                        {
                            MatchCase = true
                        });
                    }
                }
            }
            else
            {
                //dien add
                logs.Add("Find Symbol");
                // cc counts tagged option lines. It is local to this branch and starts at A
                // whatever asTitle is.
                var cc = 'A';
                ans = "";

                Node[] contents = contentCell.GetChildNodes(NodeType.Paragraph, false).ToArray();
                foreach (Node ct in contents)
                {
                    if (ct.NodeType == NodeType.Paragraph)
                    {
                        var p = (Paragraph)ct;
                        if (p.FirstChild != null && p.FirstChild.NodeType == NodeType.Run)
                        {
                            var t = p.GetText().TrimStart(' ').TrimStart('\t');
                            // Each paragraph whose first child is a run and whose text starts with
                            // one of these tags becomes option cc. Runs before the one containing
                            // ">" are removed, and that run keeps only the text after the tag,
                            // prefixed with the letter. "<T> 42" in one run becomes "A. 42".
                            if (t.StartsWith("<$>") || t.StartsWith("<Đ>") || t.StartsWith("<D>") || t.StartsWith("<T>") || t.StartsWith("<F>") || t.StartsWith("<S>"))
                            {
                                Node nodeTmp = p.FirstChild;
                                Run r = (Run)nodeTmp;
                                int endTag = -1;
                                while (nodeTmp != null && nodeTmp.NodeType == NodeType.Run)
                                {
                                    r = (Run)nodeTmp;
                                    endTag = r.Text.IndexOf(">");
                                    if (endTag >= 0)
                                    {
                                        break;
                                    }
                                    nodeTmp = nodeTmp.NextSibling;
                                    r.Remove();
                                }
                                if (endTag >= 0 && endTag + 1 < r.Text.Length)
                                {
                                    r.Text = $"{cc}. " + r.Text.Substring(endTag + 1).TrimStart();
                                }
                                else if (endTag >= 0)
                                {
                                    // When ">" is the last character, no option text follows the
                                    // tag in this run, so only the label is left.
                                    r.Text = $"{cc}. ";
                                }

                                //true, false
                                var isMarkedTrue = t.StartsWith("<Đ>") || t.StartsWith("<D>") || t.StartsWith("<T>");

                                // The tags <Đ>, <D> and <T> mark a line true; <$>, <F> and <S> do
                                // not, but underline or red on the run kept after the tag also
                                // marks the line. Type 2 adds "Đ" or "S" per line, type 1 collects
                                // true letters as a comma list such as "A,C", and other types
                                // leave ans empty here.
                                if (r.Font.Underline != Underline.None || RedMarker(r))
                                {
                                    isMarkedTrue = true;
                                }
                                // For a true line the mark is removed: the kept run loses its
                                // underline and every run on the line returns to the default
                                // colour.
                                if (isMarkedTrue)
                                {
                                    r.Font.Underline = Underline.None;
                                    r.Font.Color = p.Document.Styles.DefaultFont.Color;
                                    foreach (Run run in p.Runs)
                                    {
                                        run.Font.Color = p.Document.Styles.DefaultFont.Color;
                                    }
                                }

                                if (type == 2)
                                {
                                    ans += isMarkedTrue ? "Đ" : "S";
                                }
                                else if (type == 1)
                                {
                                    if (isMarkedTrue)
                                    {
                                        ans += $"{(ans.Length > 0 ? "," : "")}{cc}";
                                    }
                                }

                                cc = (char)(cc + 1);
                            }
                            else if (t.StartsWith("<"))
                            {
                                // Lines starting with any other "<...>" prefix lose the prefix but
                                // get no letter, and cc does not advance. A run left empty is
                                // removed, and so is its paragraph when nothing else remains in
                                // it.
                                Node nodeTmp = p.FirstChild;
                                Run r = (Run)nodeTmp;
                                int endTag = -1;
                                while (nodeTmp != null && nodeTmp.NodeType == NodeType.Run)
                                {
                                    r = (Run)nodeTmp;

                                    endTag = r.Text.IndexOf(">");
                                    if (endTag >= 0)
                                    {
                                        break;
                                    }
                                    nodeTmp = nodeTmp.NextSibling;
                                    r.Remove();
                                }
                                if (endTag >= 0 && endTag + 1 < r.Text.Length)
                                {
                                    r.Text = r.Text.Substring(endTag + 1).TrimStart();
                                }
                                else if (endTag >= 0)
                                {
                                    r.Text = "";
                                }
                                if (endTag >= 0 && r.Text.Length == 0)
                                {
                                    r.Remove();
                                    if (p.GetChildNodes(NodeType.Any, false).Count == 0)
                                    {
                                        p.Remove();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            #endregion
            // ===================== End answer ========================

            Paragraph[] paragraphs = contentCell.Paragraphs.ToArray();
            // From the first paragraph whose trimmed text starts with "A." onward, paragraphs that
            // hold only blank runs without shapes are removed; any non-run child keeps a
            // paragraph. Paragraphs before the options are not checked, so blank lines in the
            // question text stay.
            bool reachedOptions = false;
            for (int i = 0; i < paragraphs.Length; i++)
            {
                if (paragraphs[i].GetText().Trim().StartsWith("A."))
                {
                    reachedOptions = true;
                }

                if (reachedOptions)
                {
                    var isNotEmptyPara = false;
                    for (int j = 0; j < paragraphs[i].GetChildNodes(NodeType.Any, false).Count; j++)
                    {
                        if (paragraphs[i].GetChildNodes(NodeType.Any, false)[j].NodeType != NodeType.Run)
                        {
                            isNotEmptyPara = true;
                            break;
                        }
                        if (paragraphs[i].GetChildNodes(NodeType.Any, false)[j].As<Run>().Text.Trim().Length > 0 || paragraphs[i].GetChildNodes(NodeType.Any, false)[j].As<Run>().HasShape)
                        {
                            isNotEmptyPara = true;
                            break;
                        }
                    }
                    if (!isNotEmptyPara)
                    {
                        paragraphs[i].Remove();
                    }
                }
            }
            List<Node> cellNodes = contentCell.GetChildNodes(NodeType.Any, false).ToList();
            logs.Add("Trim end");
            // Trailing clean-up walks the cell's nodes from the end. Each trailing paragraph has
            // its indents zeroed and its tab stops cleared, and its trailing blank runs without
            // shapes are removed. The walk stops at the first paragraph ending in visible text, a
            // shape or a non-run node, or at the first node that is not a paragraph. Paragraphs
            // emptied this way stay in the cell.
            for (int i = cellNodes.Count - 1; i >= 0; i--)
            {
                if (cellNodes[i].NodeType != NodeType.Paragraph)
                {
                    break;
                }

                Paragraph p = (Paragraph)cellNodes[i];
                p.ParagraphFormat.LeftIndent = 0;
                p.ParagraphFormat.FirstLineIndent = 0;
                p.ParagraphFormat.TabStops.Clear();

                Node[] nodes = p.GetChildNodes(NodeType.Any, false).ToArray();
                bool isBreak = false;
                for (int j = nodes.Length - 1; j >= 0; j--)
                {
                    if (nodes[j].NodeType == NodeType.Run)
                    {
                        if (nodes[j].GetText().Trim().Length == 0 && !((Run)nodes[j]).HasShape)
                        {
                            nodes[j].Remove();
                            continue;
                        }
                        isBreak = true;
                        break;
                    }
                    else
                    {
                        isBreak = true;
                        break;
                    }
                }
                if (isBreak)
                {
                    break;
                }
            }
            if (type == 2)
            {
                // For type 2, a key line at the end overrides ans. If TrueFalseKeyLine matches the
                // last text paragraph, its upper-cased characters map D and T to "Đ" and F to "S"
                // and leave the rest unchanged, so "dfdt" would become "ĐSĐĐ". The line is then
                // removed.
                Paragraph lastPara = LastTextParagraph(contentCell);
                if (lastPara != null && TrueFalseKeyLine.IsMatch(lastPara.GetText().Trim()))
                {
                    ans = new string(lastPara.GetText().Trim().ToUpper()
                        .Select(c => c == 'D' || c == 'T' ? 'Đ' : c == 'F' ? 'S' : c)
                        .ToArray());
                    lastPara.Remove();
                }
                else if (lastPara != null && TrueFalseAnswerLine.IsMatch(lastPara.GetText().Trim()) && TrueFalseVerdict.IsMatch(lastPara.GetText()))
                {
                    // Otherwise a line of verdicts is read through TrueFalseVerdict: group 1 of
                    // each match supplies letters a–d, and group 2 is compared with "Đúng" or
                    // "True", ignoring case. The result length is the larger of the current ans
                    // length and the highest letter index plus one. With a true, c false and an
                    // empty ans, count is 3 and ans becomes "ĐSS".
                    var trueLetters = new HashSet<int>();
                    var maxLetterIndex = -1;
                    foreach (Match vm in TrueFalseVerdict.Matches(lastPara.GetText()))
                    {
                        foreach (var lt in vm.Groups[1].Value.ToLowerInvariant().Where(ch => ch >= 'a' && ch <= 'd'))
                        {
                            maxLetterIndex = Math.Max(maxLetterIndex, lt - 'a');
                            if (vm.Groups[2].Value.Equals("Đúng", StringComparison.OrdinalIgnoreCase)
                                || vm.Groups[2].Value.Equals("True", StringComparison.OrdinalIgnoreCase))
                            {
                                trueLetters.Add(lt - 'a');
                            }
                        }
                    }
                    var count = Math.Max(ans.Trim().Length, maxLetterIndex + 1);
                    ans = new string(Enumerable.Range(0, count).Select(i => trueLetters.Contains(i) ? 'Đ' : 'S').ToArray());
                    lastPara.Remove();
                }
            }
            // A short answer on the last text line is taken only while ans is still empty, for
            // type 3, or for type 1 when regexTitle is set and no option letter was found. Lines
            // matching regexMcqAnswerLine are skipped, as are values containing "…", "..." or
            // "__". A number with one trailing dot, such as "12.5.", becomes "12.5".
            if ((type == 3 || (type == 1 && regexTitle != null && ansCnt == 0)) && string.IsNullOrEmpty(ans))
            {
                Paragraph lastNotEmptyPara = LastTextParagraph(contentCell);
                Match shortAnswerMatch = lastNotEmptyPara == null ? Match.Empty : ShortAnswerLine.Match(lastNotEmptyPara.GetText().Trim());
                if (shortAnswerMatch.Success && !regexMcqAnswerLine.IsMatch(lastNotEmptyPara.GetText().Trim()) && !Regex.IsMatch(shortAnswerMatch.Groups["v"].Value, "…|\\.{3}|_{2}"))
                {
                    ans = shortAnswerMatch.Groups["v"].Value.Trim();
                    if (Regex.IsMatch(ans, @"^[-+−]?\d+(?:[.,]\d+)?\.$"))
                    {
                        ans = ans.TrimEnd('.');
                    }
                    lastNotEmptyPara.Remove();
                    // Switching type to 3 here changes the type cell to "ĐT" and keeps the text
                    // extraction below from running.
                    type = 3;
                }
            }
            if (type != 2 && type != 3 && type != 4 && string.IsNullOrEmpty(ans))
            {
                // Type 1, type 99 and any other code except 2, 3 and 4 fall back to
                // ExtractMcqAnswerByText when ans is still empty.
                ans = ExtractMcqAnswerByText(contentCell);
            }
            // Type 3 answers lose a single trailing period, so "Paris." gives "Paris", while an
            // answer ending in ".." is kept as is.
            if (type == 3 && ans.EndsWith(".") && !ans.EndsWith(".."))
            {
                ans = ans.Substring(0, ans.Length - 1).TrimEnd();
            }
            //Result

            cell = new Cell(table.Document);
            row.Cells.Add(cell);
            paragraph = new Paragraph(table.Document);
            cell.AppendChild(paragraph);
            // The answer cell joins ans, then ":" and titleScore when a score was read, then jumps
            // in angle brackets. With ans "B", score text "0.5" and jumps "4", the cell reads
            // "B:0.5<4>".
            paragraph.AppendChild(new Run(table.Document, ans + (titleScore.Length > 0 ? ":" + titleScore : "") + (jumps.Length > 0 ? "<" + jumps + ">" : "")));


            cell = new Cell(table.Document);
            row.Cells.Add(cell);
            paragraph = new Paragraph(table.Document);
            cell.AppendChild(paragraph);
            // The type cell uses the final value of type, after any switch to 3 above. Type 1 and
            // any unlisted code get an empty label.
            paragraph.AppendChild(new Run(table.Document, type switch
            {
                99 => "GC",
                4 => "TL",
                3 => "ĐT",
                2 => "ĐS",
                _ => "",
            }));

            cell = new Cell(table.Document);
            row.Cells.Add(cell);
            paragraph = new Paragraph(table.Document);
            cell.AppendChild(paragraph);
            paragraph.AppendChild(new Run(table.Document, "1"));


            // The counter advances only after the cells are built, so the number cell and the code
            // cell both used the value from before the increment.
            stt++;

            // ======================== Rearrange paragraphs for contents column ======================
            lastFound = null;
            // Type 1 re-lays out its options. The first option's paragraph has its indents zeroed,
            // then RemoveSpace is applied to each option paragraph in letter order until a letter
            // cannot be found. Both searches here pass false as the fifth argument, unlike the
            // answer passes.
            if (type == 1)
            {
                Run run1 = FindRun(contentCell, fChar + asSign, lastFound, true, false, true);
                if (run1 == null)
                {
                    run1 = FindRun(contentCell, fChar + asSign, lastFound, false, false, true);
                }
                if (run1 != null)
                {
                    lastFound = run1.ParentParagraph;
                    Paragraph tmpP = run1.ParentParagraph;
                    tmpP.ParagraphFormat.FirstLineIndent = 0;
                    tmpP.ParagraphFormat.LeftIndent = 0;
                    lastFound = null;
                    for (char cc = fChar; cc <= lChar; cc = (char)(cc + 1))
                    {
                        run1 = FindRun(contentCell, cc + asSign, lastFound, true, false, true);
                        if (run1 == null)
                        {
                            run1 = FindRun(contentCell, cc + asSign, lastFound, false, false, true);
                        }
                        if (run1 == null)
                        {
                            break;
                        }

                        RemoveSpace(run1.ParentParagraph);
                    }

                    // childNodes includes nested paragraphs. For each letter, any paragraph from
                    // lstNodeIndex on whose text starts with the mark only after leading
                    // whitespace has its leading empty runs removed and its first run
                    // left-trimmed. lstNodeIndex then moves past it, so the next letter is
                    // searched further on. A non-run child stops the trimming in that paragraph.
                    int lstNodeIndex = 0; //Chua Sort lua chon
                    var childNodes = contentCell.GetChildNodes(NodeType.Paragraph, true);
                    for (char cc = fChar; cc <= lChar; cc = (char)(cc + 1))
                    {
                        for (int i = lstNodeIndex; i < childNodes.Count; i++)
                        {
                            var currChild = childNodes[i].As<Paragraph>();
                            string optionMark = cc + asSign;
                            string runText = currChild.GetText();

                            if (runText.TrimStart().StartsWith(optionMark) && runText[0] != optionMark[0])
                            {
                                Node[] children = currChild.GetChildNodes(NodeType.Any, false).ToArray();
                                for (int j = 0; j < children.Length; j++)
                                {
                                    if (!(children[j] is Run))
                                    {
                                        break;
                                    }
                                    Run run = (Run)children[j];
                                    runText = run.Text;
                                    if (j == 0)
                                    {
                                        runText = runText.TrimStart();
                                    }
                                    if (runText.Length > 0)
                                    {
                                        run.Text = runText;
                                        lstNodeIndex = i + 1;
                                        break;
                                    }
                                    else
                                    {
                                        run.Remove();
                                    }
                                }
                            }
                        }
                    }

                    // Relabel pass: for each letter, paragraphs from lstIndx on whose raw text
                    // starts with the mark get it rewritten as a capital label by position, cc -
                    // fChar + 'A', so "c)" becomes "C. ". Runs are joined until the text starts
                    // with the mark; runs before that one are removed unless they hold a shape,
                    // and sMarkLen shrinks by each removed run's length. Runs "a" and ")12" give
                    // "A. 12".
                    int lstIndx = 0;
                    for (char cc = fChar; cc <= lChar; cc = (char)(cc + 1))
                    {
                        var mk = cc + asSign;
                        for (int i = lstIndx; i < childNodes.Count; i++)
                        {
                            var p = (Paragraph)childNodes[i];
                            if (p.GetText().StartsWith(mk))
                            {
                                int sMarkLen = mk.Length;
                                var lstChilds = new List<Run>(p.Runs.ToArray());
                                string destText = "";
                                int matchIndex = -1;
                                for (int indx = 0; indx < lstChilds.Count; indx++)
                                {
                                    destText += lstChilds[indx].Text;
                                    if (destText.StartsWith(mk))
                                    {
                                        matchIndex = indx;
                                        int forInd = indx - 1;
                                        while (forInd >= 0)
                                        {
                                            if (lstChilds[forInd].HasShape)
                                            {
                                                forInd--;
                                                continue;
                                            }
                                            sMarkLen -= lstChilds[forInd].Text.Length;
                                            lstChilds[forInd].Remove();
                                            lstChilds.RemoveAt(forInd);
                                            matchIndex--;
                                            forInd--;
                                        }
                                        break;
                                    }
                                }
                                if (matchIndex >= 0 && matchIndex < lstChilds.Count)
                                {
                                    // Remove mark from parapraph 
                                    char cc2 = (char)(cc - fChar + 'A');
                                    var curtText = (cc2 + ". ") + lstChilds[matchIndex].Text.Substring(sMarkLen <= lstChilds[matchIndex].Text.Length ? sMarkLen : lstChilds[matchIndex].Text.Length);
                                    lstChilds[matchIndex].Text = curtText;
                                    // When shape runs remain in front of the label run, that run
                                    // is moved before the first of them so the paragraph opens
                                    // with its label.
                                    if (matchIndex > 0)
                                    {
                                        var curRun = lstChilds[matchIndex];
                                        curRun.Remove();
                                        p.InsertBefore(curRun, lstChilds[0]);
                                    }
                                    lstIndx = i + 1;
                                }
                            }
                        }
                    }
                }

            }

            // Column centring is applied once the row has all six cells.
            CenterNarrowColumns(row);

            return row;
        }
    }
}
