/*
 * Exposes a paragraph's w:pPr as typed properties: alignment, indents, spacing, line spacing and
 * tab stops, plus read-only list membership. Getters read the existing XML and fall back to
 * defaults without creating anything. Setters go through Ppr, Ind and Spacing, which create the
 * w:pPr, w:ind or w:spacing child on first use. Tw converts points to twips with rounding and Pt
 * converts back, so values round-trip to the nearest twentieth of a point. TabStopCollection
 * writes into the same w:pPr through the format's Properties.
 */
using DocumentFormat.OpenXml;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace ZalbeTra.Words
{
    /// <summary>
    /// The paragraph's own properties (w:pPr), created on first write. Lengths are in points,
    /// stored in twentieths of a point.
    /// </summary>
    public sealed class ParagraphFormat
    {
        /// <summary>
        /// All state lives in the paragraph's XML, so two format objects over one paragraph always
        /// see the same values.
        /// </summary>
        private readonly W.Paragraph _p;
        internal ParagraphFormat(W.Paragraph p) => _p = p;

        /// <summary>
        /// The new w:pPr is prepended because it must be the paragraph's first child.
        /// </summary>
        private W.ParagraphProperties Ppr => _p.ParagraphProperties ?? (_p.ParagraphProperties = _p.PrependNewParagraphProperties());
        private W.Indentation Ind => Ppr.Indentation ??= new W.Indentation();
        private W.SpacingBetweenLines Spacing => Ppr.SpacingBetweenLines ??= new W.SpacingBetweenLines();

        /// <summary>
        /// 12.5 pt gives "250"; 0.04 pt gives 0.8, rounded to "1".
        /// </summary>
        private static string Tw(double pt) => ((int)System.Math.Round(pt * 20)).ToString();
        /// <summary>
        /// A missing or non-numeric attribute reads as 0 instead of throwing; "360" reads as 18 pt.
        /// </summary>
        private static double Pt(string? tw) => int.TryParse(tw, out var v) ? v / 20.0 : 0;

        public Style Style => new(_p);
        public TabStopCollection TabStops => new(this);
        /// <summary>
        /// Reading this creates w:pPr when it is absent, just as a setter does.
        /// </summary>
        internal W.ParagraphProperties Properties => Ppr;

        public ParagraphAlignment Alignment
        {
            // Both Right and End read as Right; no w:jc, or any value not listed, reads as Left.
            get => _p.ParagraphProperties?.Justification?.Val?.Value is not { } v ? ParagraphAlignment.Left
                : v == W.JustificationValues.Center ? ParagraphAlignment.Center
                : v == W.JustificationValues.Right || v == W.JustificationValues.End ? ParagraphAlignment.Right
                : v == W.JustificationValues.Both ? ParagraphAlignment.Justify
                : v == W.JustificationValues.Distribute ? ParagraphAlignment.Distributed : ParagraphAlignment.Left;
            // Each set replaces the whole w:jc; Left writes an explicit left value rather than
            // removing the element.
            set => Ppr.Justification = new W.Justification
            {
                Val = value switch
                {
                    ParagraphAlignment.Center => W.JustificationValues.Center,
                    ParagraphAlignment.Right => W.JustificationValues.Right,
                    ParagraphAlignment.Justify => W.JustificationValues.Both,
                    ParagraphAlignment.Distributed => W.JustificationValues.Distribute,
                    _ => W.JustificationValues.Left,
                }
            };
        }

        /// <summary>A negative value is written as a hanging indent.</summary>
        public double FirstLineIndent
        {
            // Setting one attribute clears the other, so only one of them is ever written: -18
            // writes w:hanging "360" and removes w:firstLine.
            set
            {
                Ind.FirstLine = value >= 0 ? new StringValue(Tw(value)) : null;
                Ind.Hanging = value < 0 ? new StringValue(Tw(-value)) : null;
            }
        }

        public double LeftIndent
        {
            // Only w:left is read and written.
            get => Pt(_p.ParagraphProperties?.Indentation?.Left?.Value);
            set => Ind.Left = Tw(value);
        }

        public double SpaceBefore
        {
            // 6 pt is written as "120" twips.
            get => Pt(_p.ParagraphProperties?.SpacingBetweenLines?.Before?.Value);
            set => Spacing.Before = Tw(value);
        }

        public double SpaceAfter
        {
            get => Pt(_p.ParagraphProperties?.SpacingBetweenLines?.After?.Value);
            set => Spacing.After = Tw(value);
        }

        /// <summary>
        /// In points for every rule; with Multiple, 12 points is single spacing (w:line 240).
        /// </summary>
        public double LineSpacing
        {
            get => Pt(_p.ParagraphProperties?.SpacingBetweenLines?.Line?.Value);
            set => Spacing.Line = Tw(value);
        }

        /// <summary>No rule written reads as Multiple, Word's own default (w:lineRule auto).</summary>
        public LineSpacingRule LineSpacingRule
        {
            // Exact and AtLeast map to their own rules; auto, or any other value, reads as
            // Multiple.
            get => _p.ParagraphProperties?.SpacingBetweenLines?.LineRule?.Value is not { } v ? LineSpacingRule.Multiple
                : v == W.LineSpacingRuleValues.Exact ? LineSpacingRule.Exactly
                : v == W.LineSpacingRuleValues.AtLeast ? LineSpacingRule.AtLeast : LineSpacingRule.Multiple;
            // Multiple writes w:lineRule auto explicitly rather than removing the attribute.
            set => Spacing.LineRule = value switch
            {
                LineSpacingRule.Exactly => W.LineSpacingRuleValues.Exact,
                LineSpacingRule.AtLeast => W.LineSpacingRuleValues.AtLeast,
                _ => W.LineSpacingRuleValues.Auto,
            };
        }
    }

    /// <summary>The paragraph's own tab stops (w:tabs).</summary>
    public sealed class TabStopCollection
    {
        private readonly ParagraphFormat _format;
        internal TabStopCollection(ParagraphFormat format) => _format = format;

        /// <summary>Position in points from the left margin.</summary>
        public void Add(double position, TabAlignment alignment, TabLeader leader)
        {
            // w:tabs is created on the first Add; each Add appends, so adding the same position
            // twice yields two stops. A position of 36 pt is stored as 720.
            var tabs = _format.Properties.Tabs ??= new W.Tabs();
            tabs.AppendChild(new W.TabStop
            {
                Position = (int)System.Math.Round(position * 20),
                Val = alignment switch
                {
                    TabAlignment.Center => W.TabStopValues.Center,
                    TabAlignment.Right => W.TabStopValues.Right,
                    TabAlignment.Decimal => W.TabStopValues.Decimal,
                    TabAlignment.Bar => W.TabStopValues.Bar,
                    TabAlignment.List => W.TabStopValues.Number,
                    _ => W.TabStopValues.Left,
                },
                Leader = leader switch
                {
                    TabLeader.Dots => W.TabStopLeaderCharValues.Dot,
                    TabLeader.Dashes => W.TabStopLeaderCharValues.Hyphen,
                    TabLeader.Line => W.TabStopLeaderCharValues.Underscore,
                    TabLeader.Heavy => W.TabStopLeaderCharValues.Heavy,
                    TabLeader.MiddleDot => W.TabStopLeaderCharValues.MiddleDot,
                    _ => W.TabStopLeaderCharValues.None,
                },
            });
        }

        /// <summary>
        /// Removes all of the paragraph's own tab stops; w:pPr is still created when the paragraph
        /// had none.
        /// </summary>
        public void Clear() => _format.Properties.Tabs = null;
    }

    /// <summary>List membership of a paragraph (w:numPr).</summary>
    public sealed class ListFormat
    {
        private readonly W.Paragraph _p;
        internal ListFormat(W.Paragraph p, Document doc) => _p = p;

        /// <summary>A numbering id of 0 means "no list".</summary>
        public bool IsListItem => _p.ParagraphProperties?.NumberingProperties?.NumberingId?.Val?.Value is { } id && id != 0;
    }

    /// <summary>A list, known by its numbering id.</summary>
    public sealed class List
    {
        public int ListId { get; set; }
    }
}
