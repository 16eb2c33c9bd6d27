using Autofac;
using Moq;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels;
using Xunit;

namespace OblaRo.Tests.Jobs;

/// <summary>
/// The case jobs the menus run, one each, through the commands the program registers, on a case
/// the New Case command makes in a temp folder.
/// </summary>
public class CaseJobTests : IAsyncLifetime
{
    private readonly CaseJobHost _host = new(typeof(INewCaseViewModel), typeof(IAddBatesNumbersViewModel));
    private ICaseContext _case = null!;

    public async Task InitializeAsync()
    {
        var dialog = _host.Answer(Mock.Of<INewCaseViewModel>(d => d.CaseName == "smith v jones" && d.Path == _host.Folder && d.DatabaseExtension == ".sqlite"));
        Mock.Get(dialog).Setup(d => d.ShowDialog()).ReturnsAsync(DialogResult.Yes);

        var result = await _host.Manager.Commands.NewCase.Execute();

        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
        Assert.True(_host.App.Object.Case.TryHold(out var held));
        _case = held!;
    }

    public async Task DisposeAsync()
    {
        _case?.Dispose();
        await _host.DisposeAsync();
    }

    [Fact]
    public void New_case_makes_its_folders_and_opens()
    {
        Assert.Equal("Smith v jones", _case.CaseName);
        Assert.Equal(Path.Combine(_host.Folder, "smith v jones"), _case.CasePaths.CaseFolder);
        Assert.True(Directory.Exists(Path.Combine(_case.CasePaths.CaseFolder, Constants.DefaultDocumentsFolder)));
    }

    /// <summary>
    /// Documents EX-1 (two pages) and EX-2 (one page), written through the case's repository.
    /// </summary>
    private async Task<Document[]> AddDocuments()
    {
        var data = _host.Container.Resolve<IDataContext>();
        var documents = new[] { new Document(data) { Id = "EX-1", Name = "Contract" }, new Document(data) { Id = "EX-2", Name = "Letter" } };
        using (var repo = await _case.Repository.OpenReadWrite())
        {
            await repo.Insert(documents);
            var pages = documents.Zip([2, 1]).SelectMany(d => Enumerable.Range(1, d.Second)
                .Select(n => new Page(data) { Parent = d.First, BarcodeId = n })).ToArray<IRecord>();
            await repo.Insert(pages);
            await repo.UpdateChildCounts(documents.Select(d => d.DatabaseId).ToReadOnly());
            await repo.CommitChanges();
        }

        using var read = await _case.Repository.OpenRead();
        return (await read.Select<Document>()).OrderBy(d => d.Id).ToArray();
    }

    private async Task<string?[]> BatesNumbers()
    {
        using var repo = await _case.Repository.OpenRead();
        return (await repo.Select<Page>()).OrderBy(p => p.ParentPrimaryKey).ThenBy(p => p.BarcodeId).Select(p => p.BatesNumber).ToArray();
    }

    private static RecordCommandParameter Selected(params IRecord[] records) => new() { Records = records.AsReadOnlyArray() };

    [Fact]
    public async Task Bates_numbers_run_on_across_the_selected_documents_pages()
    {
        var documents = await AddDocuments();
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
        var dialog = _host.Answer(Mock.Of<IAddBatesNumbersViewModel>(d => d.AssignTo == AssignBatesNumbersTo.SelectedRecords && d.FirstBatesNumber == "B1"));
        Mock.Get(dialog).Setup(d => d.ShowDialog()).ReturnsAsync(DialogResult.Yes);
        await _host.Manager.Commands.AddBatesNumbers.Execute(Selected(documents));

        var result = await _host.Manager.Commands.RemoveBatesNumbers.Execute(Selected(documents[0]));

        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
        Assert.Equal([null, null, "B3"], await BatesNumbers());
    }
}
