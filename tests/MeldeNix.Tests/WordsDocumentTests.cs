/*
 * Checks the ZalbeTra.Words Document model against the Open XML SDK. MakeDocx builds a docx in
 * memory, the library loads and changes it, Reopen saves it, and the SDK reads it back.
 * OpenXmlValidator must report no errors. The tests cover importing a picture paragraph twice,
 * loading RTF and HTML, and appending a document while page setup and headers survive a round
 * trip.
 */
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using Xunit;
using ZalbeTra.Words;
using ZalbeTra.Words.Loading;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace MeldeNix.Tests;

public class WordsDocumentTests
{
    /// <summary>
    /// These bytes are fed into the image part, and the first test expects the saved part to hold
    /// exactly the same bytes.
    /// </summary>
    private static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };

    /// <summary>A .docx whose second paragraph holds an inline picture and whose section has a header.</summary>
    private static MemoryStream MakeDocx(string text)
    {
        // Disposing the WordprocessingDocument writes the package into ms. The stream is then
        // rewound so the loader reads from the start.
        var ms = new MemoryStream();
        using (var w = WordprocessingDocument.Create(ms, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            var main = w.AddMainDocumentPart();
            var img = main.AddImagePart(ImagePartType.Png);
            img.FeedData(new MemoryStream(Png));
            var header = main.AddNewPart<HeaderPart>();
            header.Header = new W.Header(new W.Paragraph(new W.Run(new W.Text("Header " + text))));
            // The picture refers to the image part by its relationship id through Blip.Embed. Its
            // size is 9525 × 9525 EMU.
            var pic = new PIC.Picture(
                new PIC.NonVisualPictureProperties(new PIC.NonVisualDrawingProperties { Id = 0, Name = "p.png" },
                    new PIC.NonVisualPictureDrawingProperties()),
                new PIC.BlipFill(new A.Blip { Embed = main.GetIdOfPart(img) }, new A.Stretch(new A.FillRectangle())),
                new PIC.ShapeProperties(new A.Transform2D(new A.Offset { X = 0, Y = 0 }, new A.Extents { Cx = 9525, Cy = 9525 }),
                    new A.PresetGeometry { Preset = A.ShapeTypeValues.Rectangle }));
            var drawing = new W.Drawing(new DW.Inline(new DW.Extent { Cx = 9525, Cy = 9525 }, new DW.DocProperties { Id = 1, Name = "p" },
                new A.Graphic(new A.GraphicData(pic) { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" })));
            // The body holds a text paragraph, the picture paragraph at index 1, and section
            // properties that point to the header part.
            main.Document = new W.Document(new W.Body(
                new W.Paragraph(new W.Run(new W.Text(text))),
                new W.Paragraph(new W.Run(drawing)),
                new W.SectionProperties(new W.HeaderReference { Type = W.HeaderFooterValues.Default, Id = main.GetIdOfPart(header) })));
        }
        ms.Position = 0;
        return ms;
    }

    private static WordprocessingDocument Reopen(Document doc)
    {
        var ms = new MemoryStream();
        // The document is saved to memory and reopened read-only with the SDK, so asserts see the
        // written package.
        doc.Save(ms, SaveFormat.Docx);
        ms.Position = 0;
        return WordprocessingDocument.Open(ms, false);
    }

    [Fact]
    public void ImportNode_CarriesThePicturePart_OnceAndValid()
    {
        var src = new Document(MakeDocx("src"));
        var dst = new Document();
        // The deep search for paragraph index 1 returns the picture paragraph.
        var picPara = src.GetChild(NodeType.Paragraph, 1, true);
        dst.FirstSection.Body.AppendChild(dst.ImportNode(picPara, true, ImportFormatMode.KeepSourceFormatting));
        dst.FirstSection.Body.AppendChild(dst.ImportNode(picPara, true, ImportFormatMode.KeepSourceFormatting));

        using var saved = Reopen(dst);
        var main = saved.MainDocumentPart!;
        var blips = main.Document.Descendants<A.Blip>().ToList();
        // Two imports give two blips. Each must resolve to an ImagePart holding the source bytes,
        // and only one image part may exist, so the second import reuses the first part.
        Assert.Equal(2, blips.Count);
        var part = Assert.IsType<ImagePart>(main.GetPartById(blips[0].Embed!));
        using var data = new MemoryStream();
        part.GetStream().CopyTo(data);
        Assert.Equal(Png, data.ToArray());
        Assert.Single(main.ImageParts);
        // Appended nodes land after the body's w:sectPr; the saved file must still be valid.
        Assert.Empty(new OpenXmlValidator().Validate(saved).Select(e => e.Description + " @" + e.Part?.Uri + e.Path?.XPath));
    }

    [Fact]
    public void RtfAndHtml_LoadAsParagraphsRunsAndTables()
    {
        // The RTF has "Part" with a bold "one", an empty paragraph, and "Second".
        var rtf = new MemoryStream(Encoding.UTF8.GetBytes(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Arial;}}\pard Part \b one\b0\par\par Second\par}"));
        Assert.Equal(LoadFormat.Rtf, FileFormatUtil.DetectFileFormat(rtf).LoadFormat);
        var doc = new Document(rtf);
        var paras = doc.FirstSection.Body.Paragraphs.ToList();
        // The trimmed texts must keep the empty middle paragraph, and the run "one" must be bold.
        Assert.Equal(new[] { "Part one", "", "Second" }, paras.Select(p => p.GetText().Trim()));
        Assert.True(paras[0].Runs.Single(r => r.Text == "one").Font.Bold);

        var html = new MemoryStream(Encoding.UTF8.GetBytes("<body><p>Errors</p><table><tr><td>1</td><td><i>bad</i></td></tr></table></body>"));
        var report = new Document(html, new HtmlLoadOptions { LoadFormat = LoadFormat.Html });
        var table = (ZalbeTra.Words.Tables.Table)report.GetChild(NodeType.Table, 0, true);
        Assert.Equal("bad", table.FirstRow.Cells[1].GetText());
        // Four bytes that match no supported format must be detected as Unknown rather than throw.
        Assert.Equal(LoadFormat.Unknown, FileFormatUtil.DetectFileFormat(new MemoryStream(new byte[] { 0xD0, 0xCF, 0x11, 0xE0 })).LoadFormat);
    }

    [Fact]
    public void Sections_PageSetupAndAppendedHeaders_RoundTrip()
    {
        var main = new Document(MakeDocx("one"));
        // The appended document becomes a second section and brings its own header.
        main.AppendDocument(new Document(MakeDocx("two")), ImportFormatMode.KeepSourceFormatting);
        var last = main.LastSection.PageSetup;
        last.Orientation = Orientation.Landscape;
        last.LeftMargin = 36.5;
        last.RestartPageNumbering = true;
        // UpdateFields is expected to set UpdateFieldsOnOpen to true in the saved settings part.
        main.UpdateFields();

        using (var saved = Reopen(main))
        {
            Assert.Empty(new OpenXmlValidator().Validate(saved).Select(e => e.Description + " @" + e.Part?.Uri + e.Path?.XPath));
            Assert.True(saved.MainDocumentPart!.DocumentSettingsPart!.Settings.GetFirstChild<W.UpdateFieldsOnOpen>()!.Val!.Value);
        }
        var ms = new MemoryStream();
        main.Save(ms, SaveFormat.Docx);
        ms.Position = 0;
        var back = new Document(ms);
        Assert.Equal(2, back.Sections.Count);
        Assert.Equal("one", back.FirstSection.Body.GetText());
        Assert.Equal(new[] { "Header one", "Header two" },
            back.Sections.Select(s => s.HeadersFooters[HeaderFooterType.HeaderPrimary].GetText()));
        // Neither source has a footer, so the primary footer must be null.
        Assert.Null(back.LastSection.HeadersFooters[HeaderFooterType.FooterPrimary]);
        var ps = back.LastSection.PageSetup;
        Assert.Equal((Orientation.Landscape, 36.5, true), (ps.Orientation, ps.LeftMargin, ps.RestartPageNumbering));
        // Landscape orientation must give the last section a page width above 800.
        Assert.True(ps.PageWidth > 800);

        // Clearing the last section's body must keep both sections and leave the first section's
        // text unchanged.
        back.LastSection.Body.RemoveAllChildren();
        Assert.Equal((2, "one", ""), (back.Sections.Count, back.FirstSection.Body.GetText(), back.LastSection.Body.GetText()));
    }
}
