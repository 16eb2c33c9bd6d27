using Autofac;
using Moq;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.IO.Import;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Transcripts;
using OblaRo.Tests.Jobs;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using Xunit;

namespace OblaRo.Tests.Transcripts;

/// <summary>
/// The transcript syncher job: the syncher shown by its command on a case with an imported
/// transcript sets a line's timecode, and the saved transcript reads back synced.
/// </summary>
[Collection(nameof(MvxContainer))]
public class TranscriptSyncherJobTests : IAsyncLifetime
{
    private readonly CaseJobHost _host = new(typeof(INewCaseViewModel), typeof(IEditTranscriptInfoViewModel));
    private ICaseContext _case = null!;

    public async Task InitializeAsync()
    {
        var toolkit = _host.Container.Resolve<ITranscriptToolkit>();
        _case = await _host.NewCase("smith");

        await _host.ImportTranscript();
        // The toolkit rereads its depositions in the background when the import's message comes.
        for (var i = 0; i < 250 && toolkit.Depositions.Count == 0; i++)
            await Task.Delay(20);
    }

    public async Task DisposeAsync()
    {
        _case?.Dispose();
        await _host.DisposeAsync();
    }

    /// <summary>
    /// Shows the syncher as the view does and waits for its transcript lines and then its segments,
    /// which the view's reload sets after the lines; one more reload awaited here ends with the
    /// state the test starts from (the view's reload resets the unsaved flag after the segments).
    /// </summary>
    private static async Task<ITranscriptSyncherViewModel> Appear(ITranscriptSyncherViewModel vm)
    {
        vm.ViewAttached(new object());
        vm.ViewAppearing();
        vm.ViewAppeared();
        for (var i = 0; i < 250 && vm.Segments.Count == 0; i++)
            await Task.Delay(20);
        await vm.ReloadTranscriptLines();
        Assert.Equal(50, vm.TranscriptLines.Count);
        Assert.Single(vm.Segments);
        return vm;
    }

    /// <summary>
    /// A transcript whose last synced line is timed before the line above it: validating the sync
    /// reports that line's timecode as out of range.
    /// </summary>
    [Fact]
    public async Task A_last_line_timed_before_the_one_above_it_is_reported_out_of_range()
    {
        var vm = await Appear(_host.Container.Resolve<Func<ICaseContext, ITranscriptSyncherViewModel>>()(_case));
        var lines = vm.TranscriptLines;
        var segmentId = vm.Segments[0].Item.Limit.SegmentBarcodeId;
        for (var i = 0; i < lines.Count; i++)
        {
            var begin = TimeSpan.FromSeconds(i < lines.Count - 1 ? 10 + i : 5);
            lines[i].SyncInfo = TranscriptLineSyncInfo.Synced(new TimeRange(begin, begin + TimeSpan.FromSeconds(1)), segmentId);
        }

        var problems = await _host.Container.Resolve<ITranscriptToolkit>().ValidateSync(lines, vm.Segments);

        var problem = Assert.Single(problems);
        Assert.Equal(TranscriptSyncProblem.TimecodeOutOfRange, problem.Problem);
        Assert.Same(lines[^1], Assert.Single(problem.Lines));
    }

    /// <summary>
    /// Saving over a transcript that has no backup yet keeps the old file as its first backup (the
    /// syncher's save allows three).
    /// </summary>
    [Fact]
    public void Saving_over_a_transcript_keeps_the_old_file_as_its_first_backup()
    {
        var path = Path.Combine(_host.Folder, "jones.xml");
        File.WriteAllText(path, "old");

        _host.Container.Resolve<ITranscriptToolkit>().SaveTranscriptDto(path, new OblaRo.Dto.TranscriptDto(), 3);

        Assert.Equal("old", File.ReadAllText(Assert.Single(Directory.GetFiles(_host.Folder, "jones_backup*.xml"))));
    }

    [Fact]
    public async Task Setting_a_lines_timecode_in_the_syncher_saves_it_with_the_transcript()
    {
        _host.Navigation.Setup(n => n.Show(It.IsAny<IDialogViewModel<DialogResult>>())).Returns(async (IDialogViewModel<DialogResult> dialog) =>
        {
            var vm = await Appear((ITranscriptSyncherViewModel)dialog);
            var lines = vm.TranscriptLines;
            // Line 31 (2:06) was synced at 40 s before; the video stands at its start.
            lines[30].SyncInfo = TranscriptLineSyncInfo.Synced(new TimeRange(TimeSpan.FromSeconds(40), TimeSpan.FromSeconds(42)), vm.Segments[0].Item.Limit.SegmentBarcodeId);
            vm.SelectLine(lines[5]);

            await vm.SetTimecode();

            Assert.Same(lines[6], Assert.Single(vm.SelectedTranscriptLines));
            Assert.True(vm.HasUnsavedChanges);
            await vm.SaveTranscript();
            Assert.False(vm.HasUnsavedChanges);
            Assert.True(await vm.TryClose(DialogResult.Yes));
            return DialogResult.Yes;
        });
        _host.Navigation.Setup(n => n.Close(It.IsAny<ICloseableViewModel>())).ReturnsAsync(true);

        var result = await _host.Manager.Commands.ShowTranscriptSyncherView.Execute(new ShowTranscriptSyncherCommandParameter { Records = ReadOnlyArray<IRecord>.Empty });

        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
        var reread = await Appear(_host.Container.Resolve<Func<ICaseContext, ITranscriptSyncherViewModel>>()(_case));
        Assert.True(reread.TranscriptLines[5].IsSynced);
        Assert.Equal(new TimeRange(TimeSpan.Zero, TimeSpan.FromSeconds(40)), reread.TranscriptLines[5].SyncInfo.VideoTimeRange);
    }
}
