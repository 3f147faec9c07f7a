/*
 * Holds settings for HTML, fixed-layout HTML and raster image saving, plus image-saving callback
 * arguments and a page selector. The types are settable property bags with defaults and no logic
 * of their own.
 */
using DocumentFormat.OpenXml.Vml;
using ZalbeTra.Words;
using System.IO;
using System.Text;

namespace ZalbeTra.Words.Saving
{
    /// <summary>HTML save options: resource and image folders, image
    /// embedding and resolution, math output mode, stylesheet placement
    /// and encoding.</summary>
    public sealed class HtmlSaveOptions
    {
        public string ResourceFolder { get; set; }
        public string ImagesFolder { get; set; }
        public bool ExportImagesAsBase64 { get; set; }
        public bool UseHighQualityRendering { get; set; }
        /// <summary>
        /// Defaults to 96 for image resolution, MathML for math output, an embedded stylesheet and
        /// UTF-8 encoding.
        /// </summary>
        public int ImageResolution { get; set; } = 96;
        public HtmlOfficeMathOutputMode OfficeMathOutputMode { get; set; } = HtmlOfficeMathOutputMode.MathML;
        public CssStyleSheetType CssStyleSheetType { get; set; } = CssStyleSheetType.Embedded;
        public Encoding Encoding { get; set; } = Encoding.UTF8;
        public HtmlSaveOptions() { }
        /// <summary>
        /// The format argument is not stored, so this builds the same options as the parameterless
        /// constructor.
        /// </summary>
        public HtmlSaveOptions(SaveFormat fmt) { }
        public IImageSavingCallback ImageSavingCallback { get; set; }
    }

    public sealed class ImageSavingArgs
    {
        public string ImageFileName { get; set; }
        /// <summary>
        /// Only code in this assembly can set the current file name; callers can only read it.
        /// </summary>
        public string CurrentFileName { get; internal set; }
        public Stream ImageStream { get; set; }
        public bool KeepImageStreamOpen { get; set; }
        public ImageSavingArgs() { }
    }

    // ════════════════════════════════════════════════════════════════════════
    /// <summary>Page selection for the raster save path.</summary>
    public sealed class PageSet
    {
        public int FirstIndex { get; }
        /// <summary>
        /// Holds a single index and nothing else.
        /// </summary>
        public PageSet(int index) => FirstIndex = index;
    }

    /// <summary>Options for saving pages as raster images.</summary>
    public sealed class ImageSaveOptions
    {
        public SaveFormat SaveFormat { get; }
        /// <summary>
        /// Defaults to a JPEG quality of 90 and a resolution of 96.
        /// </summary>
        public int JpegQuality { get; set; } = 90;
        public double Resolution { get; set; } = 96.0;
        public ImageSaveOptions(SaveFormat fmt) { SaveFormat = fmt; }
        public PageSet PageSet { get; set; }
        // Horizontal and vertical resolution both map to Resolution.
        public double HorizontalResolution { get => Resolution; set => Resolution = value; }
        /// <summary>
        /// Both properties share one value, so setting HorizontalResolution to 300 also makes
        /// VerticalResolution read 300.
        /// </summary>
        public double VerticalResolution { get => Resolution; set => Resolution = value; }
    }

    // ════════════════════════════════════════════════════════════════════════
    public sealed class HtmlFixedSaveOptions
    {
        public string ResourcesFolder { get; set; }
        /// <summary>
        /// Embedded CSS, fonts and images default to true, and ResourcesFolder stays null until it
        /// is set.
        /// </summary>
        public bool ExportEmbeddedCss { get; set; } = true;
        public bool ExportEmbeddedFonts { get; set; } = true;
        public bool ExportEmbeddedImages { get; set; } = true;
        public Encoding Encoding { get; set; } = Encoding.UTF8;
    }
}
