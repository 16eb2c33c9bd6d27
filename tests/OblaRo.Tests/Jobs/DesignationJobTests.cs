using Autofac;
using Moq;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Reporting;
using OblaRo.Threading;
using OfficeOpenXml;
using OblaRo.Services;
using OblaRo.Transcripts;
using OblaRo.ViewModels;
using Xunit;

namespace OblaRo.Tests.Jobs;

/// <summary>
/// A case the New Case command makes in a temp folder, open through the host's case provider.
/// </summary>
public abstract class OpenCaseTests : IAsyncLifetime
{
    protected readonly CaseJobHost Host = new(typeof(INewCaseViewModel));
    protected ICaseContext Case = null!;
    protected IDataContext Data => Host.Container.Resolve<IDataContext>();

    public async Task InitializeAsync()
    {
        Case = await Host.NewCase("smith v jones");
    }

    public async Task DisposeAsync()
    {
        Case?.Dispose();
        await Host.DisposeAsync();
    }
}

/// <summary>
/// Designations made from selected transcript lines, as the transcript viewer's Add Selection
/// runs it: the toolkit inserts them as designation scenes at the end of a designation script.
/// </summary>
[Collection(nameof(MvxContainer))]
public class DesignationJobTests : OpenCaseTests
{
    /// <summary>
    /// Lines 1:2-1:5 of a deposition with two segments, added to the designation script P-1 with
    /// the highlighter it returns.
    /// </summary>
    private async Task<Highlighter> Designate()
    {
        var data = Data;
        var depo = new Deposition(data) { Id = "Smith 2020-05-01" };
        var highlighter = new Highlighter(data) { Id = 1, Description = "Plaintiff" };
        var script = new DesignationScript(data) { Id = "P-1", Name = "Plaintiff's designations" };
        using (var repo = await Case.Repository.OpenReadWrite())
        {
            await repo.Insert([depo, script, highlighter]);
            await repo.Insert(new[] { 1, 2 }.Select(n => new DepositionSegment(data) { Parent = depo, BarcodeId = n, DisplayOrder = n }).ToArray<IRecord>());
            await repo.UpdateChildCounts(depo.DatabaseId.AsReadOnlyArrayOf());
            await repo.CommitChanges();
        }
        // 45 seconds a line; lines 4 on run in segment 2 from its start. The viewer hands the
        // selection over in page:line order.
        var selected = Enumerable.Range(2, 4).Select(n => new TranscriptLine
        {
            Page = 1, Line = n, Index = n - 1, IsSynced = true, VideoId = n < 4 ? 1 : 2,
            VideoStart = 45 * (n < 4 ? n : n - 4), VideoStop = 45 * (n < 4 ? n + 1 : n - 3),
        }).ToArray();

        using (var repo = await Case.Repository.OpenReadWrite())
        {
            depo = (await repo.Select<Deposition>()).Single();
            await repo.LoadChildren([depo]);
            var added = await Host.Container.Resolve<ITranscriptToolkit>().InsertDesignationScenes(script.ChildCount, script, depo, highlighter, selected, repo);
            Assert.Equal(2, added?.Count);
            await repo.CommitChanges();
        }
        return highlighter;
    }

    [Fact]
    public async Task Selected_lines_become_designation_scenes_per_segment_in_line_order()
    {
        var highlighter = await Designate();

        using var read = await Case.Repository.OpenRead();
        var scenes = (await read.FindScenes((await read.Select<DesignationScript>()).Single())).OrderBy(s => s.DisplayOrder).ToArray();
        var limits = scenes.Select(s => ((Designation)s.Attachment!).Limit!).ToArray();
        Assert.Equal(["1:02-1:03", "1:04-1:05"], limits.Select(l => $"{l.FirstPageLine}-{l.LastPageLine}"));
        Assert.Equal([(90.0, 180.0), (0.0, 90.0)], limits.Select(l => (l.StartTime.TotalSeconds, l.StopTime.TotalSeconds)));
        Assert.All(limits, l => Assert.Equal(highlighter.Id, l.HighlighterId));
        Assert.Equal([1, 2], scenes.Select(s => ((Designation)s.Attachment!).Parent!.BarcodeId));
    }

    /// <summary>
    /// Edit Highlighters saved with every highlighter removed while designations use one: the
    /// confirmation has none to reassign them to, and OK with no choice cancels the save.
    /// </summary>
    [Fact]
    public async Task Removing_every_highlighter_in_use_asks_and_cancels_with_none_to_reassign_to()
    {
        // The toolkit rereads the case's highlighters in the background when one is inserted.
        var toolkit = Host.Container.Resolve<ITranscriptToolkit>();
        await Designate();
        for (var i = 0; i < 250 && toolkit.Highlighters.All(h => h.Id != 1); i++)
            await Task.Delay(20);
        Host.Navigation.Setup(n => n.Show(It.IsAny<IDialogViewModel<DialogResult>>())).ReturnsAsync(DialogResult.Yes);

        var behavior = await toolkit.ConfirmHighlighterEdits([], null!, Case);

        Assert.True(behavior.Cancel);
    }

    /// <summary>
    /// The objection report as its dialog makes it: elements from the script's designations, the
    /// workbook written by the Excel engine.
    /// </summary>
    [Fact]
    public async Task An_objection_report_lists_each_designation_with_its_lines_deposition_and_length()
    {
        var highlighter = await Designate();
        IScriptRecord script;
        using (var read = await Case.Repository.OpenRead())
            script = (await read.Select<DesignationScript>()).Single();
        var report = new ObjectionReport(Host.Container.Resolve<IPaths>()) { Script = script, DesignationArrangement = DesignationArrangement.Stacked };
        report.Columns.Add(new DesignationsColumn { Header = "Plaintiff", HighlighterIds = highlighter.Id.AsReadOnlyArrayOf() });
        report.Elements.AddRange(await ObjectionReportHelper.CreateRootElements(script, report.Columns.AsReadOnlyArray(), report.DesignationArrangement,
            highlighter.AsReadOnlyArrayOf(), Case.Repository, Host.Container.Resolve<ITranscriptToolkit>()));

        var path = await Host.Container.Resolve<IExcelReportingEngine>().Generate(ReadOnlyArray.AsReadOnlyArrayOf<Report>(report),
            Path.Combine(Host.Folder, "objections.xlsx"), new ExecutionStatus(CancellationToken.None));

        using var package = new ExcelPackage(new FileInfo(path));
        var sheet = package.Workbook.Worksheets["Report"];
        Assert.Equal("Plaintiff", sheet.Cells[1, 1].Text);
        // Each designation's header row (its text rows, with no transcript file, are blank).
        var rows = Enumerable.Range(2, sheet.Dimension.End.Row - 1).Where(r => sheet.Cells[r, 1].Text != "");
        Assert.Equal(["1:02 - 1:03|Smith 2020-05-01|1:30", "1:04 - 1:05|Smith 2020-05-01|1:30"],
            rows.Select(r => string.Join("|", Enumerable.Range(1, 3).Select(c => sheet.Cells[r, c].Text))));
    }
}
