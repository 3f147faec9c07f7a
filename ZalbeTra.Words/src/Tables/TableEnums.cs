namespace ZalbeTra.Words.Tables
{
    /// <summary>
    /// None is 0, so an unset cell merge value means the cell is not merged.
    /// </summary>
    public enum CellMerge
    {
        None,
        /// <summary>
        /// First and Previous keep their declared order; any stored or cast numeric values depend
        /// on it.
        /// </summary>
        First,
        Previous,
    }

    /// <summary>
    /// Specifies a vertical alignment of the text in a table cell.
    /// </summary>
    public enum CellVerticalAlignment
    {
        /// <summary>
        /// Text will be vertically aligned to the top border of a cell.
        /// </summary>
        Top,
        /// <summary>
        /// Text will be vertically aligned to the center of a cell.
        /// </summary>
        Center,
        /// <summary>
        /// Text will be vertically aligned to the bottom border of the cell.
        /// </summary>
        Bottom,
    }

    /// <summary>
    /// Specifies a single border that can be part of a border collection.
    /// </summary>
    public enum WdBorderType
    {
        /// <summary>
        /// Border at the top of a cell.
        /// </summary>
        wdBorderTop,
        /// <summary>
        /// Border at the left of a cell.
        /// </summary>
        wdBorderLeft,
        /// <summary>
        /// Border at the bottom of the cell.
        /// </summary>
        wdBorderBottom,
        /// <summary>
        /// Border at the right of the cell.
        /// </summary>
        wdBorderRight,
    }

    /// <summary>
    /// None is 0, so an unset line style draws no line.
    /// </summary>
    public enum LineStyle
    {
        /// <summary>
        /// Reordering these members shifts the values of Single through Dashed.
        /// </summary>
        None,
        Single,
        Double,
        Dotted,
        Dashed,
    }
}
