/*
 * Runs transcript and designation-list work end to end on a newly made case, and checks the
 * results by reading records back from the case's repository. Each test gets its own host and a
 * new "smith" case from InitializeAsync, and both are released afterwards. ImportTranscript brings
 * in a two-page transcript of 25 lines a page, Designate writes a list over page 1, and Ranges
 * reads a list's scene ranges back in display order. Where the code under test works in the
 * background, the tests poll a condition every 20 ms up to a cap instead of awaiting it. Dialogs
 * are answered through the host's navigation mock.
 */
using Autofac;
using Moq;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.IO.Import;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Transcripts;
using OblaRo.Tests.Jobs;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using Xunit;

namespace OblaRo.Tests.Transcripts;

/// <summary>
/// The transcript and designation-list jobs, one each, through the commands, toolkit and view models
/// the program registers, on a case the New Case command makes and a transcript imported from text:
/// the text import, a list split, overlaps removed, a line's timecode set, the transcript viewer
/// following the selection.
/// </summary>
[Collection(nameof(MvxContainer))]
public class DesignationListJobTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test builds its own host; the three dialog
    /// view-model types are handed to it, and the split test answers the split dialog through
    /// Answer.
    /// </summary>
    private readonly CaseJobHost _host = new(typeof(INewCaseViewModel), typeof(IEditTranscriptInfoViewModel),
        typeof(ISplitDesignationListViewModel));
    /// <summary>
    /// Set by InitializeAsync and replaced in the reopening test, so DisposeAsync releases the case
    /// held after reopening.
    /// </summary>
    private ICaseContext _case = null!;

    /// <summary>
    /// xUnit awaits this before each test and DisposeAsync after it, both on the same instance.
    /// </summary>
    public async Task InitializeAsync()
    {
        // The toolkit is up before a case opens, as at the program's start; it reads the case's
        // highlighters when one opens.
        _host.Container.Resolve<ITranscriptToolkit>();
        _case = await _host.NewCase("smith");
    }

    public async Task DisposeAsync()
    {
        // Null-conditional because a failed InitializeAsync leaves _case unset; the case is
        // released before the host it came from goes.
        _case?.Dispose();
        await _host.DisposeAsync();
    }

    /// <summary>
    /// ToArray runs inside the using, so the records are read before the read repository is
    /// disposed; each call opens a new repository and so sees what earlier writes committed.
    /// </summary>
    private async Task<T[]> Read<T>() where T : class, IRecord
    {
        using var repo = await _case.Repository.OpenRead();
        return (await repo.Select<T>()).ToArray();
    }

    /// <summary>
    /// Imports the host's two-page transcript and reads back its deposition.
    /// </summary>
    private async Task<Deposition> ImportTranscript()
    {
        await _host.ImportTranscript();
        // Fails unless the import leaves exactly one deposition in the case.
        return Assert.Single(await Read<Deposition>());
    }

    [Fact]
    public async Task A_text_transcript_imports_as_a_deposition_of_numbered_pages_and_lines()
    {
        var deposition = await ImportTranscript();

        Assert.Equal("Smith, John", deposition.Id);
        Assert.Equal(25, deposition.Transcript!.LinesPerPage);
        Assert.True(deposition.TryGetTranscriptLines(out var lines));
        // 2 pages × 25 lines = 50, each read back as "Page p line l." with a Q prefix, from 1:01
        // to 2:25.
        Assert.Equal(50, lines.Count);
        Assert.Equal((1, 1, "Q", "Page 1 line 1."), (lines[0].Page, lines[0].Line, lines[0].Prefix, lines[0].Text));
        Assert.Equal((2, 25, "Q", "Page 2 line 25."), (lines[^1].Page, lines[^1].Line, lines[^1].Prefix, lines[^1].Text));
    }

    /// <summary>
    /// A designation list of the given ranges of the transcript's first page (highlighter 1 unless
    /// given), stored the way the toolkit stores a new list: designations, their limits, then scenes.
    /// </summary>
    private async Task<DesignationScript> Designate(Deposition deposition, params (int First, int Last, int Highlighter)[] ranges)
    {
        var toolkit = _host.Container.Resolve<ITranscriptToolkit>();
        var data = _host.Container.Resolve<IDataContext>();
        var script = new DesignationScript(data) { Id = "DL1", Name = "Smith" };
        using (var repo = await _case.Repository.OpenReadWrite())
        {
            // The children are loaded so the deposition's first child, the segment the
            // designations hang from, is there; with no child ReadOnly[0] throws.
            await repo.LoadChildren([deposition]);
            var segment = deposition.Children.ReadOnly[0];
            var designations = ranges.Select(r => new Designation(data) { Parent = segment }).ToArray();
            await repo.Insert(designations);
            foreach (var (designation, range) in designations.Zip(ranges))
            {
                // Each limit is filled in after the designations' insert, from the designation's
                // L2Id and AutoId and the range's highlighter.
                designation.Limit = designation.CreateLimit();
                (designation.Limit.L2Id, designation.Limit.L3Id, designation.Limit.HighlighterId) = (designation.L2Id, designation.AutoId, range.Highlighter);
                // Every range is on page 1: (1, 3, 1) becomes 1:01 to 1:03.
                toolkit.SetRange(designation, new PageLineRange(new PageLine(1, range.First), new PageLine(1, range.Last)), true);
            }
            // Limits are inserted only once their ranges are set; the segment's child counts are
            // then updated for the new designations.
            await repo.Insert(designations.Select(d => d.Limit!).ToArray<IRecord>());
            await repo.UpdateChildCounts(segment.DatabaseId.AsReadOnlyArrayOf());
            await repo.Insert([script]);
            // Scenes follow the ranges' order: two ranges give DisplayOrder 0 and 1 and BarcodeId
            // 1 and 2, each scene attached to its own designation.
            await repo.Insert(designations.Select((d, i) => new DesignationScene(data) { Parent = script, Attachment = d, DisplayOrder = i, BarcodeId = i + 1 }).ToArray<IRecord>());
            await repo.UpdateChildCounts(script.DatabaseId.AsReadOnlyArrayOf());
            // Nothing written in this block is stored until this commit; the read below opens a
            // new repository.
            await repo.CommitChanges();
        }
        // The new case holds no list before this, so this one, DL1, is the only one.
        return Assert.Single(await Read<DesignationScript>());
    }

    private async Task<string[]> Ranges(DesignationScript script)
    {
        using var repo = await _case.Repository.OpenRead();
        // Sorted by DisplayOrder so the strings come in the list's order, each range written as
        // "1:01-1:03".
        var scenes = (await repo.FindScenes(script)).OrderBy(s => s.DisplayOrder);
        return scenes.Select(s => ((Designation)s.Attachment!).Limit!.PageLineRange.ToString()).ToArray();
    }

    [Fact]
    public async Task Splitting_a_designation_list_makes_a_list_of_each_designation()
    {
        // Two designations, 1:01-1:03 and 1:05-1:08, in list DL1.
        var script = await Designate(await ImportTranscript(), (1, 3, 1), (5, 8, 1));
        // SplitAll with DL7 as the first id gives the lists DL7 and DL8; as the asserted names
        // show, the format turns 1:01-1:03 into "Smith 1:01-03".
        var dialog = _host.Answer(Mock.Of<ISplitDesignationListViewModel>(d => d.SplitMethod == ScriptSplitMethod.SplitAll && d.BeginMediaId == "DL7" && d.NameFormat == "Smith [BPG]:[BLN]-[ELN]"));
        // Mock.Get reaches the same mock that Answer was given, so its ShowDialog confirms the
        // split.
        Mock.Get(dialog).Setup(d => d.ShowDialog()).ReturnsAsync(DialogResult.Yes);

        var result = await _host.Manager.Commands.Designations.SplitDesignationList.Execute(new RecordCommandParameter { Records = script.AsReadOnlyArrayOf<IRecord>() });

        // On failure the message carries the result's status and any exception it handled.
        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
        var scripts = (await Read<DesignationScript>()).OrderBy(s => s.Id).ToArray();
        // The split adds lists and leaves DL1 in place; ordering by Id puts DL1 first, which is
        // why the names below skip it.
        Assert.Equal(["DL1", "DL7", "DL8"], scripts.Select(s => s.Id));
        Assert.Equal(["Smith 1:01-03", "Smith 1:05-08"], scripts[1..].Select(s => s.Name));
        Assert.Equal(["1:01-1:03"], await Ranges(scripts[1]));
        Assert.Equal(["1:05-1:08"], await Ranges(scripts[2]));
    }

    [Fact]
    public async Task Removing_overlaps_trims_the_lower_priority_designation()
    {
        var script = await Designate(await ImportTranscript(), (1, 5, 1), (3, 8, 2));
        // The dialog as the view shows it: it loads its settings, then the user saves.
        _host.Navigation.Setup(n => n.Show(It.IsAny<IDialogViewModel<DialogResult>>())).Returns(async (IDialogViewModel<DialogResult> dialog) =>
        {
            // The navigation gets the real view model, so the test drives it through its concrete
            // type.
            var vm = (RemoveDesignationOverlapsViewModel)dialog;
            vm.ViewAttached(new object());
            vm.ViewAppearing();
            vm.ViewAppeared();
            // Waits at most 250 × 20 ms = 5 s for the priorities to be there and loading to end
            // before the simulated save.
            for (var i = 0; i < 250 && (vm.HighlighterPriorities.Count == 0 || vm.IsLoading); i++)
                await Task.Delay(20);
            // TryClose must report success for the dialog's Yes result to be handed back to the
            // toolkit.
            Assert.True(await vm.TryClose(DialogResult.Yes));
            return vm.Result;
        });

        // Closing any dialog with Yes answers true.
        _host.Navigation.Setup(n => n.Close(It.IsAny<IDialogViewModel<DialogResult>>(), DialogResult.Yes)).ReturnsAsync(true);

        // saveChanges is true so the trimmed ranges are committed and Ranges can read them through
        // a new repository.
        var scripts = await _host.Container.Resolve<ITranscriptToolkit>().RemoveDesignationOverlaps(script.AsReadOnlyArrayOf<ICaseRecord>(), saveChanges: true, _case);

        // The toolkit returns the changed list itself; no list is added.
        Assert.Equal("DL1", Assert.Single(scripts).Id);
        Assert.Equal(["1:01-1:05", "1:06-1:08"], await Ranges(Assert.Single(await Read<DesignationScript>())));
    }

    [Fact]
    public async Task Setting_a_timecode_syncs_the_line_up_to_the_next_synced_line()
    {
        var deposition = await ImportTranscript();
        var toolkit = _host.Container.Resolve<ITranscriptToolkit>();
        // Children are loaded so the deposition's first child can become the segment model below.
        using (var repo = await _case.Repository.OpenRead())
            await repo.LoadChildren([deposition]);
        deposition.TryGetTranscriptLines(out var transcript);
        // Line models keep transcript order: index i is page i / 25 + 1, line i % 25 + 1, so
        // lines[5] is 1:06 and lines[20] is 1:21.
        var lines = toolkit.CreateLineModels(transcript, deposition);
        var segment = toolkit.CreateSegmentModel(deposition.Children.ReadOnly[0]);
        var barcodeId = segment.Item.Limit.SegmentBarcodeId;
        // Line 31 (2:06) was synced at 40 s before.
        lines[30].SyncInfo = TranscriptLineSyncInfo.Synced(new TimeRange(TimeSpan.FromSeconds(40), TimeSpan.FromSeconds(42)), barcodeId);

        await toolkit.SetTimecode(TimeSpan.FromSeconds(10), lines[5], segment, lines, [segment]);

        Assert.True(lines[5].IsSynced);
        // The set line runs from its 10 s up to 40 s, where the next synced line, 2:06, begins.
        Assert.Equal(new TimeRange(TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(40)), lines[5].SyncInfo.VideoTimeRange);
        // The unsynced lines between take the times at either end.
        Assert.Equal(new TimeRange(TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10)), lines[2].SyncInfo.VideoTimeRange);
        // lines[20] is 1:21, between 1:06 and 2:06, and takes the 40 s end; lines[2], 1:03, takes
        // the set line's 10 s.
        Assert.Equal(new TimeRange(TimeSpan.FromSeconds(40), TimeSpan.FromSeconds(40)), lines[20].SyncInfo.VideoTimeRange);
        Assert.Equal(TimeSpan.FromSeconds(40), lines[30].SyncInfo.VideoTimeRange.Begin);
    }

    [Fact]
    public async Task The_transcript_viewer_loads_a_selected_deposition_after_a_selection_made_with_no_case_open()
    {
        // The viewer is made before the import and the reopen, so it is already running when the
        // case closes and opens.
        var viewer = (TranscriptViewerViewModel)_host.Container.Resolve<ITranscriptViewerViewModel>();
        var deposition = await ImportTranscript();
        // The test's hold on the case is released before the case is closed.
        _case.Dispose();
        await _host.App.Object.Case.CloseCase();
        // The media bar's selection empties as the case closes.
        _host.App.Object.AppMessenger.Send(new RecordSelectionChangedMessage(ReadOnlyArray<IRecord>.Empty));
        // Reopens the case from the folder the host made it in.
        Assert.True(await _host.App.Object.Case.OpenCase(Path.Combine(_host.Folder, "smith"), new ExecutionStatus()));
        // The reopened case is kept in _case so DisposeAsync releases it.
        Assert.True(_host.App.Object.Case.TryHold(out _case!));

        // The selection holds the deposition read before the close.
        _host.App.Object.AppMessenger.Send(new RecordSelectionChangedMessage(deposition.AsReadOnlyArrayOf<IRecord>()));

        // Up to 250 × 20 ms = 5 s for the viewer to pick the selection up.
        for (var i = 0; i < 250 && viewer.SelectedDeposition is null; i++)
            await Task.Delay(20);
        // Compared by AutoId, as the viewer's deposition need not be the instance sent.
        Assert.Equal(deposition.AutoId, viewer.SelectedDeposition?.AutoId);
    }

    /// <summary>
    /// Shows the transcript viewer, as its tab does, once the host's transcript is imported, and
    /// waits for it to load the deposition's lines and for the loads that showing starts to end:
    /// neither the viewer nor a line has changed for half a second.
    /// </summary>
    private async Task<TranscriptViewerViewModel> ShowViewer()
    {
        // changed restarts the stopwatch on any property change, so ElapsedMilliseconds is the
        // time since the last one.
        var viewer = (TranscriptViewerViewModel)_host.Container.Resolve<ITranscriptViewerViewModel>();
        var sinceChange = System.Diagnostics.Stopwatch.StartNew();
        System.ComponentModel.PropertyChangedEventHandler changed = (_, _) => sinceChange.Restart();
        // Hooked up before the view lifecycle calls, so the changes they cause count too.
        viewer.PropertyChanged += changed;
        // Attached, appearing, appeared: the calls a view makes as it is shown.
        viewer.ViewAttached(new object());
        viewer.ViewAppearing();
        viewer.ViewAppeared();
        // Up to 5 s for the first lines to appear.
        for (var i = 0; i < 250 && viewer.TranscriptLines.Count == 0; i++)
            await Task.Delay(20);
        // Lines can only be hooked once they exist.
        foreach (var line in viewer.TranscriptLines.ReadOnly)
            line.PropertyChanged += changed;
        // Stops once 500 ms pass with no change, or after 500 × 20 ms = 10 s.
        for (var i = 0; i < 500 && sinceChange.ElapsedMilliseconds < 500; i++)
            await Task.Delay(20);
        // 50 is both pages of 25 lines.
        Assert.Equal(50, viewer.TranscriptLines.Count);
        return viewer;
    }

    [Fact]
    public async Task The_transcript_viewer_finds_a_phrase_that_runs_onto_the_next_line()
    {
        await ImportTranscript();
        var viewer = await ShowViewer();
        var lines = viewer.TranscriptLines.ReadOnly;
        // Line 1:03 carries on the answer of 1:02, as a synced continuation line with no prefix.
        (lines[2].Item.Prefix, lines[2].Item.IsSynced) = ("", true);

        viewer.SearchText = "line 2. Page";
        viewer.FindAll();
        viewer.FindNext();

        // The phrase is reported once, on the line where it starts, and that line is scrolled to
        // the top.
        Assert.Equal([lines[1]], viewer.SearchResults.ReadOnly);
        Assert.Same(lines[1], viewer.TranscriptTopLine);
    }

    [Fact]
    public async Task Adding_a_selection_in_a_case_with_no_highlighters_adds_no_scene()
    {
        // No ranges are given, so the list DL1 has no scenes.
        var script = await Designate(await ImportTranscript());
        var toolkit = _host.Container.Resolve<ITranscriptToolkit>();
        // Every highlighter is saved away; the toolkit's list empties in the background, so the
        // loop waits up to 5 s for it.
        await toolkit.SaveHighlighters([], RemovedHighlighterBehavior.FromNoneAssociated(), _case);
        for (var i = 0; i < 250 && toolkit.Highlighters.Count > 0; i++)
            await Task.Delay(20);
        var viewer = await ShowViewer();
        viewer.SelectedScript = script;
        viewer.SelectedTranscriptLines.SetItems(viewer.TranscriptLines.ReadOnly.Take(3).ToReadOnly());

        // With no highlighter nothing is added: no scene is returned and none is stored.
        Assert.Null(await viewer.AddSelection());
        Assert.Empty(await Ranges(script));
    }

    [Fact]
    public async Task Previewing_a_selection_synced_to_a_segment_the_deposition_lacks_reports_its_media_missing()
    {
        await ImportTranscript();
        var viewer = await ShowViewer();
        var lines = viewer.TranscriptLines.ReadOnly;
        // Line 1:03 was synced to a second segment, which the deposition no longer has.
        lines[2].Item.VideoId = 2;
        viewer.SelectedTranscriptLines.SetItems(lines.Take(3).ToReadOnly());
        // SetupAllProperties keeps what the viewer sets, Message among it, so the test can read
        // the text back.
        var missing = new Mock<IMessageBoxViewModel> { DefaultValue = DefaultValue.Mock }.SetupAllProperties();
        // No closes the message box.
        missing.Setup(m => m.ShowDialog()).ReturnsAsync(DialogResult.No);
        // Every message dialog the viewer asks for is this mock.
        _host.Navigation.Setup(n => n.CreateMessageDialog(It.IsAny<IMessageBoxConfig>())).Returns(missing.Object);

        await viewer.PreviewSelection();

        // The message names the deposition's id and the missing segment's number, 2.
        Assert.Contains("Smith, John (Segment #2)", missing.Object.Message);
    }

    [Fact]
    public async Task The_transcript_viewer_shows_its_deposition_again_once_saved_with_a_line_fewer()
    {
        await ImportTranscript();
        var viewer = await ShowViewer();
        var toolkit = _host.Container.Resolve<ITranscriptToolkit>();
        // Another copy of the deposition, as the transcript editor holds it, saved without its last line.
        var deposition = Assert.Single(await Read<Deposition>());
        // The copy is read anew from the repository, a separate instance from the viewer's, and
        // its children are loaded for its lines.
        using (var repo = await _case.Repository.OpenRead())
            await repo.LoadChildren([deposition]);
        Assert.True(deposition.TryGetTranscriptLines(out var transcript));
        deposition.Transcript!.Lines.SetItems(transcript.Take(49).ToReadOnly());
        // Read again so transcript holds the 49 kept lines for the models passed to the save.
        deposition.TryGetTranscriptLines(out transcript);

        // Saved through the case's repository, outside the viewer.
        await toolkit.SaveTranscript(deposition, [], toolkit.CreateLineModels(transcript, deposition), _case.Repository);

        // Up to 5 s for the viewer to reload.
        for (var i = 0; i < 250 && viewer.TranscriptLines.Count == 50; i++)
            await Task.Delay(20);
        Assert.Equal(49, viewer.TranscriptLines.Count);
        // The last line shown is now 2:24.
        Assert.Equal(new PageLine(2, 24), viewer.TranscriptLines.ReadOnly[^1].Item.PageLine);
    }
}
