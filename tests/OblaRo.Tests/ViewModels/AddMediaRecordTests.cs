/*
 * Tests the add-media dialog on a new case named "smith", using a fresh host for each test. Insert
 * stores records in one read-write commit. Add resolves the dialog through the case factory, sets
 * its target, starting index and source type, and feeds it each entry through AddCurrent,
 * requiring no error after each one. Children reads the parent's children back from the database
 * in order, so the checks see what was stored rather than what is in memory.
 */
using Autofac;
using Moq;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.IO.Import;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Tests.Jobs;
using OblaRo.Transcripts;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using Xunit;

namespace OblaRo.Tests.ViewModels;

/// <summary>
/// The media tree menu's add-media dialog, made by the factory the menu is given, on a case the
/// New Case command makes: designations, clips and media IDs added to a list at an index.
/// </summary>
[Collection(nameof(MvxContainer))]
public class AddMediaRecordTests : IAsyncLifetime
{
    private readonly CaseJobHost _host = new(typeof(INewCaseViewModel), typeof(IEditTranscriptInfoViewModel));
    private ICaseContext _case = null!;
    /// <summary>
    /// Resolved again from the container on each use.
    /// </summary>
    private IDataContext Data => _host.Container.Resolve<IDataContext>();

    public async Task InitializeAsync()
    {
        // The toolkit is created before the case and before any import in the tests.
        _host.Container.Resolve<ITranscriptToolkit>();
        _case = await _host.NewCase("smith");
    }

    public async Task DisposeAsync()
    {
        // _case stays null if InitializeAsync failed before the case was made.
        _case?.Dispose();
        await _host.DisposeAsync();
    }

    private async Task Insert(params IRecord[] records)
    {
        using var repo = await _case.Repository.OpenReadWrite();
        await repo.Insert(records);
        await repo.CommitChanges();
    }

    /// <summary>
    /// The dialog as the menu opens it, each entry added in turn.
    /// </summary>
    private async Task<AddMediaRecordViewModel> Add(IParentRecord target, int index, AddMediaBy by, params string[] entries)
    {
        var vm = (AddMediaRecordViewModel)_host.Container.Resolve<Func<ICaseContext, IAddMediaRecordViewModel>>()(_case);
        (vm.TargetRecord, vm.TargetChildIndex, vm.SourceType) = (target, index, by);
        foreach (var entry in entries)
        {
            // The index moves past each added item, so the next entry goes after it: two entries
            // from index 0 end at index 2.
            vm.Entry = entry;
            await vm.AddCurrent();
            Assert.Null(vm.Error);
        }
        return vm;
    }

    /// <summary>
    /// The parent's children as the case's database holds them, in their order.
    /// </summary>
    private async Task<T[]> Children<TParent, T>(TParent parent) where TParent : class, IParentRecord, IRecord
    {
        using var repo = await _case.Repository.OpenRead();
        // A segment comes fresh from its media (the segments' source selects every level-2 row).
        var stored = parent is AudiovisualSegment ? parent : (await repo.Select<TParent>()).Single(p => p.AutoId == parent.AutoId);
        await repo.LoadChildren([stored]);
        // Only children of type T are returned, in stored order.
        return stored.Children.ReadOnly.OfType<T>().ToArray();
    }

    [Fact]
    public async Task Designations_of_page_line_ranges_follow_each_other_from_the_index()
    {
        await _host.ImportTranscript();
        var script = new DesignationScript(Data) { Id = "DL1", Name = "Smith" };
        await Insert(script);

        // The first names the deposition; the next takes the one of the designation before it.
        var vm = await Add(script, 0, AddMediaBy.Designation, "Smith, John 1:03-1:05", "2:01-2:02");

        // Two scenes were added from index 0, so the index now points past the second one.
        Assert.Equal(2, vm.TargetChildIndex);
        var scenes = await Children<DesignationScript, DesignationScene>(script);
        Assert.Equal(["1:03-1:05", "2:01-2:02"], scenes.Select(s => ((Designation)s.Attachment).Limit!.PageLineRange.ToString()));
    }

    [Fact]
    public async Task A_clip_of_a_time_range_goes_into_its_segment_and_a_media_list()
    {
        var video = new Audiovisual(Data) { Id = "VID-1", Name = "Inspection" };
        await Insert(video);
        var segment = new AudiovisualSegment(Data) { Parent = video, BarcodeId = 1, DisplayOrder = 1 };
        var script = new MediaScript(Data) { Id = "P1", Name = "Opening" };
        await Insert(segment, script);
        using (var repo = await _case.Repository.OpenReadWrite())
        {
            // Updates the video's child count so that it includes the segment inserted under it.
            await repo.UpdateChildCounts(video.DatabaseId.AsReadOnlyArrayOf());
            await repo.CommitChanges();
        }

        // On a segment, a bare time range becomes clip 1, from 60 s to 90 s.
        await Add(segment, 0, AddMediaBy.Clip, "00:01:00, 00:01:30");
        // On a list, the entry names segment VID-1.1; it becomes clip 2, from 120 s to 130 s, and
        // the list gets one scene attached to that clip.
        await Add(script, 0, AddMediaBy.Clip, "VID-1.1 00:02:00, 00:02:10");

        var stored = Assert.Single(await Children<Audiovisual, AudiovisualSegment>(video));
        var clips = await Children<AudiovisualSegment, Clip>(stored);
        Assert.Equal([(1, 60.0, 90.0), (2, 120.0, 130.0)], clips.Select(c => (c.BarcodeId, c.Limit.StartTime.TotalSeconds, c.Limit.StopTime.TotalSeconds)));
        Assert.Equal("00:01:00.00 - 00:01:30.00", clips[0].Name);
        Assert.Equal(clips[1].DatabaseId, Assert.Single(await Children<MediaScript, MediaScene>(script)).Attachment.DatabaseId);
    }

    [Fact]
    public async Task A_media_id_goes_into_a_notebook_at_the_index()
    {
        var documents = new[] { new Document(Data) { Id = "EX-1" }, new Document(Data) { Id = "EX-2" } };
        var notebook = new Notebook(Data) { Name = "Exhibits" };
        await Insert([.. documents, notebook]);
        // Both are added from index 0 and keep the order they were entered in: EX-2, then EX-1.
        await Add(notebook, 0, AddMediaBy.MediaId, "EX-2", "EX-1");

        Assert.Equal(["EX-2", "EX-1"], (await Children<Notebook, Notebook>(notebook)).Select(n => ((Document)n.Attachment).Id));
    }

    /// <summary>
    /// The rows are a reversed page-line range, a range with no transcript imported in this test, a
    /// reversed time range, and an ID that no document has.
    /// </summary>
    [Theory]
    [InlineData(AddMediaBy.Designation, "1:05-1:03")]
    [InlineData(AddMediaBy.Designation, "1:03-1:05")]
    [InlineData(AddMediaBy.Clip, "00:02:00, 00:01:00")]
    [InlineData(AddMediaBy.MediaId, "EX-9")]
    public async Task An_entry_that_names_nothing_to_add_is_refused_and_kept(AddMediaBy by, string entry)
    {
        var script = new DesignationScript(Data) { Id = "DL1" };
        var notebook = new Notebook(Data) { Name = "Exhibits" };
        await Insert(script, notebook);
        var vm = (AddMediaRecordViewModel)_host.Container.Resolve<Func<ICaseContext, IAddMediaRecordViewModel>>()(_case);
        (vm.TargetRecord, vm.SourceType, vm.Entry) = (by == AddMediaBy.Designation ? script : notebook, by, entry);

        await vm.AddCurrent();

        Assert.True(vm.HasError);
        // The entry text stays in the box, and neither the index nor the target's child count
        // moves from 0.
        Assert.Equal((entry, 0, 0), (vm.Entry, vm.TargetChildIndex, vm.TargetRecord!.ChildCount));
    }
}
