/*
 * Concrete wrappers for the document body and paragraphs, plus a paragraph collection that is
 * evaluated on demand. A Body can be limited to a slice of its native children; that slice then
 * defines its ScopeElements and text, and through them the children and paragraphs CompositeNode
 * exposes. Paragraph returns a new format, list or run view over the same element on each access.
 * ParagraphCollection keeps a query delegate and reruns it on every call, so counts and indexes
 * follow the current tree.
 */
using System.Collections;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using Run = ZalbeTra.Words.Run;

namespace ZalbeTra.Words;

public sealed class Body : CompositeNode
{
    /// <summary>Children of this body that belong to it (null = use the native Body's children).</summary>
    private readonly List<OpenXmlElement> _slice;

    internal Body(DocumentFormat.OpenXml.Wordprocessing.Body b, Document doc) : base(b, doc) { }
    internal Body(DocumentFormat.OpenXml.Wordprocessing.Body b, Document doc, List<OpenXmlElement> slice)
        : base(b, doc) { _slice = slice; }

    public override NodeType NodeType => ZalbeTra.Words.NodeType.Body;
    internal override IEnumerable<OpenXmlElement> ScopeElements => _slice ?? base.ScopeElements;
    /// <summary>
    /// With a slice, each slice element and then its descendants are fed to TextOf in document
    /// order.
    /// </summary>
    public override string GetText() => _slice != null
        ? Node.TextOf(_slice.SelectMany(e => new[] { e }.Concat(e.Descendants()))) : base.GetText();
}

public sealed class Paragraph : CompositeNode
{
    /// <summary>
    /// The new paragraph has no parent until it is appended or inserted somewhere.
    /// </summary>
    public Paragraph(Document doc) : base(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(), doc) { }
    internal Paragraph(DocumentFormat.OpenXml.Wordprocessing.Paragraph p, Document doc) : base(p, doc) { }
    public override NodeType NodeType => ZalbeTra.Words.NodeType.Paragraph;
    public RunCollection Runs => new((DocumentFormat.OpenXml.Wordprocessing.Paragraph)Xml, Document);
    public ParagraphFormat ParagraphFormat => new((DocumentFormat.OpenXml.Wordprocessing.Paragraph)Xml);
    public ListFormat ListFormat => new((DocumentFormat.OpenXml.Wordprocessing.Paragraph)Xml, Document);
    public bool IsListItem => ListFormat.IsListItem;
}

public sealed class ParagraphCollection : IEnumerable<Paragraph>
{
    private readonly Func<IEnumerable<DocumentFormat.OpenXml.Wordprocessing.Paragraph>> _src;
    private readonly Document _doc;

    /// <summary>
    /// Includes every nested paragraph, such as those inside table cells.
    /// </summary>
    internal ParagraphCollection(OpenXmlElement scope, Document doc)
    { _src = scope.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>; _doc = doc; }

    /// <summary>
    /// Goes through ScopeParagraphs, so a sliced Body counts only the paragraphs in its slice.
    /// </summary>
    internal ParagraphCollection(CompositeNode owner, Document doc)
    { _src = owner.ScopeParagraphs; _doc = doc; }

    public int Count => _src().Count();
    /// <summary>
    /// Walks the query up to position i on every call; an index out of range makes ElementAt throw.
    /// </summary>
    public Paragraph this[int i] => new(_src().ElementAt(i), _doc);
    public IEnumerator<Paragraph> GetEnumerator()
    {
        foreach (var p in _src().ToList()) yield return new Paragraph(p, _doc);
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
