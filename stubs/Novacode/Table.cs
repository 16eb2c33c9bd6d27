// Stand-in for Novacode DocX (not served by the package registry).
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using static Novacode.WordXml;

namespace Novacode
{
    /// <summary>
    /// A table (w:tbl) of a grid of columns. Rows and cells are read from the XML on each call, so
    /// merged cells show as one.
    /// </summary>
    public class Table
    {
        private int _columnCount;
        private float[] _widths;

        internal Table(int rowCount, int columnCount)
        {
            Xml = new XElement(W + "tbl",
                new XElement(W + "tblPr",
                    new XElement(W + "tblW", new XAttribute(W + "w", 0), new XAttribute(W + "type", "auto"))),
                new XElement(W + "tblGrid"));
            for (var i = 0; i < columnCount; i++)
                InsertColumn();
            for (var i = 0; i < rowCount; i++)
                InsertRow();
        }

        internal XElement Xml { get; }

        public List<Row> Rows => Xml.Elements(W + "tr").Select(tr => new Row(tr)).ToList();

        public int RowCount => Xml.Elements(W + "tr").Count();

        /// <summary>Gets the number of columns of the table's grid.</summary>
        public int ColumnCount => _columnCount;

        /// <summary>Sets how column widths are chosen.</summary>
        public AutoFit AutoFit
        {
            set => SetChild(Xml.Element(W + "tblPr"), "tblLayout", new XAttribute(W + "type", "fixed"));
        }

        /// <summary>Adds a row of empty cells at the end of the table.</summary>
        public Row InsertRow()
        {
            var tr = new XElement(W + "tr");
            for (var i = 0; i < _columnCount; i++)
                tr.Add(NewCell(i));
            Xml.Add(tr);
            return new Row(tr);
        }

        /// <summary>Adds a column of empty cells at the right of the table.</summary>
        public void InsertColumn()
        {
            Xml.Element(W + "tblGrid").Add(new XElement(W + "gridCol", new XAttribute(W + "w", Twips(WidthOf(_columnCount)))));
            foreach (var tr in Xml.Elements(W + "tr"))
                tr.Add(NewCell(_columnCount));
            _columnCount++;
        }

        /// <summary>Sets the widths, in points, of the grid's columns and of the cells in them.</summary>
        public void SetWidths(float[] widths)
        {
            _widths = widths.ToArray();
            var gridColumns = Xml.Element(W + "tblGrid").Elements(W + "gridCol").ToList();
            for (var i = 0; i < gridColumns.Count; i++)
                gridColumns[i].SetAttributeValue(W + "w", Twips(WidthOf(i)));
            foreach (var row in Rows)
                row.ApplyWidths(WidthOf);
        }

        /// <summary>
        /// Merges the cells of a column from <paramref name="startRow"/> to
        /// <paramref name="endRow"/> into one: the first cell takes the text of the others.
        /// </summary>
        public void MergeCellsInColumn(int columnIndex, int startRow, int endRow)
        {
            var rows = Rows;
            var first = rows[startRow].Cells[columnIndex];
            first.SetVerticalMerge("restart");
            for (var i = startRow + 1; i <= endRow; i++)
            {
                var cell = rows[i].Cells[columnIndex];
                first.TakeTextOf(cell);
                cell.SetVerticalMerge(null);
            }
        }

        private double WidthOf(int columnIndex) =>
            _widths is not null && columnIndex < _widths.Length ? _widths[columnIndex] : 72;

        private XElement NewCell(int columnIndex) =>
            new XElement(W + "tc",
                new XElement(W + "tcPr", new XElement(W + "tcW", new XAttribute(W + "w", Twips(WidthOf(columnIndex))), new XAttribute(W + "type", "dxa"))),
                new XElement(W + "p"));
    }

    /// <summary>A table row (w:tr).</summary>
    public class Row
    {
        internal Row(XElement xml)
        {
            Xml = xml;
        }

        internal XElement Xml { get; }

        public List<Cell> Cells => Xml.Elements(W + "tc").Select(tc => new Cell(tc)).ToList();

        /// <summary>Gets or sets whether the row repeats at the top of each page.</summary>
        public bool TableHeader
        {
            get => Xml.Element(W + "trPr")?.Element(W + "tblHeader") is not null;
            set
            {
                if (value)
                    SetChild(Properties(Xml, "trPr"), "tblHeader");
                else
                    Xml.Element(W + "trPr")?.Element(W + "tblHeader")?.Remove();
            }
        }

        /// <summary>
        /// Merges the cells from <paramref name="startIndex"/> to <paramref name="endIndex"/> into
        /// the first: it spans their grid columns and takes their paragraphs.
        /// </summary>
        public void MergeCells(int startIndex, int endIndex)
        {
            var cells = Cells;
            var first = cells[startIndex];
            var span = first.GridSpan;
            var width = first.Width;
            for (var i = startIndex + 1; i <= endIndex; i++)
            {
                span += cells[i].GridSpan;
                width += cells[i].Width;
                first.Xml.Add(cells[i].Xml.Elements().Where(e => e.Name != W + "tcPr").ToList());
                cells[i].Xml.Remove();
            }
            first.GridSpan = span;
            first.Width = width;
        }

        internal void ApplyWidths(System.Func<int, double> widthOf)
        {
            var column = 0;
            foreach (var cell in Cells)
            {
                var span = cell.GridSpan;
                cell.Width = Enumerable.Range(column, span).Sum(widthOf);
                column += span;
            }
        }
    }

    /// <summary>A table cell (w:tc); it always holds at least one paragraph.</summary>
    public class Cell
    {
        internal Cell(XElement xml)
        {
            Xml = xml;
        }

        internal XElement Xml { get; }

        public List<Paragraph> Paragraphs => Xml.Elements(W + "p").Select(p => new Paragraph(p)).ToList();

        /// <summary>Sets the cell's background colour.</summary>
        public System.Drawing.Color FillColor
        {
            set => SetChild(CellProperties, "shd", new XAttribute(W + "val", "clear"), new XAttribute(W + "color", "auto"),
                new XAttribute(W + "fill", $"{value.R:X2}{value.G:X2}{value.B:X2}"));
        }

        /// <summary>Gets or sets the space, in points, between the cell's left edge and its text.</summary>
        public double MarginLeft
        {
            get => GetMargin("left");
            set => SetMargin("left", value);
        }

        /// <summary>Gets or sets the space, in points, between the cell's text and its right edge.</summary>
        public double MarginRight
        {
            get => GetMargin("right");
            set => SetMargin("right", value);
        }

        /// <summary>Adds an empty paragraph at the end of the cell.</summary>
        public Paragraph InsertParagraph()
        {
            var paragraph = Paragraph.Create(null);
            Xml.Add(paragraph.Xml);
            return paragraph;
        }

        public void SetBorder(TableCellBorderType borderType, Border border)
        {
            var borders = CellProperties.Element(W + "tcBorders") ?? SetChild(CellProperties, "tcBorders");
            SetChild(borders, borderType.ToString().ToLowerInvariant(),
                new XAttribute(W + "val", border.Tcbs.ToString().Substring("Tcbs_".Length)),
                new XAttribute(W + "sz", 4), new XAttribute(W + "space", 0), new XAttribute(W + "color", "auto"));
        }

        internal int GridSpan
        {
            get => int.TryParse(CellProperties.Element(W + "gridSpan")?.Attribute(W + "val")?.Value, out var span) ? span : 1;
            set
            {
                if (value > 1)
                    SetChild(CellProperties, "gridSpan", new XAttribute(W + "val", value));
                else
                    CellProperties.Element(W + "gridSpan")?.Remove();
            }
        }

        internal double Width
        {
            get => double.TryParse(CellProperties.Element(W + "tcW")?.Attribute(W + "w")?.Value, out var twips) ? twips / 20 : 0;
            set => SetChild(CellProperties, "tcW", new XAttribute(W + "w", Twips(value)), new XAttribute(W + "type", "dxa"));
        }

        /// <summary>Starts ("restart") or continues (null) a vertical merge.</summary>
        internal void SetVerticalMerge(string value) =>
            SetChild(CellProperties, "vMerge", value is null ? new object[0] : new object[] { new XAttribute(W + "val", value) });

        /// <summary>Moves the paragraphs that hold text from <paramref name="other"/> to this cell.</summary>
        internal void TakeTextOf(Cell other)
        {
            var paragraphs = other.Xml.Elements(W + "p").Where(p => p.Descendants(W + "t").Any()).ToList();
            if (paragraphs.Count == 0)
                return;
            foreach (var paragraph in paragraphs)
                paragraph.Remove();
            if (!other.Xml.Elements(W + "p").Any())
                other.Xml.Add(new XElement(W + "p"));
            Xml.Add(paragraphs);
        }

        private XElement CellProperties => Properties(Xml, "tcPr");

        private double GetMargin(string side) =>
            double.TryParse(CellProperties.Element(W + "tcMar")?.Element(W + side)?.Attribute(W + "w")?.Value, out var twips) ? twips / 20 : 0;

        private void SetMargin(string side, double points)
        {
            var margins = CellProperties.Element(W + "tcMar") ?? SetChild(CellProperties, "tcMar");
            SetChild(margins, side, new XAttribute(W + "w", Twips(points)), new XAttribute(W + "type", "dxa"));
        }
    }
}
