using Moq;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.IO.Import;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Tests.Jobs;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using Xunit;

namespace OblaRo.Tests.Transcripts;

/// <summary>
/// The transcript and designation jobs, one each, through the commands and view models the program
/// registers, on a case the New Case command makes and a transcript imported from text.
/// </summary>
[Collection(nameof(MvxContainer))]
public class DesignationJobTests : IAsyncLifetime
{
    private readonly CaseJobHost _host = new(typeof(INewCaseViewModel), typeof(IEditTranscriptInfoViewModel));
    private ICaseContext _case = null!;

    public async Task InitializeAsync()
    {
        var dialog = _host.Answer(Mock.Of<INewCaseViewModel>(d => d.CaseName == "smith" && d.Path == _host.Folder && d.DatabaseExtension == ".sqlite"));
        Mock.Get(dialog).Setup(d => d.ShowDialog()).ReturnsAsync(DialogResult.Yes);
        Assert.True((await _host.Manager.Commands.NewCase.Execute()).IsCompleted);
        Assert.True(_host.App.Object.Case.TryHold(out var held));
        _case = held!;
    }

    public async Task DisposeAsync()
    {
        _case?.Dispose();
        await _host.DisposeAsync();
    }

    private async Task<T[]> Read<T>() where T : class, IRecord
    {
        using var repo = await _case.Repository.OpenRead();
        return (await repo.Select<T>()).ToArray();
    }

    /// <summary>
    /// Imports a two-page transcript of 25 numbered lines a page, each page headed "Page N", through
    /// the Import command; the transcript dialog names the deponent.
    /// </summary>
    private async Task<Deposition> ImportTranscript()
    {
        var path = Path.Combine(_host.Folder, "smith.txt");
        File.WriteAllLines(path, Enumerable.Range(1, 2).SelectMany(p => Enumerable.Range(1, 25)
            .Select(l => $"{l,2}   {(l % 2 == 1 ? "Q" : "A")}.  Page {p} line {l}.").Prepend($"Page {p}")));
        var info = _host.Answer(new Mock<IEditTranscriptInfoViewModel>().SetupAllProperties().Object);
        Mock.Get(info).Setup(d => d.ShowDialog()).ReturnsAsync(DialogResult.Yes)
            .Callback(() => (info.DeponentFirstName, info.DeponentLastName) = ("John", "Smith"));

        var result = await _host.Manager.Commands.Import.Execute(new ImportCommandParameter { Format = ImportFormat.TranscriptsAsText, Paths = path.AsReadOnlyArrayOf(), Records = ReadOnlyArray<IRecord>.Empty });

        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
        return Assert.Single(await Read<Deposition>());
    }

    [Fact]
    public async Task A_text_transcript_imports_as_a_deposition_of_numbered_pages_and_lines()
    {
        var deposition = await ImportTranscript();

        Assert.Equal("Smith, John", deposition.Id);
        Assert.Equal(25, deposition.Transcript!.LinesPerPage);
        Assert.True(deposition.TryGetTranscriptLines(out var lines));
        Assert.Equal(50, lines.Count);
        Assert.Equal((1, 1, "Q", "Page 1 line 1."), (lines[0].Page, lines[0].Line, lines[0].Prefix, lines[0].Text));
        Assert.Equal((2, 25, "Q", "Page 2 line 25."), (lines[^1].Page, lines[^1].Line, lines[^1].Prefix, lines[^1].Text));
    }
}
