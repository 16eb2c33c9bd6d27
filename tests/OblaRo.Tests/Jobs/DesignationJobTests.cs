using Autofac;
using Moq;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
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
        var dialog = Host.Answer(Mock.Of<INewCaseViewModel>(d => d.CaseName == "smith v jones" && d.Path == Host.Folder && d.DatabaseExtension == ".sqlite"));
        Mock.Get(dialog).Setup(d => d.ShowDialog()).ReturnsAsync(DialogResult.Yes);
        var result = await Host.Manager.Commands.NewCase.Execute();
        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
        Assert.True(Host.App.Object.Case.TryHold(out var held));
        Case = held!;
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
    [Fact]
    public async Task Selected_lines_become_designation_scenes_per_segment_in_line_order()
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
        // Page 1 lines 1..6, two seconds each; lines 4 on run in segment 2 from its start. The
        // viewer hands the selection (1:2-1:5) over in page:line order.
        var selected = Enumerable.Range(2, 4).Select(n => new TranscriptLine
        {
            Page = 1, Line = n, Index = n - 1, IsSynced = true, VideoId = n < 4 ? 1 : 2,
            VideoStart = n < 4 ? 2 * n : 2 * (n - 4), VideoStop = n < 4 ? 2 * n + 2 : 2 * (n - 4) + 2,
        }).ToArray();
        var toolkit = Host.Container.Resolve<ITranscriptToolkit>();

        using (var repo = await Case.Repository.OpenReadWrite())
        {
            depo = (await repo.Select<Deposition>()).Single();
            await repo.LoadChildren([depo]);
            var added = await toolkit.InsertDesignationScenes(script.ChildCount, script, depo, highlighter, selected, repo);
            Assert.Equal(2, added?.Count);
            await repo.CommitChanges();
        }

        using var read = await Case.Repository.OpenRead();
        var scenes = (await read.FindScenes((await read.Select<DesignationScript>()).Single())).OrderBy(s => s.DisplayOrder).ToArray();
        var limits = scenes.Select(s => ((Designation)s.Attachment!).Limit!).ToArray();
        Assert.Equal(["1:02-1:03", "1:04-1:05"], limits.Select(l => $"{l.FirstPageLine}-{l.LastPageLine}"));
        Assert.Equal([(4.0, 8.0), (0.0, 4.0)], limits.Select(l => (l.StartTime.TotalSeconds, l.StopTime.TotalSeconds)));
        Assert.All(limits, l => Assert.Equal(highlighter.Id, l.HighlighterId));
        Assert.Equal([1, 2], scenes.Select(s => ((Designation)s.Attachment!).Parent!.BarcodeId));
    }
}
