/*
 * Checks the documents tab of the media bar on a case that InitializeAsync makes before each test
 * and DisposeAsync drops after it, so no records carry over between tests. Records are written and
 * committed through the case's repository before the tab is shown. The tests then poll until the
 * tab's asynchronous load has filled the tree.
 */
using Autofac;
using Moq;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Tests.Jobs;
using OblaRo.ViewModels;
using Xunit;

namespace OblaRo.Tests.ViewModels;

/// <summary>
/// The media bar the container makes for the main window, shown on a case the New Case command
/// makes, with documents written through the case's repository.
/// </summary>
[Collection(nameof(MvxContainer))]
public class MediaTreeJobTests : IAsyncLifetime
{
    private readonly CaseJobHost _host = new(typeof(INewCaseViewModel));
    private ICaseContext _case = null!;

    public async Task InitializeAsync()
    {
        _case = await _host.NewCase("smith v jones");
    }

    public async Task DisposeAsync()
    {
        // The null check lets the host still be disposed when no case was made.
        _case?.Dispose();
        await _host.DisposeAsync();
    }

    private static void Show(IViewModel vm)
    {
        // Attached, appearing, appeared: the order a view drives them in.
        vm.ViewAttached(new object());
        vm.ViewAppearing();
        vm.ViewAppeared();
    }

    [Fact]
    public async Task A_failed_read_of_a_documents_pages_fails_the_call_and_leaves_them_to_be_read_again()
    {
        var data = _host.Container.Resolve<IDataContext>();
        var document = new Document(data) { Id = "EX-1", ChildCount = 2 };
        // DefaultValue.Mock makes each member not set up return a mock, so only LoadChildren
        // fails.
        var repo = new Mock<IRepositoryReadContext> { DefaultValue = DefaultValue.Mock };
        repo.Setup(r => r.LoadChildren(It.IsAny<IReadOnlyList<IParentRecord>>(), It.IsAny<CancellationToken>()))
            .ThrowsAsync(new IOException("The database is locked."));

        await Assert.ThrowsAsync<IOException>(() => document.GetChildren(repo.Object));
        // The failed read must not mark the pages as loaded, so the next GetChildren reads them
        // again.
        Assert.False(document.HasLoadedChildren);
    }

    [Fact]
    public async Task Documents_tab_shows_the_cases_documents_and_a_documents_pages()
    {
        var data = _host.Container.Resolve<IDataContext>();
        var documents = new[] { new Document(data) { Id = "EX-1", Name = "Contract" }, new Document(data) { Id = "EX-2", Name = "Letter" } };
        using (var repo = await _case.Repository.OpenReadWrite())
        {
            await repo.Insert(documents);
            await repo.Insert(Enumerable.Range(1, 2).Select(n => new Page(data) { Parent = documents[0], BarcodeId = n, DisplayOrder = n }).ToArray<IRecord>());
            // Run after the pages are in, so the stored counts take them into account: EX-1 has 2,
            // EX-2 none.
            await repo.UpdateChildCounts(documents.Select(d => d.DatabaseId).ToReadOnly());
            await repo.CommitChanges();
        }

        var mediaBar = _host.Container.Resolve<IMediaBarViewModel>();
        var tab = mediaBar.DocumentsTabModel;
        Show(mediaBar);
        Show(tab);
        // The tab loads after it is shown, so the test polls rather than reading the tree at once.
        await Poll.Until(() => tab.TreeItems.Count == 2);

        // Order() keeps the check independent of the order the tree lists the documents in.
        Assert.Equal(["EX-1", "EX-2"], tab.TreeItems.Select(n => ((Document)n.Item).Id).Order());
        var contract = tab.TreeItems.Single(n => ((Document)n.Item).Id == "EX-1");
        // Expanding the node starts the load of its pages, which again completes asynchronously.
        contract.IsExpanded = true;
        await Poll.Until(() => contract.Children.Count == 2);
        Assert.Equal([1, 2], contract.Children.Select(n => ((Page)n.Item).BarcodeId));
    }

    [Fact]
    public async Task Reloading_the_documents_tree_keeps_the_selected_document_selected()
    {
        var data = _host.Container.Resolve<IDataContext>();
        using (var repo = await _case.Repository.OpenReadWrite())
        {
            await repo.Insert(new[] { new Document(data) { Id = "EX-1", Name = "Contract" }, new Document(data) { Id = "EX-2", Name = "Letter" } });
            await repo.CommitChanges();
        }
        var mediaBar = _host.Container.Resolve<IMediaBarViewModel>();
        var tab = mediaBar.DocumentsTabModel;
        Show(mediaBar);
        Show(tab);
        // Waiting for the load to end as well keeps its closing restore of the selection from
        // overwriting the one set next.
        await Poll.Until(() => tab.TreeItems.Count == 2 && !tab.TreeRoot.IsChildrenLoading);
        var letter = tab.TreeItems.Single(n => ((Document)n.Item).Id == "EX-2");
        ((ITreeNodeList)tab.TreeItems).SetSelection(letter.AsReadOnlyArrayOf<ITreeNode>());

        // Refresh reloads the root's children; the selection of EX-2 must come through the reload.
        await tab.TreeRoot.Refresh();

        Assert.Equal(["EX-2"], tab.TreeItems.SelectedDescendants.Select(n => ((Document)n.Item).Id));
    }
}
