/*
 * Tests of the media tree right-click menu's insert and add-to-notebook commands, run against the
 * case held by a shared MediaTreeMenuJobTests instance whose setup and teardown this class
 * forwards. Each test seeds records through the case repository and opens a tab. MenuOnChild then
 * expands one parent node and selects one child, and AnswerAddMedia scripts the add-media dialog
 * wherever the command shows one. After the command runs, Children reads the parent's children
 * back from the database to check their order.
 */
using Autofac;
using Moq;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Tests.Jobs;
using OblaRo.ViewModels;
using OblaRo.ViewModels.MediaTrees;
using Xunit;

namespace OblaRo.Tests.ViewModels;

/// <summary>
/// The media bar tabs' right-click menu (see <see cref="MediaTreeMenuJobTests"/>, whose case and
/// helpers these run on) prepared on the selection a right-click finds: Insert Before and After
/// through the add-media dialog, and Add to Notebook into a notebook of the submenu it loads.
/// </summary>
[Collection(nameof(MvxContainer))]
public class MediaTreeInsertJobTests : IAsyncLifetime
{
    /// <summary>
    /// A composed instance rather than a base class: its case, host and seeding helpers are reached
    /// through it, so it must be initialized before any test runs.
    /// </summary>
    private readonly MediaTreeMenuJobTests _jobs = new();
    private CaseJobHost Host => _jobs._host;

    public Task InitializeAsync() => _jobs.InitializeAsync();

    public Task DisposeAsync() => _jobs.DisposeAsync();

    /// <summary>
    /// The add-media dialog, when shown, given the entry and its Add pressed, then closed.
    /// </summary>
    private void AnswerAddMedia(string entry)
    {
        // Any dialog shown through the mocked navigation is answered here; the cast assumes it is
        // the add-media dialog, and a failed entry makes the assertion inside the command's await
        // fail the test.
        Host.Navigation.Setup(n => n.Show(It.IsAny<IDialogViewModel<DialogResult>>())).Returns(async (IDialogViewModel<DialogResult> dialog) =>
        {
            var add = (AddMediaRecordViewModel)dialog;
            add.Entry = entry;
            await add.AddCurrent();
            Assert.Null(add.Error);
            return DialogResult.Yes;
        });
    }

    /// <summary>
    /// The tab's node of the record, expanded with its children loaded, and the menu prepared on
    /// the child at the index, selected alone.
    /// </summary>
    private static async Task<MediaTreeContextualMenuViewModel> MenuOnChild(IMediaTreeViewModel tab, Func<object, bool> parent, int count, int index)
    {
        // Single throws unless exactly one top-level node matches.
        var node = tab.TreeItems.Single(n => parent(n.Item));
        node.IsExpanded = true;
        // Children load after expansion, so this waits until exactly count children are present;
        // count must equal the real number of children.
        await Poll.Until(() => node.Children.Count == count);
        tab.TreeItems.SetSelection(node.Children[index].AsReadOnlyArrayOf());
        var menu = (MediaTreeContextualMenuViewModel)tab.ContextualMenuModel;
        // The Can flags the tests check are read after this returns true.
        Assert.True(menu.PrepareForShow());
        return menu;
    }

    /// <summary>
    /// The parent's children as the case's database holds them, in their order.
    /// </summary>
    private async Task<T[]> Children<TParent, T>(Func<TParent, bool> which) where TParent : class, IParentRecord, IRecord
    {
        // A fresh read opens the database itself, so the check sees what was committed rather than
        // what the tree shows.
        using var repo = await _jobs._case.Repository.OpenRead();
        var parent = (await repo.Select<TParent>()).Single(which);
        // Select leaves the children unloaded; OfType then keeps only children of type T.
        await repo.LoadChildren([parent]);
        return parent.Children.ReadOnly.OfType<T>().ToArray();
    }

    [Fact]
    public async Task Insert_before_a_designation_puts_the_new_designations_at_its_place_in_the_list()
    {
        await _jobs.DesignateTwoLists();
        // P-1 gets a second designation, 1:10-1:12, after its 1:03-1:05.
        var factory = Host.Container.Resolve<Func<ICaseContext, IAddMediaRecordViewModel>>();
        var setup = (AddMediaRecordViewModel)factory(_jobs._case);
        // TargetChildIndex 1 places the new designation after the existing one at index 0.
        using (var repo = await _jobs._case.Repository.OpenRead())
            (setup.TargetRecord, setup.TargetChildIndex, setup.SourceType, setup.Entry) =
                ((await repo.Select<DesignationScript>()).Single(s => s.Id == "P-1"), 1, AddMediaBy.Designation, "1:10-1:12");
        await setup.AddCurrent();
        Assert.Null(setup.Error);
        var tab = await _jobs.OpenTab(bar => bar.DesignationsTabModel);
        // P-1 now holds [1:03-1:05, 1:10-1:12]; selecting index 1 and inserting before it should
        // give [1:03-1:05, 1:07-1:08, 1:10-1:12].
        var menu = await MenuOnChild(tab, item => ((DesignationScript)item).Id == "P-1", 2, 1);
        AnswerAddMedia("1:07-1:08");

        Assert.True(menu.CanInsert && menu.CanInsertDesignations);
        await menu.InsertDesignationsAtSelected(after: false);

        var scenes = await Children<DesignationScript, DesignationScene>(s => s.Id == "P-1");
        Assert.Equal(["1:03-1:05", "1:07-1:08", "1:10-1:12"], scenes.Select(s => ((Designation)s.Attachment).Limit!.PageLineRange.ToString()));
    }

    [Fact]
    public async Task Insert_after_a_media_lists_clip_puts_the_new_clip_next_to_it()
    {
        var data = _jobs.Data;
        var video = new Audiovisual(data) { Id = "VID-1", Name = "Inspection" };
        var opening = new MediaScript(data) { Id = "P1", Name = "Opening" };
        using (var repo = await _jobs._case.Repository.OpenReadWrite())
        {
            await repo.Insert([video, opening, new MediaScript(data) { Id = "P2", Name = "Closing" }]);
            await repo.Insert([new AudiovisualSegment(data) { Parent = video, BarcodeId = 1, DisplayOrder = 1 }]);
            // Updates the video's stored child count after its segment is inserted.
            await repo.UpdateChildCounts(video.DatabaseId.AsReadOnlyArrayOf());
            await repo.CommitChanges();
        }
        // No TargetChildIndex is set here, and P1 starts with no children.
        var setup = (AddMediaRecordViewModel)Host.Container.Resolve<Func<ICaseContext, IAddMediaRecordViewModel>>()(_jobs._case);
        (setup.TargetRecord, setup.SourceType, setup.Entry) = (opening, AddMediaBy.Clip, "VID-1.1 00:01:00, 00:01:30");
        await setup.AddCurrent();
        Assert.Null(setup.Error);
        var tab = await _jobs.OpenTab(bar => bar.MediaScriptsTabModel);
        // P1 now has the single clip from the setup, at index 0.
        var menu = await MenuOnChild(tab, item => ((MediaScript)item).Id == "P1", 1, 0);
        // This entry names no media id, unlike the setup's entry; the test expects it to give a
        // clip starting at 120 s.
        AnswerAddMedia("00:02:00, 00:02:10");

        Assert.True(menu.CanInsert && menu.CanInsertClips);
        await menu.InsertClipsAtSelected(after: true);

        var scenes = await Children<MediaScript, MediaScene>(s => s.Id == "P1");
        // Start times in seconds: the first clip at 00:01:00 is 60, the inserted one at 00:02:00
        // is 120, in that order.
        Assert.Equal([60.0, 120.0], scenes.Select(s => ((Clip)s.Attachment).Limit.StartTime.TotalSeconds));
    }

    /// <summary>
    /// Notebooks Exhibits, holding EX-1 and EX-2 in turn, and Witnesses.
    /// </summary>
    private async Task TwoNotebooks()
    {
        var documents = await _jobs.TwoDocuments();
        var data = _jobs.Data;
        var exhibits = new Notebook(data) { Name = "Exhibits", DisplayOrder = 1 };
        using var repo = await _jobs._case.Repository.OpenReadWrite();
        await repo.Insert([exhibits, new Notebook(data) { Name = "Witnesses", DisplayOrder = 2 }]);
        // Each document is wrapped in a child notebook of Exhibits, with display orders 1 and 2
        // following the documents' order.
        await repo.Insert(documents.Select((d, i) => new Notebook(data) { Parent = exhibits, Attachment = d, DisplayOrder = i + 1 }).ToArray<IRecord>());
        await repo.UpdateChildCounts(exhibits.DatabaseId.AsReadOnlyArrayOf());
        await (await repo.CommitChanges(true)).Send();
    }

    [Fact]
    public async Task Insert_after_a_notebook_entry_puts_the_media_of_the_id_next_to_it()
    {
        await TwoNotebooks();
        // EX-3 is stored only as a document, in no notebook, so the dialog can find it by its id.
        using (var repo = await _jobs._case.Repository.OpenReadWrite())
        {
            await repo.Insert([new Document(_jobs.Data) { Id = "EX-3", Name = "Invoice" }]);
            await repo.CommitChanges();
        }
        var tab = await _jobs.OpenTab(bar => bar.NotebooksTabModel);
        // Exhibits holds EX-1 and EX-2; index 0 is EX-1, so inserting after it should give EX-1,
        // EX-3, EX-2.
        var menu = await MenuOnChild(tab, item => ((Notebook)item).Name == "Exhibits", 2, 0);
        AnswerAddMedia("EX-3");

        Assert.True(menu.CanInsert && menu.CanInsertVarious);
        await menu.InsertMediaIdsAtSelected(after: true);

        var entries = await Children<Notebook, Notebook>(n => n.Name == "Exhibits");
        Assert.Equal(["EX-1", "EX-3", "EX-2"], entries.Select(n => ((Document)n.Attachment).Id));
    }

    /// <summary>
    /// Adding a notebook with a document into that notebook skips the notebook (it cannot go into
    /// itself) and adds the document after the entries already there.
    /// </summary>
    [Fact]
    public async Task Add_to_notebook_skips_the_notebook_itself_and_adds_the_document_after_its_entries()
    {
        await TwoNotebooks();
        using (var repo = await _jobs._case.Repository.OpenReadWrite())
        {
            var exhibits = (await repo.Select<Notebook>()).Single(n => n.Name == "Exhibits");
            var invoice = new Document(_jobs.Data) { Id = "EX-3", Name = "Invoice" };
            await repo.Insert([invoice]);
            // The records passed include Exhibits itself as well as the invoice, with Exhibits
            // also as the target notebook.
            await repo.InsertNotebooks(ReadOnlyArray.AsReadOnlyArray<ICaseRecord>(exhibits, invoice), exhibits);
            await repo.CommitChanges();
        }

        var entries = await Children<Notebook, Notebook>(n => n.Name == "Exhibits");
        // Only the invoice is added, and it follows the two entries already there.
        Assert.Equal(["EX-1", "EX-2", "EX-3"], entries.Select(n => ((Document)n.Attachment).Id));
    }

    [Fact]
    public async Task Add_to_notebook_puts_the_two_selected_documents_into_a_notebook_the_submenu_loads()
    {
        await TwoNotebooks();
        var menu = await _jobs.MenuOnBoth(bar => bar.DocumentsTabModel);
        // The Can and Has flags are read after this returns true.
        Assert.True(menu.PrepareForShow());
        Assert.True(menu.CanAddToNotebook && menu.HasNotebooks);

        // What opening the submenu runs (the view's HandleAddToNotebookOpened), then a click on Witnesses.
        await menu.LoadNotebooks();
        // Only the two top-level notebooks are listed, not the entry notebooks under Exhibits.
        Assert.Equal(["Exhibits", "Witnesses"], menu.Notebooks.Select(n => n.DisplayName));
        // Index 1 is Witnesses, per the order asserted above.
        await menu.AddSelectedToNotebook(menu.Notebooks[1].Item!);

        var entries = await Children<Notebook, Notebook>(n => n.Name == "Witnesses");
        // Witnesses held no entries before, so the two selected documents are its only entries, in
        // selection order.
        Assert.Equal(["EX-1", "EX-2"], entries.Select(n => ((Document)n.Attachment).Id));
    }
}
