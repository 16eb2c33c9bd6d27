/*
 * Tests Add Media on a new case, first through the program's RegisterMedia command and then by
 * calling the case's media registrar step by step. InitializeAsync creates the case and has the
 * host answer the media registration dialog for it. It also routes the mocked media provider's PDF
 * opening to TextSharpPdfDocument so registration can read real page counts. WritePdf and the
 * image bytes build the files on disk, and Read<T> loads the stored records for the assertions.
 * The second test calls the registrar in the dialog's order: CreateRegistrations,
 * PrepareRegistration on each result, ValidateL1Ids, and finally RegisterMedia.
 */
using Autofac;
using iTextSharp.text.pdf;
using Moq;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.MediaRegistration;
using Xunit;
using MediaRegistration = OblaRo.Models.MediaRegistration;

namespace OblaRo.Tests.Jobs;

/// <summary>
/// Add Media on a case the New Case command makes: the program's command with the case's own media
/// registrar; the registration dialog prepares and checks the candidates as its view model does.
/// </summary>
[Collection(nameof(MvxContainer))]
public class MediaRegistrationJobTests : IAsyncLifetime
{
    /// <summary>
    /// These bytes are written unchanged as every .png page image in these tests.
    /// </summary>
    internal static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    private readonly CaseJobHost _host = new(typeof(INewCaseViewModel), typeof(IMediaRegistrationViewModel));
    private ICaseContext _case = null!;

    public async Task InitializeAsync()
    {
        _case = await _host.NewCase("smith v jones");

        // This must come after NewCase, because it is given the case whose registration dialog it
        // answers.
        _host.AnswerMediaRegistration(_case);

        // PDFs open through iTextSharp, as the platform's media provider opens them.
        var media = _host.Container.Resolve<IMediaContext>();
        // Mock.Get needs MediaProvider to be a Moq mock. Each call opens a new
        // TextSharpPdfDocument on the path, and the bool argument is ignored.
        Mock.Get(media.MediaProvider).Setup(p => p.GetPdfDocument(It.IsAny<string>(), It.IsAny<bool>()))
            .Returns((string path, bool _) => new TextSharpPdfDocument(path, media));
    }

    public async Task DisposeAsync()
    {
        // _case is still null if InitializeAsync failed before NewCase returned, hence the
        // null-conditional call.
        _case?.Dispose();
        await _host.DisposeAsync();
    }

    private static void WritePdf(string path, int pageCount)
    {
        using var stream = File.Create(path);
        var document = new iTextSharp.text.Document();
        PdfWriter.GetInstance(document, stream);
        document.Open();
        // Page numbers run from 1 to pageCount, and each page holds only its own number, so
        // pageCount 2 yields the two pages the first test expects.
        for (var i = 1; i <= pageCount; i++)
        {
            document.NewPage();
            document.Add(new iTextSharp.text.Paragraph($"Page {i}"));
        }
        document.Close();
    }

    /// <summary>
    /// ToArray materializes the records before the read repository is disposed, so the array stays
    /// usable afterwards.
    /// </summary>
    private async Task<T[]> Read<T>() where T : class, IRecord
    {
        using var repo = await _case.Repository.OpenRead();
        return (await repo.Select<T>()).ToArray();
    }

    [Fact]
    public async Task Adding_a_folder_registers_its_pdf_and_its_folder_of_page_images_as_documents()
    {
        var exhibits = Path.Combine(_host.Folder, "Exhibits");
        // The exhibits folder holds a PDF and a subfolder of two images. Each is expected to
        // become one document whose leading word is its ID and whose remainder is its name.
        Directory.CreateDirectory(Path.Combine(exhibits, "EX-3 Photos"));
        WritePdf(Path.Combine(exhibits, "EX-1 Contract.pdf"), 2);
        File.WriteAllBytes(Path.Combine(exhibits, "EX-3 Photos", "p1.png"), Png);
        File.WriteAllBytes(Path.Combine(exhibits, "EX-3 Photos", "p2.png"), Png);

        var result = await _host.Manager.Commands.RegisterMedia.Execute(new RegisterMediaParameter(ReadOnlyArray.AsReadOnlyArrayOf(exhibits)));

        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
        var documents = (await Read<Document>()).OrderBy(d => d.Id).ToArray();
        Assert.Equal(["EX-1", "EX-3"], documents.Select(d => d.Id));
        Assert.Equal(["Contract", "Photos"], documents.Select(d => d.Name));
        var pages = await Read<Page>();
        // PDF pages are stored as ":1", ":2" filenames, while image pages keep their file names.
        Assert.Equal([":1", ":2"], pages.Where(p => p.ParentPrimaryKey == documents[0].AutoId).OrderBy(p => p.DisplayOrder).Select(p => p.Filename));
        Assert.Equal(["p1.png", "p2.png"], pages.Where(p => p.ParentPrimaryKey == documents[1].AutoId).OrderBy(p => p.DisplayOrder).Select(p => p.Filename));
        Assert.Equal([2, 2], documents.Select(d => d.ChildCount));
        // The files are copied into the case's documents folder, where the records find them.
        Assert.True(File.Exists(Path.Combine(_case.CasePaths.DocumentsFolder, "Exhibits", "EX-1 Contract.pdf")));
        Assert.True(File.Exists(Path.Combine(_case.CasePaths.DocumentsFolder, "Exhibits", "EX-3 Photos", "p2.png")));
        Assert.Equal(Path.Combine("Exhibits", "EX-3 Photos"), documents[1].RelativePath);
    }

    /// <summary>
    /// A stored media's ID and one two new files share are both flagged; registered with new IDs,
    /// each takes the next free one.
    /// </summary>
    [Fact]
    public async Task Ids_held_by_stored_or_other_new_media_are_flagged_and_registration_takes_free_ones()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_host.Folder, "Scans")).FullName;
        var paths = new[] { "EX-1 Contract.pdf", "EX-1 a.png", "EX-1 b.png" }.Select(n => Path.Combine(folder, n)).ToArray();
        WritePdf(paths[0], 1);
        File.WriteAllBytes(paths[1], Png);
        File.WriteAllBytes(paths[2], Png);
        // This first run stores EX-1 from the PDF, so the images registered next collide with it.
        await _host.Manager.Commands.RegisterMedia.Execute(new RegisterMediaParameter(ReadOnlyArray.AsReadOnlyArrayOf(paths[0])));
        var registrar = _case.MediaRegistrar;

        // Both image names start with EX-1, so each conflicts with the other new file as well as
        // with the stored document.
        var registrations = registrar.CreateRegistrations(paths[1..].AsReadOnlyArray());
        foreach (var reg in registrations)
            registrar.PrepareRegistration(reg, new ExecutionStatus());
        await registrar.ValidateL1Ids(registrations);

        // The flags combine, so a single registration can report Ok together with both kinds of
        // conflict.
        Assert.All(registrations, r => Assert.Equal(MediaRegistrationStatus.Ok | MediaRegistrationStatus.IdConflictWithNew | MediaRegistrationStatus.IdConflictWithExisting, r.Status));
        foreach (var reg in registrations)
            reg.ConflictResolutionMethod = MediaRegistrationConflictResolutionMethod.AddAndAutoUpdateId;
        await registrar.RegisterMedia(registrations, new ExecutionStatus());
        // Conflicting files get numbered suffixes, _1 and then _2, and Order sorts the IDs for the
        // comparison.
        Assert.Equal(["EX-1", "EX-1_1", "EX-1_2"], (await Read<Document>()).Select(d => d.Id).Order());
    }
}
