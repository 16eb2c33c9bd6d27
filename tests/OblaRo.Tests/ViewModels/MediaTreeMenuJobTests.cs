using Autofac;
using Moq;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Tests.Jobs;
using OblaRo.Tests.Reports;
using OblaRo.Transcripts;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.MediaTrees;
using OblaRo.ViewModels.Reporting;
using Xunit;

namespace OblaRo.Tests.ViewModels;

/// <summary>
/// The media bar tabs' right-click menu as the container makes it for a shown tab (its
/// <see cref="IViewModel.ContextualMenuModel"/>), prepared on two selected records as a
/// right-click prepares it, and items of it run with the parameters they bind; and the main
/// menu's Create Report with that menu's parameter once the Export menu has opened.
/// </summary>
[Collection(nameof(MvxContainer))]
public class MediaTreeMenuJobTests : IAsyncLifetime
{
    internal readonly CaseJobHost _host = new(typeof(INewCaseViewModel), typeof(IEditTranscriptInfoViewModel),
        typeof(IDesignationsReportViewModel), typeof(IAddBatesNumbersViewModel));
    internal ICaseContext _case = null!;
    private IDataContext Data => _host.Container.Resolve<IDataContext>();

    public async Task InitializeAsync()
    {
        _host.Container.Resolve<ITranscriptToolkit>();
        _case = await _host.NewCase("smith v jones");
    }

    public async Task DisposeAsync()
    {
        _case?.Dispose();
        await _host.DisposeAsync();
    }

    /// <summary>
    /// The media bar's tab opened and shown with its two records loaded and both selected, as the
    /// tree's list selects them; its menu is the one the tab made when its view attached.
    /// </summary>
    internal async Task<MediaTreeContextualMenuViewModel> MenuOnBoth(Func<MediaBarViewModelBase, IMediaTreeViewModel> tabOf)
    {
        var tab = await OpenTab(tabOf);
        tab.TreeItems.SetSelection(tab.TreeItems.ToReadOnly());
        return (MediaTreeContextualMenuViewModel)tab.ContextualMenuModel;
    }

    /// <summary>
    /// The media bar and its tab shown, the tab opened with its two records loaded.
    /// </summary>
    internal async Task<IMediaTreeViewModel> OpenTab(Func<MediaBarViewModelBase, IMediaTreeViewModel> tabOf)
    {
        var mediaBar = (MediaBarViewModelBase)_host.Container.Resolve<IMediaBarViewModel>();
        var tab = tabOf(mediaBar);
        foreach (var vm in new IViewModel[] { mediaBar, tab })
        {
            vm.ViewAttached(new object());
            vm.ViewAppearing();
            vm.ViewAppeared();
        }
        tab.IsOpened = true;
        // A load ends by restoring the selection it found, none, so the two are selected after it.
        await Poll.Until(() => tab.TreeItems.Count == 2 && !tab.TreeRoot.IsChildrenLoading);
        return tab;
    }

    /// <summary>
    /// Lists P-1 and D-1 over the imported transcript, designating its lines 1:03-1:05 and 2:10-2:12.
    /// </summary>
    internal async Task DesignateTwoLists()
    {
        await _host.ImportTranscript();
        var toolkit = _host.Container.Resolve<ITranscriptToolkit>();
        var data = Data;
        using var repo = await _case.Repository.OpenReadWrite();
        var deposition = (await repo.Select<Deposition>()).Single();
        await repo.LoadChildren([deposition]);
        var segment = deposition.Children.ReadOnly[0];
        foreach (var (id, page, line) in new[] { ("P-1", 1, 3), ("D-1", 2, 10) })
        {
            var script = new DesignationScript(data) { Id = id, Name = id + " designations" };
            var designation = new Designation(data) { Parent = segment };
            await repo.Insert([designation]);
            designation.Limit = designation.CreateLimit();
            (designation.Limit.L2Id, designation.Limit.L3Id, designation.Limit.HighlighterId) = (designation.L2Id, designation.AutoId, 1);
            toolkit.SetRange(designation, new PageLineRange(new PageLine(page, line), new PageLine(page, line + 2)), true);
            await repo.Insert([designation.Limit, script]);
            await repo.Insert([new DesignationScene(data) { Parent = script, Attachment = designation, BarcodeId = 1 }]);
            await repo.UpdateChildCounts(script.DatabaseId.AsReadOnlyArrayOf());
        }
        await repo.UpdateChildCounts(segment.DatabaseId.AsReadOnlyArrayOf());
        // The tab hears of the new lists as it loads: their notices are sent before it shows.
        await (await repo.CommitChanges(true)).Send();
    }

    /// <summary>
    /// The designations report dialog, accepted with a designation list report of each list in its
    /// own file, shown in the viewer; returns the paths the command hands the viewer.
    /// </summary>
    private List<string> AnswerDesignationReport(out IDesignationsReportViewModel dialog)
    {
        var output = new CombinedReportSettings();
        output.SetDefaults();
        var list = new DesignationReportSettings();
        list.SetDefaults();
        output.Reports.Add(list);
        dialog = _host.Answer(new Mock<IDesignationsReportViewModel>().SetupAllProperties().Object);
        Mock.Get(dialog).Setup(d => d.OutputSettings).Returns(output);
        Mock.Get(dialog).Setup(d => d.ShowDialog()).ReturnsAsync(DialogResult.Yes);
        var shown = new List<string>();
        Mock.Get(_host.Container.Resolve<IFileManager>()).Setup(f => f.OpenInDefaultApp(It.IsAny<string>())).Callback((string path) => shown.Add(path));
        return shown;
    }

    [Fact]
    public async Task The_designations_tabs_menu_on_two_lists_makes_the_designation_report_of_each()
    {
        await DesignateTwoLists();
        var shown = AnswerDesignationReport(out var dialog);
        var menu = await MenuOnBoth(bar => bar.DesignationsTabModel);

        Assert.True(menu.PrepareForShow());
        var parameter = menu.CreateDesignationReportCommandParameter;
        Assert.True(_host.Manager.Commands.CreateReport.CanExecute(parameter));
        var result = await _host.Manager.Commands.CreateReport.Execute(parameter);

        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
        Assert.Equal(["D-1", "P-1"], dialog.Records.Select(r => ((DesignationScript)r).Id).Order());
        var texts = shown.Order().Select(p => string.Concat(PdfReportJobTests.PageTexts(p))).ToArray();
        Assert.Equal(2, texts.Length);
        Assert.Contains("D-1.1\nSmith, John\n2:10 - 2:12\n", texts[0]);
        Assert.Contains("P-1.1\nSmith, John\n1:03 - 1:05\n", texts[1]);
    }

    /// <summary>
    /// Documents EX-1 and EX-2, of two pages each.
    /// </summary>
    internal async Task<Document[]> TwoDocuments()
    {
        var data = Data;
        var documents = new[] { new Document(data) { Id = "EX-1", Name = "Contract" }, new Document(data) { Id = "EX-2", Name = "Letter" } };
        using var repo = await _case.Repository.OpenReadWrite();
        await repo.Insert(documents);
        await repo.Insert(documents.SelectMany(d => Enumerable.Range(1, 2).Select(n => new Page(data) { Parent = d, BarcodeId = n, DisplayOrder = n })).ToArray<IRecord>());
        await repo.UpdateChildCounts(documents.Select(d => d.DatabaseId).ToReadOnly());
        await (await repo.CommitChanges(true)).Send();
        return documents;
    }

    [Fact]
    public async Task The_documents_tabs_menu_on_two_documents_numbers_their_pages_in_turn()
    {
        var documents = await TwoDocuments();
        var dialog = _host.Answer(new Mock<IAddBatesNumbersViewModel>().SetupAllProperties().Object);
        Mock.Get(dialog).Setup(d => d.ShowDialog()).ReturnsAsync(DialogResult.Yes)
            .Callback(() => (dialog.FirstBatesNumber, dialog.AssignTo) = ("SJ0001", AssignBatesNumbersTo.SelectedRecords));
        var menu = await MenuOnBoth(bar => bar.DocumentsTabModel);

        Assert.True(menu.PrepareForShow());
        Assert.True(menu.CanAddBatesNumbers);
        var result = await _host.Manager.Commands.AddBatesNumbers.Execute(menu.RecordCommandParameter);

        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
        using var read = await _case.Repository.OpenRead();
        var pages = await read.Select<Page>();
        Assert.Equal(["EX-1.1 SJ0001", "EX-1.2 SJ0002", "EX-2.1 SJ0003", "EX-2.2 SJ0004"],
            pages.Select(p => $"{documents.Single(d => d.DatabaseId.PrimaryKey == p.L1Id).Id}.{p.BarcodeId} {p.BatesNumber}").Order());
    }

    [Fact]
    public async Task Create_report_in_the_export_menu_runs_on_the_active_tabs_selection_once_the_menu_opens()
    {
        await DesignateTwoLists();
        var shown = AnswerDesignationReport(out _);
        var tabMenu = await MenuOnBoth(bar => bar.DesignationsTabModel);
        _host.Navigation.Setup(n => n.MediaBar.ActiveContent).Returns(tabMenu.Target);
        var mainMenu = _host.Container.Resolve<IMenuViewModel>();
        var createReport = mainMenu.Commands.CreateReport;
        Assert.False(createReport.CanExecute(tabMenu.CreateDesignationReportCommandParameter));
        var asked = 0;
        createReport.CanExecuteChanged += (_, _) => asked++;

        // What the Export menu's SubmenuOpened runs (MenuView.HandleExportMenuOpened).
        mainMenu.NavigationService.MediaBar.ActiveContent?.ContextualMenuModel?.PrepareForShow();
        mainMenu.Commands.CreateReport.Invalidate();

        Assert.True(asked > 0);
        Assert.True(createReport.CanExecute(tabMenu.CreateDesignationReportCommandParameter));
        var result = await createReport.Execute(tabMenu.CreateDesignationReportCommandParameter);
        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
        Assert.Equal(2, shown.Count);
    }

    [Fact]
    public async Task Show_in_media_bar_selects_the_record_in_its_tab_for_the_menu()
    {
        var documents = await TwoDocuments();
        var tab = await OpenTab(bar => bar.DocumentsTabModel);

        // What Add New Record and the presentation's Show in Media Bar send.
        await _host.App.Object.AppMessenger.SendAsync(new ShowInMediaBarMessage(documents[1]));

        Assert.Equal(["EX-2"], tab.TreeItems.SelectedDescendants.Select(n => ((Document)n.Item).Id));
        var menu = (MediaTreeContextualMenuViewModel)tab.ContextualMenuModel;
        Assert.True(menu.PrepareForShow());
        Assert.Equal(["EX-2"], menu.RecordCommandParameter.Records.Select(r => ((Document)r).Id));
    }

    [Fact]
    public async Task A_menu_prepares_only_while_no_view_holds_it_and_again_once_its_view_lets_go()
    {
        await TwoDocuments();
        var menu = await MenuOnBoth(bar => bar.DocumentsTabModel);
        var view = new object();

        Assert.True(menu.PrepareForShow());
        menu.ViewAttached(view);
        menu.ViewAppearing();
        menu.ViewAppeared();
        Assert.False(menu.PrepareForShow());
        menu.ViewDetached(view);
        Assert.True(menu.PrepareForShow());
    }
}
