using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using ZalbeTra.Words.Loading;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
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
        else if (format is LoadFormat.Rtf or LoadFormat.Html)
            HtmlReader.Load(this, format == LoadFormat.Rtf ? HtmlReader.RtfToHtml(data) : HtmlReader.Decode(data));
        else
            throw new InvalidDataException($"Cannot load a document of format {format}: only .docx, RTF and HTML are read.");
    }

    private static byte[] ReadAll(Stream stream)
    {
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    public override NodeType NodeType => ZalbeTra.Words.NodeType.Document;

    internal W.Body BodyXml => ((W.Document)Xml).Body ??= new W.Body();

    public SectionCollection Sections => new(this);
    public Section FirstSection => Sections[0];
    public Section LastSection => Sections[^1];
    public StyleCollection Styles => new(this);

    /// <summary>
    /// A copy of a node of any document, ready to insert here. Pictures, embedded objects and
    /// other parts the copy points to come along under new relationship ids (a part imported
    /// twice is copied once), as do the styles and list definitions it uses that this document
    /// lacks; styles this document already has are kept.
    /// </summary>
    public Node ImportNode(Node srcNode, bool isImportChildren, ImportFormatMode importFormatMode)
    {
        var copy = srcNode.Xml.CloneNode(isImportChildren);
        if (srcNode.Document is { } src && !ReferenceEquals(src, this))
        {
            var root = srcNode.Xml.Ancestors().LastOrDefault() ?? srcNode.Xml;
            Import(copy, (root as OpenXmlPartRootElement)?.OpenXmlPart ?? src.Package.MainDocumentPart, src);
        }
        return Factory.Wrap(copy, this);
    }

    /// <summary>Source part to (source relationship id to id here) for parts already copied.</summary>
    private readonly Dictionary<OpenXmlPart, Dictionary<string, string>> _importedParts = new();
    /// <summary>Source numbering part to (source numId to numId here).</summary>
    private readonly Dictionary<OpenXmlPart, Dictionary<int, int>> _importedLists = new();

    private void Import(OpenXmlElement copy, OpenXmlPart srcPart, Document src)
    {
        if (!_importedParts.TryGetValue(srcPart, out var map)) _importedParts[srcPart] = map = new();
        Relationships.Copy(copy, srcPart, Package.MainDocumentPart, map);
        ImportStyles(copy, src);
        ImportLists(copy, src);
        // Drawing ids must be unique within the document.
        foreach (var dp in copy.Descendants<DW.DocProperties>())
            dp.Id = _drawingId = (_drawingId ?? Xml.Descendants<DW.DocProperties>().Select(d => d.Id?.Value ?? 0).DefaultIfEmpty(0u).Max()) + 1;
    }

    private uint? _drawingId;

    private void ImportStyles(OpenXmlElement copy, Document src)
    {
        var from = src.Package.MainDocumentPart.StyleDefinitionsPart?.Styles;
        if (from == null) return;
        var ids = copy.Descendants().Prepend(copy)
            .Select(e => e switch
            {
                W.ParagraphStyleId p => p.Val?.Value,
                W.RunStyle r => r.Val?.Value,
                W.TableStyle t => t.Val?.Value,
                _ => null
            })
            .Where(id => id != null).Distinct().ToList();
        if (ids.Count == 0) return;
        var main = Package.MainDocumentPart;
        var to = (main.StyleDefinitionsPart ?? main.AddNewPart<StyleDefinitionsPart>()).Styles ??= new W.Styles();
        var queue = new Queue<string>(ids);
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            if (to.Elements<W.Style>().Any(s => s.StyleId?.Value == id)) continue;
            if (from.Elements<W.Style>().FirstOrDefault(s => s.StyleId?.Value == id) is not { } style) continue;
            to.AppendChild(style.CloneNode(true));
            foreach (var next in new[] { style.BasedOn?.Val?.Value, style.LinkedStyle?.Val?.Value, style.NextParagraphStyle?.Val?.Value })
                if (next != null) queue.Enqueue(next);
        }
    }

    /// <summary>Each list the copy uses gets its own w:num and w:abstractNum here.</summary>
    private void ImportLists(OpenXmlElement copy, Document src)
    {
        var srcPart = src.Package.MainDocumentPart.NumberingDefinitionsPart;
        var refs = copy.Descendants<W.NumberingId>().Where(n => n.Val?.Value > 0).ToList();
        if (srcPart?.Numbering == null || refs.Count == 0) return;
        if (!_importedLists.TryGetValue(srcPart, out var map)) _importedLists[srcPart] = map = new();
        var main = Package.MainDocumentPart;
        var to = (main.NumberingDefinitionsPart ?? main.AddNewPart<NumberingDefinitionsPart>()).Numbering ??= new W.Numbering();
        foreach (var r in refs)
        {
            int old = r.Val.Value;
            if (!map.TryGetValue(old, out var id))
            {
                var num = srcPart.Numbering.Elements<W.NumberingInstance>().FirstOrDefault(n => n.NumberID?.Value == old);
                var absId = num?.AbstractNumId?.Val?.Value;
                var abs = srcPart.Numbering.Elements<W.AbstractNum>().FirstOrDefault(a => a.AbstractNumberId?.Value == absId);
                if (abs == null) continue;
                int newAbs = to.Elements<W.AbstractNum>().Select(a => a.AbstractNumberId?.Value ?? 0).DefaultIfEmpty(-1).Max() + 1;
                id = to.Elements<W.NumberingInstance>().Select(n => n.NumberID?.Value ?? 0).DefaultIfEmpty(0).Max() + 1;
                var absCopy = (W.AbstractNum)abs.CloneNode(true);
                absCopy.AbstractNumberId = newAbs;
                // Word wants every w:abstractNum before the first w:num.
                if (to.Elements<W.AbstractNum>().LastOrDefault() is { } lastAbs) lastAbs.InsertAfterSelf(absCopy);
                else to.PrependChild(absCopy);
                var numCopy = (W.NumberingInstance)num.CloneNode(true);
                numCopy.NumberID = id;
                numCopy.AbstractNumId = new W.AbstractNumId { Val = newAbs };
                if (to.Elements<W.NumberingInstance>().LastOrDefault() is { } lastNum) lastNum.InsertAfterSelf(numCopy);
                else absCopy.InsertAfterSelf(numCopy);
                map[old] = id;
            }
            r.Val = id;
        }
    }

    /// <summary>
    /// Appends the content of another document, its sections with it: this document's last
    /// section is closed where the content starts, and the last section of the source becomes
    /// the last one here.
    /// </summary>
    public void AppendDocument(Document srcDoc, ImportFormatMode importFormatMode)
    {
        var body = BodyXml;
        var last = body.Elements<W.SectionProperties>().LastOrDefault() ?? body.AppendChild(new W.SectionProperties());
        if (last.PreviousSibling() is not W.Paragraph carrier || carrier.ParagraphProperties?.GetFirstChild<W.SectionProperties>() != null)
            carrier = last.InsertBeforeSelf(new W.Paragraph());
        (carrier.ParagraphProperties ??= new W.ParagraphProperties()).AddChild(last.CloneNode(true));
        var srcPart = srcDoc.Package.MainDocumentPart;
        W.SectionProperties srcLast = null;
        foreach (var e in srcDoc.BodyXml.ChildElements)
        {
            var copy = e.CloneNode(true);
            Import(copy, srcPart, srcDoc);
            if (copy is W.SectionProperties sp) srcLast = sp;
            else last.InsertBeforeSelf(copy);
        }
        if (srcLast != null)
        {
            last.InsertBeforeSelf(srcLast);
            last.Remove();
        }
    }

    /// <summary>
    /// Field results are worked out by Word: the saved file asks it to update all fields when
    /// it opens the document.
    /// </summary>
    public void UpdateFields()
    {
        var main = Package.MainDocumentPart;
        var settings = (main.DocumentSettingsPart ?? main.AddNewPart<DocumentSettingsPart>()).Settings ??= new W.Settings();
        if (settings.GetFirstChild<W.UpdateFieldsOnOpen>() is { } u) u.Val = true;
        else settings.AddChild(new W.UpdateFieldsOnOpen { Val = true });
    }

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
