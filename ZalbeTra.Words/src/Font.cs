/*
 * Reads and writes the character formatting of one Open XML run. Bold, Italic, Underline, Color
 * and HighlightColor getters go through Effective, which takes the run's own rPr value first and
 * otherwise asks Inherited to walk the run's character style, then the paragraph style, then the
 * document defaults. Setters write into the run's rPr, which Rpr creates at the front of the run
 * on first write through OoxmlExt. To turn a toggle off, the setter writes an explicit off value
 * when a style would turn it on, and otherwise removes the direct element. Size and Name read only
 * the run's own properties.
 */
using System;
using System.Drawing;
using System.Linq;
using DocumentFormat.OpenXml;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace ZalbeTra.Words
{
    /// <summary>
    /// Effective character formatting: a live view of the run's own direct
    /// properties plus its full style inheritance chain.
    /// </summary>
    public sealed class Font
    {
        /// <summary>
        /// No formatting is cached, so every property reflects the run's current XML on each
        /// access.
        /// </summary>
        private readonly W.Run _r;

        internal Font(W.Run r) => _r = r;

        /// <summary>
        /// Only setters go through Rpr; getters use _r.RunProperties? instead, so reading a
        /// property never adds an rPr element to the run.
        /// </summary>
        private W.RunProperties Rpr => _r.RunProperties ?? (_r.RunProperties = _r.PrependNewRunProperties());

        /// <summary>Direct property, else nearest ancestor style's value.</summary>
        private T? Effective<T>() where T : OpenXmlElement =>
            _r.RunProperties?.GetFirstChild<T>() ?? Inherited<T>();

        /// <summary>
        /// The Styles part is found through the run's ancestor W.Document, so a run not attached to
        /// a document gets null here and only its direct values count.
        /// </summary>
        private T? Inherited<T>() where T : OpenXmlElement
        {
            var styles = _r.Ancestors<W.Document>().FirstOrDefault()
                ?.MainDocumentPart?.StyleDefinitionsPart?.Styles;
            if (styles == null) return null;
            T? FromStyleChain(W.Styles all, string? styleId)
            {
                // The 16-hop limit stops a basedOn cycle from looping forever: with A based on B
                // and B based on A, the walk gives up after 16 lookups and returns null. A style
                // id with no matching style ends this chain at once.
                for (int hop = 0; !string.IsNullOrEmpty(styleId) && hop < 16; hop++)
                {
                    var st = all.Elements<W.Style>()
                                .FirstOrDefault(e => e.StyleId?.Value == styleId);
                    if (st == null) return null;
                    // The first style in the chain that carries T wins, so a derived style's value
                    // hides its base style's value.
                    if (st.StyleRunProperties?.GetFirstChild<T>() is { } p) return p;
                    styleId = st.BasedOn?.Val?.Value;
                }
                return null;
            }
            return
                FromStyleChain(styles, _r.RunProperties?.RunStyle?.Val?.Value) ??
                FromStyleChain(styles,
                    _r.Ancestors<W.Paragraph>().FirstOrDefault()
                      ?.ParagraphProperties?.ParagraphStyleId?.Val?.Value) ??
                styles.DocDefaults?.RunPropertiesDefault?.RunPropertiesBaseStyle
                    ?.GetFirstChild<T>();
        }

        /// <summary>
        /// A present element with no val means on, an explicit val is used as given, and an absent
        /// element is off: &lt;w:b/&gt; gives true, &lt;w:b w:val="false"/&gt; gives false.
        /// </summary>
        private static bool IsOn(W.OnOffType? v) => v != null && (v.Val == null || v.Val.Value);

        // ── Font.Bold ───────────────────────────────────────────────────────
        public bool Bold
        {
            get => IsOn(Effective<W.Bold>());
            set
            {
                // Only removing w:b when a style turns bold on would let the text show bold again,
                // so that case writes <w:b w:val="false"/> instead.
                if (value) Rpr.Bold = new W.Bold();
                else if (IsOn(Inherited<W.Bold>())) Rpr.Bold = new W.Bold { Val = false };
                else _r.RunProperties?.RemoveAllChildren<W.Bold>();
            }
        }

        // ── Font.Italic ─────────────────────────────────────────────────────
        public bool Italic
        {
            get => IsOn(Effective<W.Italic>());
            set
            {
                if (value) Rpr.Italic = new W.Italic();
                else if (IsOn(Inherited<W.Italic>())) Rpr.Italic = new W.Italic { Val = false };
                else _r.RunProperties?.RemoveAllChildren<W.Italic>();
            }
        }

        // ── Font.Underline ──────────────────────────────────────────────────
        public Underline Underline
        {
            // Every underline kind other than none, such as double or wavy, reads back as Single,
            // and the setter only ever writes single or none.
            get => Effective<W.Underline>()?.Val is { } v && v.Value != W.UnderlineValues.None
                     ? Underline.Single : Underline.None;
            set
            {
                // Same override-or-remove logic as Bold: an explicit none is written only when a
                // style would otherwise underline the run.
                if (value != Underline.None)
                    Rpr.Underline = new W.Underline { Val = W.UnderlineValues.Single };
                else if (Inherited<W.Underline>()?.Val is { } inherited
                         && inherited.Value != W.UnderlineValues.None)
                    Rpr.Underline = new W.Underline { Val = W.UnderlineValues.None };
                else
                    _r.RunProperties?.RemoveAllChildren<W.Underline>();
            }
        }

        // ── Font.Size  (points; store half-points) ─────────────────────────
        public double Size
        {
            // w:sz holds half-points, so "24" reads as 12.0; a missing or non-numeric value, or a
            // size that comes only from a style, reads as 0.
            get => _r.RunProperties?.FontSize?.Val?.Value is { } s
                   && int.TryParse(s, out var hp) ? hp / 2.0 : 0;
            set
            {
                // Zero or a negative size removes the run's own size so that any style size
                // applies again.
                if (value <= 0) { _r.RunProperties?.RemoveAllChildren<W.FontSize>(); return; }
                // The cast truncates: 10.75 becomes 21.5 and then 21 half-points, which reads back
                // as 10.5.
                Rpr.FontSize = new W.FontSize { Val = ((int)(value * 2)).ToString() };
            }
        }

        // ── Font.Name ───────────────────────────────────────────────────────
        public string? Name
        {
            get => _r.RunProperties?.RunFonts?.Ascii?.Value;
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    var f = _r.RunProperties?.RunFonts;
                    // Clearing resets only the ascii and hAnsi slots; the rFonts element and its
                    // other slots stay in place.
                    if (f != null) { f.Ascii = null; f.HighAnsi = null; }
                    return;
                }
                var rf = Rpr.RunFonts ?? (Rpr.RunFonts = new W.RunFonts());
                rf.Ascii = value; rf.HighAnsi = value;
            }
        }

        // ── Font.Color ──────────────────────────────────────────────────────
        public Color Color
        {
            get => ParseHex(Effective<W.Color>()?.Val?.Value);
            // Alpha is dropped, so the value is written as six-digit RRGGBB. For example,
            // (255,128,0) becomes "FF8000"; Color.Empty is written back as "auto".
            set => Rpr.Color = new W.Color { Val = value.IsEmpty ? "auto" : $"{value.R:X2}{value.G:X2}{value.B:X2}" };
        }

        // ── Font.HighlightColor ─────────────────────────────────────────────
        // Direct first, then style chain (an emphasis style can carry
        // highlight) — without the fallback, inherited highlight reads as
        // Transparent.
        public Color HighlightColor
        {
            get => Effective<W.Highlight>()?.Val is { } hv
                   ? HighlightToColor(hv.Value) : Color.Empty;
            // Mutates the run's own rPr.
            set => Rpr.Highlight = new W.Highlight { Val = ColorToHighlight(value) };
        }

        /// <summary>
        /// Only the first six characters are read as RR, GG and BB, so "FF8000" gives (255,128,0);
        /// a shorter string, "auto" or any non-hex digit gives Color.Empty.
        /// </summary>
        private static Color ParseHex(string? hex)
        {
            if (string.IsNullOrEmpty(hex) || hex.Equals("auto", StringComparison.OrdinalIgnoreCase) || hex.Length < 6)
                return Color.Empty;
            try
            {
                return Color.FromArgb(
                    Convert.ToInt32(hex.Substring(0, 2), 16),
                    Convert.ToInt32(hex.Substring(2, 2), 16),
                    Convert.ToInt32(hex.Substring(4, 2), 16));
            }
            catch { return Color.Empty; }
        }

        /// <summary>
        /// The tests run in order and the first match wins; (255,255,0) fails the red, green and
        /// blue tests and matches Yellow, (255,40,40) matches Red, and a color that matches none,
        /// such as black, is written as none.
        /// </summary>
        private static W.HighlightColorValues ColorToHighlight(Color c)
        {
            if (c.R > 200 && c.G < 80 && c.B < 80) return W.HighlightColorValues.Red;
            if (c.G > 150 && c.R < 120 && c.B < 120) return W.HighlightColorValues.Green;
            if (c.B > 150 && c.R < 120 && c.G < 120) return W.HighlightColorValues.Blue;
            if (c.R > 200 && c.G > 200 && c.B < 100) return W.HighlightColorValues.Yellow;
            return W.HighlightColorValues.None;
        }

        /// <summary>
        /// Only these four values map back to a color; any other highlight value, none included,
        /// reads as Color.Empty.
        /// </summary>
        private static Color HighlightToColor(W.HighlightColorValues h)
        {
            if (h == W.HighlightColorValues.Red)    return Color.Red;
            if (h == W.HighlightColorValues.Yellow) return Color.Yellow;
            if (h == W.HighlightColorValues.Green)  return Color.Green;
            if (h == W.HighlightColorValues.Blue)   return Color.Blue;
            return Color.Empty;
        }

        /// <summary>First element of type T in the run properties of a style
        /// or the styles it is based on.</summary>
        internal static T? FirstInStyleChain<T>(W.Styles all, string styleId) where T : OpenXmlElement
        {
            // Same walk as the local FromStyleChain in Inherited, with the same 16-hop limit and
            // the same null result when an id is not found.
            for (int hop = 0; !string.IsNullOrEmpty(styleId) && hop < 16; hop++)
            {
                var st = all.Elements<W.Style>()
                            .FirstOrDefault(s => s.StyleId?.Value == styleId);
                if (st == null) return null;
                if (st.StyleRunProperties?.GetFirstChild<T>() is { } p) return p;
                styleId = st.BasedOn?.Val?.Value;
            }
            return null;
        }
    }

    // ════════════════════════════════════════════════════════════════════════
    static class OoxmlExt
    {
        /// <summary>Prepending rPr is always schema-legal for a run.</summary>
        public static W.RunProperties PrependNewRunProperties(this W.Run r)
        {
            // No check is made for an existing rPr, so a caller must only use this when the run
            // has none, as Rpr does.
            var rpr = new W.RunProperties();
            r.PrependChild(rpr);
            return rpr;
        }
        public static W.ParagraphProperties PrependNewParagraphProperties(this W.Paragraph p)
        {
            // The new pPr goes in as the paragraph's first child, the same way rPr is placed in a
            // run.
            var pr = new W.ParagraphProperties();
            p.PrependChild(pr);
            return pr;
        }
    }
}
