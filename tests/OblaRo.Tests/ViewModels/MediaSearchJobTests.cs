using OblaRo.Tests.Jobs;
using OblaRo.ViewModels.MediaTrees;
using Xunit;

namespace OblaRo.Tests.ViewModels;

/// <summary>
/// The Documents tab's search bar (see <see cref="MediaTreeMenuJobTests"/>, whose case and
/// helpers these run on), given text as the view binds it.
/// </summary>
[Collection(nameof(MvxContainer))]
public class MediaSearchJobTests : IAsyncLifetime
{
    private readonly MediaTreeMenuJobTests _jobs = new();

    public Task InitializeAsync() => _jobs.InitializeAsync();

    public Task DisposeAsync() => _jobs.DisposeAsync();

    [Fact]
    public async Task A_media_id_in_the_documents_search_bar_finds_the_document_and_its_pages()
    {
        await _jobs.TwoDocuments();
        var tab = (IMediaTabViewModel)await _jobs.OpenTab(bar => bar.DocumentsTabModel);

        tab.SearchText = "EX-1";

        // The document and its two pages.
        await Poll.Until(() => tab.SearchStatus == "3 matches found in Documents" && tab.TreeItems.Count == 3);
        Assert.Equal("3 matches found in Documents", tab.SearchStatus);
        Assert.Equal(3, tab.TreeItems.Count);
    }
}
