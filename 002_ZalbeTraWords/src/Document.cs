using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using ZalbeTra.Words.Loading;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace ZalbeTra.Words;

/// <summary>
/// A Word document held as an editable in-memory package. The node wraps the main part's
/// w:document, so the body is its only child.
/// </summary>
public sealed class Document : CompositeNode
{
    private readonly MemoryStream _stream = new();
    internal WordprocessingDocument Package { get; private set; }

    /// <summary>An empty document: one body holding one section (A4, 1-inch margins).</summary>
    public Document() : base(null, null)
    {
        Package = WordprocessingDocument.Create(_stream, WordprocessingDocumentType.Document);
        var main = Package.AddMainDocumentPart();
        main.Document = new W.Document(new W.Body(new W.SectionProperties(
            new W.PageSize { Width = 11906, Height = 16838 },
            new W.PageMargin { Top = 1440, Bottom = 1440, Left = 1440, Right = 1440, Header = 720, Footer = 720, Gutter = 0 })));
        main.AddNewPart<StyleDefinitionsPart>().Styles = new W.Styles(
            new W.DocDefaults(new W.RunPropertiesDefault(new W.RunPropertiesBaseStyle()),
                new W.ParagraphPropertiesDefault()),
            new W.Style(new W.StyleName { Val = "Normal" }, new W.PrimaryStyle())
            { Type = W.StyleValues.Paragraph, StyleId = "Normal", Default = true });
        Xml = main.Document;
        Document = this;
    }

    public Document(string fileName) : this(File.ReadAllBytes(fileName)) { }

    public Document(Stream stream) : this(stream, null) { }

    /// <summary>
    /// The format comes from the options when they name one, else from the stream's content.
    /// </summary>
    public Document(Stream stream, LoadOptions loadOptions) : this(ReadAll(stream), loadOptions) { }

    private Document(byte[] data, LoadOptions options = null) : this()
    {
        var format = options?.LoadFormat is { } f && f != LoadFormat.Auto
            ? f : FileFormatUtil.DetectFileFormat(new MemoryStream(data)).LoadFormat;
        if (format == LoadFormat.Docx)
        {
            Package.Dispose();
            _stream.SetLength(0);
            _stream.Write(data);
            Package = WordprocessingDocument.Open(_stream, true);
            Xml = Package.MainDocumentPart.Document;
        }
        else
            HtmlReader.Load(this, format == LoadFormat.Rtf ? HtmlReader.RtfToHtml(data) : HtmlReader.Decode(data));
    }

    private static byte[] ReadAll(Stream stream)
    {
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    public override NodeType NodeType => ZalbeTra.Words.NodeType.Document;

    internal W.Body BodyXml => ((W.Document)Xml).Body ??= new W.Body();

    public void Save(string fileName)
    {
        using var fs = File.Create(fileName);
        Save(fs, SaveFormat.Docx);
    }

    /// <summary>Writes the package as .docx whatever the format asked for.</summary>
    public void Save(Stream stream, SaveFormat saveFormat)
    {
        // Nodes appended to the body land after its w:sectPr; Word wants the sectPr last.
        if (BodyXml.Elements<W.SectionProperties>().LastOrDefault() is { } sp && sp != BodyXml.LastChild)
        {
            sp.Remove();
            BodyXml.AppendChild(sp);
        }
        using (Package.Clone(stream)) { }
    }
}
