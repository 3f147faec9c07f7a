namespace ZalbeTra.Words.Saving
{
    /// <summary>
    /// Allows you to customize the saving of images from a document.
    /// </summary>
    public interface IImageSavingCallback
    {
        /// <summary>
        /// Called when a document is being saved and allows customizing the saving process.
        /// </summary>
        void ImageSaving(ImageSavingArgs args);
    }

    /// <summary>
    /// Specifies how to handle mathematical content when exporting a document.
    /// </summary>
    public enum HtmlOfficeMathOutputMode
    {
        /// <summary>
        /// Office math objects in the document are rendered as images.
        /// </summary>
        Image,
        /// <summary>
        /// Office math objects in the document are rendered as MathML.
        /// </summary>
        MathML,
        /// <summary>
        /// Office math objects in the document are output as their internal text representation.
        /// </summary>
        Text,
    }

    /// <summary>
    /// External is the only mode that needs a second output file besides the HTML.
    /// </summary>
    public enum CssStyleSheetType
    {
        /// <summary>
        /// Style properties are exported inline to HTML elements.
        /// </summary>
        Inline,
        /// <summary>
        /// Style properties are exported to the Style element of the HTML header.
        /// </summary>
        Embedded,
        /// <summary>
        /// Style properties are exported to a separate file and the HTML file gets linked to it.
        /// </summary>
        External,
    }
}
