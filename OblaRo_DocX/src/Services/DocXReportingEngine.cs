/*
 * Renders one objection report into a landscape .docx file with the DocX library and returns the
 * path of the written file. GenerateObjectionReport first builds a cover page with the title and a
 * color legend, then a single table whose row 0 is the header. Each report element is placed by
 * GetCurrentRow and written by a Write method, and its resulting row range is stored on the
 * element so that later placements and AddFinishingTouches can read it. Report columns map to one
 * or two table cells through GetColumnSpan and GetTableColumnIndex. GetRow and GetCell grow the
 * table on demand, so writers may address rows past its current end. Objections, responses and
 * rulings are written into the first row of their designation block, and AddFinishingTouches later
 * merges those cells down the block and adds borders and shading.
 */
using System;
using System.IO;
using System.Drawing;
using OblaRo.Collections;
using OblaRo.Drawing;
using Colors = OblaRo.Graphics.Colors;
using Color = OblaRo.Drawing.Color;
using NovaColor = System.Drawing.Color;
using OblaRo.Models;
using OblaRo.Reporting;
using OblaRo.Threading;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Linq;
using System.Threading.Tasks;
using Novacode;

namespace OblaRo.Services
{
    /// <summary>
    /// Registered under IWordReportingEngine. Callers get the written document's path from Generate
    /// and its extension from OutputFileExtension.
    /// </summary>
    [ServiceRegistration( aliases: typeof( IWordReportingEngine ) )]
    public class DocXReportingEngine : ServiceBase, IWordReportingEngine
    {
        public DocXReportingEngine( Lazy<IOblaRoContext> oblaRoContext ) : base( oblaRoContext ) { }

        public Task<string> Generate( IReadOnlyArray<Report> reports, string outputPath, IExecutionStatus status )
        {
            // The guard receives 1 as both the lower and the upper bound on the count, and only
            // reports[0] is rendered below.
            Guard.IsCountBetween( 1, 1, reports );
            var report = reports[ 0 ];
            Guard.IsNotNull( report, nameof( report ) );

            Task<string> result;

            if ( report is ObjectionReport objectionReport )
            {
                // All the rendering runs synchronously on the calling thread. Task.FromResult only
                // wraps the finished path.
                result = Task.FromResult( GenerateObjectionReport( objectionReport, outputPath, status ) );
            }
            else
            {
                // Only ObjectionReport is handled. Any other report type fails with an
                // ArgumentOutOfRangeException that names the reports argument.
                throw new ArgumentOutOfRangeException( nameof( reports ), $"Report type '{report.GetType().Name}' is not supported" );
            }

            return result;
        }

        /// <summary>
        /// Writes the whole document in one pass: cover page, page break, then the table. Inside
        /// the loop, each element's VerticalRange is assigned before the next element is placed,
        /// because GetCurrentRow computes the next start row from the ranges of earlier elements.
        /// Borders, shading and merges are left to AddFinishingTouches, which runs only after every
        /// row exists. Returns the path that was actually opened, which may differ from outputPath.
        /// </summary>
        protected string GenerateObjectionReport( ObjectionReport report, string outputPath, IExecutionStatus status )
        {
            // Trim removes the space left when the script id or name is empty; for example, an
            // empty id and the name "Trial" give " Trial", which trims to "Trial".
            status.Message = ( report.Script.Id + " " + report.Script.Name ).Trim();

            // The file is created at the path GetFirstAvailableFilePath returns for outputPath,
            // and that path, not outputPath, is what the caller receives.
            var filePath = OblaRoContext.FileManager.GetFirstAvailableFilePath( outputPath, null );

            // FileMode.Create truncates a file that already exists at filePath. The stream and the
            // DocX are both disposed when this block exits, so Save has to run inside it.
            using ( var stream = File.Open( filePath, FileMode.Create ) )
            using ( var doc = DocX.Create( stream, DocumentTypes.Document ) )
            {
                // Falls back from the cover page title to the report name and then to an empty
                // string, so SetFooter and InsertParagraph never receive null.
                var title = report.CoverPage?.Title ?? report.ReportName ?? string.Empty;

                // With a distinct first page, the cover page uses the first-page footer that
                // SetFooter builds, and that footer has no title text.
                doc.DifferentFirstPage = true;
                doc.PageLayout.Orientation = Orientation.Landscape;
                doc.PageWidth = 792f;
                doc.PageHeight = 612f;

                SetFooter( title, doc );

                var titleParagraph = doc.InsertParagraph( title );
                titleParagraph.Color( 68, 114, 196 ).FontSize( 32 ).UnderlineColor( NovaColor.Black ).UnderlineStyle( UnderlineStyle.singleLine );
                titleParagraph.Alignment = Alignment.center;

                // The legend is one centered paragraph. AppendLine puts the heading and each
                // highlighter name on a line of its own inside it.
                var colorsParagraph = doc.InsertParagraph();
                colorsParagraph.SpacingBefore( 48 );
                colorsParagraph.Alignment = Alignment.center;
                colorsParagraph.AppendLine( "Colors" ).FontSize( 16 );

                foreach ( var highlighter in report.Highlighters )
                {
                    // Highlighter colors go through the same ConstrainPerceivedBrightness call
                    // that WriteDesignations uses for designation text. Each legend entry
                    // therefore shows the color its designations are printed in.
                    var color = Colors.ConstrainPerceivedBrightness( highlighter.Color, report.MaxPerceivedTextLightness, 0f );
                    colorsParagraph.AppendLine( highlighter.Name ).Color( color.R, color.G, color.B );
                }

                // The page break ends the cover page, so the table starts on a new page.
                AddPageBreak( doc );

                var maxWidth = 876;
                var columnCount = 0;
                // The table width in cells is the sum of the column spans. For example,
                // Designations, Objections and Responses columns give 2 + 1 + 1 = 4 cells.
                foreach ( var column in report.Columns )
                {
                    columnCount += GetColumnSpan( column );
                }

                // The table starts with only the header row. GetRow and GetCell append rows as the
                // writers address them.
                var table = doc.InsertTable( 1, columnCount );
                SetColumnWidths( table, maxWidth, report );

                // WriteHeader returns the range 0..0, so body rows begin at row 1.
                var range = WriteHeader( table.Rows[ 0 ], table, report );
                var elementIndex = 0;
                var startRow = range.End + 1;

                foreach ( var element in report.Elements )
                {
                    // GetCurrentRow reads the VerticalRange of elements before this one, which is
                    // why each range is stored right after its write.
                    var row = GetCurrentRow( startRow, elementIndex, report.Elements, report );

                    if ( element is ObjectionReportDesignations designations )
                    {
                        range = WriteDesignations( table, designations, row, report );
                    }
                    else if ( element is ObjectionReportDepositionHeader header )
                    {
                        range = WriteDepositionHeader( table, header, row, report );
                    }
                    else if ( element is ObjectionReportTranscriptText transcriptText )
                    {
                        range = WriteTranscriptText( table, transcriptText, row, report );
                    }

                    // This range feeds GetCurrentRow for later elements, and AddFinishingTouches
                    // for borders, shading and merges.
                    element.VerticalRange = range;
                    elementIndex++;
                }

                // Runs after all elements, so the row count and every designation range are final
                // before borders are drawn and cells are merged.
                AddFinishingTouches( table, report );

                // Save writes into the open stream before the using blocks dispose the stream and
                // the document.
                doc.Save();
                return filePath;
            }
        }

        /// <summary>
        /// Each report column's label goes into the first cell of its span, bold and centered.
        /// Every cell of the span gets a bottom border. The last cell of the span gets a right
        /// border, except for the last report column. For example, a Designations column at cell 0
        /// with span 2 gets its label in cell 0, bottom borders on cells 0 and 1, and a right
        /// border on cell 1. Always returns the single-row range 0..0.
        /// </summary>
        protected static RangeI WriteHeader( Row headerRow, Table table, ObjectionReport report )
        {
            var columns = report.Columns;
            var columnIndex = 0;
            // TableHeader marks row 0 as the table's header row, which the OOXML tblHeader setting
            // repeats at the top of each page the table spans.
            headerRow.TableHeader = true;

            foreach ( var column in columns )
            {
                var cell = GetCell( table, 0, columnIndex );
                var span = GetColumnSpan( column );

                cell.Paragraphs.First().Alignment = GetHeaderAlignment( column );
                AppendText( cell, column.Header, true );

                for ( var i = columnIndex; i < columnIndex + span; i++ )
                {
                    var spanCell = GetCell( table, 0, i );
                    spanCell.SetBorder( TableCellBorderType.Bottom, BorderThin );
                    if ( i == columnIndex + span - 1 && column != columns.Last() )
                    {
                        spanCell.SetBorder( TableCellBorderType.Right, BorderThin );
                    }
                }

                // The index advances by the full span, so the next label lands after both cells of
                // a two-cell column.
                columnIndex += span;
            }

            return new RangeI( 0, 0 );
        }

        /// <summary>
        /// Writes one designation block starting at row and returns the rows it covers. Unless the
        /// arrangement is Transcript, a header row with the page-line range and the deposition id
        /// comes first. Each designation's lines follow, one row per line, in that designation's
        /// highlighter color. Example: row 5, not Transcript, designations of 3 and 2 lines: header
        /// at 5, lines at 6-8 and 9-10, returned range 5..10.
        /// </summary>
        protected static RangeI WriteDesignations( Table table, ObjectionReportDesignations el, int row, ObjectionReport report )
        {
            // column is the first cell of the designations column's span. The page-line goes in
            // this cell and the text in the cell to its right.
            var column = GetTableColumnIndex( el.Column, report );
            var startRow = row;

            // In the Transcript arrangement there is no per-block header row, and the designation
            // text is bold instead.
            var isTranscript = report.DesignationArrangement == DesignationArrangement.Transcript;
            var writeHeader = !isTranscript;
            var bold = isTranscript;

            if ( writeHeader )
            {
                // The header takes one row, so the text starts at the row after it.
                row = WriteDesignationHeader( table, el.Deposition, el.PageLineRange, column, row ).End + 1;
            }

            foreach ( var designation in el.Designations )
            {
                var color = Colors.ConstrainPerceivedBrightness( designation.Highlighter.Color, report.MaxPerceivedTextLightness, 0f );
                var range = WriteTranscriptText( table, designation, column, row, 0, color, bold );
                // A designation with no lines returns an empty range and does not advance the row.
                if ( !range.IsEmpty )
                {
                    row = range.End + 1;
                }
            }

            // After the loop, row points one past the last written row, so it is stepped back to
            // the last row. When nothing was written in the Transcript arrangement, the result is
            // a range that ends one row before startRow.
            row--;

            if ( el.Objections.Count > 0 )
            {
                // Objections go into startRow, the block's first row, whether that is the header
                // row or the first text row. AddFinishingTouches later merges those cells down to
                // the block's end.
                WriteObjections( table, el.Objections, startRow, report );
            }

            return new RangeI( startRow, row );
        }

        /// <summary>
        /// Fills the objection cells of one row. Objections are grouped by report column. Within a
        /// column, each objection is rendered from its side's format string: the range token is
        /// replaced by the objection's page-line range, and the text is split at the objection
        /// token. The part before the token becomes a bold label in the side's color, followed by
        /// the objection text. The responses and rulings of a group's objections are collected and
        /// then written into the same row.
        /// </summary>
        private static void WriteObjections( Table t, List<ObjectionReportObjection> elements, int row, ObjectionReport report )
        {
            if ( elements.Count == 0 )
                return;

            var responses = new List<ObjectionReportResponse>();
            var rulings = new List<ObjectionReportRuling>();

            // Grouping is by the Column reference, so objections aimed at different objections
            // columns land in different cells of the same row.
            foreach ( var group in elements.GroupBy( e => e.Column ) )
            {
                var column = group.Key;
                var columnIndex = GetTableColumnIndex( column, report );
                var cell = GetCell( t, row, columnIndex );
                var isFirst = true;

                // The lists are reused for each column group, so they hold only the responses and
                // rulings of the current group's objections.
                responses.Clear();
                rulings.Clear();

                foreach ( var objection in group )
                {
                    // The side picks both the format string and the color, so plaintiff and
                    // defendant entries in one cell can differ in both.
                    var isPlaintiff = objection.Objection.Side == Party.Plaintiff;
                    var format = isPlaintiff ? column.PlaintiffFormat : column.DefendantFormat;
                    var color = isPlaintiff ? column.PlaintiffColor : column.DefendantColor;

                    // Example: a format made of "P: " followed by the objection token splits into
                    // ["P: "], so "P: " is written in bold before the objection text. A format
                    // that is only the token yields no parts, because empty entries are removed,
                    // and then no label is written. Text after the token is not written, since
                    // only the first part is used.
                    var parts = format
                        .Replace( $"<{ObjectionReportFieldType.ObjectionToPgLnRange}>", objection.Objection.Range.ToString() )
                        .Split( new[] { $"<{ObjectionReportFieldType.Objection}>" }, StringSplitOptions.RemoveEmptyEntries );

                    // All entries go into the cell's first paragraph, so Str.Nl2 is appended as
                    // the separator between consecutive entries.
                    if ( !isFirst )
                    {
                        AppendText( cell, Str.Nl2, false );
                    }

                    var label = parts.FirstOrDefault();
                    if ( label != null )
                    {
                        AppendText( cell, label, true, color );
                    }

                    AppendText( cell, objection.Objection.Text, false, color );

                    responses.AddRange( objection.Responses );
                    rulings.AddRange( objection.Rulings );
                    isFirst = false;
                }

                // Called once per objections column group, after all of its objections. Responses
                // and rulings are regrouped by their own columns inside these calls.
                WriteResponses( t, responses, row, report );
                WriteRulings( t, rulings, row, report );
            }
        }

        /// <summary>
        /// Uses the same scheme as WriteObjections, for responses. Entries are grouped by their
        /// responses column and labeled from the side's format string, with the response range
        /// token substituted and the text split at the response token. All of them are written into
        /// the given row.
        /// </summary>
        private static void WriteResponses( Table t, List<ObjectionReportResponse> elements, int row, ObjectionReport report )
        {
            if ( elements.Count == 0 )
                return;

            foreach ( var group in elements.GroupBy( e => e.Column ) )
            {
                var column = group.Key;
                var columnIndex = GetTableColumnIndex( column, report );
                var cell = GetCell( t, row, columnIndex );
                var isFirst = true;

                foreach ( var response in group )
                {
                    var isPlaintiff = response.Response.Side == Party.Plaintiff;
                    var format = isPlaintiff ? column.PlaintiffFormat : column.DefendantFormat;
                    var color = isPlaintiff ? column.PlaintiffColor : column.DefendantColor;

                    var parts = format
                        .Replace( $"<{ObjectionReportFieldType.ResponseToPgLnRange}>", response.Response.Range.ToString() )
                        .Split( new[] { $"<{ObjectionReportFieldType.Response}>" }, StringSplitOptions.RemoveEmptyEntries );

                    if ( !isFirst )
                    {
                        AppendText( cell, Str.Nl2, false );
                    }

                    var label = parts.FirstOrDefault();
                    if ( label != null )
                    {
                        AppendText( cell, label, true, color );
                    }

                    AppendText( cell, response.Response.Text, false, color );
                    isFirst = false;
                }
            }
        }

        /// <summary>
        /// Rulings counterpart of WriteResponses. It substitutes the ruling range token and splits
        /// the format at the ruling token, writing every ruling of a column into that column's cell
        /// in the given row.
        /// </summary>
        private static void WriteRulings( Table t, List<ObjectionReportRuling> elements, int row, ObjectionReport report )
        {
            if ( elements.Count == 0 )
                return;

            foreach ( var group in elements.GroupBy( e => e.Column ) )
            {
                var column = group.Key;
                var columnIndex = GetTableColumnIndex( column, report );
                var cell = GetCell( t, row, columnIndex );
                var isFirst = true;

                foreach ( var ruling in group )
                {
                    var isPlaintiff = ruling.Ruling.Side == Party.Plaintiff;
                    var format = isPlaintiff ? column.PlaintiffFormat : column.DefendantFormat;
                    var color = isPlaintiff ? column.PlaintiffColor : column.DefendantColor;

                    var parts = format
                        .Replace( $"<{ObjectionReportFieldType.RulingOnPgLnRange}>", ruling.Ruling.Range.ToString() )
                        .Split( new[] { $"<{ObjectionReportFieldType.Ruling}>" }, StringSplitOptions.RemoveEmptyEntries );

                    if ( !isFirst )
                    {
                        AppendText( cell, Str.Nl2, false );
                    }

                    var label = parts.FirstOrDefault();
                    if ( label != null )
                    {
                        AppendText( cell, label, true, color );
                    }

                    AppendText( cell, ruling.Ruling.Text, false, color );
                    isFirst = false;
                }
            }
        }

        /// <summary>
        /// Writes a deposition header. The span from the first segment's first page-line to the
        /// last segment's last page-line goes in the column's first cell, and the deposition id
        /// goes beside it, both bold and centered. At least one segment is required, because
        /// Segments[0] is read directly.
        /// </summary>
        private static RangeI WriteDepositionHeader( Table table, ObjectionReportDepositionHeader el, int row, ObjectionReport report )
        {
            var startRow = row;
            // For any start row other than 2, the header goes one row lower and the row it was
            // given stays blank. The returned range still begins at startRow, so the blank row
            // counts as part of this element. Example: row 7 writes on row 8 and returns 7..8,
            // while row 2 writes on row 2 and returns 2..2.
            if ( row != 2 )
            {
                row++;
            }
            var endRow = row;

            var column = GetTableColumnIndex( el.Column, report );
            var deposition = el.Deposition;
            var rangeCell = GetCell( table, row, column );
            var idCell = GetCell( table, row, column + 1 );

            var firstPageLine = el.Segments[ 0 ].Limit.FirstPageLine;
            var segments = el.Segments;
            var lastPageLine = segments[ segments.Count - 1 ].Limit.LastPageLine;
            var rangeText = $"{firstPageLine} - {lastPageLine}";

            rangeCell.Paragraphs.First().Alignment = Alignment.center;
            AppendText( rangeCell, rangeText, true );

            var id = deposition.Id;
            idCell.Paragraphs.First().Alignment = Alignment.center;
            AppendText( idCell, id, true );

            return new RangeI( startRow, endRow );
        }

        /// <summary>
        /// Writes the one-row header of a designation block. The block's page-line range is
        /// centered in the first cell, with that cell's side margins removed, and the deposition id
        /// is left-aligned in the next cell. Returns a range of just that row.
        /// </summary>
        private static RangeI WriteDesignationHeader( Table table, Deposition depo, PageLineRange pgLnRange, int column, int row )
        {
            var rangeCell = GetCell( table, row, column );
            var idCell = GetCell( table, row, column + 1 );

            rangeCell.MarginLeft = 0;
            rangeCell.MarginRight = 0;
            rangeCell.Paragraphs.First().Alignment = Alignment.center;
            AppendText( rangeCell, $"{pgLnRange.Begin} - {pgLnRange.End}", true );

            idCell.Paragraphs.First().Alignment = Alignment.left;
            AppendText( idCell, depo.Id, true );

            return new RangeI( row, row );
        }

        /// <summary>
        /// Public entry for a standalone transcript element. It resolves the element's table column
        /// and writes its lines in black, not bold, with no padding.
        /// </summary>
        protected static RangeI WriteTranscriptText( Table table, ObjectionReportTranscriptText el, int row, ObjectionReport report )
        {
            var column = GetTableColumnIndex( el.Column, report );
            return WriteTranscriptText( table, el, column, row, 0 );
        }

        /// <summary>
        /// Writes one row per line, starting at row: the page-line in column and the line's
        /// prefixed text in column + 1. An element with no lines returns RangeI.Empty, which
        /// callers test before using End. Otherwise the range runs from the start row to the last
        /// row written, plus padAfter. For example, row 4 with three lines writes rows 4 to 6 and
        /// returns 4..6 when padAfter is 0.
        /// </summary>
        private static RangeI WriteTranscriptText( Table table, ObjectionReportTranscriptText el, int column, int row, int padAfter, Color? color = default, bool bold = false )
        {
            if ( el.Lines.Count == 0 )
                return RangeI.Empty;

            var startRow = row;
            var textColor = color ?? Colors.Black;

            foreach ( var line in el.Lines )
            {
                var pageLineCell = GetCell( table, row, column );
                var textCell = GetCell( table, row, column + 1 );
                // The cell two to the right is fetched without writing to it, which makes GetCell
                // add that row or column if the table lacks it.
                GetCell( table, row, column + 2 );

                var pageLine = line.PageLine.ToString();
                pageLineCell.Paragraphs.First().Alignment = Alignment.center;
                AppendText( pageLineCell, pageLine, bold, textColor );

                var text = line.PrefixedText;
                textCell.Paragraphs.First().Alignment = Alignment.left;
                AppendText( textCell, text, bold, textColor );

                row++;
            }

            return new RangeI( startRow, row - 1 + padAfter );
        }

        /// <summary>
        /// Applies borders, shading and merges once all rows exist. It first draws the vertical
        /// lines between report columns on every body row. Then, for each designation block, it
        /// shades the block's span, draws top and bottom borders, and merges the linked objections,
        /// responses and rulings cells down the block. Last, it merges the header cells of the
        /// two-cell columns.
        /// </summary>
        private static void AddFinishingTouches( Table table, ObjectionReport report )
        {
            var columnIndex = 0;
            var rows = table.Rows;

            // The last report column is skipped, so no right border is drawn on the table's outer
            // edge. Row 0 is skipped because WriteHeader already bordered it. Example:
            // Designations, Objections and Responses columns put right borders on cells 1 and 2
            // from row 1 down.
            foreach ( var column in report.Columns.Take( report.Columns.Count - 1 ) )
            {
                var span = GetColumnSpan( column );
                if ( column != report.Columns.Last() )
                {
                    for ( var rowIndex = 1; rowIndex < rows.Count; rowIndex++ )
                    {
                        // The row list read once above is passed in, so GetRow indexes it instead
                        // of reading table.Rows again for each cell.
                        GetCell( table, rowIndex, columnIndex + span - 1, rows ).SetBorder( TableCellBorderType.Right, BorderThin );
                    }
                }
                columnIndex += span;
            }

            foreach ( var element in report.Elements )
            {
                if ( !( element is ObjectionReportDesignations designations ) )
                    continue;

                // This range was stored by GenerateObjectionReport when the block was written.
                var range = designations.VerticalRange;
                var firstColumn = GetTableColumnIndex( designations.Column, report );
                var span = GetColumnSpan( designations.Column );

                for ( var tableColumn = firstColumn; tableColumn < firstColumn + span; tableColumn++ )
                {
                    for ( var tableRow = range.Begin; tableRow <= range.End; tableRow++ )
                    {
                        var cell = GetCell( table, tableRow, tableColumn );
                        // Index parity alternates the fill: blocks with an even Index are filled
                        // and blocks with an odd Index are left plain, so adjacent blocks can be
                        // told apart.
                        if ( designations.Index % 2 == 0 )
                        {
                            cell.FillColor = NovaColor.FromArgb( 16382457 );
                        }
                        if ( tableRow == range.Begin )
                        {
                            cell.SetBorder( TableCellBorderType.Top, BorderThin );
                        }
                        if ( tableRow == range.End )
                        {
                            cell.SetBorder( TableCellBorderType.Bottom, BorderThin );
                        }
                    }
                }

                // A block whose range Length is 1 gets no merges, only the shading and borders
                // applied above.
                if ( range.Length == 1 )
                    continue;

                // Linked columns refer to each other by position in report.Columns, not by table
                // cell index, so the report index is looked up here. Example: with Designations,
                // Objections having ObjectingToColumnIndex 0, and Responses having
                // RespondingToColumnIndex 1, a block over rows 3 to 7 merges table cells 2 and 3
                // from row 3 to row 7.
                var reportColumnIndex = report.Columns.IndexOf( element.Column );
                var objectionsColumns = report.Columns.OfType<ObjectionsColumn>().Where( c => c.ObjectingToColumnIndex == reportColumnIndex );

                foreach ( var objectionsColumn in objectionsColumns )
                {
                    var tableColumn = GetTableColumnIndex( objectionsColumn, report );
                    // The merge is vertical, and its top cell is the one where WriteObjections put
                    // the text. Shading and the top border go on that top cell, and the bottom
                    // border goes on the cell in the block's last row.
                    table.MergeCellsInColumn( tableColumn, range.Begin, range.End );
                    var cell = GetCell( table, range.Begin, tableColumn );
                    if ( designations.Index % 2 == 0 )
                    {
                        cell.FillColor = NovaColor.FromArgb( 16382457 );
                    }
                    cell.SetBorder( TableCellBorderType.Top, BorderThin );
                    cell = GetCell( table, range.End, tableColumn );
                    cell.SetBorder( TableCellBorderType.Bottom, BorderThin );
                }

                foreach ( var objectionsColumn in objectionsColumns )
                {
                    var objectionsColumnIndex = report.Columns.IndexOf( objectionsColumn );

                    // Responses and rulings columns hang off an objections column by its report
                    // index. The chain therefore runs from the designations column to its
                    // objections columns, and from those to their responses and rulings columns.
                    foreach ( var responsesColumn in report.Columns.OfType<ResponsesColumn>().Where( c => c.RespondingToColumnIndex == objectionsColumnIndex ) )
                    {
                        var tableColumn = GetTableColumnIndex( responsesColumn, report );
                        table.MergeCellsInColumn( tableColumn, range.Begin, range.End );
                        var cell = GetCell( table, range.Begin, tableColumn );
                        if ( designations.Index % 2 == 0 )
                        {
                            cell.FillColor = NovaColor.FromArgb( 16382457 );
                        }
                        cell.SetBorder( TableCellBorderType.Top, BorderThin );
                        cell = GetCell( table, range.End, tableColumn );
                        cell.SetBorder( TableCellBorderType.Bottom, BorderThin );
                    }

                    foreach ( var rulingsColumn in report.Columns.OfType<RulingsColumn>().Where( c => c.RulingOnColumnIndex == objectionsColumnIndex ) )
                    {
                        var tableColumn = GetTableColumnIndex( rulingsColumn, report );
                        table.MergeCellsInColumn( tableColumn, range.Begin, range.End );
                        var cell = GetCell( table, range.Begin, tableColumn );
                        if ( designations.Index % 2 == 0 )
                        {
                            cell.FillColor = NovaColor.FromArgb( 16382457 );
                        }
                        cell.SetBorder( TableCellBorderType.Top, BorderThin );
                        cell = GetCell( table, range.End, tableColumn );
                        cell.SetBorder( TableCellBorderType.Bottom, BorderThin );
                    }
                }
            }

            // The header cells of two-cell columns are merged last, after the body no longer
            // depends on header cell positions.
            var headerRow = table.Rows[ 0 ];
            columnIndex = 0;

            foreach ( var column in report.Columns )
            {
                var cell = GetCell( table, 0, columnIndex, rows );
                var span = GetColumnSpan( column );
                var isLast = column == report.Columns.Last();

                if ( span > 1 )
                {
                    // After a merge, the span is a single cell in this row, so later header cells
                    // shift left. That is why columnIndex advances by one per report column rather
                    // than by the span. Example: with Designations and Objections, merging cells
                    // 0-1 leaves Objections at index 1.
                    headerRow.MergeCells( columnIndex, columnIndex + span - 1 );
                    cell = GetCell( table, 0, columnIndex, rows );
                    // Extra paragraphs in the merged cell are removed, keeping only the first,
                    // which holds the label from WriteHeader.
                    while ( cell.Paragraphs.Count > 1 )
                    {
                        cell.Paragraphs.Last().Remove( false );
                    }
                    // The right border that WriteHeader put on the span's last cell goes away with
                    // that cell, so it is set again on the merged cell.
                    if ( !isLast )
                    {
                        cell.SetBorder( TableCellBorderType.Right, BorderThin );
                    }
                }

                columnIndex++;
            }
        }

        /// <summary>
        /// Returns the table cell index where a report column's span starts, by summing the spans
        /// of the columns before it, matched with ==. Example: Designations, Objections, Counters,
        /// Objections give 0, 2, 3 and 5. A column that is not in the list yields the total of all
        /// spans.
        /// </summary>
        public static int GetTableColumnIndex( ObjectionReportColumn column, ObjectionReport report )
        {
            var index = 0;
            foreach ( var c in report.Columns )
            {
                if ( c == column )
                    return index;
                index += GetColumnSpan( c );
            }
            return index;
        }

        /// <summary>
        /// Designations and counters columns take two cells, for the page-line and the text as
        /// WriteTranscriptText writes them. Every other column takes one cell.
        /// </summary>
        private static int GetColumnSpan( ObjectionReportColumn column )
        {
            return column is DesignationsColumn || column is CountersColumn ? 2 : 1;
        }

        private static Alignment GetHeaderAlignment( ObjectionReportColumn column )
        {
            return Alignment.center;
        }

        /// <summary>
        /// Gives the first cell of each two-cell column a fixed 96 and splits the rest of maxWidth
        /// by weight: 1.5 for the text cell of a two-cell column and 1 for each one-cell column.
        /// Example: maxWidth 876 with Designations, Objections and Responses leaves 780 for weights
        /// 1.5, 1 and 1 (sum 3.5). The widths are then 96, about 334.3, about 222.9 and about
        /// 222.9, adding up to 876.
        /// </summary>
        private static void SetColumnWidths( Table table, float maxWidth, ObjectionReport report )
        {
            var widths = new float[ table.ColumnCount ];
            var weights = new float[ table.ColumnCount ];
            var remainingWidth = maxWidth;

            foreach ( var column in report.Columns )
            {
                var index = GetTableColumnIndex( column, report );
                if ( column is DesignationsColumn || column is CountersColumn )
                {
                    widths[ index ] = 96f;
                    weights[ index + 1 ] = 1.5f;
                    remainingWidth -= widths[ index ];
                }
                else
                {
                    weights[ index ] = 1f;
                }
            }

            var totalWeight = weights.Sum();
            for ( var i = 0; i < widths.Length; i++ )
            {
                // A zero width marks a cell with no fixed width, and only those cells get a
                // weighted share.
                if ( widths[ i ] == 0f )
                {
                    widths[ i ] = weights[ i ] / totalWeight * remainingWidth;
                }
            }

            table.SetWidths( widths );
            // AutoFit.ColumnWidth keeps the widths just set instead of sizing the columns to their
            // content.
            table.AutoFit = AutoFit.ColumnWidth;
        }

        /// <summary>
        /// Returns the row at rowIndex, first appending rows until the table has one there, so
        /// writers can address any row below the current end. When a row list is passed, it is
        /// indexed directly instead of reading table.Rows again.
        /// </summary>
        private static Row GetRow( Table table, int rowIndex, List<Row> rows = null )
        {
            while ( table.RowCount <= rowIndex )
            {
                table.InsertRow();
            }

            if ( rows == null )
            {
                rows = table.Rows;
            }

            return rows[ rowIndex ];
        }

        /// <summary>
        /// Works like GetRow, but also appends columns until columnIndex exists, then returns that
        /// cell of the row.
        /// </summary>
        private static Cell GetCell( Table table, int rowIndex, int columnIndex, List<Row> rows = null )
        {
            var row = GetRow( table, rowIndex, rows );
            while ( table.ColumnCount <= columnIndex )
            {
                table.InsertColumn();
            }
            return row.Cells[ columnIndex ];
        }

        /// <summary>
        /// Appends a run to the cell's first paragraph, so repeated calls on one cell build a
        /// single paragraph of runs, and callers insert Str.Nl2 themselves to separate entries.
        /// Null or empty text writes nothing. Every run is font size 10 with its lines kept
        /// together, and it is bold or colored only when asked.
        /// </summary>
        private static void AppendText( Cell cell, string text, bool bold, Color? color = default )
        {
            if ( string.IsNullOrEmpty( text ) )
                return;

            // A cell without paragraphs gets one, so that Paragraphs[0] exists.
            if ( cell.Paragraphs.Count == 0 )
            {
                cell.InsertParagraph();
            }

            var paragraph = cell.Paragraphs[ 0 ].Append( text );
            if ( bold )
            {
                paragraph = paragraph.Bold();
            }
            paragraph.FontSize( 10 );
            paragraph.KeepLinesTogether( true );

            if ( color.HasValue )
            {
                paragraph.Color( color.Value.R, color.Value.G, color.Value.B );
            }
        }

        /// <summary>
        /// A single single-line border instance, shared by every SetBorder call in this class.
        /// </summary>
        private static Border BorderThin { get; } = new Border { Tcbs = BorderStyle.Tcbs_single };
        /// <summary>
        /// Extension of the .docx package that GenerateObjectionReport writes.
        /// </summary>
        public string OutputFileExtension { get => ".docx"; }

        /// <summary>
        /// Inserts an empty paragraph and puts a WordprocessingML run holding a page-type break at
        /// its start, which ends the page at that point.
        /// </summary>
        static void AddPageBreak( DocX doc )
        {
            var pb = doc.InsertParagraph();
            string pageBreak = @"<w:r xmlns:w=""http://schemas.openxmlformats.org/wordprocessingml/2006/main""><w:br w:type=""page""/></w:r>";
            var p = XElement.Parse( pageBreak );
            pb.Xml.AddFirst( p );
        }

        /// <summary>
        /// Picks the row where an element starts, based on the arrangement. StackedOffset puts each
        /// element below the previous one in any column. Stacked puts it below the last element in
        /// the same column, or at startRow if there is none.
        /// </summary>
        public static int GetCurrentRow( int startRow, int currentElementIndex, IReadOnlyList<ObjectionReportDeposition> elements, ObjectionReport report )
        {
            var el = elements[ currentElementIndex ];
            var column = el.Column;
            switch ( report.DesignationArrangement )
            {
                // Example: if the previous element covers rows 3 to 7, this element starts at row
                // 8, whatever its column.
                case DesignationArrangement.StackedOffset:
                    {
                        if ( currentElementIndex == 0 )
                            return startRow;
                        else
                            return elements[ currentElementIndex - 1 ].VerticalRange.End + 1;
                    }
                // Example: with elements in column A (rows 1-4), column B (rows 1-6), then column
                // A again, the third element starts at row 5, directly under the earlier column A
                // element.
                case DesignationArrangement.Stacked:
                    {
                        for ( var i = currentElementIndex - 1; i >= 0; i-- )
                        {
                            var el0 = elements[ i ];
                            if ( el0.Column == column )
                            {
                                return el0.VerticalRange.End + 1;
                            }
                        }

                        return startRow;
                    }

                case DesignationArrangement.Transcript:
                    {
                        // In Transcript, the first element and transcript text follow the Stacked rule.
                        if ( currentElementIndex == 0 || el is ObjectionReportTranscriptText )
                        {
                            for ( var i = currentElementIndex - 1; i >= 0; i-- )
                            {
                                var el0 = elements[ i ];
                                if ( el0.Column == column )
                                {
                                    return el0.VerticalRange.End + 1;
                                }
                            }

                            return startRow;
                        }

                        // For other elements, the scan goes back through the same column, and
                        // prevByColumn holds the row after the nearest same-column element.
                        // Meeting an ObjectionReportDesignation stops the scan and returns the
                        // later of that row and the row after the designation.
                        var prevByColumn = -1;
                        for ( var i = currentElementIndex - 1; i >= 0; i-- )
                        {
                            var el0 = elements[ i ];
                            if ( el0.Column == column )
                            {
                                if ( el0 is ObjectionReportDesignation )
                                {
                                    return Math.Max( prevByColumn, el0.VerticalRange.End + 1 );
                                }

                                if ( prevByColumn == -1 )
                                {
                                    prevByColumn = el0.VerticalRange.End + 1;
                                }
                            }

                        }
                        // With no ObjectionReportDesignation before it in the column, the element
                        // starts after the nearest same-column element, or at startRow when there
                        // is none. For example, a nearest element ending at 9 with startRow 1
                        // gives 10.
                        return Math.Max( prevByColumn, startRow );
                    }

                // Any arrangement not listed above fails with an ArgumentException.
                default: throw new ArgumentException( $"Unknown designation arrangement: '{report.DesignationArrangement}'" );
            }
        }

        /// <summary>
        /// Adds footers and fills them from raw WordprocessingML: a two-cell table with the title
        /// on the left and a right-aligned page number field on the right. The first-page footer
        /// has the same layout with an empty title cell.
        /// </summary>
        private static void SetFooter( string text, DocX doc )
        {
            doc.AddFooters();

            var footer = doc.Footers;

            // The title is spliced into XML text, so &, < and > are escaped first. The & must be
            // escaped before the others, or the & inside &lt; and &gt; would be escaped a second
            // time. Left unescaped, a title such as "A<B" would make XElement.Parse throw.
            text = text.Replace( "&", "&amp;" ).Replace( "<", "&lt;" ).Replace( ">", "&gt;" );
            var footerElementXml0 = XElement.Parse( @"
                <w:tbl xmlns:w=""http://schemas.openxmlformats.org/wordprocessingml/2006/main"" 
                xmlns:mc=""http://schemas.openxmlformats.org/markup-compatibility/2006"" 
                xmlns:w14=""http://schemas.microsoft.com/office/word/2010/wordml""
                mc:Ignorable=""w14"">

                <w:tblPr>
                    <w:tblW w:w=""0"" w:type=""auto""/>
                    <w:tblLook w:val=""04A0"" w:firstRow=""1"" w:lastRow=""0"" w:firstColumn=""1"" w:lastColumn=""0"" w:noHBand=""0"" w:noVBand=""1""/>
                </w:tblPr>
                <w:tblGrid>
                    <w:gridCol w:w=""6766""/>
                    <w:gridCol w:w=""6410""/>
                </w:tblGrid>
                <w:tr w:rsidR=""006E5DE3"" w14:paraId=""43BDF4F3"" w14:textId=""43868C30"" w:rsidTr=""006E5DE3"">
                    <w:tc>
                        <w:tcPr>
                            <w:tcW w:w=""6766"" w:type=""dxa""/>
                        </w:tcPr>
                        <w:p w14:paraId=""79CCE018"" w14:textId=""77777777"" w:rsidR=""006E5DE3"" w:rsidRDefault=""00000000"" w:rsidP=""009A678B"">
                            <w:r w:rsidRPr=""006E5DE3"">
                                <w:t>" + text + @"</w:t>
                            </w:r>
                        </w:p>
                    </w:tc>
                    <w:tc>
                        <w:tcPr>
                            <w:tcW w:w=""6410"" w:type=""dxa""/>
                        </w:tcPr>
                        <w:sdt>
                            <w:sdtPr>
                                <w:id w:val=""157571950""/>
                                    <w:docPartObj>
                                    <w:docPartGallery w:val=""Page Numbers (Top of Page)""/>
                                    <w:docPartUnique/>
                                </w:docPartObj>
                            </w:sdtPr>
                            <w:sdtContent>
                                <w:p w14:paraId=""1BBCD4EC"" w14:textId=""706890AB"" w:rsidR=""006E5DE3"" w:rsidRPr=""006E5DE3"" w:rsidRDefault=""00000000"" w:rsidP=""006E5DE3"">
                                    <w:pPr>
                                        <w:jc w:val=""right""/>
                                    </w:pPr>
                                    <w:r>
                                        <w:fldChar w:fldCharType=""begin""/>
                                    </w:r>
                                    <w:r>
                                        <w:instrText>PAGE</w:instrText>
                                    </w:r>
                                    <w:r>
                                        <w:fldChar w:fldCharType=""separate""/>
                                    </w:r>
                                    <w:r>
                                        <w:t>3</w:t>
                                    </w:r>
                                    <w:r>
                                        <w:rPr>
                                            <w:noProof/>
                                        </w:rPr>
                                        <w:fldChar w:fldCharType=""end""/>
                                    </w:r>
                                </w:p>
                            </w:sdtContent>
                        </w:sdt>
                    </w:tc>
                </w:tr>
            </w:tbl>" );
            // The odd footer carries the title and is used on the pages after the first, because
            // the caller sets DifferentFirstPage.
            footer.odd.Xml.AddFirst( footerElementXml0 );

            var footerElementXml1 = XElement.Parse( @"
            <w:tbl xmlns:w=""http://schemas.openxmlformats.org/wordprocessingml/2006/main"" 
                xmlns:mc=""http://schemas.openxmlformats.org/markup-compatibility/2006"" 
                xmlns:w14=""http://schemas.microsoft.com/office/word/2010/wordml""
                mc:Ignorable=""w14"">

                <w:tblPr>
                    <w:tblW w:w=""0"" w:type=""auto""/>
                    <w:tblLook w:val=""04A0"" w:firstRow=""1"" w:lastRow=""0"" w:firstColumn=""1"" w:lastColumn=""0"" w:noHBand=""0"" w:noVBand=""1""/>
                </w:tblPr>
                <w:tblGrid>
                    <w:gridCol w:w=""6766""/>
                    <w:gridCol w:w=""6410""/>
                </w:tblGrid>
                <w:tr w:rsidR=""006E5DE3"" w14:paraId=""43BDF4F3"" w14:textId=""43868C30"" w:rsidTr=""006E5DE3"">
                    <w:tc>
                        <w:tcPr>
                            <w:tcW w:w=""6766"" w:type=""dxa""/>
                        </w:tcPr>
                        <w:p w14:paraId=""79CCE018"" w14:textId=""77777777"" w:rsidR=""006E5DE3"" w:rsidRDefault=""00000000"" w:rsidP=""009A678B"">
                            <w:r w:rsidRPr=""006E5DE3"">
                                <w:t>" + string.Empty + @"</w:t>
                            </w:r>
                        </w:p>
                    </w:tc>
                    <w:tc>
                        <w:tcPr>
                            <w:tcW w:w=""6410"" w:type=""dxa""/>
                        </w:tcPr>
                        <w:sdt>
                            <w:sdtPr>
                                <w:id w:val=""157571950""/>
                                <w:docPartObj>
                                    <w:docPartGallery w:val=""Page Numbers (Top of Page)""/>
                                    <w:docPartUnique/>
                                </w:docPartObj>
                            </w:sdtPr>
                            <w:sdtContent>
                                <w:p w14:paraId=""1BBCD4EC"" w14:textId=""706890AB"" w:rsidR=""006E5DE3"" w:rsidRPr=""006E5DE3"" w:rsidRDefault=""00000000"" w:rsidP=""006E5DE3"">
                                    <w:pPr>
                                        <w:jc w:val=""right""/>
                                    </w:pPr>
                                    <w:r>
                                        <w:fldChar w:fldCharType=""begin""/>
                                    </w:r>
                                    <w:r>
                                        <w:fldChar w:fldCharType=""separate""/>
                                    </w:r>
                                    <w:r>
                                        <w:t>3</w:t>
                                    </w:r>
                                    <w:r>
                                        <w:rPr>
                                            <w:noProof/>
                                        </w:rPr>
                                        <w:fldChar w:fldCharType=""end""/>
                                    </w:r>
                                </w:p>
                            </w:sdtContent>
                        </w:sdt>
                    </w:tc>
                </w:tr>
            </w:tbl>" );
            // The first-page footer appears on the cover page because the caller sets
            // DifferentFirstPage.
            footer.first.Xml.AddFirst( footerElementXml1 );
        }
    }
}
