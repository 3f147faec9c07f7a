/*
 * Builds small Word documents in memory with OpenXml, opens them through the ZalbeTra `Document`
 * wrapper, and checks cell text reading, saving and reopening, and how `Range.Replace` and
 * `Range.Text` behave. The helpers `R`, `P` and `C` build runs, paragraphs and cells, and `Open`
 * wraps them in a body.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using ZalbeTra.Words;
using ZalbeTra.Words.Replacing;
using Xunit;
using W = DocumentFormat.OpenXml.Wordprocessing;
using Table = ZalbeTra.Words.Tables.Table;

namespace MeldeNix.Tests;

public class WordsTests
{
    private static W.Run R(string text, bool bold = false)
    {
        var r = new W.Run(new W.Text(text) { Space = SpaceProcessingModeValues.Preserve });
        // Run properties must be a run's first child in WordprocessingML, so they are prepended
        // ahead of the text.
        if (bold) r.PrependChild(new W.RunProperties(new W.Bold()));
        return r;
    }
    private static W.Paragraph P(params OpenXmlElement[] runs) => new(runs);
    private static W.TableCell C(params W.Paragraph[] ps) => new(ps);

    /// <summary>A .docx built in memory with OpenXml, opened as a Document.</summary>
    private static Document Open(params OpenXmlElement[] body)
    {
        var ms = new MemoryStream();
        // Disposing the package before rewinding writes its parts into the stream that `Document`
        // then reads.
        using (var pkg = WordprocessingDocument.Create(ms, WordprocessingDocumentType.Document))
            pkg.AddMainDocumentPart().Document = new W.Document(new W.Body(body));
        ms.Position = 0;
        return new Document(ms);
    }

    [Fact]
    public void TableCellTextIsReadAndAChangedRunSurvivesSaveAndReopen()
    {
        var doc = Open(new W.Table(new W.TableRow(C(P(R("code"))), C(P(R("old text"))))));
        var row = ((Table)doc.GetChild(NodeType.Table, 0, true)).Rows[0];
        Assert.Equal("old text", row.Cells[1].GetText());

        ((CompositeNode)row.Cells[1]).FirstParagraph.Runs[0].Text = "new text";
        // A unique temp name keeps parallel runs apart, and `finally` removes the file even when
        // an assert fails.
        var path = Path.Combine(Path.GetTempPath(), $"words-{Guid.NewGuid():N}.docx");
        try
        {
            doc.Save(path);
            var again = (Table)new Document(path).GetChild(NodeType.Table, 0, true);
            Assert.Equal("new text", again.Rows[0].Cells[1].GetText());
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void ReplaceMatchesAcrossRunsKeepingTheFirstRunsFormatting()
    {
        // The match "bcXY" starts in the bold "ab" run and ends in "Yd". The first run becomes
        // "aZ", the emptied "cX" run is gone and "Yd" becomes "d", leaving two runs.
        var doc = Open(P(R("ab", bold: true), R("cX"), R("Yd")));
        var para = (Paragraph)doc.GetChild(NodeType.Paragraph, 0, true);

        Assert.Equal(1, para.Range.Replace("bcXY", "Z"));
        Assert.Equal("aZd", para.GetText());
        Assert.True(para.Runs[0].Font.Bold);
        Assert.Equal("aZ", para.Runs[0].Text);
        Assert.Equal(2, para.Runs.Count);
    }

    [Fact]
    public void ReplaceHonoursCaseWholeWordsAndCountsEveryMatch()
    {
        var doc = Open(P(R("Cat catalog cat. CAT")));
        Assert.Equal(0, doc.Range.Replace("cAt", "x", new FindReplaceOptions { MatchCase = true, FindWholeWordsOnly = true }));
        // Ignoring case, whole words match "Cat", "cat." and "CAT" but not "catalog", giving 3.
        // Afterwards only "catalog" still holds lowercase "cat".
        Assert.Equal(3, doc.Range.Replace("cat", "dog", new FindReplaceOptions { FindWholeWordsOnly = true }));
        Assert.Equal("dog catalog dog. dog\r", doc.Range.Text);
        Assert.Equal(1, doc.Range.Replace("cat", "CAT", new FindReplaceOptions { MatchCase = true }));
        Assert.Equal("dog CATalog dog. dog\r", doc.Range.Text);
    }

    [Fact]
    public void ReplaceMetaCharactersTurnALineBreakIntoAParagraphBreak()
    {
        var doc = Open(P(R("A. one"), new W.Run(new W.Break(), new W.TabChar(), new W.Text("B. two"))), P(new W.Run(new W.TabChar(), new W.Text("C. three"))));
        // "&l" matches the `W.Break` and "&p" a paragraph end, so the tab after each break is
        // dropped and the break becomes a paragraph.
        Assert.Equal(1, doc.Range.Replace("&l\tB.", "&pB."));
        Assert.Equal(1, doc.Range.Replace("&p\tC.", "&pC."));
        Assert.Equal("A. one\rB. two\rC. three\r", doc.Range.Text);
    }

    [Fact]
    public void RangeTextMarksParagraphsAndCellEnds()
    {
        var doc = Open(new W.Table(new W.TableRow(C(P(R("a")), P(R("b"))), C(P(R("c"))))), P(R("end")));
        var table = (Table)doc.GetChild(NodeType.Table, 0, true);
        // Each paragraph ends in \r, and each cell adds \a after its last paragraph.
        Assert.Equal("a\rb\r\a", table.Rows[0].Cells[0].Range.Text);
        Assert.Equal("a\rb\r\ac\r\aend\r", doc.Range.Text);
    }
}
