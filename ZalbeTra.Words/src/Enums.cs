/*
 * Public enumerations for load and save formats, document node kinds, and paragraph, section,
 * list, tab and import formatting options. Each member takes an implicit value counting from zero
 * in declaration order, so inserting a member renumbers every later one.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZalbeTra.Words
{
    #region Enums

    public enum SaveFormat
    {
        /// <summary>
        /// Unknown is 0, so a default SaveFormat is Unknown.
        /// </summary>
        Unknown,
        Doc,
        Docx,
        Rtf,
        Html,
        Text,
        Pdf,
        Jpeg,
        Png,
    }

    public enum LoadFormat
    {
        /// <summary>
        /// Auto is 0, so a default LoadFormat is Auto; Unknown sits last.
        /// </summary>
        Auto,
        Doc,
        Docx,
        Rtf,
        Html,
        Text,
        Unknown,
    }

    public enum NodeType
    {
        /// <summary>
        /// Any is 0 and is the default NodeType; Unknown is last, at 19.
        /// </summary>
        Any,
        Document,
        Section,
        Body,
        Paragraph,
        Run,
        Table,
        Row,
        Cell,
        Shape,
        OfficeMath,
        FieldStart,
        FieldEnd,
        FieldSeparator,
        BookmarkStart,
        BookmarkEnd,
        SpecialChar,
        GroupShape,
        Tab,
        Unknown,
    }

    public enum ParagraphAlignment
    {
        Left,
        Center,
        Right,
        Justify,
        Distributed,
    }

    public enum LineSpacingRule
    {
        AtLeast,
        Exactly,
        Multiple,
    }

    public enum HeaderFooterType
    {
        HeaderPrimary,
        HeaderFirst,
        HeaderEven,
        FooterPrimary,
        FooterFirst,
        FooterEven,
    }

    public enum SectionStart
    {
        Continuous,
        NewColumn,
        NewPage,
        EvenPage,
        OddPage,
    }

    public enum Orientation
    {
        Portrait,
        Landscape,
    }

    public enum NumberStyle
    {
        Arabic,
        UppercaseRoman,
        LowercaseRoman,
        UppercaseLetter,
        LowercaseLetter,
        Bullet,
        None,
    }

    public enum Underline
    {
        /// <summary>
        /// None is 0, so an unset Underline means no underline.
        /// </summary>
        None,
        Single,
    }

    public enum TabAlignment
    {
        Left,
        Center,
        Right,
        Decimal,
        Bar,
        List,
    }

    public enum TabLeader
    {
        /// <summary>
        /// None is 0, the default leader.
        /// </summary>
        None,
        Dots,
        Dashes,
        Line,
        Heavy,
        MiddleDot,
    }

    public enum ImportFormatMode
    {
        /// <summary>
        /// UseDestinationStyles is 0 and is the default mode.
        /// </summary>
        UseDestinationStyles,
        KeepSourceFormatting,
        KeepDifferentStyles,
    }

    #endregion
}
