/*
 * Builds an Excel workbook for an objection report with EPPlus. Generate renders a single
 * ObjectionReport into one worksheet, which is saved at the first available file path derived from
 * the output path. Row 1 holds the column headers. Each later element goes at a row that
 * GetCurrentRow computes from the VerticalRange already stored on earlier elements, so elements
 * are written in list order and each records its range before the next one is placed. Objection,
 * response and ruling text is word-wrapped at 30 characters per cell down one column by
 * WriteSplit, GetSplitText and GetWord.
 */
using Autofac;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Models;
using OblaRo.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace OblaRo.Services
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IExcelReportingEngine))]
    public class EPPlusReportingEngine : ServiceBase, IExcelReportingEngine
    {
        public EPPlusReportingEngine(Lazy<IOblaRoContext> oblaRoContext)
            : base(oblaRoContext)
        { }

        #region Methods

        /// <summary>
        /// Returns an already completed task, because the workbook is built and saved synchronously
        /// first. Any report type other than ObjectionReport raises ArgumentException.
        /// </summary>
        public Task<string> Generate(
            IReadOnlyArray<Reporting.Report> reports,
            string outputPath,
            IExecutionStatus status
        )
        {
            // One report is expected, and only reports[0] is rendered.
            Guard.IsCountBetween(1, 1, reports);

            var report = reports[0];
            Guard.IsNotNull(report);

            if (report is Reporting.ObjectionReport objReport)
            {
                return Task.FromResult(GenerateObjectionReport(objReport, outputPath, status));
            }
            throw new ArgumentException("Unknown report type.");
        }

        /// <summary>
        /// Writes the header, then every element, then recalculates formulas and saves. It returns
        /// the path actually written, which can differ from outputPath.
        /// </summary>
        protected string GenerateObjectionReport(Reporting.ObjectionReport report,
            string outputPath, IExecutionStatus status)
        {
            status.Message = (report.Script.Id + " " + report.Script.Name).Trim();
            string file_path = OblaRoContext.FileManager.GetFirstAvailableFilePath(outputPath);

            List<Reporting.ObjectionReportDeposition> els = report.Elements;
            using (ExcelPackage package = new ExcelPackage(new FileInfo(file_path)))
            {
                ExcelWorksheet worksheet = package.Workbook.Worksheets.Add("Report");
                RangeI header_vert_range = WriteHeader(worksheet, report);

                int i = 0;
                // The header returns range 1..1, so body rows start at 2. WriteDepositionHeader
                // treats row 2 as the first body row.
                int row = header_vert_range.End + 1;
                RangeI vert_range = header_vert_range;
                foreach (Reporting.ObjectionReportDeposition el in els)
                {
                    // GetCurrentRow reads VerticalRange of earlier elements, so each element's
                    // range must be stored below before the next iteration asks for a row.
                    int currentRow = GetCurrentRow(row, i, els, report);
                    switch (el)
                    {
                        case Reporting.ObjectionReportDesignations desig: vert_range = WriteDesignations(worksheet, desig, currentRow, report); break;
                        case Reporting.ObjectionReportDepositionHeader depoHeader: vert_range = WriteDepositionHeader(worksheet, depoHeader, currentRow, report); break;
                        case Reporting.ObjectionReportTranscriptText text: vert_range = WriteTranscriptText(worksheet, text, currentRow, report); break;
                        // An element of any other type writes nothing and is given the range last
                        // written, or the header range if nothing was written yet.
                        default: break;
                    }
                    el.VerticalRange = vert_range;
                    i++;
                }

                package.Workbook.Calculate();
                package.Save();
            }

            return file_path;
        }

        /// <summary>
        /// Picks the first row for element currentElementIndex from the ranges stored on the
        /// elements before it. startRow is the first body row.
        /// </summary>
        public int GetCurrentRow(int startRow, int currentElementIndex,
            IReadOnlyList<Reporting.ObjectionReportDeposition> elements,
            Reporting.ObjectionReport report)
        {
            int row;
            var el = elements[currentElementIndex];
            var elColumn = el.Column;

            switch (report.DesignationArrangement)
            {
                // StackedOffset puts the first element at startRow and every later one directly
                // below the previous element, whatever its column.
                case Reporting.DesignationArrangement.StackedOffset
                    when (currentElementIndex == 0):
                    return startRow;
                case Reporting.DesignationArrangement.StackedOffset:
                    return elements[currentElementIndex - 1].VerticalRange.End + 1;
                // Covers Stacked, and in Transcript mode the first element or any transcript text.
                // These start below the nearest earlier element in the same column, or at startRow
                // if there is none. The when clause guards only the Transcript label.
                case Reporting.DesignationArrangement.Stacked:
                case Reporting.DesignationArrangement.Transcript when (currentElementIndex == 0)
                        || el is Reporting.ObjectionReportTranscriptText:

                    for (int i = currentElementIndex - 1; i >= 0; i--)
                    {
                        var prevEl = elements[i];
                        if (prevEl.Column == elColumn)
                            return prevEl.VerticalRange.End + 1;
                    }
                    return startRow;
                // For other Transcript elements, the backward scan keeps the row below the nearest
                // same-column element and stops at the first ObjectionReportDesignation. Example:
                // text ending at 12 is nearest (row = 13), then a designation ending at 8, giving
                // max(13, 9) = 13. If a designation ending at 15 were nearest, 16 is returned at
                // once.
                case Reporting.DesignationArrangement.Transcript:
                    row = -1;
                    for (int i = currentElementIndex - 1; i >= 0; i--)
                    {
                        var prevEl = elements[i];
                        if (prevEl.Column == elColumn)
                        {
                            if (prevEl is Reporting.ObjectionReportDesignation)
                            {
                                return Math.Max(row, prevEl.VerticalRange.End + 1);
                            }
                            else if (row == -1)
                            {
                                row = prevEl.VerticalRange.End + 1;
                            }
                        }
                    }
                    // If no designation was met, -1 means nothing was found in the column; the
                    // result is never above startRow.
                    return Math.Max(row, startRow);
                default:
                    throw new ArgumentException($"Unknown designation arrangement: '{report.DesignationArrangement}'");
            }
        }

        /// <summary>
        /// Returns the 1-based worksheet column where a report column starts, by adding up the
        /// spans of the columns before it. Example: [Designations, Counters, other] start at 1, 4
        /// and 7. A column that isn't found yields one past the last.
        /// </summary>
        public int GetColumnNumber(Reporting.ObjectionReportColumn column, Reporting.ObjectionReport report)
        {
            int colNum = 1;
            foreach (var col in report.Columns)
            {
                if (col == column)
                    return colNum;
                colNum += GetColumnSpan(col, out _);
            }
            return colNum;
        }

        /// <summary>
        /// Designations and counters columns take three worksheet columns, 15, 50 and 8 wide
        /// (page-line, text, right-aligned third cell). Any other column takes one, 30 wide.
        /// </summary>
        private int GetColumnSpan(Reporting.ObjectionReportColumn column, out float[] widths)
        {
            if (column is Reporting.DesignationsColumn
                || column is Reporting.CountersColumn)
            {
                widths = new float[] { 15, 50, 8 };
                return 3;
            }
            widths = new float[] { 30 };
            return 1;
        }

        /// <summary>
        /// Writes each column header bold and centred in row 1, merged across its span, and sets
        /// the widths. A thin left border goes on the worksheet column just after each span. Always
        /// returns 1..1.
        /// </summary>
        protected RangeI WriteHeader(ExcelWorksheet worksheet, Reporting.ObjectionReport report)
        {
            List<Reporting.ObjectionReportColumn> cols = report.Columns;
            int col = 1;
            foreach (var column in cols)
            {
                int span = GetColumnSpan(column, out float[] widths);
                ExcelRange range = worksheet.Cells[1, col, 1, col + span - 1];
                if (span > 1)
                {
                    range.Merge = true;
                    for (int i = 0; i < widths.Length && i < span; i++)
                        worksheet.Column(col + i).Width = widths[i];
                }
                else if (widths.Length > 0)
                    worksheet.Column(col).Width = widths[0];
                worksheet.Column(col + span).Style.Border.Left.Style = ExcelBorderStyle.Thin;

                range.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                range.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                AddRichText(range, column.Header, true);

                col += span;
            }
            return new RangeI(1, 1);
        }

        /// <summary>
        /// Resolves the element's starting worksheet column and writes its lines in black, not
        /// bold.
        /// </summary>
        protected RangeI WriteTranscriptText(ExcelWorksheet worksheet, Reporting.ObjectionReportTranscriptText el,
            int row, Reporting.ObjectionReport report)
        {
            int col = GetColumnNumber(el.Column, report);
            return WriteTranscriptText(worksheet, el, col, row);
        }

        /// <summary>
        /// Outside Transcript mode a header row comes first and the text is plain; in Transcript
        /// mode there is no header and the text is bold. Example in header mode with startRow 5:
        /// header at 5, designations of 3 and 2 lines at 6-8 and 9-10, desRow 11, range 5..11
        /// unless an objection ends lower.
        /// </summary>
        protected RangeI WriteDesignations(ExcelWorksheet worksheet, Reporting.ObjectionReportDesignations el,
            int row, Reporting.ObjectionReport report)
        {
            int col = GetColumnNumber(el.Column, report);
            int startRow = row;
            bool transcriptMode = report.DesignationArrangement == Reporting.DesignationArrangement.Transcript;
            bool headers = !transcriptMode;
            bool bold = transcriptMode;
            if (headers)
            {
                // The header shows only the first designation's duration, or zero when there are
                // none.
                var duration = el.Designations.FirstOrDefault()?.Designation.Duration ?? TimeSpan.Zero;
                row = WriteDesignationHeader(worksheet, el.Deposition, el.PageLineRange, duration, col, row).End + 1;
            }

            foreach (var designation in el.Designations)
            {
                // Each highlighter colour is limited to the report's maximum perceived text
                // lightness.
                var color = Colors.ConstrainPerceivedBrightness(designation.Highlighter.Color,
                    report.MaxPerceivedTextLightness);
                var range = WriteTranscriptText(worksheet, designation, col, row, color, bold);

                if (!range.IsEmpty)
                    row = range.End + 1;
            }

            // Without headers the row steps back to the last written line. With headers desRow
            // stays one row past the lines.
            if (!headers)
                row--;
            var desRow = row;
            var minRow = startRow;
            if (el.Objections.Any())
            {
                Reporting.ObjectionReportColumn column = null;
                foreach (var objection in el.Objections)
                {
                    if (objection.Column != column)
                    {
                        // Objections in the same column stack downward. A new column restarts at
                        // the first line row. Each objection range already ends with one padding
                        // row.
                        row = headers ? startRow + 1 : startRow;
                        column = objection.Column;
                    }

                    var objRange = WriteObjection(worksheet, objection, row, 1, report);
                    row = objRange.End + 1;
                    if (objRange.End > minRow)
                    {
                        minRow = objRange.End;
                    }
                }
            }

            var endRow = Math.Max(desRow, minRow);
            return new RangeI(startRow, endRow);
        }

        /// <summary>
        /// Writes the side's format prefix in bold, then the objection text, in one column.
        /// Responses and rulings are placed in their own columns from the same start row. The range
        /// ends padAfter rows below the lowest of all three.
        /// </summary>
        protected RangeI WriteObjection(ExcelWorksheet worksheet, Reporting.ObjectionReportObjection el,
            int row, int padAfter, Reporting.ObjectionReport report)
        {
            var startRow = row;
            int col = GetColumnNumber(el.Column, report);
            // Format and colour come from the column's plaintiff settings for the plaintiff side
            // and its defendant settings otherwise.
            string format = el.Objection.Side == Depositions.DepositionSide.Plaintiff
                ? el.Column.PlaintiffFormat : el.Column.DefendantFormat;
            var color = (el.Objection.Side == Depositions.DepositionSide.Plaintiff
                ? el.Column.PlaintiffColor : el.Column.DefendantColor);
            // The placeholder strings are the enum member names in angle brackets.
            var replacedFormat = format.Replace(
                $"<{Reporting.ObjectionReportFieldType.ObjectionToPgLnRange}>", el.Objection.Range.ToString());

            var cell = worksheet.Cells[row, col];
            int linePos = 0;
            int maxLength = 30;
            // Keeps the first non-empty piece around the objection placeholder, normally the text
            // before it. If the format begins with the placeholder, that piece is the text after
            // it. An empty format yields null, and then no prefix is written.
            var split0 = replacedFormat.Split(new string[] { $"<{Reporting.ObjectionReportFieldType.Objection}>" }
                , StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (split0 != null)
                WriteSplit(split0, ref cell, col, ref row, ref linePos, maxLength, bold: true, color: color);
            // Passing cell, row and linePos by reference lets the text continue on the prefix's
            // line. It also leaves row at the last row written.
            WriteSplit(el.Objection.Text, ref cell, col, ref row, ref linePos, maxLength, color: color);

            var endRow = row;

            if (el.Responses.Any())
            {
                Reporting.ObjectionReportColumn column = null;
                foreach (var response in el.Responses)
                {
                    if (response.Column != column)
                    {
                        // A response in a new column starts beside the objection, at its first
                        // row.
                        row = startRow;
                        column = response.Column;
                    }

                    var resRange = WriteResponse(worksheet, response, row, 1, report);
                    row = resRange.End + 1;
                    // WriteResponse adds its padding of 1, so subtracting 1 compares the last row
                    // actually written.
                    if (resRange.End - 1 > endRow)
                    {
                        endRow = resRange.End - 1;
                    }
                }
            }

            if (el.Rulings.Any())
            {
                Reporting.ObjectionReportColumn column = null;
                foreach (var ruling in el.Rulings)
                {
                    // Column tracking restarts here, so the first ruling also begins at startRow.
                    if (ruling.Column != column)
                    {
                        row = startRow;
                        column = ruling.Column;
                    }

                    var rlRange = WriteRuling(worksheet, ruling, row, 1, report);
                    row = rlRange.End + 1;
                    if (rlRange.End - 1 > endRow)
                    {
                        endRow = rlRange.End - 1;
                    }
                }
            }

            return new RangeI(startRow, endRow + padAfter);
        }

        /// <summary>
        /// Same layout as an objection: a bold prefix with the response page-line range filled in,
        /// then the response text wrapped at 30 characters per cell.
        /// </summary>
        protected RangeI WriteResponse(ExcelWorksheet worksheet, Reporting.ObjectionReportResponse el,
            int row, int padAfter, Reporting.ObjectionReport report)
        {
            var startRow = row;
            int col = GetColumnNumber(el.Column, report);
            string format = el.Response.Side == Depositions.DepositionSide.Plaintiff
                ? el.Column.PlaintiffFormat : el.Column.DefendantFormat;
            var color = (el.Response.Side == Depositions.DepositionSide.Plaintiff
                ? el.Column.PlaintiffColor : el.Column.DefendantColor);
            var replacedFormat = format.Replace(
                $"<{Reporting.ObjectionReportFieldType.ResponseToPgLnRange}>", el.Response.Range.ToString());

            var cell = worksheet.Cells[row, col];
            int linePos = 0;
            int maxLength = 30;
            var split0 = replacedFormat.Split(new string[] { $"<{Reporting.ObjectionReportFieldType.Response}>" }
                , StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (split0 != null)
                WriteSplit(split0, ref cell, col, ref row, ref linePos, maxLength, bold: true, color: color);
            WriteSplit(el.Response.Text, ref cell, col, ref row, ref linePos, maxLength, color: color);
            var endRow = row;

            return new RangeI(startRow, endRow + padAfter);
        }

        protected RangeI WriteRuling(ExcelWorksheet worksheet, Reporting.ObjectionReportRuling el,
            int row, int padAfter, Reporting.ObjectionReport report)
        {
            var startRow = row;
            int col = GetColumnNumber(el.Column, report);
            string format = el.Ruling.Side == Depositions.DepositionSide.Plaintiff
                ? el.Column.PlaintiffFormat : el.Column.DefendantFormat;
            var color = (el.Ruling.Side == Depositions.DepositionSide.Plaintiff
                ? el.Column.PlaintiffColor : el.Column.DefendantColor);
            var replacedFormat = format.Replace(
                $"<{Reporting.ObjectionReportFieldType.RulingOnPgLnRange}>", el.Ruling.Range.ToString());

            var cell = worksheet.Cells[row, col];
            int linePos = 0;
            int maxLength = 30;
            var split0 = replacedFormat.Split(new string[] { $"<{Reporting.ObjectionReportFieldType.Ruling}>" }
                , StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (split0 != null)
                WriteSplit(split0, ref cell, col, ref row, ref linePos, maxLength, bold: true, color: color);
            WriteSplit(el.Ruling.Text, ref cell, col, ref row, ref linePos, maxLength, color: color);

            var endRow = row;

            return new RangeI(startRow, endRow + padAfter);
        }

        /// <summary>
        /// Leaves one blank row above the header except at row 2, and that gap is part of the
        /// returned range. Writes the first and last transcript page-lines and the deposition id,
        /// bold and centred. First() and Last() throw when the deposition has no children.
        /// </summary>
        private RangeI WriteDepositionHeader(ExcelWorksheet worksheet, Reporting.ObjectionReportDepositionHeader el,
            int row, Reporting.ObjectionReport report)
        {
            int startRow = row;

            if (row != 2)
                row++;
            var headerRow = row;
            int col = GetColumnNumber(el.Column, report);
            var depo = el.Deposition;
            var cell0 = worksheet.Cells[row, col];
            var cell1 = worksheet.Cells[row, col + 1];
            var trLn0 = depo.Children.First().Limit.FirstPageLine;
            var trLn1 = depo.Children.Last().Limit.LastPageLine;
            var depoPgLn = $"{trLn0} - {trLn1}";

            SetStyle(cell0, ExcelHorizontalAlignment.Center);
            AddRichText(cell0, depoPgLn, true);

            var depoName = depo.Id;
            SetStyle(cell1, ExcelHorizontalAlignment.Center);
            AddRichText(cell1, depoName, true);

            return new RangeI(startRow, headerRow);
        }

        /// <summary>
        /// Writes the duration as whole minutes and two-digit seconds. Example: 1 h 15 min 30 s has
        /// TotalMinutes 75.5, so it shows 75:30. N0 adds the culture's group separator from 1000
        /// minutes up.
        /// </summary>
        private RangeI WriteDesignationHeader(ExcelWorksheet worksheet, Deposition depo,
            PageLineRange pgLnRange, TimeSpan duration,
            int column, int row)
        {
            var cell0 = worksheet.Cells[row, column];
            var cell1 = worksheet.Cells[row, column + 1];
            var cell2 = worksheet.Cells[row, column + 2];

            cell0.Value = $"{pgLnRange.Begin} - {pgLnRange.End}";
            cell0.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            cell1.Value = depo.Id;
            cell1.Style.HorizontalAlignment = ExcelHorizontalAlignment.Left;
            cell2.Value = $"{(int)duration.TotalMinutes:N0}:{duration.Seconds:00}";
            cell2.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;

            return new RangeI(row, row);
        }

        /// <summary>
        /// Writes one row per line: the page-line centred, the prefixed text left-aligned, and the
        /// third cell only right-aligned. Returns RangeI.Empty when there are no lines, otherwise
        /// first to last written row.
        /// </summary>
        private RangeI WriteTranscriptText(ExcelWorksheet worksheet, Reporting.ObjectionReportTranscriptText el,
            int column, int row, Color? color = null, bool bold = false)
        {
            if (el.Lines.Count == 0)
                return RangeI.Empty;

            int startRow = row;
            var c = color ?? Colors.Black;

            foreach (var line in el.Lines)
            {
                var cell0 = worksheet.Cells[row, column];
                var cell1 = worksheet.Cells[row, column + 1];
                var cell2 = worksheet.Cells[row, column + 2];
                var pgLn = line.PageLine.ToString();

                SetStyle(cell0, ExcelHorizontalAlignment.Center);
                AddRichText(cell0, pgLn, bold, c);

                var lineText = line.PrefixedText;

                SetStyle(cell1, ExcelHorizontalAlignment.Left);
                AddRichText(cell1, lineText, bold, c);

                cell2.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;

                row++;
            }

            return new RangeI(startRow, row - 1);
        }

        /// <summary>
        /// Fills successive cells of one column with chunks of whole words at most length long; the
        /// first chunk gets only length minus linePos. The row advances while text remains, or
        /// after a trailing CRLF. On return linePos holds the last chunk's length, or 0 after CRLF,
        /// so a further call can continue that line.
        /// </summary>
        protected void WriteSplit(string text, ref ExcelRange cell, int column, ref int row,
            ref int linePos, int length, bool bold = false, Color? color = null)
        {
            int i = 0;
            int position = linePos;
            do
            {
                // When no room is left (length - position <= 0), an empty chunk is written and the
                // next row starts with a full line.
                string str = GetSplitText(text, ref i, length - position);
                AddRichText(cell, str, bold, color);
                position = 0;
                linePos = str.Length;
                bool endsWithNewline = i == text.Length && text.EndsWith("\r\n");
                if (i < text.Length || endsWithNewline)
                {
                    if (endsWithNewline)
                        linePos = 0;
                    row++;
                    try
                    {
                        cell = cell.Worksheet.Cells[row, column];
                    }
                    catch (ArgumentException)
                    {
                        Guard.Break();
                        break;
                    }
                }
            } while (i < text.Length);
        }

        /// <summary>
        /// Takes words from position, joined by single spaces, up to maxChars, and advances
        /// position past them. Example with 30: "Objection" (9) plus " sustained" (10) gives 19. "
        /// because" (8) fits at 27, and any later word of 3 or more letters waits for the next
        /// chunk.
        /// </summary>
        private string GetSplitText(string fullText, ref int position, int maxChars)
        {
            if (maxChars <= 0)
                return string.Empty;
            var sb = new StringBuilder(maxChars);
            var buffer = new StringBuilder(maxChars);
            int count = 0;
            char[] newlines = new char[] { '\r', '\n' };
            while (count < maxChars && position < fullText.Length)
            {
                int nextPos = position;
                var str = GetWord(fullText, ref nextPos, count > 0, buffer);
                int endOfLinePos = str.IndexOfAny(newlines.ToArray());
                // A word holding a line break is cut there. Position moves past the first break
                // character plus at most one more '\r' and one more '\n', and the chunk ends.
                if (endOfLinePos >= 0)
                {
                    var extraNewlines = newlines.ToList();
                    str = str.Substring(0, endOfLinePos);
                    nextPos = fullText.IndexOfAny(newlines, position) + 1;
                    while (nextPos < fullText.Length && extraNewlines.Contains(fullText[nextPos]))
                    {
                        extraNewlines.Remove(fullText[nextPos]);
                        nextPos++;
                    }
                }
                if (count + str.Length > maxChars)
                {
                    // A word longer than a whole chunk is still taken, uncut, as the chunk's only
                    // word.
                    if (count == 0)
                    {
                        sb.Append(str);
                        position = nextPos;
                    }
                    break;
                }

                sb.Append(str);
                count += str.Length;
                position = nextPos;
                if (endOfLinePos >= 0)
                {
                    break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Only ' ' separates words, so tabs and line breaks stay inside a word for GetSplitText to
        /// handle. The buffer is shared and cleared on each call.
        /// </summary>
        private string GetWord(string fullText, ref int position, bool prependSpace, StringBuilder buffer)
        {
            buffer.Clear();
            if (prependSpace)
                buffer.Append(' ');
            while (position < fullText.Length && fullText[position] == ' ')
                position++;
            while (position < fullText.Length && fullText[position] != ' ')
            {
                buffer.Append(fullText[position]);
                position++;
            }
            return buffer.ToString();
        }

        private void SetStyle(ExcelRange cell, ExcelHorizontalAlignment hAlign)
        {
            cell.Style.HorizontalAlignment = hAlign;
            cell.Style.VerticalAlignment = ExcelVerticalAlignment.Top;
            cell.Style.WrapText = true;
        }

        /// <summary>
        /// Each call appends a run, so one cell can be built from several styled pieces. Empty text
        /// on a cell without rich text just sets an empty value. The colour is carried over by its
        /// ARGB value.
        /// </summary>
        private void AddRichText(ExcelRange cell, string text, bool bold, Color? color = null)
        {
            if (!cell.IsRichText && string.IsNullOrEmpty(text))
            {
                cell.Value = "";
                return;
            }

            cell.IsRichText = true;
            var rtText = cell.RichText.Add(text);
            rtText.Bold = bold;
            if (color != null)
                rtText.Color = System.Drawing.Color.FromArgb(color.Value.ToArgb());
        }

        #endregion

        #region Properties

        public string OutputFileExtension
        {
            get { return ".xlsx"; }
        }

        #endregion
    }
}
