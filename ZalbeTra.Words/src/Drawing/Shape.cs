using DocumentFormat.OpenXml;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using A = DocumentFormat.OpenXml.Drawing;
using V = DocumentFormat.OpenXml.Vml;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace ZalbeTra.Words.Drawing
{
    /// <summary>
    /// One Shape node per &lt;w:pict&gt;/&lt;w:drawing&gt; block. HasImage
    /// reports whether it holds a DrawingML blip or VML image data.
    /// </summary>
    public sealed class Shape : Node
    {
        internal Shape(OpenXmlElement xml, Document doc) : base(xml, doc) { }
        public override NodeType NodeType => ZalbeTra.Words.NodeType.Shape;

        /// <summary>
        /// Either image encoding counts as an image. Any other shape is reported as TextBox.
        /// </summary>
        public bool HasImage =>
            Xml.Descendants<A.Blip>().Any() || Xml.Descendants<V.ImageData>().Any();
        public ShapeType ShapeType => HasImage ? ShapeType.Image : ShapeType.TextBox;

        public OleFormat? OleFormat
        {
            get
            {
                // Only the first VML OLE object in the block is exposed.
                var ole = Xml.Descendants<V.Office.OleObject>().FirstOrDefault();
                return ole != null ? new OleFormat(ole, Document) : null;
            }
        }

        // Image from VML imagedata or a DrawingML blip.
        public ImageData? ImageData
        {
            get
            {
                // Both encodings are passed on when present, and null is returned only when
                // neither exists.
                var vmlImage = Xml.Descendants<V.ImageData>().FirstOrDefault();
                var blip = Xml.Descendants<A.Blip>().FirstOrDefault();
                return vmlImage != null || blip != null ? new ImageData(vmlImage, blip, Document) : null;
            }
        }

        // Size in points, resolving both sizing encodings:
        //   • DrawingML wp:extent (&lt;w:drawing&gt;) — EMU/12700 → pt.
        //   • VML CSS style="width:Xpt" — a group's CSS size, or a
        //     standalone <v:shape>.
        public System.Drawing.RectangleF BoundsInPoints
        {
            get
            {
                // The DrawingML extent takes priority. For example, Cx=914400 EMU gives 72 pt.
                var ext = Xml.Descendants<A.Wordprocessing.Extent>().FirstOrDefault();
                if (ext is not null && ext.Cx != null && ext.Cy != null)
                    return new System.Drawing.RectangleF(0f, 0f,
                        (float)((long)ext.Cx / 12700d), (float)((long)ext.Cy / 12700d));
                var vmlShape = Xml as V.Shape ?? Xml.Descendants<V.Shape>().FirstOrDefault();
                // Only a direct child group is considered, and its CSS wins over a shape's own
                // style.
                var grp = Xml.Elements<V.Group>().FirstOrDefault();
                var css = grp?.Style?.Value ?? vmlShape?.Style?.Value;
                // A missing width or height key gives 0 for that axis, not the empty rectangle.
                if (css is not null) return new RectangleF(0, 0, StylePt(css, "width"), StylePt(css, "height"));
                return System.Drawing.RectangleF.Empty;
            }
        }
        // Settable size in points, stored as given.
        public double Width { get; set; }
        public double Height { get; set; }

        private static float StylePt(string style, string key)
        {
            // Only sizes given in pt match, so a value like "width:2in" reads as 0.
            var m = Regex.Match(style, key + @"\s*:\s*([0-9.]+)\s*pt", RegexOptions.IgnoreCase);
            return m.Success && float.TryParse(m.Groups[1].Value,
                NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
        }
    }

    /// <summary>Embedded-object accessor: ProgId, Clsid (Guid.Empty) and
    /// the embedded part's bytes via GetRawData().</summary>
    public sealed class OleFormat
    {
        private readonly V.Office.OleObject _ole;
        private readonly Document _doc;
        internal OleFormat(V.Office.OleObject ole, Document doc) { _ole = ole; _doc = doc; }

        public string ProgId => _ole?.ProgId?.Value ?? "";
        /// <summary>
        /// Always Guid.Empty; the CLSID is not read from the object.
        /// </summary>
        public Guid Clsid => Guid.Empty;

        /// <summary>The embedded part's bytes, resolved through the object's
        /// relationship id in the main document part; null on any miss or
        /// error.</summary>
        public byte[]? GetRawData()
        {
            try
            {
                // An object with no relationship id, or a document with no package or main part,
                // yields null.
                var id = _ole?.Id?.Value; if (string.IsNullOrEmpty(id) ||
                    _doc?.Package?.MainDocumentPart is null) return null;
                var part = _doc.Package.MainDocumentPart.GetPartById(id);
                if (part is null) return null;
                using var s = part.GetStream();
                using var ms = new System.IO.MemoryStream();
                // The part is copied into memory so both streams can be disposed before the bytes
                // are returned.
                s.CopyTo(ms); return ms.ToArray();
            }
            catch { return null; }
        }
    }
}
