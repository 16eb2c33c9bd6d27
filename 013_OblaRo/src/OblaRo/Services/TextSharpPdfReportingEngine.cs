using iTextSharp.text;
using iTextSharp.text.pdf;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Reporting;
using OblaRo.Settings;
using OblaRo.Threading;
using Color = OblaRo.Drawing.Color;
using PdfFont = iTextSharp.text.Font;

namespace OblaRo.Services;

/// <summary>
/// Writes designation list and transcript reports through iTextSharp, every report of a call into
/// one PDF (the single-file combined output), each report from a new page. Legacy reports, built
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

        var unsupported = reports.FirstOrDefault(r => r is not DesignationReport and not TranscriptReport);
        if (unsupported != null)
            throw new ArgumentOutOfRangeException(nameof(reports), $"Report type '{unsupported.GetType().Name}' is not supported");

        // The requested path may be taken, so the file goes to the first free path, which is returned.
        var filePath = OblaRoContext.FileManager.GetFirstAvailableFilePath(outputPath);
        float progressEach = 1f / reports.Count;

        using (var output = new FileStream(filePath, FileMode.Create))
        {
            var document = new Document(PageSize.Letter, 36, 36, 54, 36);
            var writer = PdfWriter.GetInstance(document, output);
            var header = new PageHeaderEvent();
            writer.PageEvent = header;
            document.Open();

            foreach (var report in reports)
            {
                status.ThrowIfCancellationRequested();

                // A new page ends the previous report's last page under that report's header.
                document.NewPage();
                header.Text = null;
                if (report.CoverPage != null)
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

    #region Helpers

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
