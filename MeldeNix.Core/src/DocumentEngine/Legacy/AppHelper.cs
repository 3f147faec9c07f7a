/*
 * Static helpers over the ZalbeTra.Words document model: bordering table cells, reading or
 * rescaling the first number in a text, appending documents, inserting RTF, adding and finding
 * paragraphs and tables, collecting drawing bounds, padding codes and replacing text. The methods
 * share no state and work only on the nodes, documents and lists passed in. Several walk the node
 * tree depth-first over direct children and return the first match in document order. The Document
 * overload of GetParagraph starts from the body that GetBody finds.
 */
using System.Collections.Generic;
using System.Drawing;
using ZalbeTra.Words;
using ZalbeTra.Words.Math;
using ZalbeTra.Words.Tables;

namespace MeldeNix.Core.DocumentEngine.Legacy
{
    class AppHelper
    {
        #region Table helper

        /// <summary>
        /// Gives all of the cell's borders a single line of width 0.5 through the shared Borders
        /// collection.
        /// </summary>
        public static void BorderCell(Cell cell)
        {
            cell.CellFormat.Borders.LineStyle = LineStyle.Single;
            cell.CellFormat.Borders.LineWidth = 0.5;
        }

        /// <summary>
        /// Lấy điểm từ chuỗi text
        /// </summary>
        public static double GetScoreFromText(string st)
        {
            // Spaces are removed, and both comma and dot are mapped to the current culture's
            // currency decimal separator, so "7, 5" and "7.5" read alike; only that separator's
            // first character is compared below. Example with a dot separator: "Score: 7,5đ"
            // becomes "Score:7.5đ", the run starts at '7', 'đ' ends it, and 7.5 is parsed. A text
            // with no digit returns 0.
            st = st.Replace(" ", "").Replace(",", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator).
                    Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator);
            int startIndexScore = -1;
            // Starting at -1 means the first separator after the number starts only raises the
            // count to 0 and stays part of the number.
            int decimalSeparatorCount = -1;

            for (int i = 0; i < st.Length; i++)
            {
                if (startIndexScore < 0)
                {
                    if (char.IsDigit(st[i]))
                    {
                        startIndexScore = i;
                    }
                }
                else
                {
                    // A second separator ends the number, so "1.2.3" gives 1.2.
                    if (st[i] == System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator[0])
                    {
                        if (++decimalSeparatorCount > 0) return double.Parse(st.Substring(startIndexScore, i - startIndexScore));
                    }
                    else
                        if (!char.IsDigit(st[i]) || st[i] < '0' || st[i] > '9') //Chỉ cho phép chữ số bình thường 
                        {
                            return double.Parse(st.Substring(startIndexScore, i - startIndexScore));
                        }
                }
            }

            if (startIndexScore >= st.Length || startIndexScore < 0)
            {
                return 0;
            }
            return double.Parse(st.Substring(startIndexScore));
        }

        /// <summary>
        /// return string after multiple score in text by factor
        /// </summary>
        public static string MultipleScoreInText(string st, double factor)
        {
            // Null or empty input is returned unchanged. The method finds the first digit and
            // extends the run over digits, commas and dots. It multiplies that run by factor,
            // rounds to two decimals and splices it back between the untouched prefix and suffix,
            // so only the first number changes. Example with factor 2: "(2,5đ)" gives the run
            // "2,5", read as 2.5, and returns "(5đ)". The new number is written with the current
            // culture's formatting.
            if (string.IsNullOrEmpty(st))
            {
                return st;
            }

            int startIndexScore = -1;
            for (int i = 0; i < st.Length; i++)
            {
                if (startIndexScore < 0)
                {
                    if (char.IsDigit(st[i]))
                    {
                        startIndexScore = i;
                    }
                }
                else
                {
                    if (!char.IsDigit(st[i]) && st[i] != ',' && st[i] != '.')
                    {
                        double val = 0;
                        // Commas become dots before an invariant TryParse; a failed parse leaves
                        // val at 0, so the score becomes 0.
                        double.TryParse(st.Substring(startIndexScore, i - startIndexScore).Replace(",", "."), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out val);
                        return st.Substring(0, startIndexScore) + System.Math.Round(val * factor, 2) + st.Substring(i);
                    }
                }
            }
            if (startIndexScore >= 0)
            {
                double val = 0;
                // A number that runs to the end of the string is read and rounded as above.
                double.TryParse(st.Substring(startIndexScore).Replace(",", "."), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out val);
                return (startIndexScore > 0 ? st.Substring(0, startIndexScore) : "") + System.Math.Round(val * factor, 2);
            }
            // Text without any digit comes back unchanged.
            return st;
        }
        #endregion

        #region Doc helper

        /// <summary>
        /// Appends the files from the second entry of listFiles onward; the first entry is not
        /// loaded here. The primary header and footer are unlinked on both sides of each append, so
        /// each appended part keeps its own instead of continuing the previous section's. Source
        /// formatting is kept.
        /// </summary>
        public static void MergeDocs(Document mainDoc, List<string> listFiles)
        {
            for (int i = 1; i < listFiles.Count; i++)
            {
                Document newDoc = new Document(listFiles[i]);
                newDoc.FirstSection.HeadersFooters.LinkToPrevious(HeaderFooterType.HeaderPrimary, false);
                newDoc.FirstSection.HeadersFooters.LinkToPrevious(HeaderFooterType.FooterPrimary, false);
                mainDoc.AppendDocument(newDoc, ImportFormatMode.KeepSourceFormatting);
                mainDoc.LastSection.HeadersFooters.LinkToPrevious(HeaderFooterType.HeaderPrimary, false);
                mainDoc.LastSection.HeadersFooters.LinkToPrevious(HeaderFooterType.FooterPrimary, false);
            }
        }

        /// <summary>
        /// Lấy client body của một doc
        /// </summary>
        public static CompositeNode GetBody(Document doc)
        {
            // Searches the whole tree and returns the first Body node.
            return (CompositeNode)doc.GetChild(NodeType.Body, 0, true);
        }

        /// <summary>
        /// Chèn RTF vào node trước beforeThisNode
        /// </summary>
        public static void InsertRTFIntoDocument(CompositeNode parent, string rtfString, Node beforeThisNode, int lineHeight)
        {
            // Word only allows you to import an entire document, so we must load the text into a dummy document.
            System.IO.MemoryStream dummyDocStream = new System.IO.MemoryStream(new System.Text.UTF8Encoding().GetBytes(rtfString));
            // The string is encoded as UTF-8 and loaded only when it is detected as RTF; for any
            // other content nothing is inserted and no error is raised.
            if (FileFormatUtil.DetectFileFormat(dummyDocStream).LoadFormat == LoadFormat.Rtf)
            {
                Document dummyDoc = new Document(dummyDocStream);
                CompositeNode dummyBody = GetBody(dummyDoc);

                // Now grab the nodes from that document and import them into the destination document
                NodeCollection nodes = dummyBody.GetChildNodes(NodeType.Any, false);

                foreach (Node node in nodes)
                {
                    // Must import into this document as the node may differ between documents
                    Node importedNode = parent.Document.ImportNode(node, true, ImportFormatMode.KeepSourceFormatting);
                    // Each node goes just before beforeThisNode, so the RTF body keeps its order
                    // ahead of that node; when it is null, the nodes are appended to the end of
                    // parent.
                    if (beforeThisNode != null)
                    {
                        parent.InsertBefore(importedNode, beforeThisNode);
                    }
                    else
                    {
                        parent.AppendChild(importedNode);
                    }

                    if (importedNode.NodeType == NodeType.Paragraph)
                    {
                        Paragraph paragraph = (Paragraph)importedNode;
                        // Spacing grows by 6 per unit of lineHeight from a base of 12: lineHeight
                        // 0 gives 12, and 2 gives 24. Only top-level paragraphs of the RTF body
                        // are changed; paragraphs inside imported tables are not touched.
                        paragraph.ParagraphFormat.LineSpacing = lineHeight * 6 + 12;
                        paragraph.ParagraphFormat.LineSpacingRule = LineSpacingRule.Multiple;
                    }
                }
            }
        }

        /// <summary>
        /// The paragraph belongs to node's document and is placed before insertBeforeThis, or
        /// appended when that is null. It gets one run only when text is non-empty, and it is
        /// returned so callers can add more content.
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
        /// Depth-first search that returns the first Table in document order, or null. A table is
        /// returned before its contents are searched, so an outer table wins over tables nested in
        /// it.
        /// </summary>
        public static Table FindAnswerTable(List<Node> nodes)
        {
            foreach (Node node in nodes)
            {
                if (node is Table)
                {
                    return (Table)node;
                }
                if (node is CompositeNode)
                {
                    Table table = FindAnswerTable(new List<Node>(((CompositeNode)node).GetChildNodes(NodeType.Any, false).ToArray()));
                    if (table != null)
                    {
                        return table;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Adds to the list, without clearing it, the bounds in points of every Shape below node
        /// and then of every OfficeMath object, taken from its math renderer. A node that is not
        /// composite adds nothing.
        /// </summary>
        public static void GetShapes(Node node, List<RectangleF> shapes)
        {
            if (node is CompositeNode)
            {
                CompositeNode com = (CompositeNode)node;
                NodeCollection childShapes = com.GetChildNodes(NodeType.Shape, true);
                foreach (Node item in childShapes)
                {
                    ZalbeTra.Words.Drawing.Shape shape = (ZalbeTra.Words.Drawing.Shape)item;
                    shapes.Add(shape.BoundsInPoints);
                }

                //Math
                childShapes = com.GetChildNodes(NodeType.OfficeMath, true);
                foreach (Node item in childShapes)
                {
                    OfficeMath math = (OfficeMath)item;
                    shapes.Add(math.GetMathRenderer().BoundsInPoints);
                }
            }
        }

        /// <summary>
        /// Pads s to len with one code character and zeros in front: s "123", len 6 and fixTyped 5
        /// give "5" + "00" + "123" = "500123". Strings already len or longer are returned
        /// unchanged. The zero source has 32 characters, so a gap above 33 makes Substring throw. A
        /// fixTyped with more than one digit makes the result longer than len.
        /// </summary>
        public static string FixLength(string s, int len, int fixTyped)
        {
            if (s.Length >= len)
            {
                return s;
            }
            if (fixTyped == 10)
            {
                // With fixTyped 10 the leading digit is random; Next(1, 9) excludes 9, so it is 1
                // to 8.
                return new System.Random(System.DateTime.Now.Millisecond).Next(1, 9) + (len - s.Length - 1 > 0 ? "00000000000000000000000000000000".Substring(0, len - s.Length - 1) : "") + s;
            }
            else
            {
                return fixTyped.ToString() + (len - s.Length - 1 > 0 ? "00000000000000000000000000000000".Substring(0, len - s.Length - 1) : "") + s;
            }
        }

        public static Paragraph GetParagraph(Document doc, string findText)
        {
            return GetParagraph(GetBody(doc), findText);
        }

        /// <summary>
        /// Walks direct children in order and recurses into non-paragraph containers such as
        /// tables. It returns the first paragraph whose text contains findText after trailing '\r'
        /// and then '\n' are trimmed; the match is case-sensitive. An empty findText matches the
        /// first paragraph reached, and null means no match.
        /// </summary>
        public static Paragraph GetParagraph(CompositeNode node, string findText)
        {
            NodeCollection childNodes = node.GetChildNodes(NodeType.Any, false);
            foreach (Node item in childNodes)
            {
                if (item is Paragraph)
                {
                    Paragraph p = (Paragraph)item;
                    if (p.GetText().TrimEnd('\r').TrimEnd('\n').Contains(findText))
                    {
                        return p;
                    }
                }
                else
                    if (item is CompositeNode)
                    {
                        Paragraph p = GetParagraph((CompositeNode)item, findText);
                        if (p != null)
                        {
                            return p;
                        }
                    }
            }
            return null;
        }

        /// <summary>
        /// Replaces case-sensitively, including matches inside longer words, and reports whether at
        /// least one replacement was made. With isWholeStory, the first section's primary footer
        /// and header are also searched; other sections' headers and footers and other
        /// header/footer types are not.
        /// </summary>
        public static bool ReplaceAll(Document doc, string findText, string replaceText, bool isWholeStory = false)
        {
            ZalbeTra.Words.Replacing.FindReplaceOptions options = new ZalbeTra.Words.Replacing.FindReplaceOptions();
            options.FindWholeWordsOnly = false;
            options.MatchCase = true;

            int replaceCount = doc.Range.Replace(findText, replaceText, options);

            if (isWholeStory)
            {
                HeaderFooterCollection headerFooters = doc.FirstSection.HeadersFooters;
                HeaderFooter footerPrimary = headerFooters[HeaderFooterType.FooterPrimary];
                if (footerPrimary != null)
                {
                    replaceCount += footerPrimary.Range.Replace(findText, replaceText, options);
                }

                HeaderFooter headerPrimary = headerFooters[HeaderFooterType.HeaderPrimary];
                if (headerPrimary != null)
                {
                    replaceCount += headerPrimary.Range.Replace(findText, replaceText, options);
                }
            }
            return replaceCount > 0;
        }

        #endregion
    }
}
