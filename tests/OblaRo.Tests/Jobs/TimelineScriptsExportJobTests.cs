using Autofac;
using Moq;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.IO.Export;
using OblaRo.IO.Import;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels;
using Xunit;

namespace OblaRo.Tests.Jobs;

/// <summary>
/// The tree menu's Export > Timeline Scripts… and Import > Timeline Scripts… on a case the New Case
/// command makes: the Export command with the menu's parameter, through the export dialog's view
/// model as the command makes it, and the Import command, the user picking the files.
/// </summary>
[Collection(nameof(MvxContainer))]
public class TimelineScriptsExportJobTests : IAsyncLifetime
{
    private readonly CaseJobHost _host = new(typeof(INewCaseViewModel));
    private ICaseContext _case = null!;
    private IDataContext Data => _host.Container.Resolve<IDataContext>();

    public async Task InitializeAsync() => _case = await _host.NewCase("smith v jones");

    public async Task DisposeAsync()
    {
        _case?.Dispose();
        await _host.DisposeAsync();
    }

    /// <summary>
    /// Documents EX-1 (two pages) and EX-2 (one page), and the timelines TL1 (EX-2, then EX-1's
    /// second page) and TL2 (EX-1), their items added by media ID as the tree menu's add-media
    /// dialog adds them.
    /// </summary>
    private async Task<TimelineScript[]> AddTimelines()
    {
        var data = Data;
        var documents = new[] { new Document(data) { Id = "EX-1", Name = "Contract" }, new Document(data) { Id = "EX-2", Name = "Letter" } };
        var timelines = new[] { new TimelineScript(data) { Id = "TL1", Name = "Events" }, new TimelineScript(data) { Id = "TL2", Name = "Filings" } };
        using (var repo = await _case.Repository.OpenReadWrite())
        {
            await repo.Insert(documents);
            await repo.Insert(documents.Zip([2, 1]).SelectMany(d => Enumerable.Range(1, d.Second)
                .Select(n => new Page(data) { Parent = d.First, BarcodeId = n, DisplayOrder = n })).ToArray<IRecord>());
            await repo.UpdateChildCounts(documents.Select(d => d.DatabaseId).ToReadOnly());
            await repo.Insert(timelines);
            await repo.CommitChanges();
        }

        foreach (var (timeline, ids) in timelines.Zip(new[] { new[] { "EX-2", "EX-1.2" }, ["EX-1"] }))
        {
            var dialog = (AddMediaRecordViewModel)_host.Container.Resolve<Func<ICaseContext, IAddMediaRecordViewModel>>()(_case);
            (dialog.TargetRecord, dialog.TargetChildIndex, dialog.SourceType) = (timeline, 0, AddMediaBy.MediaId);
            foreach (var id in ids)
            {
                dialog.Entry = id;
                await dialog.AddCurrent();
                Assert.Null(dialog.Error);
            }
        }
        return await Timelines();
    }

    private async Task<TimelineScript[]> Timelines()
    {
        using var repo = await _case.Repository.OpenRead();
        return (await repo.Select<TimelineScript>()).OrderBy(t => t.Id).ToArray();
    }

    /// <summary>
    /// Each timeline's ID, name and items (the type and media ID of each item's media), in order.
    /// </summary>
    private async Task<string[]> Items()
    {
        var timelines = await Timelines();
        using var repo = await _case.Repository.OpenRead();
        var items = new List<string>();
        foreach (var timeline in timelines)
        {
            await repo.LoadChildren([timeline]);
            var scenes = timeline.Children.ReadOnly.OfType<ISceneRecord>().OrderBy(s => s.DisplayOrder);
            items.Add($"{timeline.Id} {timeline.Name}: " + string.Join(", ", scenes.Select(s => $"{s.SourceType} {((IMediaRecord)s.Attachment!).Barcode}")));
        }
        return items.ToArray();
    }

    /// <summary>
    /// The export dialog as its view shows it: it appears, the user picks the output folder through
    /// Browse… and begins the export.
    /// </summary>
    private void AnswerExportDialog(string outputFolder)
    {
        _host.Navigation.Setup(n => n.ShowOpenFolderDialog(It.IsAny<string>(), It.IsAny<string>()))
            .ReturnsAsync(new FileDialogResult(true, outputFolder.AsReadOnlyArrayOf()));
        _host.Navigation.Setup(n => n.Show(It.IsAny<IDialogViewModel<DialogResult>>())).Returns(async (IDialogViewModel<DialogResult> dialog) =>
        {
            var vm = (ExportViewModel)dialog;
            vm.ViewAttached(new object());
            vm.ViewAppearing();
            vm.ViewAppeared();
            // The timeline format is the one XML form, with the scripts' XML options shown.
            Assert.Equal(("Export Timeline Scripts", ExportFormat.TimelineScriptsAsXml, true), (vm.DisplayName, vm.SelectedFormat?.Value, vm.HasScriptXmlOptions));
            await vm.BrowseForFolder();
            Assert.True(await vm.TryClose(DialogResult.Yes));
            return vm.Result;
        });
        _host.Navigation.Setup(n => n.Close(It.IsAny<IDialogViewModel<DialogResult>>(), DialogResult.Yes)).ReturnsAsync(true);
    }

    [Fact]
    public async Task Two_timelines_exported_as_xml_deleted_and_imported_back_keep_their_items()
    {
        var timelines = await AddTimelines();
        var before = await Items();
        Assert.Equal(["TL1 Events: Document EX-2, Page EX-1.2", "TL2 Filings: Document EX-1"], before);
        var outputFolder = Directory.CreateDirectory(Path.Combine(_host.Folder, "exported")).FullName;
        AnswerExportDialog(outputFolder);
        var export = new ExportCommandParameter { Format = ExportFormat.TimelineScripts, Records = timelines.AsReadOnlyArray<IRecord>() };

        var exported = await ((ICommand<IExportCommandParameter>)_host.Manager.Commands.Export).Execute(export);

        Assert.True(exported.IsCompleted, exported.Status + " " + exported.HandledException);
        var files = Directory.GetFiles(outputFolder).Order().ToArray();
        Assert.Equal(["TL1 - Events.xml", "TL2 - Filings.xml"], files.Select(Path.GetFileName));

        var confirm = new Mock<IMessageBoxViewModel>();
        confirm.Setup(c => c.ShowDialog()).ReturnsAsync(DialogResult.Yes);
        _host.Navigation.Setup(n => n.CreateMessageDialog(It.IsAny<IMessageBoxConfig>())).Returns(confirm.Object);
        var deleted = await _host.Manager.Commands.DeleteRecords.Execute(new DeleteRecordsCommandParameter { Records = timelines.AsReadOnlyArray<IRecord>() });
        Assert.True(deleted.IsCompleted, deleted.Status + " " + deleted.HandledException);
        Assert.Empty(await Timelines());

        _host.Navigation.Setup(n => n.ShowOpenFileDialog(It.IsAny<IFileFilter>(), It.IsAny<string>(), It.IsAny<string>(), true, It.IsAny<string>()))
            .ReturnsAsync(new FileDialogResult(true, files.AsReadOnlyArray()));
        var imported = await _host.Manager.Commands.Import.Execute(new ImportCommandParameter { Format = ImportFormat.TimelineScripts, Records = ReadOnlyArray<IRecord>.Empty });

        Assert.True(imported.IsCompleted, imported.Status + " " + imported.HandledException);
        Assert.Equal(before, await Items());
    }
}
