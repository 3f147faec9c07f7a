/*
 * Wraps the WordprocessingML table elements (w:tbl, w:tr, w:tc) as Table, Row and Cell nodes, plus
 * collections and format objects that read and write the live XML. The wrappers keep no copy of
 * the data, only the element and its document, so any wrapper over the same element sees changes
 * made through another. Sizes given in points are converted to the units the XML stores:
 * twentieths of a point for widths, indents and margins, eighths of a point for border lines, and
 * fiftieths of a percent for percentage widths. Property containers such as w:tblPr, w:tcPr and
 * w:tcBorders are created on first use.
 */
using System.Collections;
using System.Drawing;
using DocumentFormat.OpenXml;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace ZalbeTra.Words.Tables
{
    /// <summary>A w:tbl element. Sizes are in points unless said otherwise.</summary>
    public sealed class Table : CompositeNode
    {
        /// <summary>
        /// A new table has empty w:tblPr and w:tblGrid and no rows; nothing here fills grid columns
        /// to match cells added later.
        /// </summary>
        public Table(Document doc) : base(new W.Table(new W.TableProperties(), new W.TableGrid()), doc) { }
        internal Table(W.Table t, Document doc) : base(t, doc) { }

        public override NodeType NodeType => ZalbeTra.Words.NodeType.Table;
        public RowCollection Rows => new((W.Table)Xml, Document);
        /// <summary>
        /// Null for a table with no w:tr; only direct row children are looked at, so rows of nested
        /// tables are never returned.
        /// </summary>
        public Row? FirstRow => Xml.Elements<W.TableRow>().FirstOrDefault() is { } r ? new Row(r, Document) : null;

        /// <summary>
        /// Reuses the existing w:tblPr or prepends a new one, keeping it the table's first child as
        /// the schema orders it.
        /// </summary>
        private W.TableProperties Tpr => Xml.GetFirstChild<W.TableProperties>() ?? Xml.PrependChild(new W.TableProperties());

        public double LeftIndent
        {
            // Points to twips, for example 36 pt becomes 720 dxa; each write replaces the previous
            // indentation element.
            set => Tpr.TableIndentation = new W.TableIndentation { Width = (int)System.Math.Round(value * 20), Type = W.TableWidthUnitValues.Dxa };
        }

        public PreferredWidth PreferredWidth
        {
            // Apply fills a fresh w:tblW, which replaces any width set before.
            set => Tpr.TableWidth = value.Apply(new W.TableWidth());
        }

        /// <summary>Outer and inner borders of the whole table; width in points.</summary>
        public void SetBorders(LineStyle lineStyle, double lineWidth, Color color)
        {
            // One helper gives all six borders the same style, width and color.
            T NewBorder<T>() where T : W.BorderType, new() => BorderCollection.Set(new T(), lineStyle, lineWidth, color);
            // Replaces the whole w:tblBorders, so earlier per-side settings are lost.
            Tpr.TableBorders = new W.TableBorders(NewBorder<W.TopBorder>(), NewBorder<W.LeftBorder>(), NewBorder<W.BottomBorder>(),
                NewBorder<W.RightBorder>(), NewBorder<W.InsideHorizontalBorder>(), NewBorder<W.InsideVerticalBorder>());
        }

        /// <summary>
        /// Left and right cell margins for the whole table, in twentieths of a point (108 is
        /// Word's own default); top and bottom keep their default of 0.
        /// </summary>
        public void SetDefaultCellMargins(double margin)
        {
            // The margin is taken as twips already, so it is only rounded, not scaled: 108 stays
            // 108 dxa, which is 5.4 pt.
            Tpr.TableCellMarginDefault = new W.TableCellMarginDefault(
                new W.TableCellLeftMargin { Width = (short)System.Math.Round(margin), Type = W.TableWidthValues.Dxa },
                new W.TableCellRightMargin { Width = (short)System.Math.Round(margin), Type = W.TableWidthValues.Dxa });
        }
    }

    public sealed class Row : CompositeNode
    {
        public Row(Document doc) : base(new W.TableRow(), doc) { }
        internal Row(W.TableRow r, Document doc) : base(r, doc) { }

        public override NodeType NodeType => ZalbeTra.Words.NodeType.Row;
        /// <summary>
        /// Null for a row without cells.
        /// </summary>
        public Cell? FirstCell => Xml.Elements<W.TableCell>().FirstOrDefault() is { } c ? new Cell(c, Document) : null;
    }

    public sealed class Cell : CompositeNode
    {
        public Cell(Document doc) : base(new W.TableCell(), doc) { }
        internal Cell(W.TableCell c, Document doc) : base(c, doc) { }

        public override NodeType NodeType => ZalbeTra.Words.NodeType.Cell;
        public CellFormat CellFormat => new((W.TableCell)Xml);
    }

    /// <summary>The rows of a table, re-read on every access.</summary>
    public sealed class RowCollection : IEnumerable<Row>
    {
        private readonly W.Table _t;
        private readonly Document _doc;
        internal RowCollection(W.Table t, Document doc) { _t = t; _doc = doc; }

        /// <summary>
        /// Count and the indexer re-enumerate the rows on every call; an index past the end throws
        /// from ElementAt.
        /// </summary>
        public int Count => _t.Elements<W.TableRow>().Count();
        public Row this[int index] => new(_t.Elements<W.TableRow>().ElementAt(index), _doc);

        public void Add(Row row)
        {
            // The row goes through its own Remove first, then is appended and given this table's
            // document.
            row.Remove();
            _t.AppendChild(row.Xml);
            row.Document = _doc;
        }

        public IEnumerator<Row> GetEnumerator()
        {
            // The rows are copied to a list before yielding, so rows added or moved while the
            // caller iterates are not visited and do not disturb the loop.
            foreach (var r in _t.Elements<W.TableRow>().ToList()) yield return new Row(r, _doc);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The cells of a row, re-read on every access.</summary>
    public sealed class CellCollection : IEnumerable<Cell>
    {
        private readonly W.TableRow _r;
        private readonly Document _doc;
        internal CellCollection(W.TableRow r, Document doc) { _r = r; _doc = doc; }

        public int Count => _r.Elements<W.TableCell>().Count();
        public Cell this[int index] => new(_r.Elements<W.TableCell>().ElementAt(index), _doc);

        public void Add(Cell cell)
        {
            cell.Remove();
            _r.AppendChild(cell.Xml);
            cell.Document = _doc;
        }

        public IEnumerator<Cell> GetEnumerator()
        {
            foreach (var c in _r.Elements<W.TableCell>().ToList()) yield return new Cell(c, _doc);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Properties of one cell (w:tcPr), created on first write.</summary>
    public sealed class CellFormat
    {
        private readonly W.TableCell _c;
        internal CellFormat(W.TableCell c) => _c = c;

        /// <summary>
        /// Creates w:tcPr as the cell's first child on first access, including access that only
        /// goes through Borders.
        /// </summary>
        private W.TableCellProperties Tcpr => _c.TableCellProperties ?? (_c.TableCellProperties = _c.PrependChild(new W.TableCellProperties()));

        public BorderCollection Borders => new(Tcpr);

        /// <summary>Width in points (w:tcW in twentieths of a point).</summary>
        public double Width
        {
            // A point width as w:tcW of type dxa, for example 72 pt gives "1440".
            set => PreferredWidth = PreferredWidth.FromPoints(value);
        }

        public PreferredWidth PreferredWidth
        {
            set => Tcpr.TableCellWidth = value.Apply(new W.TableCellWidth());
        }

        /// <summary>From w:vMerge: "restart" starts a merged range, no value continues it.</summary>
        public CellMerge VerticalMerge => _c.TableCellProperties?.VerticalMerge is not { } vm ? CellMerge.None
            : vm.Val?.Value == W.MergedCellValues.Restart ? CellMerge.First : CellMerge.Previous;

        public CellVerticalAlignment VerticalAlignment
        {
            // Any value other than Center or Bottom writes top alignment.
            set => Tcpr.TableCellVerticalAlignment = new W.TableCellVerticalAlignment
            {
                Val = value switch
                {
                    CellVerticalAlignment.Center => W.TableVerticalAlignmentValues.Center,
                    CellVerticalAlignment.Bottom => W.TableVerticalAlignmentValues.Bottom,
                    _ => W.TableVerticalAlignmentValues.Top,
                }
            };
        }

        /// <summary>Inner cell margins in points.</summary>
        public void SetPaddings(double left, double top, double right, double bottom)
        {
            // Points to twips as text, for example 5.5 pt gives "110".
            static string Tw(double pt) => ((int)System.Math.Round(pt * 20)).ToString();
            // All four sides are written together, replacing any earlier w:tcMar.
            Tcpr.TableCellMargin = new W.TableCellMargin(
                new W.TopMargin { Width = Tw(top), Type = W.TableWidthUnitValues.Dxa },
                new W.LeftMargin { Width = Tw(left), Type = W.TableWidthUnitValues.Dxa },
                new W.BottomMargin { Width = Tw(bottom), Type = W.TableWidthUnitValues.Dxa },
                new W.RightMargin { Width = Tw(right), Type = W.TableWidthUnitValues.Dxa });
        }
    }

    /// <summary>The four outer borders of a cell, set together.</summary>
    public sealed class BorderCollection
    {
        private readonly W.TableCellProperties _tcpr;
        internal BorderCollection(W.TableCellProperties tcpr) => _tcpr = tcpr;

        /// <summary>
        /// When the cell has no w:tcBorders, all four sides are made with Nil so that LineStyle and
        /// LineWidth have a side to act on; an existing w:tcBorders is used as it is, with only the
        /// sides it already holds.
        /// </summary>
        private W.TableCellBorders Borders => _tcpr.TableCellBorders ??= new W.TableCellBorders(
            new W.TopBorder { Val = W.BorderValues.Nil }, new W.LeftBorder { Val = W.BorderValues.Nil },
            new W.BottomBorder { Val = W.BorderValues.Nil }, new W.RightBorder { Val = W.BorderValues.Nil });

        private IEnumerable<W.BorderType> Sides => Borders.Elements<W.BorderType>();

        public LineStyle LineStyle
        {
            set { foreach (var b in Sides) b.Val = ValueOf(value); }
        }

        /// <summary>Line width in points (w:sz in eighths of a point).</summary>
        public double LineWidth
        {
            // Eighths of a point, for example 0.5 pt gives sz 4.
            set { foreach (var b in Sides) b.Size = (uint)System.Math.Round(value * 8); }
        }

        /// <summary>
        /// Also used by Table.SetBorders, so cell and table borders share one conversion.
        /// </summary>
        internal static T Set<T>(T b, LineStyle style, double width, Color color) where T : W.BorderType
        {
            b.Val = ValueOf(style);
            b.Size = (uint)System.Math.Round(width * 8);
            // An empty Color writes "auto"; otherwise six hex digits of red, green and blue with
            // alpha dropped, so (255, 0, 0) becomes "FF0000".
            b.Color = color.IsEmpty ? "auto" : $"{color.R:X2}{color.G:X2}{color.B:X2}";
            return b;
        }

        /// <summary>
        /// Any style without a mapping becomes Nil, which draws no line.
        /// </summary>
        private static W.BorderValues ValueOf(LineStyle s) => s switch
        {
            LineStyle.Single => W.BorderValues.Single,
            LineStyle.Double => W.BorderValues.Double,
            LineStyle.Dotted => W.BorderValues.Dotted,
            LineStyle.Dashed => W.BorderValues.Dashed,
            _ => W.BorderValues.Nil,
        };
    }

    /// <summary>A width in points or in percent of the available width.</summary>
    public sealed class PreferredWidth
    {
        /// <summary>
        /// False unless set by FromPoints, so FromPercent yields a percentage width.
        /// </summary>
        private bool IsPoints { get; init; }
        private double Value { get; init; }

        public static PreferredWidth FromPercent(double percent) => new() { Value = percent };
        public static PreferredWidth FromPoints(double points) => new() { Value = points, IsPoints = true };

        /// <summary>w:w is in twentieths of a point, or fiftieths of a percent for type pct.</summary>
        internal T Apply<T>(T w) where T : W.TableWidthType
        {
            w.Type = IsPoints ? W.TableWidthUnitValues.Dxa : W.TableWidthUnitValues.Pct;
            // For example 50 percent gives pct "2500", and 100 pt gives dxa "2000".
            w.Width = ((int)System.Math.Round(Value * (IsPoints ? 20 : 50))).ToString();
            return w;
        }
    }
}
