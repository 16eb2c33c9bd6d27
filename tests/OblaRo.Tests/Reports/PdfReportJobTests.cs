using System.Text;
using Autofac;
using iTextSharp.text.pdf;
using Moq;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.IO.Import;
using OblaRo.Models;
using OblaRo.Reporting;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Tests.Jobs;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using Xunit;

namespace OblaRo.Tests.Reports;

/// <summary>
/// The designations report dialog's PDF output, as its report context makes it: the reports the
/// factory builds from a designation list over an imported transcript, written by the PDF engine
/// the container serves, read back from the file; and the objection report's rows made over the
/// same list.
/// </summary>
[Collection(nameof(MvxContainer))]
public class PdfReportJobTests : IAsyncLifetime
{
    private readonly CaseJobHost _host = new(typeof(INewCaseViewModel), typeof(IEditTranscriptInfoViewModel));
    private ICaseContext _case = null!;

    public async Task InitializeAsync()
    {
        _host.Container.Resolve<ITranscriptToolkit>();
        _case = await _host.NewCase("smith");
    }

    public async Task DisposeAsync()
    {
        _case?.Dispose();
        await _host.DisposeAsync();
    }

    /// <summary>
    /// A two-page transcript of 25 lines a page imported as text through the Import command, and
    /// list P-1 designating its lines 1:03-1:05 with the case's highlighter 1 (stored as the toolkit
    /// stores a new list).
    /// </summary>
    private async Task<DesignationScript> Designate()
    {
        await _host.ImportTranscript();

        var toolkit = _host.Container.Resolve<ITranscriptToolkit>();
        var data = _host.Container.Resolve<IDataContext>();
        var script = new DesignationScript(data) { Id = "P-1", Name = "Plaintiff's designations" };
        using (var repo = await _case.Repository.OpenReadWrite())
        {
            var deposition = (await repo.Select<Deposition>()).Single();
            await repo.LoadChildren([deposition]);
            var segment = deposition.Children.ReadOnly[0];
            var designation = new Designation(data) { Parent = segment };
            await repo.Insert([designation]);
            designation.Limit = designation.CreateLimit();
            (designation.Limit.L2Id, designation.Limit.L3Id, designation.Limit.HighlighterId) = (designation.L2Id, designation.AutoId, 1);
            toolkit.SetRange(designation, new PageLineRange(new PageLine(1, 3), new PageLine(1, 5)), true);
            await repo.Insert([designation.Limit, script]);
            await repo.UpdateChildCounts(segment.DatabaseId.AsReadOnlyArrayOf());
            await repo.Insert([new DesignationScene(data) { Parent = script, Attachment = designation, BarcodeId = 1 }]);
            await repo.UpdateChildCounts(script.DatabaseId.AsReadOnlyArrayOf());
            await repo.CommitChanges();
        }
        using var read = await _case.Repository.OpenRead();
        return (await read.Select<DesignationScript>()).Single();
    }

    /// <summary>
    /// The text each page of the PDF shows, its text strings in order (iTextSharp's LGPL port has
    /// no text extractor, so the page contents are parsed for their text operators).
    /// </summary>
    internal static string[] PageTexts(string path)
    {
        using var reader = new PdfReader(path);
        return Enumerable.Range(1, reader.NumberOfPages).Select(n =>
        {
            var parser = new PdfContentParser(new PrTokeniser(reader.GetPageContent(n)));
            var text = new StringBuilder();
            var operands = new List<PdfObject>();
            while (parser.Parse(operands).Count > 0)
            {
                var op = operands[^1].ToString();
                if (op == "Tj")
                    text.Append(((PdfString)operands[0]).ToUnicodeString()).Append('\n');
                else if (op == "TJ")
                    text.Append(string.Concat(((PdfArray)operands[0]).ArrayList.OfType<PdfString>().Select(s => s.ToUnicodeString()))).Append('\n');
            }
            return text.ToString();
        }).ToArray();
    }

    private async Task<IReadOnlyArray<string>> CreateReports(ReportTypeSettings settings, IScriptRecord script)
    {
        Directory.CreateDirectory(_case.CasePaths.ReportsFolder);
        var context = _host.Container.Resolve<Func<ReportTypeSettings, ICaseContext, IReportContext>>()(settings, _case);
        return await context.CreateReports(script.AsReadOnlyArrayOf<ICaseRecord>(), new ExecutionStatus(CancellationToken.None));
    }

    [Fact]
    public async Task A_designation_report_lists_each_designation_with_its_deposition_range_and_lines()
    {
        var script = await Designate();
        var settings = new DesignationReportSettings();
        settings.SetDefaults();

        var path = Assert.Single(await CreateReports(settings, script));

        Assert.Equal(".pdf", Path.GetExtension(path));
        var pages = PageTexts(path);
        // The cover page, then the list: the scene's row and its lines.
        Assert.Contains("Plaintiff's designations", pages[0]);
        Assert.Contains("P-1.1\nSmith, John\n1:03 - 1:05\n", pages[1]);
        Assert.Contains("1:04  A. Page 1 line 4.", pages[1]);
    }

    [Fact]
    public async Task A_single_file_combined_report_writes_the_designation_list_and_the_transcript_into_one_pdf()
    {
        var script = await Designate();
        var settings = new CombinedReportSettings();
        settings.SetDefaults();
        settings.IsSingleFileOutput = true;
        foreach (var report in new ReportTypeSettings[] { new DesignationReportSettings(), new TranscriptReportSettings() })
        {
            report.SetDefaults();
            settings.Reports.Add(report);
        }

        var path = Assert.Single(await CreateReports(settings, script));

        var text = string.Concat(PageTexts(path));
        Assert.Contains("Designation List Report", text);
        Assert.Contains("1:03 - 1:05", text);
        Assert.Contains("Standard Transcript Report", text);
        Assert.Contains("John Smith  -  Page 2", text);
        Assert.Contains("Q. Page 2 line 25.", text);
    }

    /// <summary>
    /// An objection report in transcript arrangement made twice with the same columns, as the report
    /// command makes it from its saved settings: an objection used once per report is attached to
    /// its designation both times.
    /// </summary>
    [Fact]
    public async Task A_transcript_arranged_objection_report_made_again_attaches_its_objection_again()
    {
        var script = await Designate();
        var file = Path.Combine(_host.Folder, "objections.txt");
        File.WriteAllText(file, "Smith, John\t1\t3\t1\t5\tHearsay.\tD\n");
        var columns = ReadOnlyArray.AsReadOnlyArray<ObjectionReportColumn>(new DesignationsColumn { HighlighterIds = 1.AsReadOnlyArrayOf() },
            new ObjectionsColumn { FilePath = file, ObjectingToColumnIndex = 0, AllowDuplicateObjections = false });
        IReadOnlyArray<Highlighter> highlighters;
        using (var read = await _case.Repository.OpenRead())
            highlighters = (await read.Select<Highlighter>()).ToReadOnly();

        for (var run = 0; run < 2; run++)
        {
            var elements = await ObjectionReportHelper.CreateRootElements(script, columns, DesignationArrangement.Transcript, highlighters,
                _case.Repository, _host.Container.Resolve<ITranscriptToolkit>());

            var designations = Assert.Single(elements.OfType<ObjectionReportDesignations>());
            Assert.Equal("Hearsay.", Assert.Single(designations.Objections).Objection.Text);
        }
    }
}
