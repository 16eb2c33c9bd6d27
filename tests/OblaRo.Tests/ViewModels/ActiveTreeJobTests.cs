using Autofac;
using Moq;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Tests.Jobs;
using OblaRo.Tests.Presentation;
using OblaRo.ViewModels;
using OblaRo.ViewModels.MediaTrees;
using Xunit;

namespace OblaRo.Tests.ViewModels;

/// <summary>
/// F2 and the tree menu's single edit act on the tree the user last clicked into: its view
/// activates its view model (the binder's keyboard focus), and the media bar makes it the active
/// one. The case, tabs and documents are <see cref="MediaTreeMenuJobTests"/>'s.
/// </summary>
[Collection(nameof(MvxContainer))]
public class ActiveTreeJobTests : IAsyncLifetime
{
    private readonly MediaTreeMenuJobTests _tree = new();
    private CaseJobHost Host => _tree._host;
    private ICommands Commands => Host.Manager.Commands;

    public Task InitializeAsync() => _tree.InitializeAsync();

    public Task DisposeAsync() => _tree.DisposeAsync();

    [Fact]
    public async Task Editing_a_page_to_a_Bates_number_that_is_another_documents_ID_warns_before_saving()
    {
        await _tree.TwoDocuments();
        Page page;
        using (var read = await _tree._case.Repository.OpenRead())
            page = (await read.Select<Page>()).First();
        var warning = new Mock<IMessageBoxViewModel> { DefaultValue = DefaultValue.Mock };
        warning.Setup(m => m.ShowDialog()).ReturnsAsync(DialogResult.No);
        Host.Navigation.Setup(n => n.CreateMessageDialog(It.IsAny<IMessageBoxConfig>())).Returns(warning.Object);
        var vm = (EditRecordViewModel)Host.Container.Resolve<Func<ICaseContext, IEditRecordViewModel>>()(_tree._case);
        vm.Record = page;
        vm.ViewAttached(new object());
        vm.ViewAppearing();
        vm.ViewAppeared();
        (vm.Name, vm.BatesNumber) = ("Cover page", "EX-2");

        // The conflict warning, answered No, keeps the dialog open.
        Assert.False(await vm.TryClose(DialogResult.Yes));
        warning.Verify(m => m.ShowDialog(), Times.Once());
    }

    [Fact]
    public async Task F2_and_the_single_edit_edit_the_selection_of_the_tree_clicked_into()
    {
        await _tree.TwoDocuments();
        using (var repo = await _tree._case.Repository.OpenReadWrite())
        {
            await repo.Insert([new Notebook(_tree.Data) { Name = "Trial", DisplayOrder = 1 }, new Notebook(_tree.Data) { Name = "Witnesses", DisplayOrder = 2 }]);
            await (await repo.CommitChanges(true)).Send();
        }
        var documents = await _tree.OpenTab(bar => bar.DocumentsTabModel);
        var notebooks = await _tree.OpenTab(bar => bar.NotebooksTabModel);
        documents.TreeItems.SetSelection(documents.TreeItems.Where(n => n.Item!.Name == "Letter").ToReadOnly());
        notebooks.TreeItems.SetSelection(notebooks.TreeItems.Where(n => n.Item!.Name == "Trial").ToReadOnly());
        Host.Navigation.Setup(n => n.MediaBar).Returns(Host.Container.Resolve<IMediaBarViewModel>());
        var edited = new List<string>();
        // The edit dialog as its view shows it, saved as it opens.
        Host.Navigation.Setup(n => n.Show(It.IsAny<IDialogViewModel<DialogResult>>())).Returns((IDialogViewModel<DialogResult> dialog) =>
        {
            var vm = (EditRecordViewModel)dialog;
            vm.ViewAttached(new object());
            vm.ViewAppearing();
            vm.ViewAppeared();
            edited.Add(vm.Name);
            return Task.FromResult(DialogResult.Yes);
        });

        // A click into the Documents tab, F2; a click into the Notebooks tab, F2, then its menu's single edit.
        documents.ViewActivated();
        await PresentationJobTests.Press(Commands.EditRecords, "F2");
        notebooks.ViewActivated();
        await Task.Delay(250);
        await PresentationJobTests.Press(Commands.EditRecords, "F2");
        var menu = (MediaTreeContextualMenuViewModel)notebooks.ContextualMenuModel;
        Assert.True(menu.PrepareForShow());
        Assert.True(menu.CanEditSingle);
        await Task.Delay(250);
        await PresentationJobTests.Press(Commands.EditRecords);

        Assert.Equal(["Letter", "Trial", "Trial"], edited);
    }
}
