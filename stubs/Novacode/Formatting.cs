// Stand-in for Novacode DocX (not served by the package registry).
namespace Novacode
{
    /// <summary>The kind of package a document is written as.</summary>
    public enum DocumentTypes
    {
        Document,
    }

    public enum Orientation
    {
        Portrait,
        Landscape,
    }

    /// <summary>Paragraph alignment; the names are WordprocessingML's values.</summary>
    public enum Alignment
    {
        left,
        center,
    }

    /// <summary>Underline styles; <c>singleLine</c> is WordprocessingML's <c>single</c>.</summary>
    public enum UnderlineStyle
    {
        singleLine,
    }

    /// <summary>How a table's column widths are chosen.</summary>
    public enum AutoFit
    {
        /// <summary>The widths set on the columns are kept.</summary>
        ColumnWidth,
    }

    public enum TableCellBorderType
    {
        Top,
        Bottom,
        Right,
    }

    /// <summary>Border line styles; the part after <c>Tcbs_</c> is WordprocessingML's value.</summary>
    public enum BorderStyle
    {
        Tcbs_single,
    }

    /// <summary>A cell border of a line style, half a point wide.</summary>
    public class Border
    {
        public BorderStyle Tcbs { get; set; }
    }

    /// <summary>The page layout of a document's section.</summary>
    public class PageLayout
    {
        private readonly DocX _document;

        internal PageLayout(DocX document)
        {
            _document = document;
        }

        /// <summary>Gets or sets the orientation; a change swaps the page's width and height.</summary>
        public Orientation Orientation
        {
            get => _document.PageOrientation;
            set
            {
                if (value == _document.PageOrientation)
                    return;
                _document.PageOrientation = value;
                var width = _document.PageWidth;
                _document.PageWidth = _document.PageHeight;
                _document.PageHeight = width;
            }
        }
    }
}
