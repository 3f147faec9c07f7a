using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace ZalbeTra.Words;

public sealed class StyleCollection
{
    private readonly Document _doc;
    internal StyleCollection(Document doc) => _doc = doc;

    /// <summary>
    /// The document defaults' character formatting (w:docDefaults), read from a copy: writes to
    /// it do not reach the document.
    /// </summary>
    public Font DefaultFont
    {
        get
        {
            var rpr = _doc.Package.MainDocumentPart?.StyleDefinitionsPart?.Styles?.DocDefaults
                ?.RunPropertiesDefault?.RunPropertiesBaseStyle;
            return new Font(new W.Run(new W.RunProperties(
                rpr?.ChildElements.Select(e => e.CloneNode(true)) ?? [])));
        }
    }

    /// <summary>The paragraph style with the id, else the default one (made when missing).</summary>
    internal static W.Style ParagraphStyle(MainDocumentPart main, string styleId)
    {
        var part = main.StyleDefinitionsPart ?? main.AddNewPart<StyleDefinitionsPart>();
        var styles = part.Styles ??= new W.Styles();
        var all = styles.Elements<W.Style>().ToList();
        return all.FirstOrDefault(s => styleId != null && s.StyleId?.Value == styleId)
            ?? all.FirstOrDefault(s => s.Type?.Value == W.StyleValues.Paragraph && s.Default?.Value == true)
            ?? styles.AppendChild(new W.Style(new W.StyleName { Val = "Normal" }, new W.PrimaryStyle())
                { Type = W.StyleValues.Paragraph, StyleId = "Normal", Default = true });
    }
}

/// <summary>The style a paragraph uses (its w:pStyle, else the default paragraph style).</summary>
public sealed class Style
{
    private readonly W.Paragraph _p;
    internal Style(W.Paragraph p) => _p = p;

    /// <summary>
    /// The style's own character formatting: a change shows in every paragraph using the style.
    /// A paragraph outside a document has no style to change, so its font is a detached one.
    /// </summary>
    public StyleFont Font
    {
        get
        {
            var main = _p.Ancestors<W.Document>().FirstOrDefault()?.MainDocumentPart;
            return new StyleFont(main == null ? new W.Style()
                : StyleCollection.ParagraphStyle(main, _p.ParagraphProperties?.ParagraphStyleId?.Val?.Value));
        }
    }
}

/// <summary>Bold and size (points) of a style, kept in its w:rPr.</summary>
public sealed class StyleFont
{
    private readonly W.Style _style;
    internal StyleFont(W.Style style) => _style = style;

    private W.StyleRunProperties Rpr => _style.StyleRunProperties ??= new W.StyleRunProperties();

    public bool Bold
    {
        get => _style.StyleRunProperties?.Bold is { } b && (b.Val == null || b.Val.Value);
        set => Rpr.Bold = value ? new W.Bold() : new W.Bold { Val = false };
    }

    /// <summary>Stored in half-points; 0 when the style sets no size.</summary>
    public double Size
    {
        get => int.TryParse(_style.StyleRunProperties?.FontSize?.Val?.Value, out var hp) ? hp / 2.0 : 0;
        set => Rpr.FontSize = new W.FontSize { Val = ((int)(value * 2)).ToString() };
    }
}
