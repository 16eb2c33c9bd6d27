/*
 * Builds real Word and XML transcript files in the host's folder, runs the Import command on them
 * for a new case, and reads the stored depositions back from the case's repository. Each test gets
 * its own CaseJobHost and case "smith" from InitializeAsync. The mocked platform media provider
 * hands out the container's Word document factory, so the import opens the .docx written on disk.
 * The last test calls that factory directly to check how one body splits into paragraphs, tables,
 * sections and text.
 */
using Autofac;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Document = DocumentFormat.OpenXml.Wordprocessing.Document;
using Moq;
using MvvmCross;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.IO.Import;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Tests.Jobs;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using Xunit;

namespace OblaRo.Tests.Transcripts;

/// <summary>
/// The Word transcript import through the Import command, the .docx read by the Word document the
/// container makes for the media provider's factory; and how that document splits a body. An XML
/// export of transcripts imports through the same command.
/// </summary>
[Collection(nameof(MvxContainer))]
public class WordTranscriptImportTests : IAsyncLifetime
{
    private readonly CaseJobHost _host = new(typeof(INewCaseViewModel), typeof(IEditTranscriptInfoViewModel));
    private ICaseContext _case = null!;

    public async Task InitializeAsync()
    {
        _host.Container.Resolve<ITranscriptToolkit>();
        _case = await _host.NewCase("smith");

        // Word documents open through the container's factory, as the platform's media provider
        // opens them; the commands' services come from MvvmCross's container.
        Mock.Get(Mvx.IoCProvider.Resolve<IMediaProvider>()).Setup(p => p.GetWordDocument(It.IsAny<string>()))
            .Returns(Mvx.IoCProvider.Resolve<Func<string, IWordDocument>>());
    }

    public async Task DisposeAsync()
    {
        _case?.Dispose();
        await _host.DisposeAsync();
    }

    private static Paragraph Para(params string[] tabbed)
        => new(new Run(tabbed.SelectMany((t, i) => i == 0 ? [new Text(t)] : new DocumentFormat.OpenXml.OpenXmlElement[] { new TabChar(), new Text(t) })));

    private string WriteDocx(string name, params DocumentFormat.OpenXml.OpenXmlElement[] body)
    {
        var path = Path.Combine(_host.Folder, name);
        // The using declaration disposes the package when the method returns, which writes it to
        // disk before the path is handed back and opened.
        using var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        doc.AddMainDocumentPart().Document = new Document(new Body(body));
        return path;
    }

    [Fact]
    public async Task A_word_transcript_imports_as_a_deposition_of_numbered_pages_and_lines()
    {
        // Two pages of 25 lines, each headed "Page N"; number, prefix and text apart by tabs.
        var path = WriteDocx("smith.docx", Enumerable.Range(1, 2).SelectMany(p => Enumerable.Range(1, 25)
            .Select(l => Para(l.ToString(), l % 2 == 1 ? "Q." : "A.", $"Page {p} line {l}.")).Prepend(Para($"Page {p}"))).ToArray());
        // The transcript info dialog is a mock that answers Yes and fills in the deponent's name
        // as the user would. The deposition takes its ID, "Smith, John", from these names.
        var info = _host.Answer(new Mock<IEditTranscriptInfoViewModel>().SetupAllProperties().Object);
        Mock.Get(info).Setup(d => d.ShowDialog()).ReturnsAsync(DialogResult.Yes)
            .Callback(() => (info.DeponentFirstName, info.DeponentLastName) = ("John", "Smith"));

        var result = await _host.Manager.Commands.Import.Execute(new ImportCommandParameter { Format = ImportFormat.TranscriptsAsWord, Paths = path.AsReadOnlyArrayOf(), Records = ReadOnlyArray<IRecord>.Empty });

        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
        using var repo = await _case.Repository.OpenRead();
        var deposition = Assert.Single(await repo.Select<Deposition>());
        Assert.Equal("Smith, John", deposition.Id);
        Assert.Equal(25, deposition.Transcript!.LinesPerPage);
        Assert.True(deposition.TryGetTranscriptLines(out var lines));
        Assert.Equal(50, lines.Count);
        Assert.Equal((1, 1, "Q", "Page 1 line 1."), (lines[0].Page, lines[0].Line, lines[0].Prefix, lines[0].Text));
        Assert.Equal((2, 25, "Q", "Page 2 line 25."), (lines[^1].Page, lines[^1].Line, lines[^1].Prefix, lines[^1].Text));
    }

    [Fact]
    public async Task An_xml_transcript_export_of_two_depositions_imports_both_with_their_own_lines()
    {
        var path = Path.Combine(_host.Folder, "export.xml");
        // The raw literal strips the indentation up to its closing quotes, so the XML declaration
        // starts the file as XML requires.
        File.WriteAllText(path, """
            <?xml version="1.0" encoding="utf-8"?>
            <oblaRo>
              <deposition mediaId="Smith, John" depoFirstName="John" depoLastName="Smith" date="2020-01-02" linesPerPage="25">
                <depoVideo ID="1" firstPGLN="100001" lastPGLN="100002">
                  <depoLine page="1" line="1" prefix="Q" text="Smith's first line." />
                  <depoLine page="1" line="2" prefix="A" text="Smith's second line." />
                </depoVideo>
              </deposition>
              <deposition mediaId="Jones, Mary" depoFirstName="Mary" depoLastName="Jones" date="2020-01-03" linesPerPage="25">
                <depoVideo ID="1" firstPGLN="100001" lastPGLN="100001">
                  <depoLine page="1" line="1" prefix="Q" text="Jones's only line." />
                </depoVideo>
              </deposition>
            </oblaRo>
            """);

        var result = await _host.Manager.Commands.Import.Execute(new ImportCommandParameter { Format = ImportFormat.TranscriptsAsXml, Paths = path.AsReadOnlyArrayOf(), Records = ReadOnlyArray<IRecord>.Empty });

        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
        using var repo = await _case.Repository.OpenRead();
        // Sorting by ID fixes the order, so Jones comes first and Smith second whatever order the
        // repository returns them in.
        var depositions = (await repo.Select<Deposition>()).OrderBy(d => d.Id).ToList();
        Assert.Equal(["Jones, Mary", "Smith, John"], depositions.Select(d => d.Id));
        Assert.True(depositions[0].TryGetTranscriptLines(out var jones));
        Assert.Equal(["Jones's only line."], jones.Select(l => l.Text));
        Assert.True(depositions[1].TryGetTranscriptLines(out var smith));
        Assert.Equal(["Smith's first line.", "Smith's second line."], smith.Select(l => l.Text));
    }

    [Fact]
    public void A_word_document_reads_body_paragraphs_apart_from_table_cells_and_splits_sections()
    {
        var sectionBreak = Para("End of one.");
        // The section properties inside this paragraph's properties end the first section after
        // "End of one.". Paragraph properties go first in a paragraph, hence PrependChild.
        sectionBreak.PrependChild(new ParagraphProperties(new SectionProperties()));
        // The body's trailing SectionProperties closes the second section. So the first section
        // holds two paragraphs and the table, and the second holds one paragraph, as asserted
        // below.
        var path = WriteDocx("parts.docx",
            Para("First."),
            new Table(new TableRow(new TableCell(Para("Cell A")), new TableCell(Para("Cell B")))),
            sectionBreak,
            Para("Second", "section."),
            new SectionProperties());
        var doc = _host.Container.Resolve<Func<string, IWordDocument>>()(path);
        var status = new ExecutionStatus();

        // Paragraphs inside table cells are left out of the body's paragraph list but appear in
        // GetText, in document order, each on its own line.
        Assert.Equal(["First.", "End of one.", "Second\tsection."], doc.GetParagraphs(status).Select(p => p.Text));
        var row = Assert.Single(Assert.Single(doc.GetTables(status)).Rows);
        Assert.Equal(["Cell A", "Cell B"], row.Paragraphs.Select(p => p.Text));
        Assert.Equal([(2, 1), (1, 0)], doc.GetSections(status).Select(s => (s.Paragraphs.Count, s.Tables.Count)));
        Assert.Equal(string.Join(Environment.NewLine, "First.", "Cell A", "Cell B", "End of one.", "Second\tsection."), doc.GetText(status));
    }
}
