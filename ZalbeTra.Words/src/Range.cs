using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using ZalbeTra.Words.Replacing;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace ZalbeTra.Words
{
    /// <summary>The text of one node, for reading and for find/replace.</summary>
    public sealed class Range
    {
        private readonly OpenXmlElement _xml;
        private readonly Document _doc;

        internal Range(OpenXmlElement xml, Document doc) { _xml = xml; _doc = doc; }

        /// <summary>The node's text with \r after each paragraph and \a at the end of each cell.</summary>
        public string Text
        {
            get
            {
                var sb = new StringBuilder();
                AppendText(_xml, sb);
                return sb.ToString();
            }
        }

        private static void AppendText(OpenXmlElement e, StringBuilder sb)
        {
            if (e is W.Paragraph p) { sb.Append(Node.TextOf(p.Descendants())).Append('\r'); return; }
            if (Run.IsTextLike(e)) { sb.Append(Node.TextOf(new[] { e })); return; }
            foreach (var c in e.ChildElements) AppendText(c, sb);
            if (e is W.TableCell) sb.Append('\a');
        }

        /// <summary>
        /// In pattern and replacement "&amp;p" stands for a paragraph break, "&amp;l" for a line
        /// break, "&amp;m" for a page break and "&amp;&amp;" for "&amp;". Without options the search
        /// ignores case. A pattern holding a paragraph break may match across consecutive
        /// paragraphs; otherwise each paragraph is searched on its own.
        /// </summary>
        public int Replace(string pattern, string replacement, FindReplaceOptions? options = null)
        {
            options ??= new FindReplaceOptions();
            var find = Unmeta(pattern);
            var rx = Regex.Escape(find);
            if (options.FindWholeWordsOnly) rx = @"(?<![\p{L}\p{N}])" + rx + @"(?![\p{L}\p{N}])";
            var opts = options.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
            return Replace(new Regex(rx, opts), Unmeta(replacement), find.Contains('\r'));
        }

        /// <summary>
        /// Each paragraph is matched on its own (so ^ is the paragraph start); the regex's own
        /// options decide case. The replacement is inserted as written, with the same
        /// "&amp;p"/"&amp;l"/"&amp;m" meta-characters as the string form.
        /// </summary>
        public int Replace(Regex pattern, string replacement, FindReplaceOptions? options = null)
            => Replace(pattern, Unmeta(replacement), false);

        private static string Unmeta(string s) => Regex.Replace(s ?? "", "&[plm&]", m => m.Value[1] switch
        {
            'p' => "\r",
            'l' => "\v",
            'm' => "\f",
            _ => "&",
        });

        private int Replace(Regex rx, string repl, bool acrossParagraphs)
        {
            var paras = _xml is W.Paragraph p0 ? new List<W.Paragraph> { p0 } : _xml.Descendants<W.Paragraph>().ToList();
            var blocks = new List<List<W.Paragraph>>();
            foreach (var p in paras)
            {
                if (acrossParagraphs && blocks.Count > 0 && blocks[^1][^1].NextSibling() == p) blocks[^1].Add(p);
                else blocks.Add(new List<W.Paragraph> { p });
            }
            int count = 0;
            foreach (var block in blocks)
            {
                var segs = new List<Seg>();
                var text = BlockText(block, segs);
                var matches = rx.Matches(text).Where(m => m.Length > 0).ToList();
                count += matches.Count;
                // Last to first, so the positions of earlier matches stay valid.
                for (int i = matches.Count - 1; i >= 0; i--) Apply(segs, matches[i].Index, matches[i].Value, repl);
            }
            return count;
        }

        /// <summary>A piece of the searched text: a w:t, a tab or break, or the mark (El = paragraph).</summary>
        private sealed record Seg(OpenXmlElement El, int Pos, int Len);

        private static string BlockText(List<W.Paragraph> block, List<Seg> segs)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < block.Count; i++)
            {
                if (i > 0) { segs.Add(new Seg(block[i - 1], sb.Length, 1)); sb.Append('\r'); }
                // Runs of a paragraph nested in a text box belong to that paragraph, not this one.
                foreach (var e in block[i].Descendants().Where(e => Run.IsTextLike(e) && e.Parent is W.Run
                             && e.Ancestors<W.Paragraph>().First() == block[i]).ToList())
                {
                    var s = e is W.Text t ? t.Text : CharOf(e).ToString();
                    if (s.Length == 0) continue;
                    segs.Add(new Seg(e, sb.Length, s.Length));
                    sb.Append(s);
                }
            }
            return sb.ToString();
        }

        private static char CharOf(OpenXmlElement e) => e switch
        {
            W.TabChar => '\t',
            W.Break { Type.Value: var v } when v == W.BreakValues.Page => '\f',
            _ => '\v',
        };

        /// <summary>
        /// The replacement goes where the match starts, in that run's formatting; the rest of the
        /// match is cut from the following pieces, joining paragraphs whose mark it covers. A
        /// paragraph break that pattern and replacement both start with is kept as it is, so the
        /// paragraphs keep their own properties.
        /// </summary>
        private static void Apply(List<Seg> segs, int start, string matched, string repl)
        {
            int k = 0;
            while (k < matched.Length && k < repl.Length && matched[k] == repl[k]) k++;
            k = matched.LastIndexOf('\r', System.Math.Max(k - 1, 0), k) + 1;
            start += k;
            int end = start + matched.Length - k;
            repl = repl.Substring(k);
            var touched = segs.Where(s => s.Pos < end && s.Pos + s.Len > start).ToList();
            if (touched.Count == 0) return;
            var anchor = touched[0];
            var markers = new List<OpenXmlElement>();
            var runs = new HashSet<OpenXmlElement>(touched.Select(s => s.El.Parent).OfType<W.Run>());
            var texts = new List<W.Text>();

            if (anchor.El is W.Text t)
            {
                int from = start - anchor.Pos, to = System.Math.Min(end, anchor.Pos + anchor.Len) - anchor.Pos;
                string before = t.Text[..from], after = t.Text[to..];
                t.Space = SpaceProcessingModeValues.Preserve;
                if (repl.IndexOfAny(new[] { '\r', '\t', '\v', '\f' }) < 0) t.Text = before + repl + after;
                else
                {
                    t.Text = before;
                    OpenXmlElement last = t;
                    foreach (var e in Elements(repl, markers).Append(Run.NewText(after)))
                        last = last.InsertAfterSelf(e);
                    texts.Add((W.Text)last);
                }
                texts.Add(t);
            }
            else if (anchor.El is W.Paragraph mark)
            {
                // Starts at the paragraph mark: the replacement closes this paragraph, in the
                // formatting of its last run.
                var run = new W.Run();
                if (OwnRuns(mark).LastOrDefault()?.RunProperties is { } rp) run.AppendChild(rp.CloneNode(true));
                foreach (var e in Elements(repl, markers)) run.AppendChild(e);
                mark.AppendChild(run);
                runs.Add(run);
            }
            else foreach (var e in Elements(repl, markers)) anchor.El.InsertBeforeSelf(e);

            for (int i = touched.Count - 1; i >= 0; i--)
            {
                var s = touched[i];
                if (s.El is W.Text st)
                {
                    if (s == anchor) continue;
                    int from = System.Math.Max(start, s.Pos) - s.Pos, to = System.Math.Min(end, s.Pos + s.Len) - s.Pos;
                    st.Text = st.Text.Remove(from, to - from);
                    st.Space = SpaceProcessingModeValues.Preserve;
                    texts.Add(st);
                }
                else if (s.El is W.Paragraph p)
                {
                    if (p.NextSibling() is W.Paragraph next)
                    {
                        foreach (var c in next.ChildElements.Where(c => c is not W.ParagraphProperties).ToList())
                        {
                            c.Remove();
                            p.AppendChild(c);
                        }
                        next.Remove();
                    }
                }
                else s.El.Remove();
            }

            foreach (var m in markers) SplitAt(m, runs);
            foreach (var x in texts) if (x.Text.Length == 0) x.Remove();
            foreach (var r in runs) if (r.Parent != null && r.ChildElements.All(c => c is W.RunProperties)) r.Remove();

            static IEnumerable<W.Run> OwnRuns(W.Paragraph p) =>
                p.Descendants<W.Run>().Where(r => r.Ancestors<W.Paragraph>().First() == p);
        }

        /// <summary>Replacement text as run content; each paragraph break becomes a marker to split at.</summary>
        private static IEnumerable<OpenXmlElement> Elements(string repl, List<OpenXmlElement> markers)
        {
            var parts = repl.Split('\r');
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0)
                {
                    var m = new W.Text("\r");
                    markers.Add(m);
                    yield return m;
                }
                foreach (var e in Run.TextElements(parts[i])) yield return e;
            }
        }

        /// <summary>
        /// Ends the marker's paragraph at the marker: what follows it moves to a new paragraph
        /// with the same paragraph properties, each enclosing run or container copied around it.
        /// </summary>
        private static void SplitAt(OpenXmlElement marker, HashSet<OpenXmlElement> runs)
        {
            var p = marker.Ancestors<W.Paragraph>().First();
            OpenXmlElement? tail = null;
            OpenXmlElement child = marker;
            while (child.Parent != p)
            {
                var parent = child.Parent!;
                var copy = parent.CloneNode(false);
                if (parent is W.Run r)
                {
                    if (r.RunProperties != null) copy.AppendChild(r.RunProperties.CloneNode(true));
                    runs.Add(r);
                    runs.Add(copy);
                }
                if (tail != null) copy.AppendChild(tail);
                foreach (var e in child.ElementsAfter().ToList())
                {
                    e.Remove();
                    copy.AppendChild(e);
                }
                tail = copy;
                child = parent;
            }
            var p2 = new W.Paragraph();
            if (p.ParagraphProperties != null) p2.AppendChild(p.ParagraphProperties.CloneNode(true));
            if (tail != null) p2.AppendChild(tail);
            foreach (var e in child.ElementsAfter().ToList())
            {
                e.Remove();
                p2.AppendChild(e);
            }
            marker.Remove();
            p.InsertAfterSelf(p2);
        }
    }
}
