// Stand-in for DynamicPDF (ceTe.DynamicPDF, not served by the package registry).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ceTe.DynamicPDF.PageElements
{
    /// <summary>
    /// A table of columns and rows of cells. Each cell's settings it leaves unset come from its
    /// row's, then its column's, then the table's <see cref="CellDefault"/>. A row is as tall as
    /// its height or its tallest cell; rows that do not fit in the table's height are not drawn.
    /// </summary>
    public class Table2 : RotatingPageElement
    {
        public Table2()
            : this(0, 0, 0, 0)
        {
        }

        public Table2(float x, float y, float width, float height)
            : base(x, y, width, height)
        {
        }

        public Column2List Columns { get; } = new Column2List();

        public Row2List Rows { get; } = new Row2List();

        public CellDefault CellDefault { get; } = new CellDefault();

        /// <summary>Gets the border around the table.</summary>
        public Border Border { get; } = new Border();

        /// <summary>Gets or sets the space between cells, and between cells and the table's edge.</summary>
        public float CellSpacing { get; set; }

        public Color BackgroundColor { get; set; }

        internal override float MeasureHeight(float width) => Y + Layout().Sum(r => r.Height) + CellSpacing;

        internal override void Draw(DrawContext context)
        {
            var rows = Layout();
            var drawnHeight = rows.Sum(r => r.Height) + CellSpacing * (rows.Count + 1);
            var width = Columns.Sum(c => c.Width) + CellSpacing * (Columns.Count + 1);
            var content = context.Content;

            if (BackgroundColor is not null)
            {
                content.SaveState();
                content.SetColorFill(BackgroundColor.ToBaseColor());
                content.Rectangle(context.PdfX(X), context.PdfY(Y + drawnHeight), width, drawnHeight);
                content.Fill();
                content.RestoreState();
            }

            var top = Y + CellSpacing;
            foreach (var row in rows)
            {
                foreach (var cell in row.Cells)
                    cell.Draw(context, top, row.Height);
                top += row.Height + CellSpacing;
            }

            content.SaveState();
            if (Shapes.SetStroke(content, Border.Color ?? RgbColor.Black, Border.Width ?? 1, Border.LineStyle ?? LineStyle.Solid))
            {
                content.Rectangle(context.PdfX(X), context.PdfY(Y + drawnHeight), width, drawnHeight);
                content.Stroke();
            }
            content.RestoreState();
        }

        /// <summary>Places the cells of the rows that fit in the table's height.</summary>
        private List<RowLayout> Layout()
        {
            var rows = new List<RowLayout>();
            var used = CellSpacing;
            foreach (var row in Rows)
            {
                var cells = new List<CellLayout>();
                var column = 0;
                var left = X + CellSpacing;
                foreach (var cell in row.Cells)
                {
                    var span = Math.Max(1, cell.ColumnSpan);
                    var columns = Columns.Skip(column).Take(span).ToList();
                    var cellWidth = columns.Sum(c => c.Width) + CellSpacing * Math.Max(0, columns.Count - 1);
                    cells.Add(new CellLayout(cell, new CellSettings(cell, row, columns.FirstOrDefault(), this), left, cellWidth));
                    left += cellWidth + CellSpacing;
                    column += span;
                }

                var height = Math.Max(row.Height, Shapes.Max(cells.Select(c => c.ContentHeight)));
                // In this stub, a row that would go past the table's height ends the layout, so
                // that row and every later row are lost. DynamicPDF's Table2 keeps them instead:
                // its GetOverflowRows returns a table of those rows to place further on.
                if (Height > 0 && used + height + CellSpacing > Height + 0.01f)
                    break;
                rows.Add(new RowLayout(cells, height));
                used += height + CellSpacing;
            }
            return rows;
        }

        private sealed class RowLayout
        {
            public RowLayout(List<CellLayout> cells, float height)
            {
                Cells = cells;
                Height = height;
            }

            public List<CellLayout> Cells { get; }

            public float Height { get; }
        }

        private sealed class CellLayout
        {
            private readonly Cell2 _cell;
            private readonly CellSettings _settings;
            private readonly float _left;
            private readonly float _width;
            private readonly IReadOnlyList<string> _lines;

            public CellLayout(Cell2 cell, CellSettings settings, float left, float width)
            {
                _cell = cell;
                _settings = settings;
                _left = left;
                _width = width;
                var inner = Math.Max(0, width - 2 * settings.Padding);
                if (cell.Element is not null)
                {
                    ContentHeight = cell.Element.MeasureHeight(inner) + 2 * settings.Padding;
                }
                else
                {
                    _lines = TextLayout.Wrap(cell.Text, settings.Font, settings.FontSize, inner);
                    ContentHeight = TextLayout.HeightOf(_lines.Count, settings.Font, settings.FontSize) + 2 * settings.Padding;
                }
            }

            public float ContentHeight { get; }

            public void Draw(DrawContext context, float top, float height)
            {
                var content = context.Content;
                var padding = _settings.Padding;
                if (_settings.BackgroundColor is not null)
                {
                    content.SaveState();
                    content.SetColorFill(_settings.BackgroundColor.ToBaseColor());
                    content.Rectangle(context.PdfX(_left), context.PdfY(top + height), _width, height);
                    content.Fill();
                    content.RestoreState();
                }

                var free = height - ContentHeight;
                var offset = _settings.VAlign == VAlign.Center ? free / 2 : _settings.VAlign == VAlign.Bottom ? free : 0;
                if (_cell.Element is not null)
                    _cell.Element.Draw(context.Offset(_left + padding, top + padding + offset));
                else if (_lines.Count > 0)
                    TextLayout.DrawLines(context, _lines, _settings.Font, _settings.FontSize, _settings.TextColor, _settings.Align, _left + padding, top + padding + offset, _width - 2 * padding);

                DrawSide(context, _settings.Side(b => b.Top), _left, top, _left + _width, top);
                DrawSide(context, _settings.Side(b => b.Bottom), _left, top + height, _left + _width, top + height);
                DrawSide(context, _settings.Side(b => b.Left), _left, top, _left, top + height);
                DrawSide(context, _settings.Side(b => b.Right), _left + _width, top, _left + _width, top + height);
            }

            private static void DrawSide(DrawContext context, (Color Color, float Width, LineStyle Style) side, float x1, float y1, float x2, float y2)
            {
                var content = context.Content;
                content.SaveState();
                if (Shapes.SetStroke(content, side.Color, side.Width, side.Style))
                {
                    content.MoveTo(context.PdfX(x1), context.PdfY(y1));
                    content.LineTo(context.PdfX(x2), context.PdfY(y2));
                    content.Stroke();
                }
                content.RestoreState();
            }
        }

        /// <summary>The settings of one cell, each taken from the first of cell, row, column and table that sets it.</summary>
        private sealed class CellSettings
        {
            private readonly CellDefault[] _defaults;
            private readonly Cell2 _cell;

            public CellSettings(Cell2 cell, Row2 row, Column2 column, Table2 table)
            {
                _cell = cell;
                _defaults = new[] { row.CellDefault, column?.CellDefault, table.CellDefault }.Where(d => d is not null).ToArray();
                Font = cell.Font ?? _defaults.Select(d => d.Font).FirstOrDefault(f => f is not null) ?? Font.Helvetica;
                FontSize = cell.FontSize ?? _defaults.Select(d => d.FontSize).FirstOrDefault(s => s.HasValue) ?? 12;
                TextColor = cell.TextColor ?? _defaults.Select(d => d.TextColor).FirstOrDefault(c => c is not null) ?? RgbColor.Black;
                BackgroundColor = cell.BackgroundColor ?? _defaults.Select(d => d.BackgroundColor).FirstOrDefault(c => c is not null);
                Align = cell.Align ?? _defaults.Select(d => d.Align).FirstOrDefault(a => a.HasValue) ?? TextAlign.Left;
                VAlign = cell.VAlign ?? _defaults.Select(d => d.VAlign).FirstOrDefault(a => a.HasValue) ?? DynamicPDF.VAlign.Top;
                Padding = cell.Padding.Value ?? _defaults.Select(d => d.Padding.Value).FirstOrDefault(p => p.HasValue) ?? 2;
            }

            public Font Font { get; }

            public float FontSize { get; }

            public Color TextColor { get; }

            public Color BackgroundColor { get; }

            public TextAlign Align { get; }

            public VAlign VAlign { get; }

            public float Padding { get; }

            /// <summary>Resolves one side of the border: the side's own setting, then the whole border's, from cell to table.</summary>
            public (Color Color, float Width, LineStyle Style) Side(Func<Border, BorderSide> sideOf)
            {
                var borders = new[] { _cell.Border }.Concat(_defaults.Select(d => d.Border)).ToList();
                var candidates = borders.SelectMany(b => new IBorderLine[] { sideOf(b), b }).ToList();
                return (candidates.Select(c => c.Color).FirstOrDefault(c => c is not null) ?? RgbColor.Black,
                        candidates.Select(c => c.Width).FirstOrDefault(w => w.HasValue) ?? 1,
                        candidates.Select(c => c.LineStyle).FirstOrDefault(s => s.HasValue) ?? DynamicPDF.LineStyle.Solid);
            }
        }
    }

    /// <summary>The columns of a table.</summary>
    public class Column2List : IEnumerable<Column2>
    {
        private readonly List<Column2> _columns = new List<Column2>();

        public int Count => _columns.Count;

        public Column2 Add(float width)
        {
            var column = new Column2(width);
            _columns.Add(column);
            return column;
        }

        public IEnumerator<Column2> GetEnumerator() => _columns.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Column2
    {
        internal Column2(float width)
        {
            Width = width;
        }

        public float Width { get; set; }

        public CellDefault CellDefault { get; } = new CellDefault();
    }

    /// <summary>The rows of a table.</summary>
    public class Row2List : IEnumerable<Row2>
    {
        private readonly List<Row2> _rows = new List<Row2>();

        public int Count => _rows.Count;

        public Row2 this[int index] => _rows[index];

        /// <summary>Adds a row at least <paramref name="height"/> tall.</summary>
        public Row2 Add(float height) => Add(height, null, null);

        /// <summary>Adds a row whose cells' text is in <paramref name="font"/> at <paramref name="fontSize"/>.</summary>
        public Row2 Add(float height, Font font, float? fontSize)
        {
            var row = new Row2(height);
            row.CellDefault.Font = font;
            row.CellDefault.FontSize = fontSize;
            _rows.Add(row);
            return row;
        }

        public IEnumerator<Row2> GetEnumerator() => _rows.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Row2
    {
        internal Row2(float height)
        {
            Height = height;
        }

        /// <summary>Gets or sets the row's least height.</summary>
        public float Height { get; set; }

        public Cell2List Cells { get; } = new Cell2List();

        public CellDefault CellDefault { get; } = new CellDefault();
    }

    /// <summary>The cells of a row, left to right.</summary>
    public class Cell2List : IEnumerable<Cell2>
    {
        private readonly List<Cell2> _cells = new List<Cell2>();

        public int Count => _cells.Count;

        public Cell2 this[int index] => _cells[index];

        public Cell2 Add(string text) => Add(new Cell2 { Text = text });

        public Cell2 Add(string text, int columnSpan) => Add(new Cell2 { Text = text, ColumnSpan = columnSpan });

        public Cell2 Add(string text, Font font, float? fontSize) => Add(new Cell2 { Text = text, Font = font, FontSize = fontSize });

        public Cell2 Add(string text, Font font, float? fontSize, Color textColor, Color backgroundColor) =>
            Add(text, font, fontSize, textColor, backgroundColor, 1);

        public Cell2 Add(string text, Font font, float? fontSize, Color textColor, Color backgroundColor, int columnSpan) =>
            Add(new Cell2 { Text = text, Font = font, FontSize = fontSize, TextColor = textColor, BackgroundColor = backgroundColor, ColumnSpan = columnSpan });

        /// <summary>Adds a cell that holds a page element (such as a table) rather than text.</summary>
        public Cell2 Add(PageElement element) => Add(element, 1);

        /// <summary>Adds a cell over <paramref name="columnSpan"/> columns that holds a page element.</summary>
        public Cell2 Add(PageElement element, int columnSpan) => Add(new Cell2 { Element = element, ColumnSpan = columnSpan });

        private Cell2 Add(Cell2 cell)
        {
            _cells.Add(cell);
            return cell;
        }

        public IEnumerator<Cell2> GetEnumerator() => _cells.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A cell: text or a page element, over one or more columns; unset settings come from its defaults.</summary>
    public class Cell2
    {
        public string Text { get; set; }

        internal PageElement Element { get; set; }

        public int ColumnSpan { get; set; } = 1;

        public Font Font { get; set; }

        public float? FontSize { get; set; }

        public Color TextColor { get; set; }

        public Color BackgroundColor { get; set; }

        public TextAlign? Align { get; set; }

        public VAlign? VAlign { get; set; }

        public CellPadding Padding { get; } = new CellPadding();

        public Border Border { get; } = new Border();
    }

    /// <summary>Settings of the cells of a table, row or column that leave them unset.</summary>
    public class CellDefault
    {
        public Font Font { get; set; }

        public float? FontSize { get; set; }

        public Color TextColor { get; set; }

        public Color BackgroundColor { get; set; }

        public TextAlign? Align { get; set; }

        public VAlign? VAlign { get; set; }

        public CellPadding Padding { get; } = new CellPadding();

        public Border Border { get; } = new Border();
    }

    /// <summary>The space between a cell's edges and its content.</summary>
    public class CellPadding
    {
        /// <summary>Gets or sets the padding on every side; null leaves it to the defaults.</summary>
        public float? Value { get; set; }
    }

    internal interface IBorderLine
    {
        Color Color { get; }

        float? Width { get; }

        LineStyle? LineStyle { get; }
    }

    /// <summary>One side of a border; unset settings come from the whole border.</summary>
    public class BorderSide : IBorderLine
    {
        public Color Color { get; set; }

        public float? Width { get; set; }

        public LineStyle? LineStyle { get; set; }
    }

    /// <summary>A border: settings of all four sides, each of which a side may set for itself.</summary>
    public class Border : IBorderLine
    {
        public Color Color { get; set; }

        public float? Width { get; set; }

        public LineStyle? LineStyle { get; set; }

        public BorderSide Top { get; } = new BorderSide();

        public BorderSide Bottom { get; } = new BorderSide();

        public BorderSide Left { get; } = new BorderSide();

        public BorderSide Right { get; } = new BorderSide();
    }
}
