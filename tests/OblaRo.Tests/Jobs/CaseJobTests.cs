/*
 * Runs case jobs end to end through the program's registered commands. Each test gets its own
 * CaseJobHost, and InitializeAsync makes and holds a new case through the New Case command. Tests
 * write documents and pages straight through the case repository, then run a command with dialogs
 * answered by mocks registered through the host. They read the records or exported files back to
 * check the result. The collection attribute keeps these tests from running alongside other
 * classes that set MvvmCross's static provider.
 */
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
/// The case jobs the menus run, one each, through the commands the program registers, on a case
/// the New Case command makes in a temp folder.
/// </summary>
[Collection(nameof(MvxContainer))]
public class CaseJobTests : IAsyncLifetime
{
    /// <summary>
    /// The host resolves only these three dialog types, from instances handed to Answer; a test
    /// must answer a dialog before running the command that resolves it.
    /// </summary>
    private readonly CaseJobHost _host = new(typeof(INewCaseViewModel), typeof(IAddBatesNumbersViewModel), typeof(IExportViewModel));
    /// <summary>
    /// Set in InitializeAsync before any test body runs.
    /// </summary>
    private ICaseContext _case = null!;

    public async Task InitializeAsync()
    {
        // The case is created in the host's temp folder with a SQLite database.
        var dialog = _host.Answer(Mock.Of<INewCaseViewModel>(d => d.CaseName == "smith v jones" && d.Path == _host.Folder && d.DatabaseExtension == ".sqlite"));
        Mock.Get(dialog).Setup(d => d.ShowDialog()).ReturnsAsync(DialogResult.Yes);

        var result = await _host.Manager.Commands.NewCase.Execute();

        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
        // The held context is what the tests read and write through; DisposeAsync releases it.
        Assert.True(_host.App.Object.Case.TryHold(out var held));
        _case = held!;
    }

    public async Task DisposeAsync()
    {
        // The hold is released before the host closes the case, clears SQLite pools and deletes
        // its folder.
        _case?.Dispose();
        await _host.DisposeAsync();
    }

    [Fact]
    public void New_case_makes_its_folders_and_opens()
    {
        // The typed name smith v jones is expected to come back with its first letter capitalised,
        // while the folder keeps the name as typed.
        Assert.Equal("Smith v jones", _case.CaseName);
        Assert.Equal(Path.Combine(_host.Folder, "smith v jones"), _case.CasePaths.CaseFolder);
        Assert.True(Directory.Exists(Path.Combine(_case.CasePaths.CaseFolder, Constants.DefaultDocumentsFolder)));
    }

    /// <summary>
    /// Documents EX-1 (two pages) and EX-2 (one page), written through the case's repository.
    /// </summary>
    private async Task<Document[]> AddDocuments()
    {
        // The data context is resolved from the host container, which the records are constructed
        // with.
        var data = _host.Container.Resolve<IDataContext>();
        var documents = new[] { new Document(data) { Id = "EX-1", Name = "Contract" }, new Document(data) { Id = "EX-2", Name = "Letter" } };
        using (var repo = await _case.Repository.OpenReadWrite())
        {
            await repo.Insert(documents);
            // Zip pairs EX-1 with 2 pages and EX-2 with 1. Page n gets BarcodeId 2n+1, so EX-1's
            // pages get 3 and 5 and EX-2's page gets 3.
            var pages = documents.Zip([2, 1]).SelectMany(d => Enumerable.Range(1, d.Second)
                .Select(n => new Page(data) { Parent = d.First, BarcodeId = 2 * n + 1, DisplayOrder = n })).ToArray<IRecord>();
            await repo.Insert(pages);
            // Child counts are refreshed only after the pages exist, so each document records its
            // page count.
            await repo.UpdateChildCounts(documents.Select(d => d.DatabaseId).ToReadOnly());
            await repo.CommitChanges();
        }

        // The documents are read back from the database and ordered by Id, so index 0 is EX-1 and
        // index 1 is EX-2.
        using var read = await _case.Repository.OpenRead();
        return (await read.Select<Document>()).OrderBy(d => d.Id).ToArray();
    }

    private async Task<string?[]> BatesNumbers()
    {
        using var repo = await _case.Repository.OpenRead();
        // Ordering by parent key and then barcode id keeps each document's pages together in page
        // order, giving one Bates number slot per page.
        return (await repo.Select<Page>()).OrderBy(p => p.ParentPrimaryKey).ThenBy(p => p.BarcodeId).Select(p => p.BatesNumber).ToArray();
    }

    /// <summary>
    /// Wraps records as the selection a command acts on.
    /// </summary>
    private static RecordCommandParameter Selected(params IRecord[] records) => new() { Records = records.AsReadOnlyArray() };

    [Fact]
    public async Task Bates_numbers_run_on_across_the_selected_documents_pages()
    {
        var documents = await AddDocuments();
        // Starting at ABC0009, the numbers run across EX-1's two pages and then EX-2's one page.
        // The width of the numeric part is kept, so ABC0010 follows.
        var dialog = _host.Answer(Mock.Of<IAddBatesNumbersViewModel>(d => d.AssignTo == AssignBatesNumbersTo.SelectedRecords && d.FirstBatesNumber == "ABC0009"));
        Mock.Get(dialog).Setup(d => d.ShowDialog()).ReturnsAsync(DialogResult.Yes);

        var result = await _host.Manager.Commands.AddBatesNumbers.Execute(Selected(documents));

        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
        Assert.Equal(["ABC0009", "ABC0010", "ABC0011"], await BatesNumbers());
    }

    [Fact]
    public async Task Removing_Bates_numbers_clears_only_the_selected_documents_pages()
    {
        var documents = await AddDocuments();
        // B1 numbers the three pages B1, B2 and B3.
        var dialog = _host.Answer(Mock.Of<IAddBatesNumbersViewModel>(d => d.AssignTo == AssignBatesNumbersTo.SelectedRecords && d.FirstBatesNumber == "B1"));
        Mock.Get(dialog).Setup(d => d.ShowDialog()).ReturnsAsync(DialogResult.Yes);
        await _host.Manager.Commands.AddBatesNumbers.Execute(Selected(documents));

        // Only EX-1 is selected, so its two pages are cleared and EX-2's page keeps B3.
        var result = await _host.Manager.Commands.RemoveBatesNumbers.Execute(Selected(documents[0]));

        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
        Assert.Equal([null, null, "B3"], await BatesNumbers());
    }

    private async Task<T[]> Read<T>() where T : class, IRecord
    {
        using var repo = await _case.Repository.OpenRead();
        return (await repo.Select<T>()).ToArray();
    }

    [Fact]
    public async Task Deleting_a_document_takes_it_and_its_pages_out_of_the_case()
    {
        var documents = await AddDocuments();
        // Deleting asks for confirmation through a message dialog from navigation; answering Yes
        // lets the delete go ahead.
        var confirm = new Mock<IMessageBoxViewModel>();
        confirm.Setup(c => c.ShowDialog()).ReturnsAsync(DialogResult.Yes);
        _host.Navigation.Setup(n => n.CreateMessageDialog(It.IsAny<IMessageBoxConfig>())).Returns(confirm.Object);

        // Only EX-1 is deleted; afterwards EX-2 and its single page must be all that remain.
        var result = await _host.Manager.Commands.DeleteRecords.Execute(new DeleteRecordsCommandParameter { Records = documents[..1].AsReadOnlyArray<IRecord>() });

        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
        Assert.Equal("EX-2", Assert.Single(await Read<Document>()).Id);
        Assert.Single(await Read<Page>());
    }

    [Fact]
    public async Task Renumbering_gives_a_documents_pages_running_ids_in_page_order()
    {
        var documents = await AddDocuments();

        // EX-1's pages, barcodes 3 and 5, are renumbered from 10 to 10 and 11, while EX-2's page
        // keeps 3, so the sorted ids are 3, 10 and 11.
        var result = await _host.Manager.Commands.RenumberIds.Execute(new RenumberIdsCommandParameter { Records = documents[..1].AsReadOnlyArray<IRecord>(), StartingId = 10 });

        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
        Assert.Equal([3, 10, 11], (await Read<Page>()).Select(p => p.BarcodeId).Order());
    }

    [Fact]
    public async Task A_media_script_exports_as_text_with_its_scenes_media_ids()
    {
        var documents = await AddDocuments();
        var data = _host.Container.Resolve<IDataContext>();
        // One script, S1, with two scenes is built here.
        var script = new MediaScript(data) { Id = "S1", Name = "Opening" };
        using (var repo = await _case.Repository.OpenReadWrite())
        {
            await repo.Insert([script]);
            // The documents are attached in reverse, so EX-2 is scene 0 and EX-1 is scene 1.
            await repo.Insert(documents.Reverse().Select((d, i) => new MediaScene(data) { Parent = script, Attachment = d, DisplayOrder = i, BarcodeId = i + 1 }).ToArray<IRecord>());
            // The script's child count is refreshed after its scenes are inserted.
            await repo.UpdateChildCounts(script.DatabaseId.AsReadOnlyArrayOf());
            await repo.CommitChanges();
        }
        var dialog = _host.Answer(Mock.Of<IExportViewModel>());
        // SetupAllProperties lets whatever the command writes into the export dialog be kept and
        // read back like real properties.
        Mock.Get(dialog).SetupAllProperties();
        Mock.Get(dialog).Setup(d => d.ShowDialog()).ReturnsAsync(DialogResult.Yes);

        // Export is run through its ICommand<IExportCommandParameter> form with the script read
        // back from the case as the record.
        var result = await ((ICommand<IExportCommandParameter>)_host.Manager.Commands.Export).Execute(new ExportCommandParameter { Format = ExportFormat.MediaScriptsAsText, Records = (await Read<MediaScript>()).AsReadOnlyArray<IRecord>() });

        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
        // Exactly one file is written into the case's exports folder.
        var file = Assert.Single(Directory.GetFiles(_case.CasePaths.ExportsFolder));
        // The file holds a header line with the script's id and name, then the media ids in scene
        // order.
        Assert.Equal(["[ID=S1 Opening]", "EX-2", "EX-1"], File.ReadAllLines(file));
    }

    [Fact]
    public async Task Two_media_scripts_of_one_name_export_as_text_to_two_files_when_named_by_name()
    {
        var documents = await AddDocuments();
        var data = _host.Container.Resolve<IDataContext>();
        // Both scripts share the name Opening but have different ids.
        var scripts = new[] { new MediaScript(data) { Id = "S1", Name = "Opening" }, new MediaScript(data) { Id = "S2", Name = "Opening" } };
        using (var repo = await _case.Repository.OpenReadWrite())
        {
            await repo.Insert(scripts);
            await repo.Insert(scripts.Select((s, i) => new MediaScene(data) { Parent = s, Attachment = documents[i], DisplayOrder = 0, BarcodeId = 1 }).ToArray<IRecord>());
            await repo.UpdateChildCounts(scripts.Select(s => s.DatabaseId).ToReadOnly());
            await repo.CommitChanges();
        }
        // Paths compare as on this file system.
        Mock.Get(_host.Container.Resolve<IPaths>().Comparer).As<IEqualityComparer<string>>().Setup(c => c.Equals(It.IsAny<string>(), It.IsAny<string>()))
            .Returns((string a, string b) => string.Equals(a, b, StringComparison.Ordinal));
        // Naming files by script name makes both exports want the same file name; the test expects
        // two files even so.
        _host.App.Object.AppSettings.Export.FilenameFormat = FilenameFormat.Name;
        var dialog = _host.Answer(Mock.Of<IExportViewModel>());
        Mock.Get(dialog).SetupAllProperties();
        Mock.Get(dialog).Setup(d => d.ShowDialog()).ReturnsAsync(DialogResult.Yes);

        var result = await ((ICommand<IExportCommandParameter>)_host.Manager.Commands.Export).Execute(new ExportCommandParameter { Format = ExportFormat.MediaScriptsAsText, Records = (await Read<MediaScript>()).AsReadOnlyArray<IRecord>() });

        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
        // The first line of each file is sorted so the result does not depend on the order files
        // are listed.
        Assert.Equal(["[ID=S1 Opening]", "[ID=S2 Opening]"], Directory.GetFiles(_case.CasePaths.ExportsFolder).Select(f => File.ReadLines(f).First()).Order());
    }

    [Fact]
    public async Task Importing_media_scripts_from_text_makes_a_script_of_the_listed_media()
    {
        await AddDocuments();
        var path = Path.Combine(_host.Folder, "scripts.txt");
        // A header line names script S2 Closing, and each following line lists a document id in
        // scene order.
        File.WriteAllLines(path, ["[ID=S2 Closing]", "EX-2", "EX-1"]);

        var result = await _host.Manager.Commands.Import.Execute(new ImportCommandParameter { Format = ImportFormat.MediaScriptsAsText, Paths = path.AsReadOnlyArrayOf(), Records = ReadOnlyArray<IRecord>.Empty });

        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
        // The import is expected to create exactly one script with the header's id and name.
        var script = Assert.Single(await Read<MediaScript>());
        Assert.Equal(("S2", "Closing"), (script.Id, script.Name));
        using var repo = await _case.Repository.OpenRead();
        // Scenes are ordered by DisplayOrder so they can be compared with the order listed in the
        // file.
        var scenes = (await repo.FindScenes(script)).OrderBy(s => s.DisplayOrder);
        // A document's ID stands for its first page.
        Assert.Equal(["EX-2.3", "EX-1.3"], scenes.Select(s => ((IMediaRecord)s.Attachment!).Barcode));
    }

    [Fact]
    public async Task Importing_Bates_numbers_from_text_numbers_each_listed_documents_pages_on()
    {
        await AddDocuments();
        var path = Path.Combine(_host.Folder, "bates.txt");
        // Each line is a document id, a tab and its first Bates number. SMITH100 runs on over
        // EX-1's two pages to SMITH101, and JONES7 covers EX-2's one page.
        File.WriteAllLines(path, ["EX-1\tSMITH100", "EX-2\tJONES7"]);

        var result = await _host.Manager.Commands.Import.Execute(new ImportCommandParameter { Format = ImportFormat.MediaBatesNumbersAsText, Paths = path.AsReadOnlyArrayOf(), Records = ReadOnlyArray<IRecord>.Empty });

        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
        Assert.Equal(["SMITH100", "SMITH101", "JONES7"], await BatesNumbers());
    }
}
