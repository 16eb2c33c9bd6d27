using iTextSharp.text;
using iTextSharp.text.pdf;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Reporting;
using OblaRo.Settings;
using OblaRo.Threading;
using Color = OblaRo.Drawing.Color;
using Party = OblaRo.Models.Party;
using PdfFont = iTextSharp.text.Font;

namespace OblaRo.Services;

/// <summary>
/// Writes designation list, transcript and objection reports through iTextSharp, every report of a
/// call into one PDF (the single-file combined output), each report from a new page (landscape for
/// an objection report). Legacy reports, built
/// from their XML files, go on to the legacy PDF engine; any other report type is rejected.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IPdfReportingEngine))]
public class TextSharpPdfReportingEngine : ServiceBase, IPdfReportingEngine
{
    /// <summary>
    /// Writes the current report's page header at the top of each page as the page ends.
    /// </summary>
    private sealed class PageHeaderEvent : PdfPageEventHelper
    {
        public string? Text { get; set; }

        public override void OnEndPage(PdfWriter writer, Document document)
        {
            if (!string.IsNullOrEmpty(Text))
                ColumnText.ShowTextAligned(writer.DirectContent, Element.ALIGN_LEFT, new Phrase(Text, Font(9, PdfFont.BOLD)),
                    document.Left, document.Top + 18, 0);
        }
    }

    private readonly Lazy<ILegacyPdfReportingEngine> _legacyEngine;

    public TextSharpPdfReportingEngine(Lazy<IOblaRoContext> oblaRoContext, Lazy<ILegacyPdfReportingEngine> legacyEngine)
        : base(oblaRoContext)
    {
        _legacyEngine = legacyEngine;
    }

    public string OutputFileExtension => ".pdf";

    public Task<string> Generate(IReadOnlyArray<Report> reports, string outputPath, IExecutionStatus status)
    {
        Guard.IsCountBetween(1, int.MaxValue, reports);

        // The report context sends the legacy reports here too; their engine is resolved only then.
        if (reports.Any(r => r is LegacyReport))
            return _legacyEngine.Value.Generate(reports, outputPath, status);

        var unsupported = reports.FirstOrDefault(r => r is not DesignationReport and not TranscriptReport and not ObjectionReport);
        if (unsupported != null)
            throw new ArgumentOutOfRangeException(nameof(reports), $"Report type '{unsupported.GetType().Name}' is not supported");

        // The requested path may be taken, so the file goes to the first free path, which is returned.
        var filePath = OblaRoContext.FileManager.GetFirstAvailableFilePath(outputPath);
        float progressEach = 1f / reports.Count;

        using (var output = new FileStream(filePath, FileMode.Create))
        {
            var document = new Document(PageSizeOf(reports[0]), 36, 36, 54, 36);
            var writer = PdfWriter.GetInstance(document, output);
            var header = new PageHeaderEvent();
            writer.PageEvent = header;
            document.Open();

            foreach (var report in reports)
            {
                status.ThrowIfCancellationRequested();

                // A new page ends the previous report's last page under that report's header.
                document.SetPageSize(PageSizeOf(report));
                document.NewPage();
                header.Text = null;
                // The objection report writes its own title page.
                if (report.CoverPage != null && report is not ObjectionReport)
                {
                    WriteCoverPage(document, report);
                    document.NewPage();
                }

                switch (report)
                {
                    case DesignationReport designationReport:
                        status.Message = (designationReport.Script?.Id + " " + designationReport.Script?.Name).Trim();
                        header.Text = designationReport.PageHeader;
                        WriteDesignationReport(document, designationReport);
                        break;
                    case TranscriptReport transcriptReport:
                        status.Message = transcriptReport.FilenameWithoutExtension;
                        WriteTranscriptReport(document, transcriptReport);
                        break;
                    case ObjectionReport objectionReport:
                        status.Message = (objectionReport.Script?.Id + " " + objectionReport.Script?.Name).Trim();
                        WriteObjectionReport(document, objectionReport);
                        header.Text = objectionReport.PageHeader;
                        break;
                }

                status.PercentComplete += progressEach;
            }

            document.Close();
        }

        return Task.FromResult(filePath);
    }

    private static void WriteCoverPage(Document document, Report report)
    {
        var cover = report.CoverPage;
        var lines = new (string? Text, PdfFont Font)[]
        {
            (cover.Title, Font(28, PdfFont.BOLD)),
            (cover.Subtitle, Font(16)),
            (report.ReportName, Font(14)),
            (string.IsNullOrEmpty(cover.Id) ? null : "ID: " + cover.Id, Font(12)),
            (cover.Date, Font(12)),
        };

        document.Add(new Paragraph(" ") { SpacingBefore = 180 });
        foreach (var (text, font) in lines.Where(l => !string.IsNullOrEmpty(l.Text)))
            document.Add(new Paragraph(text, font) { Alignment = Element.ALIGN_CENTER, SpacingAfter = 12 });
    }

    #region Designation report

    private static void WriteDesignationReport(Document document, DesignationReport report)
    {
        document.Add(new Paragraph(report.ReportName, Font(14, PdfFont.BOLD)) { SpacingAfter = 8 });

        if (report.Depositions.Count > 0)
        {
            var depositions = Table(new float[] { 3, 2, 2 }, "Deposition", "Date", "Pages");
            foreach (var deposition in report.Depositions)
                AddRow(depositions, deposition.Name, deposition.Date?.ToString("yyyy-MM-dd"), FormatRange(deposition.PageLineRange));
            document.Add(depositions);
        }

        var scenes = Table(new float[] { 2, 3, 2, 1.5f, 2 }, "ID", "Deposition", "Page:Line", "Duration", "Highlighter");
        foreach (var scene in report.Scenes)
        {
            AddRow(scenes, scene.SceneId.ToString(), scene.DepositionId.ToString(), FormatRange(scene.PageLineRange),
                scene.Duration.ToDurationString());
            scenes.AddCell(HighlighterCell(scene.Highlighter));

            // The lines, in the highlighter's colour held to the report's text lightness, unless the
            // report shows only the page:line ranges.
            if (!report.ShowOnlyPageLines && scene.Lines.Count > 0)
            {
                var color = TextColor(scene.Highlighter?.Color, report.MaxPerceivedTextLightness);
                var cell = new PdfPCell { Colspan = 5, PaddingLeft = 24, PaddingBottom = 4 };
                foreach (var line in scene.Lines)
                    cell.AddElement(new Paragraph(FormatLine(line, report.ShowEditedLineLabels), Font(9, PdfFont.NORMAL, color)));
                scenes.AddCell(cell);
            }
        }
        AddRow(scenes, "Total", null, null, report.Scenes.Sum(s => s.Duration).ToDurationString(), null);
        document.Add(scenes);

        if (report.PrintColorKey)
            WriteColorKey(document, report.Highlighters);

        if (report.LinkedMedia.Count > 0)
        {
            var linked = Table(new float[] { 2, 5 }, "Linked Media", "Name");
            foreach (var media in report.LinkedMedia)
                AddRow(linked, media.Id, media.Name);
            document.Add(linked);
        }
    }

    /// <summary>
    /// "page:line  Q. text", then "(edited)" on an edited line when asked, then the line's links.
    /// </summary>
    private static string FormatLine(DesignationReportLine reportLine, bool showEditedLabels)
    {
        var line = reportLine.Line;
        var text = $"{line.PageLine}  {line.PrefixedText}";
        if (showEditedLabels && line.IsEdited)
            text += " (edited)";
        foreach (var link in reportLine.LinkedMedia)
            text += link.IsClear ? " [clear]" : $" [{link.MediaId}]";
        return text;
    }

    #endregion

    #region Transcript report

    private static void WriteTranscriptReport(Document document, TranscriptReport report)
    {
        document.Add(new Paragraph(report.ReportName, Font(14, PdfFont.BOLD)) { SpacingAfter = 8 });
        if (report.PrintColorKey)
            WriteColorKey(document, report.Highlighters);

        bool condensed = report.ReportType is TranscriptReportType.Condensed or TranscriptReportType.CondensedVertical;
        bool firstPage = true;
        foreach (var deposition in report.Depositions)
        {
            var pages = deposition.Lines.GroupBy(l => l.Line.Page).ToList();
            int start = 0;

            // A condensed report may print its first transcript page full size.
            if (!condensed || (firstPage && report.IsFirstPageFull && pages.Count > 0))
            {
                int count = condensed ? 1 : pages.Count;
                for (; start < count; start++)
                {
                    document.NewPage();
                    var table = TranscriptPage(report, deposition, pages[start], 10);
                    table.WidthPercentage = 100;
                    document.Add(table);
                }
            }
            firstPage = false;

            // Four transcript pages a sheet, across then down, or down then across (vertical).
            for (; condensed && start < pages.Count; start += 4)
            {
                document.NewPage();
                var sheet = new PdfPTable(2) { WidthPercentage = 100 };
                var order = report.ReportType == TranscriptReportType.CondensedVertical ? new[] { 0, 2, 1, 3 } : new[] { 0, 1, 2, 3 };
                foreach (int i in order)
                {
                    sheet.AddCell(start + i < pages.Count
                        ? new PdfPCell(TranscriptPage(report, deposition, pages[start + i], 6.5f)) { Padding = 4 }
                        : new PdfPCell { Border = Rectangle.NO_BORDER });
                }
                document.Add(sheet);
            }
        }
    }

    /// <summary>
    /// One transcript page: a column per highlighter filled where its designations cover the line,
    /// the line number and the text, the primary highlighter's colour behind (or, when the report
    /// highlights no text, on) designated text.
    /// </summary>
    private static PdfPTable TranscriptPage(TranscriptReport report, TranscriptReportDeposition deposition,
        IGrouping<int, TranscriptReportLine> page, float fontSize)
    {
        int slots = deposition.HighlighterCount;
        var widths = Enumerable.Repeat(0.25f, slots).Concat(new[] { 1.2f, 20f }).ToArray();
        var table = new PdfPTable(widths);

        var title = $"{deposition.Name}  -  Page {page.Key}";
        table.AddCell(new PdfPCell(new Phrase(title, Font(fontSize, PdfFont.BOLD))) { Colspan = widths.Length, PaddingBottom = 4 });

        foreach (var reportLine in page)
        {
            for (int slot = 0; slot < slots; slot++)
            {
                var highlighter = reportLine.Highlighters?.FirstOrDefault(h => h.Index == slot);
                table.AddCell(new PdfPCell { Border = Rectangle.NO_BORDER, BackgroundColor = highlighter == null ? null : ToBaseColor(highlighter.Color) });
            }

            table.AddCell(new PdfPCell(new Phrase(reportLine.Line.Line.ToString(), Font(fontSize)))
            {
                Border = Rectangle.NO_BORDER, HorizontalAlignment = Element.ALIGN_RIGHT
            });

            var primary = reportLine.PrimaryHighlighter;
            var text = new PdfPCell { Border = Rectangle.NO_BORDER };
            if (primary != null && report.HighlightDesignationText)
            {
                // Dark highlights are lightened to the report's minimum so the text stays readable.
                text.BackgroundColor = ToBaseColor(primary.Color.ConstrainPerceivedBrightness(1f, report.MinHighlightLightness));
                text.Phrase = new Phrase(reportLine.Line.PrefixedText, Font(fontSize));
            }
            else
            {
                text.Phrase = new Phrase(reportLine.Line.PrefixedText,
                    Font(fontSize, PdfFont.NORMAL, TextColor(primary?.Color, report.MaxPerceivedTextLightness)));
            }
            table.AddCell(text);
        }

        return table;
    }

    #endregion

    #region Objection report

    /// <summary>
    /// One cell of the objection report's table: its text, the rows it spans and its shading.
    /// </summary>
    private sealed class GridCell
    {
        public Phrase Phrase { get; } = new();
        public int Rowspan { get; set; } = 1;
        public BaseColor? Background { get; set; }
        public int Alignment { get; set; } = Element.ALIGN_LEFT;
    }

    private static readonly BaseColor BlockShade = new(0xF9, 0xF9, 0xF9);

    /// <summary>
    /// As the Word and Excel objection reports write it: the title and the highlighters' colours on
    /// a page of their own, then one table with a column per report column (a designations or
    /// counters column takes two, page:line and text) under the columns' headers. The elements are
    /// placed by the report's arrangement: each designation block (its range and deposition, unless
    /// arranged as the transcript, then its lines in its highlighter's colour, alternate blocks
    /// shaded), each deposition header, each transcript text; a block's objections, and their
    /// responses and rulings, stand in their columns beside it, over all its rows.
    /// </summary>
    private void WriteObjectionReport(Document document, ObjectionReport report)
    {
        document.Add(new Paragraph(report.CoverPage?.Title ?? report.ReportName ?? string.Empty,
            Font(32, PdfFont.UNDERLINE, new Color(255, 68, 114, 196))) { Alignment = Element.ALIGN_CENTER });
        document.Add(new Paragraph("Colors", Font(16)) { Alignment = Element.ALIGN_CENTER, SpacingBefore = 48 });
        foreach (var highlighter in report.Highlighters)
            document.Add(new Paragraph(highlighter.Name, Font(12, PdfFont.NORMAL, TextColor(highlighter.Color, report.MaxPerceivedTextLightness)))
                { Alignment = Element.ALIGN_CENTER });
        if (report.Columns.Count == 0)
            return;
        document.NewPage();

        // The first table column of each report column; a page:line cell is 96 points wide, and
        // the rest of the width is shared 1.5 to a text cell and 1 to any other.
        var starts = new Dictionary<ObjectionReportColumn, int>();
        var widths = new List<float>();
        foreach (var column in report.Columns)
        {
            starts[column] = widths.Count;
            widths.AddRange(column is DesignationsColumn or CountersColumn ? new[] { 96f, -1.5f } : new[] { -1f });
        }
        var shared = (document.PageSize.Width - document.LeftMargin - document.RightMargin - widths.Where(w => w > 0).Sum())
                     / -widths.Where(w => w < 0).Sum();

        var grid = new Dictionary<(int Row, int Column), GridCell>();
        GridCell Cell(int row, int column) =>
            grid.TryGetValue((row, column), out var cell) ? cell : grid[(row, column)] = new GridCell();

        RangeI WriteLines(ObjectionReportTranscriptText text, int column, int row, Color color, bool bold)
        {
            if (text.Lines.Count == 0)
                return RangeI.Empty;
            var startRow = row;
            foreach (var line in text.Lines)
            {
                var pageLine = Cell(row, column);
                pageLine.Alignment = Element.ALIGN_CENTER;
                Append(pageLine, line.PageLine.ToString(), bold, color);
                Append(Cell(row++, column + 1), line.PrefixedText, bold, color);
            }
            return new RangeI(startRow, row - 1);
        }

        // The remarks of one column in one cell over the block's rows, each one's label (its
        // side's format up to the text, the range filled in) in bold, then its text, in its
        // side's colour.
        void WriteRemarks<T>(IEnumerable<T> items, Func<T, ObjectionsColumnBase> columnOf, Func<T, Remark> remarkOf,
            ObjectionReportFieldType rangeField, ObjectionReportFieldType textField, RangeI rows, bool shade)
        {
            foreach (var group in items.GroupBy(columnOf))
            {
                var cell = Cell(rows.Begin, starts[group.Key]);
                cell.Rowspan = rows.End - rows.Begin + 1;
                cell.Background = shade ? BlockShade : null;
                foreach (var remark in group.Select(remarkOf))
                {
                    var isPlaintiff = remark.Side == Party.Plaintiff;
                    var color = isPlaintiff ? group.Key.PlaintiffColor : group.Key.DefendantColor;
                    var label = (isPlaintiff ? group.Key.PlaintiffFormat : group.Key.DefendantFormat)
                        .Replace($"<{rangeField}>", remark.Range.ToString())
                        .Split(new[] { $"<{textField}>" }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                    if (cell.Phrase.Count > 0)
                        Append(cell, "\n\n", false, color);
                    Append(cell, label, true, color);
                    Append(cell, remark.Text, false, color);
                }
            }
        }

        RangeI WriteDesignations(ObjectionReportDesignations block, int row)
        {
            var column = starts[block.Column];
            var startRow = row;
            var isTranscript = report.DesignationArrangement == DesignationArrangement.Transcript;
            if (!isTranscript)
            {
                var range = Cell(row, column);
                range.Alignment = Element.ALIGN_CENTER;
                Append(range, $"{block.PageLineRange.Begin} - {block.PageLineRange.End}", true);
                Append(Cell(row++, column + 1), block.Deposition.Id, true);
            }
            foreach (var designation in block.Designations)
            {
                var lines = WriteLines(designation, column, row,
                    TextColor(designation.Highlighter?.Color, report.MaxPerceivedTextLightness), isTranscript);
                if (!lines.IsEmpty)
                    row = lines.End + 1;
            }

            var rows = new RangeI(startRow, Math.Max(startRow, row - 1));
            var shade = block.Index % 2 == 0;
            for (var r = rows.Begin; shade && r <= rows.End; r++)
                Cell(r, column).Background = Cell(r, column + 1).Background = BlockShade;
            WriteRemarks(block.Objections, o => o.Column, o => o.Objection, ObjectionReportFieldType.ObjectionToPgLnRange, ObjectionReportFieldType.Objection, rows, shade);
            WriteRemarks(block.Objections.SelectMany(o => o.Responses), r => r.Column, r => r.Response, ObjectionReportFieldType.ResponseToPgLnRange, ObjectionReportFieldType.Response, rows, shade);
            WriteRemarks(block.Objections.SelectMany(o => o.Rulings), r => r.Column, r => r.Ruling, ObjectionReportFieldType.RulingOnPgLnRange, ObjectionReportFieldType.Ruling, rows, shade);
            return rows;
        }

        // A deposition's range and ID; every one but the first has a blank row above it.
        RangeI WriteDepositionHeader(ObjectionReportDepositionHeader header, int row)
        {
            var startRow = row;
            if (row != 2)
                row++;
            var column = starts[header.Column];
            var range = Cell(row, column);
            range.Alignment = Element.ALIGN_CENTER;
            Append(range, $"{header.Segments[0].Limit.FirstPageLine} - {header.Segments[header.Segments.Count - 1].Limit.LastPageLine}", true);
            var id = Cell(row, column + 1);
            id.Alignment = Element.ALIGN_CENTER;
            Append(id, header.Deposition.Id, true);
            return new RangeI(startRow, row);
        }

        // Row 1 is the header row, so the elements start on row 2, placed as the Excel report
        // places them.
        var previous = new RangeI(1, 1);
        for (var i = 0; i < report.Elements.Count; i++)
        {
            var element = report.Elements[i];
            var row = EPPlusReportingEngine.GetCurrentRow(2, i, report.Elements, report);
            previous = element switch
            {
                ObjectionReportDesignations block => WriteDesignations(block, row),
                ObjectionReportDepositionHeader header => WriteDepositionHeader(header, row),
                ObjectionReportTranscriptText text => WriteLines(text, starts[text.Column], row, Colors.Black, false),
                _ => previous,
            };
            element.VerticalRange = previous;
        }

        var table = new PdfPTable(widths.Select(w => w > 0 ? w : -w * shared).ToArray()) { WidthPercentage = 100, HeaderRows = 1 };
        foreach (var column in report.Columns)
            table.AddCell(new PdfPCell(new Phrase(column.Header, Font(10, PdfFont.BOLD)))
            {
                Colspan = column is DesignationsColumn or CountersColumn ? 2 : 1, HorizontalAlignment = Element.ALIGN_CENTER,
                PaddingBottom = 4, BorderWidth = 0.5f
            });

        var covered = new HashSet<(int, int)>();
        var lastRow = grid.Count == 0 ? 1 : grid.Keys.Max(k => k.Row);
        for (var row = 2; row <= lastRow; row++)
        {
            for (var column = 0; column < widths.Count; column++)
            {
                if (covered.Contains((row, column)))
                    continue;
                var cell = grid.TryGetValue((row, column), out var c) ? c : new GridCell();
                var rowspan = Math.Min(cell.Rowspan, lastRow - row + 1);
                for (var r = 1; r < rowspan; r++)
                    covered.Add((row + r, column));
                table.AddCell(new PdfPCell(cell.Phrase)
                {
                    Rowspan = rowspan, BackgroundColor = cell.Background, HorizontalAlignment = cell.Alignment,
                    PaddingBottom = 4, BorderWidth = 0.25f
                });
            }
        }
        document.Add(table);
    }

    private static void Append(GridCell cell, string? text, bool bold, Color? color = null)
    {
        if (!string.IsNullOrEmpty(text))
            cell.Phrase.Add(new Chunk(text, Font(10, bold ? PdfFont.BOLD : PdfFont.NORMAL, color)));
    }

    #endregion

    #region Helpers

    private static Rectangle PageSizeOf(Report report) => report is ObjectionReport ? PageSize.Letter.Rotate() : PageSize.Letter;

    /// <summary>
    /// Each highlighter with its colour, name and the total length of its designations.
    /// </summary>
    private static void WriteColorKey(Document document, List<ReportHighlighterSummary> highlighters)
    {
        var key = Table(new float[] { 0.5f, 4, 2 }, "", "Highlighter", "Duration");
        foreach (var highlighter in highlighters.OrderBy(h => h.Index))
        {
            key.AddCell(new PdfPCell { BackgroundColor = ToBaseColor(highlighter.Color) });
            AddRow(key, highlighter.Name, highlighter.Duration.ToDurationString());
        }
        document.Add(key);
    }

    private static PdfPTable Table(float[] widths, params string[] headers)
    {
        var table = new PdfPTable(widths) { WidthPercentage = 100, HeaderRows = 1, SpacingAfter = 12 };
        foreach (var header in headers)
            table.AddCell(new PdfPCell(new Phrase(header, Font(10, PdfFont.BOLD))) { PaddingBottom = 4 });
        return table;
    }

    private static void AddRow(PdfPTable table, params string?[] cells)
    {
        foreach (var cell in cells)
            table.AddCell(new PdfPCell(new Phrase(cell ?? string.Empty, Font(10))) { PaddingBottom = 4 });
    }

    private static PdfPCell HighlighterCell(ReportHighlighter? highlighter) =>
        new(new Phrase(highlighter?.Name ?? string.Empty, Font(10)))
        {
            PaddingBottom = 4,
            BackgroundColor = highlighter == null ? null : ToBaseColor(highlighter.Color)
        };

    private static string FormatRange(PageLineRange range) => range.IsEmpty ? string.Empty : $"{range.Begin} - {range.End}";

    private static Color TextColor(Color? color, float maxPerceivedLightness) =>
        (color ?? Colors.Black).ConstrainPerceivedBrightness(maxPerceivedLightness);

    private static BaseColor ToBaseColor(Color color) => new(color.R, color.G, color.B);

    private static PdfFont Font(float size, int style = PdfFont.NORMAL, Color? color = null) =>
        FontFactory.GetFont(FontFactory.HELVETICA, size, style, ToBaseColor(color ?? Colors.Black));

    #endregion
}
