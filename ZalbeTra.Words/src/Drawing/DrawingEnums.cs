/*
 * Enumerations classifying image file formats and shape kinds.
 */
namespace ZalbeTra.Words.Drawing
{
    public enum ImageType
    {
        Unknown,
        Wmf,
        Emf,
        Jpeg,
        Png,
        Bmp,
        Gif,
    }

    public enum ShapeType
    {
        /// <summary>
        /// TextBox is 0, so a default ShapeType is TextBox, not Unknown.
        /// </summary>
        TextBox,
        Image,
        OleObject,
        Unknown,
    }
}
