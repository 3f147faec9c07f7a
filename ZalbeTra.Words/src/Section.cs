using System.Collections;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace ZalbeTra.Words;

/// <summary>
/// A slice of the body that ends at a w:sectPr: in the last paragraph's properties for every
/// section but the last, whose w:sectPr is the body's last child.
/// </summary>
public sealed class Section
{
    private readonly Document _doc;
    private readonly List<OpenXmlElement> _slice;
    internal readonly W.SectionProperties Props;
    internal readonly int Index;

    internal Section(Document doc, int index, List<OpenXmlElement> slice, W.SectionProperties props)
    {
        _doc = doc;
        Index = index;
        _slice = slice;
        Props = props;
    }

    public Body Body => new(_doc.BodyXml, _doc, _slice);
    public PageSetup PageSetup => new(Props);
    public HeaderFooterCollection HeadersFooters => new(_doc, this);

    /// <summary>
    /// Sections in body order; a body without a final w:sectPr gets one, so there is always at
    /// least one section.
    /// </summary>
    internal static List<Section> All(Document doc)
    {
        var body = doc.BodyXml;
        var result = new List<Section>();
        var slice = new List<OpenXmlElement>();
        foreach (var e in body.ChildElements)
        {
            if (e is W.SectionProperties) continue;
            slice.Add(e);
            if (e is W.Paragraph p && p.ParagraphProperties?.GetFirstChild<W.SectionProperties>() is { } sp)
            {
                result.Add(new Section(doc, result.Count, slice, sp));
                slice = new List<OpenXmlElement>();
            }
        }
        var last = body.Elements<W.SectionProperties>().LastOrDefault() ?? body.AppendChild(new W.SectionProperties());
        result.Add(new Section(doc, result.Count, slice, last));
        return result;
    }
}

public sealed class SectionCollection : IEnumerable<Section>
{
    private readonly List<Section> _list;
    internal SectionCollection(Document doc) => _list = Section.All(doc);

    public int Count => _list.Count;
    public Section this[int index] => _list[index];
    public IEnumerator<Section> GetEnumerator() => _list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Page size and margins of a section, in points (stored as twips).</summary>
public sealed class PageSetup
{
    private readonly W.SectionProperties _sp;
    internal PageSetup(W.SectionProperties sp) => _sp = sp;

    private T Get<T>() where T : OpenXmlElement, new()
    {
        if (_sp.GetFirstChild<T>() is { } e) return e;
        var n = new T();
        _sp.AddChild(n);
        return n;
    }

    private W.PageSize Size => Get<W.PageSize>();
    private W.PageMargin Margin => Get<W.PageMargin>();
    private static uint Twips(double points) => (uint)System.Math.Round(points * 20);

    /// <summary>An unset width reads as A4 (595.3 pt), as Word shows it.</summary>
    public double PageWidth
    {
        get => (_sp.GetFirstChild<W.PageSize>()?.Width?.Value ?? 11906) / 20d;
        set => Size.Width = Twips(value);
    }

    public double TopMargin
    {
        get => (_sp.GetFirstChild<W.PageMargin>()?.Top?.Value ?? 1440) / 20d;
        set => Margin.Top = (int)Twips(value);
    }

    public double BottomMargin
    {
        get => (_sp.GetFirstChild<W.PageMargin>()?.Bottom?.Value ?? 1440) / 20d;
        set => Margin.Bottom = (int)Twips(value);
    }

    public double LeftMargin
    {
        get => (_sp.GetFirstChild<W.PageMargin>()?.Left?.Value ?? 1440) / 20d;
        set => Margin.Left = Twips(value);
    }

    public double RightMargin
    {
        get => (_sp.GetFirstChild<W.PageMargin>()?.Right?.Value ?? 1440) / 20d;
        set => Margin.Right = Twips(value);
    }

    /// <summary>Setting it also swaps width and height so the long side lies as asked.</summary>
    public Orientation Orientation
    {
        get => _sp.GetFirstChild<W.PageSize>()?.Orient?.Value == W.PageOrientationValues.Landscape
            ? Orientation.Landscape : Orientation.Portrait;
        set
        {
            var s = Size;
            uint w = s.Width?.Value ?? 11906, h = s.Height?.Value ?? 16838;
            bool landscape = value == Orientation.Landscape;
            if (landscape ? w < h : w > h) (w, h) = (h, w);
            s.Width = w;
            s.Height = h;
            s.Orient = landscape ? W.PageOrientationValues.Landscape : W.PageOrientationValues.Portrait;
        }
    }

    /// <summary>True when the section's page numbers start again at 1.</summary>
    public bool RestartPageNumbering
    {
        get => _sp.GetFirstChild<W.PageNumberType>()?.Start != null;
        set
        {
            if (value) Get<W.PageNumberType>().Start = 1;
            else if (_sp.GetFirstChild<W.PageNumberType>() is { } n) n.Start = null;
        }
    }
}

/// <summary>
/// The headers and footers a section names. A section that names none of a kind shows the
/// previous section's one (it is linked to previous).
/// </summary>
public sealed class HeaderFooterCollection
{
    private readonly Document _doc;
    private readonly Section _section;

    internal HeaderFooterCollection(Document doc, Section section)
    {
        _doc = doc;
        _section = section;
    }

    private static bool IsHeader(HeaderFooterType t) => t <= HeaderFooterType.HeaderEven;

    private static W.HeaderFooterValues Kind(HeaderFooterType t) => t switch
    {
        HeaderFooterType.HeaderFirst or HeaderFooterType.FooterFirst => W.HeaderFooterValues.First,
        HeaderFooterType.HeaderEven or HeaderFooterType.FooterEven => W.HeaderFooterValues.Even,
        _ => W.HeaderFooterValues.Default,
    };

    private static W.HeaderFooterReferenceType Reference(W.SectionProperties sp, HeaderFooterType t)
    {
        var kind = Kind(t);
        IEnumerable<W.HeaderFooterReferenceType> refs = IsHeader(t)
            ? sp.Elements<W.HeaderReference>() : sp.Elements<W.FooterReference>();
        return refs.FirstOrDefault(r => (r.Type?.Value ?? W.HeaderFooterValues.Default) == kind);
    }

    private OpenXmlPartRootElement Root(W.SectionProperties sp, HeaderFooterType t) =>
        Reference(sp, t)?.Id?.Value is { } id && _doc.Package.MainDocumentPart.TryGetPartById(id, out var part)
            ? part.RootElement as OpenXmlPartRootElement : null;

    /// <summary>This section's own header or footer of the type; null when it names none.</summary>
    public HeaderFooter this[HeaderFooterType type] =>
        Root(_section.Props, type) is { } root ? new HeaderFooter(root, _doc) : null;

    /// <summary>
    /// Unlinking gives the section its own copy of the header or footer it showed from a
    /// previous section (nothing when none of them has one); linking drops the section's own.
    /// </summary>
    public void LinkToPrevious(HeaderFooterType type, bool isLinkToPrevious)
    {
        var sp = _section.Props;
        var own = Reference(sp, type);
        var main = _doc.Package.MainDocumentPart;
        if (isLinkToPrevious)
        {
            own?.Remove();
            return;
        }
        if (own != null) return;
        var sections = _doc.Sections;
        OpenXmlPartRootElement source = null;
        for (int i = _section.Index - 1; i >= 0 && source == null; i--)
            source = Root(sections[i].Props, type);
        if (source == null) return;
        OpenXmlPart part = IsHeader(type) ? main.AddNewPart<HeaderPart>() : main.AddNewPart<FooterPart>();
        var copy = (OpenXmlPartRootElement)source.CloneNode(true);
        Relationships.Copy(copy, source.OpenXmlPart, part, new Dictionary<string, string>());
        if (part is HeaderPart hp) hp.Header = (W.Header)copy; else ((FooterPart)part).Footer = (W.Footer)copy;
        var id = main.GetIdOfPart(part);
        W.HeaderFooterReferenceType reference = IsHeader(type)
            ? new W.HeaderReference { Id = id, Type = Kind(type) }
            : new W.FooterReference { Id = id, Type = Kind(type) };
        // References come first in w:sectPr, headers before footers.
        var after = sp.Elements<W.HeaderFooterReferenceType>().LastOrDefault(r => IsHeader(type) ? r is W.HeaderReference : true);
        if (after != null) sp.InsertAfter(reference, after); else sp.PrependChild(reference);
    }
}

/// <summary>A header or footer: the root element of its part.</summary>
public sealed class HeaderFooter : CompositeNode
{
    internal HeaderFooter(OpenXmlElement xml, Document doc) : base(xml, doc) { }
    public override NodeType NodeType => NodeType.Unknown;
}
