using Autofac;
using iTextSharp.text.pdf;
using Moq;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Dto;
using OblaRo.IO;
using OblaRo.IO.Import;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Reporting;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.MediaRegistration;
using OblaRo.ViewModels.MediaTrees;
using OblaRo.ViewModels.Reporting;
using OblaRo.Settings;
using Xunit;
using Color = OblaRo.Drawing.Color;
using MediaRegistration = OblaRo.Models.MediaRegistration;

namespace OblaRo.Tests.Jobs;

/// <summary>
/// Jobs run from their commands and view models on a case the New Case command makes, with media
/// added through the Add Media command; PDFs open through iTextSharp, as the platform's media
/// provider opens them.
/// </summary>
[Collection(nameof(MvxContainer))]
public class CommandJoinTests : IAsyncLifetime
{
    private readonly CaseJobHost _host = new(typeof(INewCaseViewModel), typeof(IMediaRegistrationViewModel), typeof(ICreateDocumentViewModel),
        typeof(IDesignationsReportViewModel));
    private ICaseContext _case = null!;
    private Mock<IMediaProvider> _provider = null!;

    public async Task InitializeAsync()
    {
        _case = await _host.NewCase("smith v jones");

        _host.AnswerMediaRegistration(_case);

        var media = _host.Container.Resolve<IMediaContext>();
        // The media context's provider, and the one the commands (resolved through MvvmCross) are given.
        _provider = Mock.Get(MvvmCross.Mvx.IoCProvider!.Resolve<IMediaProvider>());
        foreach (var provider in new[] { Mock.Get(media.MediaProvider), _provider }.Distinct())
        {
            provider.Setup(p => p.GetPdfDocument(It.IsAny<string>(), It.IsAny<bool>())).Returns((string path, bool _) => new TextSharpPdfDocument(path, media));
            provider.Setup(p => p.GetPdfPage(It.IsAny<string>(), It.IsAny<int>()))
                .Returns((string path, int n) => new TextSharpPdfPage(new TextSharpPdfDocument(path, media), n, media));
        }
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
    /// EX-1, a PDF whose pages are 100 and 200 points square, registered through Add Media.
    /// </summary>
    private async Task<(Document Document, Page[] Pages)> AddPdf()
    {
        var path = Path.Combine(_host.Folder, "EX-1 Contract.pdf");
        using (var stream = File.Create(path))
        {
            var document = new iTextSharp.text.Document();
            PdfWriter.GetInstance(document, stream);
            foreach (var side in new[] { 100, 200 })
            {
                document.SetPageSize(new iTextSharp.text.Rectangle(side, side));
                if (!document.IsOpen()) document.Open(); else document.NewPage();
                document.Add(new iTextSharp.text.Paragraph($"{side}"));
            }
            document.Close();
        }
        Assert.True((await _host.Manager.Commands.RegisterMedia.Execute(new RegisterMediaParameter(ReadOnlyArray.AsReadOnlyArrayOf(path)))).IsCompleted);
        return ((await Read<Document>()).Single(), (await Read<Page>()).OrderBy(p => p.DisplayOrder).ToArray());
    }

    /// <summary>
    /// Find in Media Bar puts its term in the tab's search box, which searches the tab.
    /// </summary>
    [Fact]
    public async Task A_term_in_the_media_bars_search_finds_the_record_it_names()
    {
        var data = _host.Container.Resolve<IDataContext>();
        using (var repo = await _case.Repository.OpenReadWrite())
        {
            await repo.Insert([new Document(data) { Id = "EX-1", Name = "Contract" }, new Document(data) { Id = "EX-2", Name = "Letter" }]);
            await repo.CommitChanges();
        }
        var tab = _host.Container.Resolve<IMediaBarViewModel>().DocumentsTabModel;
        Show(tab);
        await Settled(() => tab.TreeItems.Count == 2);

        tab.SearchText = "Letter";

        await Settled(() => tab.TreeItems.Count == 1);
        Assert.Equal("EX-2", ((Document)Assert.Single(tab.TreeItems).Item).Id);
    }

    /// <summary>
    /// Waits until the condition has held for a quarter second (the tab's loads run in the
    /// background, one after another).
    /// </summary>
    private static async Task Settled(Func<bool> condition)
    {
        for (int i = 0, held = 0; i < 400 && held < 10; i++, held = condition() ? held + 1 : 0)
            await Task.Delay(25);
    }

    private static void Show(IViewModel vm)
    {
        vm.ViewAttached(new object());
        vm.ViewAppearing();
        vm.ViewAppeared();
    }

    /// <summary>
    /// Create Report from the File menu takes the parameter of the active tab's contextual menu,
    /// with the records selected in the tab, and writes the designation report of list P-1.
    /// </summary>
    [Fact]
    public async Task Create_report_from_the_file_menu_writes_the_report_of_the_selected_list()
    {
        var data = _host.Container.Resolve<IDataContext>();
        await _case.Repository.Write(w => w.Insert([new DesignationScript(data) { Id = "P-1", Name = "Plaintiff's designations" }]));
        var mediaBar = (MediaBarViewModelBase)_host.Container.Resolve<IMediaBarViewModel>();
        var tab = mediaBar.DesignationsTabModel;
        Show(mediaBar);
        Show(tab);
        // The user opens the tab.
        tab.IsOpened = true;
        await Settled(() => tab.TreeItems.Count == 1);
        tab.TreeItems.SetSelection(tab.TreeItems.ReadOnly);
        var menu = (MediaTreeContextualMenuViewModel)tab.ContextualMenuModel;
        Assert.True(menu.PrepareForShow());
        var settings = new DesignationReportSettings();
        settings.SetDefaults();
        var dialog = _host.Answer(Mock.Of<IDesignationsReportViewModel>(d => d.OutputSettings == settings));
        Mock.Get(dialog).Setup(d => d.ShowDialog()).ReturnsAsync(DialogResult.Yes);

        var parameter = menu.CreateDesignationReportCommandParameter;
        Assert.True(_host.Manager.Commands.CreateReport.CanExecute(parameter));
        var result = await _host.Manager.Commands.CreateReport.Execute(parameter);

        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
        Assert.Single(Directory.GetFiles(_case.CasePaths.ReportsFolder, "*.pdf"));
    }

    /// <summary>
    /// Two timeline scripts as XML, each showing document EX-1.
    /// </summary>
    [Fact]
    public async Task Import_timeline_scripts_imports_each_xml_file_as_a_timeline()
    {
        var data = _host.Container.Resolve<IDataContext>();
        await _case.Repository.Write(w => w.Insert([new Document(data) { Id = "EX-1", Name = "Contract" }]));
        var paths = new[] { ("TL-1", "Opening"), ("TL-2", "Closing") }.Select(t =>
        {
            var path = Path.Combine(_host.Folder, t.Item1 + ".xml");
            using var file = File.Create(path);
            new System.Xml.Serialization.XmlSerializer(typeof(ScriptExportDto)).Serialize(file, new ScriptExportDto { Scripts =
            [
                new ScriptDto { MediaId = t.Item1, Name = t.Item2, Scenes = [new SceneDto { AttachmentMediaId = "EX-1", AttachmentType = "Document", BarcodeId = 1 }] }
            ] });
            return path;
        }).ToReadOnly();

        var result = await _host.Manager.Commands.Import.Execute(new ImportCommandParameter
            { Format = ImportFormat.TimelineScripts, Paths = paths, Records = ReadOnlyArray<IRecord>.Empty });

        Assert.True(result.IsCompleted);
        Assert.Equal(["Closing", "Opening"], (await Read<TimelineScript>()).Select(s => s.Name).Order());
        Assert.Contains(".xml", _host.Container.Resolve<IFileManager>().GetFileFilter(ImportFormat.TimelineScripts).ToString());
    }

    /// <summary>
    /// Deskew Pages measures each page's image (here ink along lines turned 3 degrees clockwise)
    /// and turns the page back by that angle.
    /// </summary>
    [Fact]
    public async Task Deskew_pages_turns_each_page_back_by_its_measured_skew()
    {
        var (_, pages) = await AddPdf();
        const int width = 200, height = 200;
        var pixels = Enumerable.Repeat(new Color(255, 255, 255, 255), width * height).ToArray();
        var tan = Math.Tan(3 * Math.PI / 180);
        for (var line = 20; line < height; line += 20)
            for (var x = 0; x < width; x++)
                if ((int)Math.Round(line + x * tan) is var y && y < height)
                    pixels[y * width + x] = new Color(255, 0, 0, 0);
        var context = Mock.Of<IImageContext>(c => c.Width == width && c.Height == height && c.GetAllPixels() == pixels);
        var image = new Mock<IImageMedia>();
        image.Setup(i => i.Edit(It.IsAny<Action<IImageContext>>())).Callback((Action<IImageContext> edit) => edit(context));
        _provider.Setup(p => p.GetImageableFile(It.IsAny<Page>())).Returns(Mock.Of<IImageableFile>());
        _provider.Setup(p => p.CreateImage(It.IsAny<IImageParameters>())).Returns(image.Object);

        var result = await _host.Manager.Commands.DeskewPages.Execute(new RecordCommandParameter { Records = pages.ToReadOnly<IRecord>() });

        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
        Assert.All(await Read<Page>(), p => Assert.Equal(-3f, p.GetAttributes().RotationDegrees, 0.15f));
    }

    /// <summary>
    /// Rotate Pages on a document and one of its pages turns that page once, as the others.
    /// </summary>
    [Fact]
    public async Task Rotating_a_document_with_one_of_its_pages_turns_each_page_once()
    {
        var (document, _) = await AddPdf();
        // The page as the media bar holds it, a child of the document.
        await document.LoadChildren(_case.Repository);

        var result = await _host.Manager.Commands.RotatePages.Execute(new RotatePagesCommandParameter { DegreesClockwise = 90, Records = ReadOnlyArray.Create<IRecord>(document, document.Children.ReadOnly[0]) });

        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
        Assert.All(await Read<Page>(), p => Assert.Equal(90f, p.GetAttributes().RotationDegrees));
    }

    /// <summary>
    /// Unmark as Admitted on an admitted document clears it and reports done.
    /// </summary>
    [Fact]
    public async Task Unmarking_an_admitted_document_completes_and_clears_it()
    {
        var (document, _) = await AddPdf();
        document.AdmittedOn = DateTime.UtcNow;
        await _case.Repository.Write(w => w.Update(ReadOnlyArray.Create(document)));

        var result = await _host.Manager.Commands.UnmarkMediaAsAdmitted.Execute(new RecordCommandParameter { Records = ReadOnlyArray.Create<IRecord>(document) });

        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
        Assert.Null((await Read<Document>()).Single().AdmittedOn);
    }

    /// <summary>
    /// A record list searched with "key of page 1 or barcode id 2" finds both pages.
    /// </summary>
    [Fact]
    public async Task A_record_list_finds_the_records_of_each_branch_of_an_or_filter()
    {
        var (_, pages) = await AddPdf();
        var list = new RecordList<Page>();
        list.AddRange(pages.ToReadOnly());

        var found = list.Find(new RecordFilterList(RecordFilterCombineMethod.Or, new PrimaryKeyFilter(pages[0].PrimaryKey), new BarcodeIdFilter(2)));

        Assert.Equal(2, found.Count);
    }

    /// <summary>
    /// After the document's pages are renumbered, a document made of them in reverse still reads
    /// each one from its own place in the file.
    /// </summary>
    [Fact]
    public async Task Create_document_from_renumbered_pages_copies_each_page_from_its_place_in_the_file()
    {
        var (_, pages) = await AddPdf();
        pages[0].BarcodeId = 11;
        pages[1].BarcodeId = 12;
        await _case.Repository.Write(w => w.Update(pages.ToReadOnly()));
        var dialog = _host.Answer(new Mock<ICreateDocumentViewModel>().SetupAllProperties().Object);
        Mock.Get(dialog).Setup(d => d.ShowDialog()).ReturnsAsync(DialogResult.Yes);

        var result = await _host.Manager.Commands.CreateDocument.Execute(new CreateDocumentCommandParameter { Records = pages.Reverse().ToReadOnly<IRecord>() });

        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
        var created = (await Read<Document>()).Single(d => d.Id != "EX-1");
        var reader = new PdfReader(created.GetAbsoluteFilePath());
        try { Assert.Equal([200f, 100f], Enumerable.Range(1, reader.NumberOfPages).Select(n => reader.GetPageSize(n).Width)); }
        finally { reader.Close(); }
    }

    /// <summary>
    /// An objection report as the report factory lays it out (a designation block of two lines, a
    /// plaintiff's objection beside it), written by the PDF engine the container serves and read
    /// back: the title page, then the columns' headers, the block's range and deposition, its lines
    /// and the objection's label and text.
    /// </summary>
    [Fact]
    public async Task An_objection_report_is_written_to_pdf_with_its_columns_designations_and_objections()
    {
        var data = _host.Container.Resolve<IDataContext>();
        var report = new ObjectionReport(_host.Container.Resolve<IPaths>())
        {
            Script = Mock.Of<IScriptRecord>(s => s.Id == "P-1" && s.Name == "Smith"),
            CoverPage = new ReportCoverPageOptions { Title = "Objections to Smith" },
            DesignationArrangement = DesignationArrangement.Stacked,
            MaxPerceivedTextLightness = 1f,
        };
        var designations = (DesignationsColumn)ObjectionReportColumn.Create(ObjectionReportColumnType.Designations);
        designations.Header = "Plaintiff";
        var objections = (ObjectionsColumn)ObjectionReportColumn.Create(ObjectionReportColumnType.Objections);
        objections.Header = "Objections";
        report.Columns.AddRange([designations, objections]);
        var range = new PageLineRange(new PageLine(1, 3), new PageLine(1, 4));
        var block = new ObjectionReportDesignations { Column = designations, Deposition = new Deposition(data) { Id = "SMITH" }, PageLineRange = range };
        var designation = new ObjectionReportDesignation { Column = designations, Highlighter = new Highlighter(data) };
        designation.Lines.AddRange([new TranscriptLine { Page = 1, Line = 3, Prefix = "Q", Text = "Where were you?" }, new TranscriptLine { Page = 1, Line = 4, Prefix = "A", Text = "At home." }]);
        block.Designations.Add(designation);
        block.Objections.Add(new ObjectionReportObjection { Column = objections, ObjectedTo = designation, Objection = new Remark { Range = range, Side = Party.Plaintiff, Text = "Hearsay" } });
        report.Elements.Add(block);
        var status = new ExecutionStatus(CancellationToken.None);

        var path = await _host.Container.Resolve<IPdfReportingEngine>()
            .Generate(ReadOnlyArray.AsReadOnlyArrayOf<Report>(report), Path.Combine(_host.Folder, "objections.pdf"), status);

        using var reader = new PdfReader(path);
        var pages = Enumerable.Range(1, reader.NumberOfPages).Select(n => PdfText(reader, n)).ToArray();
        Assert.Equal(2, pages.Length);
        Assert.Contains("Objections to Smith", pages[0]);
        Assert.Contains("Plaintiff\nObjections\n1:03 - 1:04\nSMITH\nRe: [1:03-1:04]\nPltf Obj \nHearsay\n1:03\nQ. Where were you?\n1:04\nA. At home.", pages[1]);
        Assert.Equal(792f, reader.GetPageSizeWithRotation(2).Width);
        Assert.Equal("P-1 Smith", status.Message);
    }

    /// <summary>
    /// A page's text strings in order, one a line.
    /// </summary>
    private static string PdfText(PdfReader reader, int page)
    {
        var parser = new PdfContentParser(new PrTokeniser(reader.GetPageContent(page)));
        var text = new System.Text.StringBuilder();
        var operands = new List<PdfObject>();
        while (parser.Parse(operands).Count > 0)
            if (operands[^1].ToString() == "Tj")
                text.Append(((PdfString)operands[0]).ToUnicodeString()).Append('\n');
        return text.ToString();
    }
}
