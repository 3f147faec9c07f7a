using System.Collections;
using DocumentFormat.OpenXml;

namespace ZalbeTra.Words;

/// <summary>Collection of node wrappers backed by a list of elements.</summary>
public sealed class NodeCollection : IEnumerable<Node>
{
    private readonly List<OpenXmlElement> _xml;
    private readonly Document _doc;
    private readonly OpenXmlElement _owner;

    internal NodeCollection(List<OpenXmlElement> xml, Document doc, OpenXmlElement owner = null)
    {
        _xml = xml;
        _doc = doc;
        _owner = owner;
    }

    public int Count => _xml.Count;
    public Node this[int i] => Factory.Wrap(_xml[i], _doc);
    /// <summary>
    /// Removes each element from the tree as well as from the list.
    /// </summary>
    public void Clear()
    {
        foreach (var e in _xml.ToList()) e.Remove();
        _xml.Clear();
    }

    /// <summary>
    /// Without an owner the node is only detached and recorded, not placed in the tree.
    /// </summary>
    public void Add(Node n)
    {
        var e = n.Xml;
        if (e.Parent != null) e.Remove();
        _owner?.AppendChild(e);
        n.Document = _doc;
        _xml.Add(e);
    }

    /// <summary>
    /// An index past the end appends: after the owner's last child, or else after the last listed
    /// element; with neither, the element stays detached.
    /// </summary>
    public void Insert(int index, Node n)
    {
        var e = n.Xml;
        if (e.Parent != null) e.Remove();
        if (index >= 0 && index < _xml.Count)
            _xml[index].InsertBeforeSelf(e);
        else if (_owner != null)
            _owner.AppendChild(e);
        else if (_xml.Count > 0)
            _xml[^1].InsertAfterSelf(e);
        n.Document = _doc;
        // Clamping keeps the list order aligned with where the element went, e.g. index 9 on 3
        // items inserts at 3.
        _xml.Insert(System.Math.Clamp(index, 0, _xml.Count), e);
    }

    public Node[] ToArray() => _xml.Select(e => Factory.Wrap(e, _doc)).ToArray();

    public IEnumerator<Node> GetEnumerator()
    {
        foreach (var e in _xml.ToList()) yield return Factory.Wrap(e, _doc);
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
