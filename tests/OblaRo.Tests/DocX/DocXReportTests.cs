/*
 * Builds an objection report from mocks and has the Word engine write it into a temporary folder.
 * The test then opens the .docx as a zip and searches its main document part for the title, a
 * column header and a table element. The file manager mock returns the requested path unchanged,
 * so the report is written exactly at the path passed in. Each test instance makes its own folder,
 * and Dispose deletes it with everything in it.
 */
using System.IO.Compression;
using Moq;
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Reporting;
using OblaRo.Services;
using OblaRo.Threading;
using Xunit;

namespace OblaRo.Tests.DocX;

/// <summary>
/// OblaRo_DocX's Word report engine, as the report command calls it for an objection report.
/// </summary>
public class DocXReportTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("docx").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task An_objection_report_is_written_as_a_word_document_with_its_title_and_columns()
    {
        // DefaultValue.Mock makes every context member that is not set up return a mock instead of
        // null, so the engine's other calls get an answer.
        var app = new Mock<IOblaRoContext> { DefaultValue = DefaultValue.Mock };
        app.Setup(a => a.FileManager.GetFirstAvailableFilePath(It.IsAny<string>(), null)).Returns((string p, IReadOnlyArray<string> _) => p);
        var script = new Mock<IScriptRecord> { DefaultValue = DefaultValue.Mock };
        script.Setup(s => s.Id).Returns("S-1");
        script.Setup(s => s.Name).Returns("Smith deposition");
        var report = new ObjectionReport(new Mock<IPaths>().Object)
        {
            Script = script.Object,
            CoverPage = new ReportCoverPageOptions { Title = "Objections to Smith" },
        };
        var designations = ObjectionReportColumn.Create(ObjectionReportColumnType.Designations);
        designations.Header = "Plaintiff";
        var objections = ObjectionReportColumn.Create(ObjectionReportColumnType.Objections);
        objections.Header = "Objections";
        report.Columns.AddRange([designations, objections]);
        var status = new ExecutionStatus(CancellationToken.None);

        var path = await new DocXReportingEngine(new(() => app.Object))
            .Generate(ReadOnlyArray.AsReadOnlyArrayOf<Report>(report), Path.Combine(_folder, "objections.docx"), status);

        using var docx = ZipFile.OpenRead(path);
        using var reader = new StreamReader(docx.GetEntry("word/document.xml")!.Open());
        var body = reader.ReadToEnd();
        Assert.Contains("Objections to Smith", body);
        Assert.Contains("Plaintiff", body);
        Assert.Contains("<w:tbl>", body);
        // The status message ends as the script's Id and Name joined by a space, here "S-1 Smith
        // deposition".
        Assert.Equal("S-1 Smith deposition", status.Message);
    }
}
