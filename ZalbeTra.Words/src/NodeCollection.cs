/*
 * Presents a list of elements, fixed when the collection is built, as Node wrappers, and keeps
 * that list and the XML tree in step on Add, Insert and Clear. Each read wraps the element anew
 * through Factory.Wrap. With an owner element, new nodes go into that element; without one, as for
 * deep query results, Add only records them in the list.
 */
using System.Collections;
using DocumentFormat.OpenXml;

namespace ZalbeTra.Words;

/// <summary>Collection of node wrappers backed by a list of elements.</summary>
public sealed class NodeCollection : IEnumerable<Node>
{
    /// <summary>
    /// The list is not re-read from the tree, so changes made to the tree elsewhere do not show
    /// here.
    /// </summary>
    private readonly List<OpenXmlElement> _elements;
    private readonly Document _doc;
    /// <summary>
    /// Null for deep query results, whose elements have different parents.
    /// </summary>
    private readonly OpenXmlElement _owner;

    internal NodeCollection(List<OpenXmlElement> elements, Document doc, OpenXmlElement owner = null)
    {
        _elements = elements;
        _doc = doc;
        _owner = owner;
    }

    public int Count => _elements.Count;
    public Node this[int i] => Factory.Wrap(_elements[i], _doc);
    /// <summary>
    /// Detaches each element from its own parent in the tree, then empties the list.
    /// </summary>
    public void Clear()
    {
        foreach (var e in _elements.ToList()) e.Remove();
        _elements.Clear();
    }

    /// <summary>
    /// An element that still has a parent cannot be appended elsewhere, so it is detached first.
    /// </summary>
    public void Add(Node n)
    {
        var e = n.Xml;
        if (e.Parent != null) e.Remove();
        _owner?.AppendChild(e);
        n.Document = _doc;
        _elements.Add(e);
    }

    /// <summary>
    /// An index inside the list places the element before the one at that index in the tree.
    /// Otherwise it is appended to the owner, or after the last element. For example, index 5 with
    /// 3 elements appends it in the tree and stores it at list position 3.
    /// </summary>
    public void Insert(int index, Node n)
    {
        var e = n.Xml;
        if (e.Parent != null) e.Remove();
        if (index >= 0 && index < _elements.Count)
            _elements[index].InsertBeforeSelf(e);
        else if (_owner != null)
            _owner.AppendChild(e);
        else if (_elements.Count > 0)
            _elements[^1].InsertAfterSelf(e);
        n.Document = _doc;
        _elements.Insert(System.Math.Clamp(index, 0, _elements.Count), e);
    }

    public Node[] ToArray() => _elements.Select(e => Factory.Wrap(e, _doc)).ToArray();

    public IEnumerator<Node> GetEnumerator()
    {
        // Iterates over a copy, so the caller may add or insert during enumeration.
        foreach (var e in _elements.ToList()) yield return Factory.Wrap(e, _doc);
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
