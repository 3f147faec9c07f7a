/*
 * Turns HTML text into WordprocessingML and splices it into an existing document body. Load parses
 * the markup with HtmlAgilityPack and has a Writer walk the node tree into a detached holder body.
 * It then moves each produced element in front of the body's first w:sectPr. The Writer keeps one
 * open paragraph that runs are added to; block elements and tables close it so later content
 * starts afresh. Inherited bold, italic and underline flow down the walk as a Fmt value, and RTF
 * input is turned into HTML first, so both formats share this path.
 */
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using HtmlAgilityPack;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace ZalbeTra.Words.Loading;

/// <summary>
/// Loads HTML (and RTF, by way of RtfPipe's HTML) into a document body: block elements become
/// paragraphs, text becomes runs that keep bold/italic/underline, tables become tables.
/// </summary>
internal static class HtmlReader
{
    /// <summary>
    /// The default value, with all flags false, means plain text; Text compares against it to
    /// decide whether a run gets w:rPr at all.
    /// </summary>
    private readonly record struct Fmt(bool Bold, bool Italic, bool Underline);

    /// <summary>
    /// Elements that close the open paragraph before and after their content; ul, ol, tr, body and
    /// html only split paragraphs and produce no element of their own.
    /// </summary>
    private static readonly HashSet<string> Blocks = new(StringComparer.OrdinalIgnoreCase)
    { "p", "div", "h1", "h2", "h3", "h4", "h5", "h6", "li", "blockquote", "pre", "ul", "ol", "tr", "body", "html" };

    /// <summary>
    /// Nodes whose whole subtree is dropped; "#comment" is the name HtmlAgilityPack gives comment
    /// nodes.
    /// </summary>
    private static readonly HashSet<string> Skipped = new(StringComparer.OrdinalIgnoreCase)
    { "head", "script", "style", "title", "meta", "#comment" };

    internal static string RtfToHtml(byte[] data)
    {
        // RTF keeps non-Unicode text in ANSI code pages, which .NET Core only knows once registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // RtfPipe returns HTML, which the caller then passes to Load like any other HTML input.
        return RtfPipe.Rtf.ToHtml(Encoding.UTF8.GetString(data));
    }

    /// <summary>
    /// UTF-8 decoding keeps a byte order mark as U+FEFF, which would otherwise become the first
    /// character of the first run.
    /// </summary>
    internal static string Decode(byte[] data) => Encoding.UTF8.GetString(data).TrimStart('\uFEFF');

    /// <summary>Adds the content before the body's final section properties.</summary>
    internal static void Load(Document doc, string html)
    {
        var hd = new HtmlDocument();
        hd.LoadHtml(html);
        var body = doc.BodyXml;
        // Read once before anything is inserted, so every new element lands in front of this same
        // w:sectPr in its original order; with no w:sectPr the elements are appended.
        var sectPr = body.GetFirstChild<W.SectionProperties>();
        // The writer appends to its container, so it fills this detached body; the elements are
        // then placed in front of the section properties.
        var holder = new W.Body();
        new Writer(holder).Walk(hd.DocumentNode, default);
        // ToList takes a snapshot because Remove changes the holder's children during the loop.
        foreach (var e in holder.ChildElements.ToList())
        {
            e.Remove();
            if (sectPr != null) body.InsertBefore(e, sectPr); else body.AppendChild(e);
        }
    }

    private sealed class Writer
    {
        private readonly OpenXmlCompositeElement _container;
        /// <summary>
        /// The paragraph receiving runs; null means the next text or break creates a new paragraph
        /// at the end of the container.
        /// </summary>
        private W.Paragraph _para;

        public Writer(OpenXmlCompositeElement container) => _container = container;

        private W.Paragraph Para => _para ??= _container.AppendChild(new W.Paragraph());

        /// <summary>Ends the open paragraph so the next content starts a new one.</summary>
        private void EndParagraph() => _para = null;

        public void Walk(HtmlNode node, Fmt fmt)
        {
            foreach (var n in node.ChildNodes)
            {
                if (Skipped.Contains(n.Name)) continue;
                // Text uses the formatting inherited from its ancestors; text nodes have no style
                // of their own.
                if (n.NodeType == HtmlNodeType.Text) { Text(((HtmlTextNode)n).Text, fmt); continue; }
                var name = n.Name.ToLowerInvariant();
                var f = Style(n, fmt);
                // In "a<br>b" the break follows the run "a"; in "<p><br></p>" no break is added,
                // but Para still creates the empty paragraph.
                if (name == "br")
                {
                    // A break that ends its block adds no line; alone it keeps the paragraph.
                    var p = Para;
                    if (n.NextSibling != null) p.AppendChild(new W.Run(new W.Break()));
                    continue;
                }
                // Closing the paragraph on both sides keeps text before and after the table out of
                // a shared paragraph.
                if (name == "table") { EndParagraph(); Table(n, f); EndParagraph(); continue; }
                bool block = Blocks.Contains(name);
                if (block) EndParagraph();
                // Inline elements such as span or b recurse with the same open paragraph, so their
                // runs join the surrounding text.
                Walk(n, f);
                if (block) EndParagraph();
            }
        }

        /// <summary>
        /// A tag or CSS rule turns a flag on, and an inherited flag stays on unless the CSS resets
        /// it. Spaces are removed first, so "font-weight: 700" becomes "font-weight:700" and
        /// matches [6-9]00, while 500 does not.
        /// </summary>
        private static Fmt Style(HtmlNode n, Fmt fmt)
        {
            var name = n.Name.ToLowerInvariant();
            var css = n.GetAttributeValue("style", "").ToLowerInvariant().Replace(" ", "");
            return new Fmt(
                name is "b" or "strong" or "th" || Regex.IsMatch(css, @"font-weight:(bold|[6-9]00)") || fmt.Bold && !css.Contains("font-weight:normal"),
                name is "i" or "em" || css.Contains("font-style:italic") || fmt.Italic && !css.Contains("font-style:normal"),
                name == "u" || css.Contains("text-decoration:underline") || fmt.Underline && !css.Contains("text-decoration:none"));
        }

        private void Text(string raw, Fmt fmt)
        {
            // Only markup whitespace collapses; a non-breaking space stays.
            var text = Regex.Replace(HtmlEntity.DeEntitize(raw), @"[ \t\r\n\f]+", " ");
            // At the start of a paragraph the leading space is dropped, so indentation between
            // tags is not shown and a whitespace-only node there adds nothing.
            if (_para == null || !_para.Elements<W.Run>().Any()) text = text.TrimStart(' ');
            if (text.Length == 0) return;
            var run = new W.Run();
            if (fmt != default)
            {
                var rpr = new W.RunProperties();
                if (fmt.Bold) rpr.Bold = new W.Bold();
                if (fmt.Italic) rpr.Italic = new W.Italic();
                if (fmt.Underline) rpr.Underline = new W.Underline { Val = W.UnderlineValues.Single };
                run.AppendChild(rpr);
            }
            // Preserve keeps spaces at run edges, such as the one in "a <b>b</b>" that separates
            // the words across two runs.
            run.AppendChild(new W.Text(text) { Space = SpaceProcessingModeValues.Preserve });
            Para.AppendChild(run);
        }

        /// <summary>Rows are the table's own tr elements (nested tables keep theirs).</summary>
        private void Table(HtmlNode table, Fmt fmt)
        {
            // The first table ancestor is the nearest one, so a tr inside a nested table is left
            // to the inner table's own cell walk.
            var rows = table.Descendants("tr").Where(tr => tr.Ancestors("table").First() == table).ToList();
            // The widest row sets the grid: rows with 2 and 3 cells give 3 columns of 9000/3 =
            // 3000 twips each; a table without rows still gets one column.
            int cols = System.Math.Max(1, rows.Select(r => r.Elements("td").Count() + r.Elements("th").Count()).DefaultIfEmpty(1).Max());
            // A factory because each call needs new border elements; an element can have only one
            // parent.
            var border = () => new W.BorderType[]
            {
                new W.TopBorder(), new W.LeftBorder(), new W.BottomBorder(), new W.RightBorder(),
                new W.InsideHorizontalBorder(), new W.InsideVerticalBorder()
            }.Select(b => { b.Val = W.BorderValues.Single; b.Size = 4; return (OpenXmlElement)b; });
            // Pct width is in fiftieths of a percent, so 5000 spans the full width.
            var t = _container.AppendChild(new W.Table(
                new W.TableProperties(
                    new W.TableWidth { Width = "5000", Type = W.TableWidthUnitValues.Pct },
                    new W.TableBorders(border())),
                new W.TableGrid(Enumerable.Range(0, cols).Select(_ => new W.GridColumn { Width = (9000 / cols).ToString() }))));
            foreach (var tr in rows)
            {
                var row = t.AppendChild(new W.TableRow());
                foreach (var td in tr.ChildNodes.Where(c => c.Name is "td" or "th"))
                {
                    var cell = row.AppendChild(new W.TableCell());
                    // Each cell gets its own Writer so its paragraphs go into the cell; Style
                    // applies the cell's tag, so th content is bold.
                    new Writer(cell).Walk(td, Style(td, fmt));
                    // A w:tc must hold at least one block, so a cell that produced no paragraph
                    // gets an empty one.
                    if (!cell.Elements<W.Paragraph>().Any()) cell.AppendChild(new W.Paragraph());
                }
            }
            // A table ending its container needs a paragraph after it to be valid.
            if (_container is W.TableCell) _container.AppendChild(new W.Paragraph());
        }
    }
}
