using System.Collections;
using DocumentFormat.OpenXml;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace ZalbeTra.Words
{
    /// <summary>A w:r element: a piece of text with one character formatting.</summary>
    public sealed class Run : Node
    {
        public Run(Document doc) : base(new W.Run(), doc) { }
        public Run(Document doc, string text) : this(doc) => Text = text;
        internal Run(W.Run r, Document doc) : base(r, doc) { }

        public override NodeType NodeType => ZalbeTra.Words.NodeType.Run;
        public Font Font => new((W.Run)Xml);

        /// <summary>Pictures and embedded objects count as shapes, as in Factory.Wrap.</summary>
        public bool HasShape => Xml.Descendants().Any(e => e is W.Drawing or W.Picture or W.EmbeddedObject);

        /// <summary>
        /// Reads the run's own text children (not text in a text box it holds). Setting replaces only the text-like children (text, tab, break), so a picture in the run
        /// stays; a tab becomes w:tab and a line feed or vertical tab a w:br.
        /// </summary>
        public string Text
        {
            get => TextOf(Xml.ChildElements);
            set
            {
                foreach (var e in Xml.ChildElements.Where(IsTextLike).ToList()) e.Remove();
                foreach (var e in TextElements(value ?? "")) Xml.AppendChild(e);
            }
        }

        internal static bool IsTextLike(OpenXmlElement e) => e is W.Text or W.TabChar or W.Break or W.CarriageReturn;

        /// <summary>
        /// Characters XML cannot hold (other control characters, such as cell and paragraph
        /// marks) are left out.
        /// </summary>
        internal static IEnumerable<OpenXmlElement> TextElements(string text)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var c in text)
            {
                if (c is '\t' or '\n' or '\v' or '\f')
                {
                    if (sb.Length > 0) { yield return NewText(sb.ToString()); sb.Clear(); }
                    yield return c switch
                    {
                        '\t' => new W.TabChar(),
                        '\f' => new W.Break { Type = W.BreakValues.Page },
                        _ => new W.Break(),
                    };
                }
                else if (!char.IsControl(c)) sb.Append(c);
            }
            if (sb.Length > 0) yield return NewText(sb.ToString());
        }

        internal static W.Text NewText(string s) => new(s) { Space = SpaceProcessingModeValues.Preserve };
    }

    /// <summary>The runs that are direct children of a paragraph, re-read on every access.</summary>
    public sealed class RunCollection : IEnumerable<Run>
    {
        private readonly W.Paragraph _p;
        private readonly Document _doc;

        internal RunCollection(W.Paragraph p, Document doc) { _p = p; _doc = doc; }

        public int Count => _p.Elements<W.Run>().Count();
        public Run this[int index] => new(_p.Elements<W.Run>().ElementAt(index), _doc);

        public void Add(Run run)
        {
            run.Remove();
            _p.AppendChild(run.Xml);
            run.Document = _doc;
        }

        /// <summary>An index equal to Count appends.</summary>
        public void Insert(int index, Run run)
        {
            run.Remove();
            if (index < Count) _p.Elements<W.Run>().ElementAt(index).InsertBeforeSelf(run.Xml);
            else _p.AppendChild(run.Xml);
            run.Document = _doc;
        }

        public IEnumerator<Run> GetEnumerator()
        {
            foreach (var r in _p.Elements<W.Run>().ToList()) yield return new Run(r, _doc);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
