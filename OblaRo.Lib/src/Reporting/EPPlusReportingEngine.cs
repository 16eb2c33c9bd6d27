/*
 * Writes one ObjectionReport to an Excel workbook through EPPlus, with report columns side by side
 * and deposition elements stacked down the sheet. Generate checks that exactly one report was
 * passed and hands it to GenerateObjectionReport. That method writes the header row, then walks
 * the elements in list order. For each element it asks GetCurrentRow for a starting row, calls a
 * writer chosen by element type, and stores the returned row range on the element. Those stored
 * ranges are the shared state: later placements read them, so elements must be processed in order.
 * Objection, response and ruling text is wrapped at 30 characters per row by WriteSplit and
 * GetSplitText, and AddRichText appends formatted runs to cells.
 */
using MvvmCross;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using Colors = OblaRo.Graphics.Colors;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.Reporting
{
    /// <summary>
    /// Registered as the IExcelReportingEngine implementation with per-dependency scope. The class
    /// has no fields of its own, so a report's layout state lives in locals and in the report's
    /// elements.
    /// </summary>
    [ServiceRegistration( ServiceInstanceScope.InstancePerDependency, typeof( IExcelReportingEngine))]
    public class EPPlusReportingEngine : ServiceBase, IExcelReportingEngine
    {
        #region Constructor

        /// <summary>
        /// The lazy context goes to the base class; GenerateObjectionReport uses its FileManager to
        /// choose the file it writes.
        /// </summary>
        public EPPlusReportingEngine( Lazy<IOblaRoContext> oblaRoContext ) : base( oblaRoContext ) { }

        #endregion

        #region Implementation

        /// <summary>
        /// Accepts exactly one report; any other count fails the guard. The work runs synchronously
        /// and its result is wrapped in an already finished task holding the saved file path.
        /// </summary>
        public Task<string> Generate( IReadOnlyArray<Report> reports, string outputPath, IExecutionStatus status )
        {
            Guard.IsCountBetween( 1, 1, reports, nameof( reports ) );
            var report = reports[0];
            Guard.IsNotNull( report, nameof( report ) );
            // Only ObjectionReport is supported; any other report type throws ArgumentException.
            if( report is ObjectionReport objRpt )
                return Task.FromResult( GenerateObjectionReport( objRpt, outputPath, status ) );
            else
                throw new ArgumentException( "Unknown report type." );
        }

        protected string GenerateObjectionReport( ObjectionReport report, string outputPath, IExecutionStatus status )
        {
            status.Message = $"{report.Script.Id} {report.Script.Name}".Trim();

            // The path returned by the file manager, not outputPath, is the file written and the
            // value returned.
            var resolvedPath = OblaRoContext.FileManager.GetFirstAvailableFilePath( outputPath );
            var elements = report.Elements;
            using( var package = new ExcelPackage( new FileInfo( resolvedPath ) ) )
            {
                var workbook = package.Workbook;
                var worksheet = workbook.Worksheets.Add( "Report" );
                var prevRange = WriteHeader( worksheet, report );
                var elementIndex = 0;
                // The header fills row 1, so the first element starts at row 2.
                var currentRow = prevRange.End + 1;
                foreach( var element in elements )
                {
                    // Must run after every earlier element has its VerticalRange, because the row
                    // is derived from those stored ranges.
                    var row = GetCurrentRow( currentRow, elementIndex, elements, report );
                    if( element is ObjectionReportDesignations desEl )
                        prevRange = WriteDesignations( worksheet, desEl, row, report );
                    else if( element is ObjectionReportDepositionHeader depoHdr )
                        prevRange = WriteDepositionHeader( worksheet, depoHdr, row, report );
                    else if( element is ObjectionReportTranscriptText transTxt )
                        prevRange = WriteTranscriptText( worksheet, transTxt, row, report );
                    // Stored so later elements can be placed below this one. An element matching
                    // none of the three types is not written and receives the previous element's
                    // range.
                    element.VerticalRange = prevRange;

                    elementIndex++;
                }
                workbook.Calculate(); // NOTE: This is critical so that objection/response/ruling columns are sized correctly.
                package.Save();
            }

            return resolvedPath;
        }

        /// <summary>
        /// Returns the first worksheet row for elements[currentElementIndex], using only the rows
        /// already claimed by earlier elements, so it must be called in list order. The first
        /// element always starts at startRow.
        /// </summary>
        public static int GetCurrentRow( int startRow, int currentElementIndex, IReadOnlyList<ObjectionReportDeposition> elements, ObjectionReport report )
        {
            var element = elements[currentElementIndex];
            var currentCol = element.Column;
            switch( report.DesignationArrangement )
            {
                // Stacked: each column fills on its own. An element goes one row below the latest
                // earlier element in its column, or at startRow if that column is still empty.
                // Example: if this column's last element ended at row 14, this one starts at 15.
                case DesignationArrangement.Stacked:
                    if( currentElementIndex == 0 )
                        return startRow;
                    for( var i = currentElementIndex - 1; i >= 0; i-- )
                    {
                        var testEl = elements[i];
                        if( testEl.Column == currentCol )
                        {
                            return testEl.VerticalRange.End + 1;
                        }
                    }
                    return startRow;
                // StackedOffset ignores columns: every element starts one row below the previous
                // element, so elements in different columns never share rows.
                case DesignationArrangement.StackedOffset:
                    if( currentElementIndex == 0 )
                        return startRow;
                    return elements[currentElementIndex - 1].VerticalRange.End + 1;
                // Transcript: transcript text is placed as in Stacked; every other element type
                // leaves the switch and uses the search below.
                case DesignationArrangement.Transcript:
                    if( currentElementIndex == 0 )
                        return startRow;
                    if( !( element is ObjectionReportTranscriptText ) )
                        break;
                    for( var i = currentElementIndex - 1; i >= 0; i-- )
                    {
                        var testEl = elements[i];
                        if( testEl.Column == currentCol )
                        {
                            return testEl.VerticalRange.End + 1;
                        }
                    }
                    return startRow;
                // Any other arrangement value throws.
                default:
                    throw new ArgumentException( $"Unknown designation arrangement: '{report.DesignationArrangement}'" );
            }
            // NOTE: The below logic applies to non-transcript-text elements in the Transcript arrangement.
            var finalRow = -1;
            // Walks back over same-column elements; the nearest one sets finalRow. If a
            // designation is met, the result is the later of finalRow and the row after that
            // designation. Example: a designation ends at row 10 and a later header in the same
            // column ends at 12, so finalRow is 13 and 13 is returned.
            for( var i = currentElementIndex - 1; i >= 0; i-- )
            {
                var testEl = elements[i];
                if( testEl.Column == currentCol )
                {
                    if( testEl is ObjectionReportDesignation )
                        return Math.Max( finalRow, testEl.VerticalRange.End + 1 ); // If the last element was a designation, don't bother with the rest of the loop, just put the new element immediately after the designation.
                    if( finalRow == -1 )
                        finalRow = testEl.VerticalRange.End + 1;
                }
            }
            // With no earlier element in its column, the element starts at startRow.
            return Math.Max( finalRow, startRow );
        }

        /// <summary>
        /// Returns the 1-based worksheet column where a report column begins, by summing the spans
        /// of the columns listed before it. Example: designations (span 3), objections (span 1),
        /// counters gives 1, 4 and 5. A column not found by == gets the first column past all of
        /// them.
        /// </summary>
        public int GetColumnNumber( ObjectionReportColumn column, ObjectionReport report )
        {
            var colNum = 1;
            foreach( var testCol in report.Columns )
            {
                if( testCol == column )
                    return colNum;
                colNum += GetColumnSpan( testCol, out var _ );
            }
            return colNum;
        }

        /// <summary>
        /// Designation and counter columns take three worksheet columns (the page-line, text and
        /// count cells that WriteTranscriptText fills), with widths 15, 50 and 8. Every other
        /// column takes one column of width 30.
        /// </summary>
        private int GetColumnSpan( ObjectionReportColumn column, out float[] widths )
        {
            if( column is DesignationsColumn || column is CountersColumn )
            {
                widths = new[] { 15f, 50f, 8f };
                return 3;
            }
            widths = new[] { 30f };
            return 1;
        }

        #endregion

        #region Writers

        /// <summary>
        /// Fills row 1 with one header per report column. Each header is merged across its span,
        /// centered and underlined with a thin border, and the widths of the worksheet columns it
        /// covers are set.
        /// </summary>
        protected RangeI WriteHeader( ExcelWorksheet worksheet, ObjectionReport report )
        {
            var columns = report.Columns;
            var colIndex = 1;
            foreach( var column in columns )
            {
                var span = GetColumnSpan( column, out var widths );
                var cell = worksheet.Cells[1, colIndex, 1, colIndex + span - 1];
                if( span > 1 )
                {
                    cell.Merge = true;
                    for( var i = 0; i < widths.Length && i < span; i++ )
                    {
                        var width = widths[i];
                        worksheet.Column( colIndex + i ).Width = width;
                    }
                }
                else
                {
                    if( widths.Length > 0 )
                        worksheet.Column( colIndex ).Width = widths[0];
                }
                // Draws a thin left border down the whole worksheet column just after this span.
                // This separates it from the next report column, and a border also follows the
                // last one.
                worksheet.Column( colIndex + span ).Style.Border.Left.Style = ExcelBorderStyle.Thin;

                cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                cell.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                AddRichText( cell, column.Header, true );

                colIndex += span;
            }

            // The header always fills only row 1; the caller starts elements at End + 1.
            return new RangeI( 1, 1 );
        }

        /// <summary>
        /// Converts the report column to its first worksheet column and passes the work to the
        /// overload that writes the lines.
        /// </summary>
        protected RangeI WriteTranscriptText( ExcelWorksheet worksheet, ObjectionReportTranscriptText el, int row, ObjectionReport report )
        {
            var colIndex = GetColumnNumber( el.Column, report );
            return WriteTranscriptText( worksheet, el, colIndex, row );
        }

        /// <summary>
        /// Writes an optional header row, then each designation's lines in the designation column,
        /// then objections beside them. Returns the rows from row down to the lowest row reached by
        /// the text or the objections.
        /// </summary>
        protected RangeI WriteDesignations( ExcelWorksheet worksheet, ObjectionReportDesignations el, int row, ObjectionReport report )
        {
            var colIndex = GetColumnNumber( el.Column, report );
            var startRow = row;
            var isTranscript = report.DesignationArrangement == DesignationArrangement.Transcript;
            // Outside the Transcript arrangement a block starts with a header giving the page-line
            // range, the deposition and the first designation's duration, or zero when there are
            // none.
            var hasHeader = !isTranscript;
            var hasTrailingSpace = isTranscript;

            if( hasHeader )
            {
                WriteDesignationHeader( worksheet, el.Deposition, el.PageLineRange, el.Designations.FirstOrDefault()?.Designation.Duration ?? TimeSpan.Zero, colIndex, row );
                row++;
            }

            foreach( var designation in el.Designations )
            {
                // Each designation's highlighter color is passed through
                // ConstrainPerceivedBrightness, bounded by the report's MaxPerceivedTextLightness,
                // before it is used as the text color.
                var designationColor = Colors.ConstrainPerceivedBrightness( designation.Highlighter.Color, report.MaxPerceivedTextLightness, 0 );
                var range = WriteTranscriptText( worksheet, designation, colIndex, row, designationColor, hasTrailingSpace );
                // A designation with no lines returns an empty range and leaves row unchanged.
                if( !range.IsEmpty )
                    row = range.End + 1;
            }
            // Here row is one past the last text row. Without a header it is pulled back to that
            // row; with a header the extra row stays in the range. Example: header at 5 and text
            // at 6–8 give finalRow 9.
            if( !hasHeader )
                row--;
            var finalRow = row;
            // Starting at startRow keeps the range from ending above its first row, even when
            // nothing was written.
            var startLastRow = startRow;

            if( el.Objections.Any() )
            {
                var lastCol = (ObjectionReportColumn)null;
                foreach( var objection in el.Objections )
                {
                    // Each change of objection column restarts at the first text row, one below
                    // the header when there is one, so each column lines up with the text. A run
                    // of objections in one column stacks downward.
                    if( objection.Column != lastCol )
                    {
                        row = hasHeader ? startRow + 1 : startRow;
                        lastCol = objection.Column;
                    }
                    // padAfter 1 leaves a blank row after each objection. startLastRow tracks the
                    // lowest row any objection reached, counting that blank row.
                    var range = WriteObjection( worksheet, objection, row, 1, report );
                    row = range.End + 1;
                    if( range.End > startLastRow )
                        startLastRow = range.End;
                }
            }
            var lastRow = Math.Max( finalRow, startLastRow );
            return new RangeI( startRow, lastRow );
        }

        /// <summary>
        /// Writes one objection in its column, and its responses and rulings in their own columns
        /// starting at the objection's first row. The range ends padAfter rows below the lowest
        /// text row of the three.
        /// </summary>
        protected RangeI WriteObjection( ExcelWorksheet worksheet, ObjectionReportObjection el, int row, int padAfter, ObjectionReport report )
        {
            // NOTE: Assumes the column has a single child
            var startRow = row;
            var colNumber = GetColumnNumber( el.Column, report );
            var format = el.Objection.Side == Party.Plaintiff ? el.Column.PlaintiffFormat : el.Column.DefendantFormat;
            var color = el.Objection.Side == Party.Plaintiff ? el.Column.PlaintiffColor : el.Column.DefendantColor;
            // A format may contain the ObjectionToPgLnRange field name in angle brackets; that
            // placeholder is replaced with the objection's page-line range.
            var objTxt = format.Replace( $"<{ObjectionReportFieldType.ObjectionToPgLnRange}>", el.Objection.Range.ToString() );
            var cell = worksheet.Cells[row, colNumber];
            // The prefix is the first non-empty piece around the Objection placeholder. With no
            // placeholder it is the whole format, and a format made only of the placeholder gives
            // no prefix.
            var prefix = objTxt.Split( new[] { $"<{ObjectionReportFieldType.Objection}>" }, StringSplitOptions.RemoveEmptyEntries ).FirstOrDefault();

            // Both WriteSplit calls share pos, so the objection text continues on the prefix's
            // row. Example: a 9-character prefix leaves 21 of the 30 characters for the first row
            // of text.
            var pos = 0;
            var maxChars = 30;
            if( prefix != null )
                WriteSplit( prefix, ref cell, colNumber, ref row, ref pos, maxChars, true, color );
            WriteSplit( el.Objection.Text, ref cell, colNumber, ref row, ref pos, maxChars, false, color );
            // row now points at the row holding the last piece of objection text.
            var lastRow = row;

            if( el.Responses.Any() )
            {
                var lastCol = (ObjectionReportColumn)null;
                foreach( var response in el.Responses )
                {
                    if( response.Column != lastCol )
                    {
                        // The first response of each column run starts beside the objection, on
                        // its first row.
                        row = startRow;
                        lastCol = response.Column;
                    }
                    var range = WriteResponse( worksheet, response, row, 1, report );
                    row = range.End + 1;
                    // A response range includes its padAfter row, so End - 1 is its last text row.
                    // Only that row is compared, and padAfter is added once at return.
                    if( range.End - 1 > lastRow )
                        lastRow = range.End - 1;
                }
            }
            if( el.Rulings.Any() )
            {
                var lastCol = (ObjectionReportColumn)null;
                foreach( var ruling in el.Rulings )
                {
                    if( ruling.Column != lastCol )
                    {
                        // Rulings also start on the objection's first row, beside the objection
                        // and its responses.
                        row = startRow;
                        lastCol = ruling.Column;
                    }
                    var range = WriteRuling( worksheet, ruling, row, 1, report );
                    row = range.End + 1;
                    if( range.End - 1 > lastRow )
                        lastRow = range.End - 1;
                }
            }

            return new RangeI( startRow, lastRow + padAfter );
        }

        /// <summary>
        /// Writes a response in one worksheet column, as WriteObjection does: a bold prefix taken
        /// from the format up to the Response placeholder, then the text wrapped at 30 characters
        /// per row. The range ends padAfter rows below the last text row.
        /// </summary>
        protected RangeI WriteResponse( ExcelWorksheet worksheet, ObjectionReportResponse el, int row, int padAfter, ObjectionReport report )
        {
            // NOTE: Assumes the column has a single child and is not connected to a designation.
            var startRow = row;
            var colNumber = GetColumnNumber( el.Column, report );
            var format = el.Response.Side == Party.Plaintiff ? el.Column.PlaintiffFormat : el.Column.DefendantFormat;
            var color = el.Response.Side == Party.Plaintiff ? el.Column.PlaintiffColor : el.Column.DefendantColor;
            var resTxt = format.Replace( $"<{ObjectionReportFieldType.ResponseToPgLnRange}>", el.Response.Range.ToString() );
            var cell = worksheet.Cells[row, colNumber];
            var prefix = resTxt.Split( new[] { $"<{ObjectionReportFieldType.Response}>" }, StringSplitOptions.RemoveEmptyEntries ).FirstOrDefault();

            var pos = 0;
            var maxChars = 30;
            if( prefix != null )
                WriteSplit( prefix, ref cell, colNumber, ref row, ref pos, maxChars, true, color );
            WriteSplit( el.Response.Text, ref cell, colNumber, ref row, ref pos, maxChars, false, color );

            return new RangeI( startRow, row + padAfter );
        }

        /// <summary>
        /// Same layout as WriteResponse, using the RulingOnPgLnRange and Ruling placeholders and
        /// the ruling's side to pick the format and color.
        /// </summary>
        protected RangeI WriteRuling( ExcelWorksheet worksheet, ObjectionReportRuling el, int row, int padAfter, ObjectionReport report )
        {
            // NOTE: Assumes the column has a single child and is not connected to a designation.
            var startRow = row;
            var colNumber = GetColumnNumber( el.Column, report );
            var format = el.Ruling.Side == Party.Plaintiff ? el.Column.PlaintiffFormat : el.Column.DefendantFormat;
            var color = el.Ruling.Side == Party.Plaintiff ? el.Column.PlaintiffColor : el.Column.DefendantColor;
            var ruling = format.Replace( $"<{ObjectionReportFieldType.RulingOnPgLnRange}>", el.Ruling.Range.ToString() );
            var cell = worksheet.Cells[row, colNumber];
            var prefix = ruling.Split( new[] { $"<{ObjectionReportFieldType.Ruling}>" }, StringSplitOptions.RemoveEmptyEntries ).FirstOrDefault();

            var pos = 0;
            var maxChars = 30;
            if( prefix != null )
                WriteSplit( prefix, ref cell, colNumber, ref row, ref pos, maxChars, true, color );
            WriteSplit( el.Ruling.Text, ref cell, colNumber, ref row, ref pos, maxChars, false, color );

            return new RangeI( startRow, row + padAfter );
        }

        /// <summary>
        /// Writes a deposition title row: the page-line span of its children in the first cell and
        /// its Id in the second, both bold and centered. Children must be non-empty, since First
        /// and Last throw on an empty sequence.
        /// </summary>
        private RangeI WriteDepositionHeader( ExcelWorksheet worksheet, ObjectionReportDepositionHeader el, int row, ObjectionReport report )
        {
            var startRow = row;
            // Row 2 is the first row under the header. The range starts at the original row, so
            // the spacer row belongs to this element. Example: called at 20, it writes row 21 and
            // returns 20–21.
            if( row != 2 ) // The first file at the beginning of the report stays on its row.
                row++; // Gives one extra line between files.
            var endRow = row;
            var colNumber = GetColumnNumber( el.Column, report );

            const bool bold = true;

            var depo = el.Deposition;
            var firstCell = worksheet.Cells[row, colNumber];
            var secondCell = worksheet.Cells[row, colNumber + 1];

            var firstPgLn = depo.Children.First().Limit.FirstPageLine;
            var lastPgLn = depo.Children.Last().Limit.LastPageLine;
            var pgLnRange = $"{firstPgLn} - {lastPgLn}";
            SetStyle( firstCell, ExcelHorizontalAlignment.Center );
            AddRichText( firstCell, pgLnRange, bold );

            var title = depo.Id;
            SetStyle( secondCell, ExcelHorizontalAlignment.Center );
            AddRichText( secondCell, title, bold );

            return new RangeI( startRow, endRow );
        }

        /// <summary>
        /// Writes one row of plain values across a designation span: the page-line range centered,
        /// the deposition Id left-aligned and the duration right-aligned.
        /// </summary>
        private RangeI WriteDesignationHeader( ExcelWorksheet worksheet, Deposition depo, PageLineRange pgLnRange, TimeSpan duration, int column, int row )
        {
            var firstCell = worksheet.Cells[row, column];
            var secondCell = worksheet.Cells[row, column + 1];
            var thirdCell = worksheet.Cells[row, column + 2];

            firstCell.Value = $"{pgLnRange.Begin} - {pgLnRange.End}";
            firstCell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

            secondCell.Value = depo.Id;
            secondCell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Left;

            // This prints whole minutes and then seconds. For example, 75.5 seconds prints as
            // "1:15".
            thirdCell.Value = $"{(int)duration.TotalMinutes:N0}:{duration.Seconds:00}";
            thirdCell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;

            return new RangeI( row, row );
        }

        /// <summary>
        /// Writes one row per line: the page-line in the first cell, the prefixed text in the
        /// second, and a right-aligned count cell left without a value. Text is black unless a
        /// color is given. With no lines it writes nothing and returns RangeI.Empty.
        /// </summary>
        private RangeI WriteTranscriptText( ExcelWorksheet worksheet, ObjectionReportTranscriptText el, int column, int row, Color? color = null, bool bold = false )
        {
            if( el.Lines.Count == 0 )
                return RangeI.Empty;

            var startRow = row;
            var txtColor = color ?? Colors.Black;
            foreach( var line in el.Lines )
            {
                var pgLnCell = worksheet.Cells[row, column];
                var textCell = worksheet.Cells[row, column + 1];
                var countCell = worksheet.Cells[row, column + 2];

                var pgLn = line.PageLine.ToString();
                SetStyle( pgLnCell, ExcelHorizontalAlignment.Center );
                AddRichText( pgLnCell, pgLn, bold, txtColor );

                var txt = line.PrefixedText;
                SetStyle( textCell, ExcelHorizontalAlignment.Left );
                AddRichText( textCell, txt, bold, txtColor );

                countCell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
                row++;
            }

            return new RangeI( startRow, row - 1 );
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Writes text down one worksheet column, in rows of at most length characters. linePos
        /// carries how many characters are already on the current row between calls. cell and row
        /// end at the last row written.
        /// </summary>
        protected void WriteSplit( string text, ref ExcelRange cell, int column, ref int row, ref int linePos, int length, bool bold = false, Color? color = null )
        {
            var textPos = 0;
            // Only the first chunk is shortened by what is already on the row. If linePos has
            // reached length, GetSplitText returns an empty chunk and the loop moves straight to a
            // new row.
            var remainingChars = length - linePos;
            do
            {
                var splitText = GetSplitText( text, ref textPos, remainingChars );
                AddRichText( cell, splitText, bold, color );
                remainingChars = length;
                // When this is the last chunk, linePos tells the next call how full this row is.
                linePos = splitText.Length;

                var textDone = textPos == text.Length;
                var textEndsInNewline = textDone && text.EndsWith( "\r\n" );
                if( textPos < text.Length | textEndsInNewline ) // Add new line when we're not done, or when we end on an actual new line.
                {
                    // After a trailing CRLF the next call starts at the beginning of the new row.
                    if( textEndsInNewline )
                        linePos = 0;
                    row++;
                    try
                    {
                        // If the indexer throws ArgumentException for the new row, writing stops
                        // after Guard.Break and the rest of the text is dropped.
                        cell = cell.Worksheet.Cells[row, column];
                    }
                    catch( ArgumentException )
                    {
                        Guard.Break();
                        break;
                    }
                }
            }
            while( textPos < text.Length );
        }

        /// <summary>
        /// Takes whole words from position while they fit in maxChars, joined by single spaces, and
        /// advances position past them. A word longer than maxChars is taken alone on an empty line
        /// rather than split. Example: "alpha beta gamma" with 10 gives "alpha beta".
        /// </summary>
        private string GetSplitText( string fullText, ref int position, int maxChars ) // A "line"
        {
            if( maxChars <= 0 )
                return string.Empty;
            var sb = new System.Text.StringBuilder( maxChars );
            var buffer = new System.Text.StringBuilder( maxChars );
            var lengthOfLine = 0;
            var newlineChars = new[] { '\r', '\n' };
            while( lengthOfLine < maxChars && position < fullText.Length )
            {
                var nextPos = position;
                var word = GetWord( fullText, ref nextPos, lengthOfLine > 0, buffer );
                var newlineIndex = word.IndexOfAny( newlineChars.ToArray() );
                // A line break ends the line. The word is cut at the first CR or LF, and each of
                // CR and LF is skipped at most once, so CRLF counts as one break while a second LF
                // starts another, empty line.
                if( newlineIndex >= 0 )
                {
                    var testChars = newlineChars.ToList();
                    word = word.Substring( 0, newlineIndex );
                    nextPos = fullText.IndexOfAny( newlineChars, position ) + 1;
                    while( nextPos < fullText.Length && testChars.Contains( fullText[nextPos] ) )
                    {
                        testChars.Remove( fullText[nextPos] );
                        nextPos++;
                    }
                }
                // A word that does not fit is left for the next line unless the line is still
                // empty.
                if( lengthOfLine + word.Length > maxChars )
                {
                    if( lengthOfLine == 0 )
                    {
                        sb.Append( word );
                        position = nextPos;
                    }
                    break;
                }
                sb.Append( word );
                lengthOfLine += word.Length;
                position = nextPos;
                if( newlineIndex >= 0 )
                    break;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads one word into the shared buffer, skipping leading spaces and stopping at the next
        /// space. Only the space character separates words, so tabs and line breaks stay inside a
        /// word. With prependSpace the result starts with one space, which counts toward the line
        /// length.
        /// </summary>
        private string GetWord( string fullText, ref int position, bool prependSpace, System.Text.StringBuilder buffer )
        {
            buffer.Clear();
            if( prependSpace )
                buffer.Append( ' ' );
            while( position < fullText.Length && fullText[position] == ' ' )
            {
                position++;
            }
            while( position < fullText.Length && fullText[position] != ' ' )
            {
                buffer.Append( fullText[position] );
                position++;
            }
            return buffer.ToString();
        }

        /// <summary>
        /// Top-aligns and wraps the cell so multi-line text grows the row downward.
        /// </summary>
        private void SetStyle( ExcelRange cell, ExcelHorizontalAlignment hAlign )
        {
            cell.Style.HorizontalAlignment = hAlign;
            cell.Style.VerticalAlignment = ExcelVerticalAlignment.Top;
            cell.Style.WrapText = true;
        }

        /// <summary>
        /// Appends text as a new rich-text run, so repeated calls on one cell build mixed
        /// formatting, such as a bold prefix followed by plain text. Empty text on a cell that is
        /// not yet rich text only sets an empty value.
        /// </summary>
        private void AddRichText( ExcelRange cell, string text, bool bold, Color? color = null )
        {
            if( !cell.IsRichText && string.IsNullOrEmpty( text ) )
            {
                cell.Value = "";
                return;
            }

            cell.IsRichText = true;

            var rt = cell.RichText.Add( text );
            rt.Bold = bold;
            if( color != null )
                rt.Color = System.Drawing.Color.FromArgb( color.Value.ToArgb() );
        }

        #endregion

        /// <summary>
        /// Matches the xlsx workbook that ExcelPackage saves.
        /// </summary>
        public string OutputFileExtension => ".xlsx";

    }
}
