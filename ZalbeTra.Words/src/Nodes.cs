/*
 * Node wraps one OpenXmlElement and provides identity, navigation, text extraction and removal;
 * CompositeNode adds child listing and tree editing. Wrappers are made on demand by Factory.Wrap,
 * so the XML tree holds all state and every wrapper of an element sees the same changes. Children
 * come from ScopeElements with property elements filtered out. Edits detach the moved element
 * first, then set the target's Document on the wrapper.
 */
using System.Collections;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using ZalbeTra.Words.Tables;
using Table = ZalbeTra.Words.Tables.Table;

namespace ZalbeTra.Words;

public abstract class Node
{
    internal OpenXmlElement Xml;
    public abstract NodeType NodeType { get; }
    public OpenXmlElement OpenXmlElement => Xml;
    public Document Document { get; internal set; }

    internal Node(OpenXmlElement xml, Document doc)
    {
        Xml = xml;
        Document = doc;
    }

    /// <summary>
    /// Identity is the wrapped element, so two separate Wrap calls on one element compare equal.
    /// The hash uses the element's reference hash to match.
    /// </summary>
    public override bool Equals(object obj) => obj is Node other && ReferenceEquals(other.Xml, Xml);
    public override int GetHashCode() => Xml is null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Xml);
    public static bool operator ==(Node a, Node b) => a is null ? b is null : b is not null && ReferenceEquals(a.Xml, b.Xml);
    public static bool operator !=(Node a, Node b) => !(a == b);

    /// <summary>
    /// The cast requires the wrapper built for the parent to be a CompositeNode.
    /// </summary>
    public CompositeNode ParentNode => Xml?.Parent is { } p ? (CompositeNode)Factory.Wrap(p, Document) : null;
    public Node NextSibling => Xml?.NextSibling() is { } e ? Factory.Wrap(e, Document) : null;
    public Node PreviousSibling => Xml?.PreviousSibling() is { } e ? Factory.Wrap(e, Document) : null;
    public bool IsComposite => this is CompositeNode;

    /// <summary>
    /// Only descendants are scanned; a run holding Text "a", a TabChar and Text "b" gives "a\tb".
    /// </summary>
    public virtual string GetText() => Xml is null ? "" : TextOf(Xml.Descendants());

    /// <summary>
    /// Elements are read in the order given; anything other than text, tab, break or carriage
    /// return adds nothing.
    /// </summary>
    internal static string TextOf(IEnumerable<OpenXmlElement> elements)
    {
        var sb = new StringBuilder();
        foreach (var e in elements)
        {
            if (e is DocumentFormat.OpenXml.Wordprocessing.Text t) sb.Append(t.Text);
            else if (e is TabChar) sb.Append('\t');
            else if (e is Break or CarriageReturn) sb.Append('\n');
        }
        return sb.ToString();
    }

    public void Remove()
    {
        // Does nothing for an element that has no parent.
        if (Xml?.Parent != null) Xml.Remove();
    }

    /// <summary>
    /// The search starts at the parent, so the node itself never matches; the nearest matching
    /// ancestor wins.
    /// </summary>
    public Node GetAncestor(NodeType type)
    {
        for (var p = Xml?.Parent; p != null; p = p.Parent)
            if (Factory.TypeOf(p) == type) return Factory.Wrap(p, Document);
        return null;
    }

    public Range Range => new(Xml, Document);
    public Paragraph ParentParagraph =>
        this as Paragraph ?? (Xml?.Ancestors<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().FirstOrDefault() is { } p
            ? new(p, Document) : null);

    /// <summary>
    /// The format argument is ignored; the result is the plain text.
    /// </summary>
    public string ToString(SaveFormat format) => GetText();
    /// <summary>For a Row node, returns a cell wrapper; otherwise null.</summary>
    public CellCollection Cells => Xml is DocumentFormat.OpenXml.Wordprocessing.TableRow tr ? new CellCollection(tr, Document) : null;
    /// <summary>
    /// The copy has no parent until it is inserted.
    /// </summary>
    public Node Clone(bool isCloneChildren) => Factory.Wrap(Xml.CloneNode(isCloneChildren), Document);
    /// <summary>
    /// Null when there is no row ancestor or its wrapper is not a Row.
    /// </summary>
    public Row ParentRow => GetAncestor(NodeType.Row) as Row;
}

public sealed class GenericNode : CompositeNode
{
    internal GenericNode(OpenXmlElement xml, Document doc) : base(xml, doc) { }
    public override NodeType NodeType => Factory.TypeOf(Xml);
}

public abstract class CompositeNode : Node, IEnumerable<Node>
{
    internal CompositeNode(OpenXmlElement xml, Document doc) : base(xml, doc) { }

    /// <summary>Elements owned by this node (not nested in sub-nodes). Default: child elements.</summary>
    internal virtual IEnumerable<OpenXmlElement> ScopeElements => Xml.ChildElements;

    public IEnumerator<Node> GetEnumerator()
    {
        // Iterates over a copy, so children may be moved or removed during enumeration.
        foreach (var e in ScopeElements.Where(e => !Factory.IsProps(e)).ToList())
            yield return Factory.Wrap(e, Document);
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// The owner is this element, so Add on the result appends here.
    /// </summary>
    public NodeCollection ChildNodes => new(ScopeElements.Where(e => !Factory.IsProps(e)).ToList(), Document, Xml);
    public Node FirstChild => ScopeElements.FirstOrDefault(e => !Factory.IsProps(e)) is { } e ? Factory.Wrap(e, Document) : null;
    public Node LastChild => ScopeElements.LastOrDefault(e => !Factory.IsProps(e)) is { } e ? Factory.Wrap(e, Document) : null;
    /// <summary>
    /// Counts raw children, property elements included, so a paragraph holding only
    /// ParagraphProperties reports true while Count is 0.
    /// </summary>
    public bool HasChildNodes => Xml.HasChildren;
    public int Count => ScopeElements.Count(e => !Factory.IsProps(e));

    public Node AppendChild(Node child)
    {
        // The element is detached first because an element with a parent cannot be appended.
        Xml.AppendChild(Detach(child.Xml));
        child.Document = Document;
        return child;
    }

    public Node PrependChild(Node child)
    {
        Xml.PrependChild(Detach(child.Xml));
        child.Document = Document;
        return child;
    }

    public Node InsertAfter(Node newChild, Node refChild)
    {
        // refChild must be a direct child of this element.
        Xml.InsertAfter(Detach(newChild.Xml), refChild?.Xml);
        newChild.Document = Document;
        return newChild;
    }

    public Node InsertBefore(Node newChild, Node refChild)
    {
        Xml.InsertBefore(Detach(newChild.Xml), refChild?.Xml);
        newChild.Document = Document;
        return newChild;
    }

    /// <summary>
    /// Unlike the child listings, this also removes property elements.
    /// </summary>
    public void RemoveAllChildren() { foreach (var e in ScopeElements.ToList()) e.Remove(); }
    private static OpenXmlElement Detach(OpenXmlElement e)
    {
        if (e.Parent != null) e.Remove();
        return e;
    }

    public void RemoveChild(Node child)
    {
        if (child?.Xml == null) return;
        // Only a direct child is removed; any other node is left untouched.
        if (child.Xml.Parent == Xml) child.Xml.Remove();
    }

    /// <summary>First paragraph within this node's scope.</summary>
    public Paragraph FirstParagraph => ScopeParagraphs().FirstOrDefault() is { } p ? new Paragraph(p, Document) : null;

    public ParagraphCollection Paragraphs => new(this, Document);

    /// <summary>
    /// A paragraph in scope yields only itself; other elements yield all their nested paragraphs. A
    /// body holding one paragraph and a two-cell table with one paragraph per cell gives 3.
    /// </summary>
    internal IEnumerable<DocumentFormat.OpenXml.Wordprocessing.Paragraph> ScopeParagraphs() =>
        ScopeElements.SelectMany(e => e is DocumentFormat.OpenXml.Wordprocessing.Paragraph p
            ? new[] { p } : e.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>());

    public NodeCollection GetChildNodes(NodeType type, bool isDeep)
    {
        // The deep pool lists each scope element followed by its descendants.
        var pool = isDeep
            ? ScopeElements.SelectMany(e => new[] { e }.Concat(e.Descendants()))
            : ScopeElements;
        pool = type != NodeType.Any
            ? pool.Where(e => Factory.TypeOf(e) == type)
            : pool.Where(e => !Factory.IsProps(e));
        // Deep results get no owner, because their elements belong to many parents.
        return new NodeCollection(pool.ToList(), Document, isDeep ? null : Xml);
    }

    public Node GetChild(NodeType type, int index, bool isDeep)
    {
        var coll = GetChildNodes(type, isDeep);
        // Negative indexes count from the end: -1 with 4 matches becomes 3, while -5 becomes -1
        // and yields null.
        if (index < 0) index = coll.Count + index;
        if (index < 0 || index >= coll.Count) return null;
        return coll[index];
    }
}
