/*
 * Classifies Open XML elements into the library's node kinds and builds wrapper objects for them.
 * TypeOf gives the NodeType, IsProps picks out the property and grid elements that child listings
 * skip, and Wrap creates a new wrapper on every call. Two wrappers of one element are therefore
 * different objects, but they compare equal through Node's equality on the wrapped element.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Math;
using DocumentFormat.OpenXml.Wordprocessing;
using ZalbeTra.Words.Drawing;
using ZalbeTra.Words.Math;
using ZalbeTra.Words.Tables;


namespace ZalbeTra.Words;

internal static class Factory
{
    /// <summary>
    /// Drawing, Picture and EmbeddedObject all count as Shape. Every FieldChar is reported as
    /// FieldStart, whatever its kind. Anything unlisted, property elements included, gives Unknown.
    /// </summary>
    public static NodeType TypeOf(OpenXmlElement e) => e switch
    {
        DocumentFormat.OpenXml.Wordprocessing.Paragraph => NodeType.Paragraph,
        DocumentFormat.OpenXml.Wordprocessing.Run => NodeType.Run,
        DocumentFormat.OpenXml.Wordprocessing.Table => NodeType.Table,
        TableRow => NodeType.Row,
        TableCell => NodeType.Cell,
        DocumentFormat.OpenXml.Wordprocessing.Body => NodeType.Body,
        DocumentFormat.OpenXml.Wordprocessing.Drawing or Picture or EmbeddedObject => NodeType.Shape,
        DocumentFormat.OpenXml.Math.OfficeMath => NodeType.OfficeMath,
        FieldChar => NodeType.FieldStart,
        BookmarkStart => NodeType.BookmarkStart,
        BookmarkEnd => NodeType.BookmarkEnd,
        TabChar => NodeType.Tab,
        _ => NodeType.Unknown
    };

    /// <summary>
    /// These elements carry formatting rather than content, and CompositeNode filters them out of
    /// its children, counts and Any queries.
    /// </summary>
    public static bool IsProps(OpenXmlElement e) => e is
        DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties or DocumentFormat.OpenXml.Wordprocessing.RunProperties or ParagraphMarkRunProperties or
        TableProperties or TableRowProperties or TableCellProperties or TableGrid or
        SectionProperties or TablePropertyExceptions;

    /// <summary>
    /// A null element gives null. Bookmarks, tabs, field chars and unlisted elements become
    /// GenericNode, which asks TypeOf for its kind, so a wrapped BookmarkStart still reports
    /// BookmarkStart.
    /// </summary>
    public static Node Wrap(OpenXmlElement e, Document doc)
        => e == null ? null : e switch
        {
            DocumentFormat.OpenXml.Wordprocessing.Paragraph p => new Paragraph(p, doc),
            DocumentFormat.OpenXml.Wordprocessing.Run r => new Run(r, doc),
            DocumentFormat.OpenXml.Wordprocessing.Table t => new Tables.Table(t, doc),
            TableRow row => new Tables.Row(row, doc),
            TableCell cell => new Tables.Cell(cell, doc),
            DocumentFormat.OpenXml.Wordprocessing.Body b => new Body(b, doc),
            DocumentFormat.OpenXml.Wordprocessing.Drawing or Picture or EmbeddedObject => new Drawing.Shape(e, doc),
            DocumentFormat.OpenXml.Math.OfficeMath => new Math.OfficeMath(e, doc),
            _ => new GenericNode(e, doc),
        };
}
