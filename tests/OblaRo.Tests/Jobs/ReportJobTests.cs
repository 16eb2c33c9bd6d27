using System.Xml.Linq;
using Autofac;
using Moq;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Reporting;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Transcripts;
using Xunit;

namespace OblaRo.Tests.Jobs;

/// <summary>
/// The designation list report as the report command makes it: a report context from the
/// command's factory builds the report file from a script's designations and hands it, through the
/// PDF engine, to the legacy PDF engine (the platform part's, a mock here).
/// </summary>
[Collection(nameof(MvxContainer))]
public class ReportJobTests : OpenCaseTests
{
    [Fact]
    public async Task A_designation_report_file_lists_each_designation_scene_with_its_lines_and_highlighter()
    {
        // Lines 1:2-1:5 of a deposition with two segments, designated into P-1 as the viewer's
        // Add Selection does (as in DesignationJobTests).
        var data = Data;
        var depo = new Deposition(data) { Id = "Smith 2020-05-01" };
        var highlighter = new Highlighter(data) { Id = 1, Description = "Plaintiff" };
        var script = new DesignationScript(data) { Id = "P-1", Name = "Plaintiff's designations" };
        // The toolkit reloads its highlighters on the thread pool once the insert is announced.
        var toolkit = Host.Container.Resolve<ITranscriptToolkit>();
        var refreshed = new System.Threading.Tasks.TaskCompletionSource();
        toolkit.HighlightersChanged += (_, _) => { refreshed.TrySetResult(); return Task.CompletedTask; };
        using (var repo = await Case.Repository.OpenReadWrite())
        {
            await repo.Insert([depo, script, highlighter]);
            await repo.Insert(new[] { 1, 2 }.Select(n => new DepositionSegment(data) { Parent = depo, BarcodeId = n, DisplayOrder = n }).ToArray<IRecord>());
            await repo.UpdateChildCounts(depo.DatabaseId.AsReadOnlyArrayOf());
            await repo.CommitChanges();
        }
        await refreshed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var selected = Enumerable.Range(2, 4).Select(n => new TranscriptLine
        {
            Page = 1, Line = n, Index = n - 1, IsSynced = true, VideoId = n < 4 ? 1 : 2,
            VideoStart = 45 * (n < 4 ? n : n - 4), VideoStop = 45 * (n < 4 ? n + 1 : n - 3),
        }).ToArray();
        using (var repo = await Case.Repository.OpenReadWrite())
        {
            depo = (await repo.Select<Deposition>()).Single();
            await repo.LoadChildren([depo]);
            await toolkit.InsertDesignationScenes(script.ChildCount, script, depo, highlighter, selected, repo);
            await repo.CommitChanges();
        }
        IScriptRecord saved;
        using (var read = await Case.Repository.OpenRead())
            saved = (await read.Select<DesignationScript>()).Single();

        // The engine gets the report file; the context deletes it once the engine is done.
        string? xml = null;
        Mock.Get(Host.Container.Resolve<ILegacyPdfReportingEngine>())
            .Setup(e => e.Generate(It.IsAny<IReadOnlyArray<Report>>(), It.IsAny<string>(), It.IsAny<IExecutionStatus>()))
            .Callback((IReadOnlyArray<Report> reports, string _, IExecutionStatus _) => xml = File.ReadAllText(((LegacyDesignationReport)reports.Single()).XmlPath))
            .ReturnsAsync((IReadOnlyArray<Report> _, string path, IExecutionStatus _) => path);
        Directory.CreateDirectory(Case.CasePaths.ReportsFolder);
        var context = Host.Container.Resolve<Func<ReportTypeSettings, ICaseContext, IReportContext>>()(
            new LegacyDesignationReportSettings { ReportType = DesignationReportType.Standard }, Case);

        var paths = await context.CreateReports(saved.AsReadOnlyArrayOf<ICaseRecord>(), new ExecutionStatus(CancellationToken.None));

        Assert.Single(paths);
        Assert.NotNull(xml);
        var doc = XDocument.Parse(xml);
        var scenes = doc.Descendants().Where(e => e.Name.LocalName == "Scene").ToArray();
        Assert.Equal(["P-1.1|Smith 2020-05-01.1.1|1:02 - 1:03|1", "P-1.2|Smith 2020-05-01.2.1|1:04 - 1:05|1"],
            scenes.Select(s => string.Join("|", new[] { "barcode", "source", "designation", "highlighter" }.Select(a => (string?)s.Attribute(a)))));
    }
}

public class ReportLineTests
{
    [Fact]
    public void A_highlighter_set_on_a_copied_line_leaves_the_original_unmarked()
    {
        var line = new CRELine(new COCXmlDepoLine { Page = 1, Line = 2, Prefix = "Q.", Text = "Where were you?" });
        var copy = new CRELine(line);

        copy.SetHighlighterFlag(1, true);

        var doc = new System.Xml.XmlDocument();
        Assert.False(((System.Xml.XmlElement)line.ToXmlNode(doc)).HasAttribute("h1"));
        Assert.Equal("true", ((System.Xml.XmlElement)copy.ToXmlNode(doc)).GetAttribute("h1"));
    }
}
