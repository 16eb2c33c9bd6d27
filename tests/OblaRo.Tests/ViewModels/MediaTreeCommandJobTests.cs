using System.Reflection;
using Autofac;
using iTextSharp.text.pdf;
using Moq;
using MvvmCross;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Tests.Jobs;
using OblaRo.Tests.Presentation;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.ViewModels;
using OblaRo.ViewModels.MediaTrees;
using SkiaSharp;
using Xunit;
using DynamicPdf = ceTe.DynamicPDF.Rasterizer;
using ITextFormat = OblaRo.Graphics.Text.ITextFormat;

namespace OblaRo.Tests.ViewModels;

/// <summary>
/// Items of the media tree's right-click menu run on a tab's selection as the menu, prepared for
/// it, binds them: exhibit stickers, full-document admission, deskew, page-to-page merge, sorting a
/// list's scenes, the single edit (F2's path) and the auto-advance wait. The tabs, documents and
/// lists are <see cref="MediaTreeMenuJobTests"/>'s.
/// </summary>
[Collection(nameof(MvxContainer))]
public class MediaTreeCommandJobTests : IAsyncLifetime
{
    private readonly MediaTreeMenuJobTests _tree = new();
    private CaseJobHost Host => _tree._host;
    private ICaseContext Case => _tree._case;
    private ICommands Commands => Host.Manager.Commands;

    public Task InitializeAsync() => _tree.InitializeAsync();

    public Task DisposeAsync() => _tree.DisposeAsync();

    private async Task<T[]> Read<T>() where T : class, IRecord
    {
        using var repo = await Case.Repository.OpenRead();
        return (await repo.Select<T>()).ToArray();
    }

    /// <summary>
    /// The documents' pages as scanned images, lines of ink on white turned 2 degrees clockwise,
    /// shown turned by <paramref name="rotation"/>: EX-1's in one PDF, a page each, EX-2's a PNG
    /// file each; a document's file name is its first page's, or its PDF's, as Add Media names it.
    /// </summary>
    private async Task ScanPages(float rotation = 0)
    {
        using var repo = await Case.Repository.OpenReadWrite();
        var documents = await repo.Select<Document>();
        await repo.LoadChildren(documents);
        var pages = documents.SelectMany(d => d.Children.ReadOnly).Cast<Page>().ToReadOnly();
        using var ink = new SKPaint { Color = SKColors.Black, StrokeWidth = 2 };
        foreach (var page in pages)
        {
            page.Filename = $"{page.Parent!.Id}.{page.BarcodeId}.png";
            page.GetAttributes().RotationDegrees = rotation;
            var path = page.GetAbsoluteFilePath()!;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var bitmap = new SKBitmap(300, 400);
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.White);
                canvas.RotateDegrees(2);
                for (var y = 40; y < 360; y += 20)
                    canvas.DrawLine(40, y, 260, y, ink);
            }
            using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(path, png.ToArray());
        }
        foreach (var document in documents)
            document.Filename = document.Children.ReadOnly[0].Filename;
        var pdf = documents.Single(d => d.Id == "EX-1");
        var scans = pdf.Children.ReadOnly.Select(p => p.GetAbsoluteFilePath()!).ToArray();
        Host.Container.Resolve<IPdfToolkit>().CreatePdf(scans, Path.ChangeExtension(scans[0], ".pdf"), new ExecutionStatus());
        pdf.Filename = Path.ChangeExtension(pdf.Filename, ".pdf");
        foreach (var page in pdf.Children.ReadOnly)
            page.Filename = $":{page.BarcodeId}";
        await repo.Update(pages);
        await repo.Update(documents);
        await repo.CommitChanges();
    }

    /// <summary>
    /// Text as the platform measures it: half an em wide a character, an em high.
    /// </summary>
    private sealed class MeasuredText : TextMetrics
    {
        public MeasuredText(string text, ITextFormat format) : base(text, format)
        {
            var size = new Size(format.FontSize * text.Length / 2, format.FontSize);
            NaturalGlyphBounds = new Extent(size);
            SetBounds(Point.Origin, size);
        }
    }

    /// <summary>
    /// The documents' pages in order, each with its document (whose file a PDF's pages share).
    /// </summary>
    private async Task<Page[]> Pages()
    {
        using var repo = await Case.Repository.OpenRead();
        var documents = (await repo.Select<Document>()).OrderBy(d => d.Id).ToReadOnly();
        await repo.LoadChildren(documents);
        return documents.SelectMany(d => d.Children.ReadOnly).Cast<Page>().ToArray();
    }

    /// <summary>
    /// The platform's media provider, as the commands (resolved through MvvmCross) find it, opening
    /// page files through the core's provider; its images are the pages' images as the page files
    /// give them, its text measured as <see cref="MeasuredText"/>. The platform's PDF rasterizer
    /// renders a page through DynamicPDF's, fitting it in a square of the resolution's larger side.
    /// </summary>
    private static void OpenPagesThroughTheCore()
    {
        var scope = Mvx.IoCProvider!;
        var ctor = typeof(MediaProvider).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance).Single();
        var core = new Mock<MediaProvider>(ctor.GetParameters().Select(p => scope.Resolve(p.ParameterType)).ToArray()) { CallBase = true }.Object;
        var platform = Mock.Get(scope.Resolve<IMediaProvider>());
        platform.Setup(p => p.GetImageableFile(It.IsAny<Page>())).Returns((Page page) => core.GetImageableFile(page));
        platform.Setup(p => p.GetImageFile(It.IsAny<string>())).Returns((string path) => core.GetImageFile(path));
        platform.Setup(p => p.GetPdfDocument(It.IsAny<string>(), It.IsAny<bool>())).Returns((string path, bool doNotCache) => core.GetPdfDocument(path, doNotCache));
        platform.Setup(p => p.GetPdfPage(It.IsAny<string>(), It.IsAny<int>())).Returns((string path, int pageNumber) => core.GetPdfPage(path, pageNumber));
        platform.Setup(p => p.GetPdfPage(It.IsAny<IPdfDocument>(), It.IsAny<int>())).Returns((IPdfDocument pdf, int pageNumber) => core.GetPdfPage(pdf, pageNumber));
        platform.Setup(p => p.ClearCache()).Callback(core.ClearCache);
        platform.Setup(p => p.GetTextMetrics(It.IsAny<string>(), It.IsAny<ITextFormat>())).Returns((string text, ITextFormat format) => new MeasuredText(text, format));
        Mock.Get(scope.Resolve<IPdfRasterizer>()).Setup(r => r.RasterizePdf(It.IsAny<Stream>(), It.IsAny<Stream>(), It.IsAny<SizeI>(), It.IsAny<int>()))
            .Callback((Stream pdf, Stream image, SizeI resolution, int pageNumber) =>
            {
                using var rasterizer = new DynamicPdf.PdfRasterizer(new DynamicPdf.InputPdf(pdf), pageNumber, 1);
                var png = rasterizer.Draw(new DynamicPdf.PngImageFormat(DynamicPdf.PngColorFormat.Rgb),
                    new DynamicPdf.MaxImageSize(resolution.LargestDimension, resolution.LargestDimension, DynamicPdf.UnitType.Pixel))[0];
                image.Write(png, 0, png.Length);
            });
        platform.Setup(p => p.CreateImage(It.IsAny<IImageParameters>())).Returns((IImageParameters parameters) =>
        {
            using var file = parameters.Source.GetImage(parameters, parameters.DesiredVerticalResolution);
            using var bitmap = SKBitmap.Decode(file);
            var pixels = bitmap.Pixels.Select(c => new Color(c.Alpha, c.Red, c.Green, c.Blue)).ToArray();
            var context = Mock.Of<IImageContext>(c => c.Width == bitmap.Width && c.Height == bitmap.Height && c.GetAllPixels() == pixels);
            var image = new Mock<IImageMedia>();
            image.Setup(i => i.Edit(It.IsAny<Action<IImageContext>>())).Callback((Action<IImageContext> edit) => edit(context));
            return image.Object;
        });
    }

    /// <summary>
    /// The tab's tree with the given nodes selected, as the user selects them, and its menu.
    /// </summary>
    private static MediaTreeContextualMenuViewModel MenuOn(IMediaTreeViewModel tab, params ITreeRecordViewModel[] nodes)
    {
        tab.TreeItems.SetSelection(nodes.ToReadOnly());
        return (MediaTreeContextualMenuViewModel)tab.ContextualMenuModel;
    }

    /// <summary>
    /// The node's children, once it is expanded and they load.
    /// </summary>
    private static async Task<ITreeRecordViewModel[]> Expand(ITreeRecordViewModel node, int count)
    {
        node.IsExpanded = true;
        await Poll.Until(() => node.Children.Count == count);
        return node.Children.ToArray();
    }

    private static ITreeRecordViewModel List(IMediaTreeViewModel tab, string id) =>
        tab.TreeItems.Single(n => ((DesignationScript)n.Item!).Id == id);

    /// <summary>
    /// The list's scenes as the case holds them, in their order.
    /// </summary>
    private async Task<ISceneRecord[]> Scenes(string listId)
    {
        using var read = await Case.Repository.OpenRead();
        var list = (await read.Select<DesignationScript>()).Single(s => s.Id == listId);
        return (await read.FindScenes(list)).OrderBy(s => s.DisplayOrder).ToArray();
    }

    private static string Lines(ISceneRecord scene) =>
        ((Designation)scene.Attachment!).Limit is { } limit ? $"{limit.FirstPageLine}-{limit.LastPageLine}" : "";

    /// <summary>
    /// The notebooks Exhibits, with an entry for the first page of each document (in turn), and
    /// Witnesses, empty; the entries are inserted as Add to Notebook inserts them.
    /// </summary>
    private async Task NotebookOfFirstPages()
    {
        var data = Host.Container.Resolve<IDataContext>();
        using var repo = await Case.Repository.OpenReadWrite();
        var documents = (await repo.Select<Document>()).OrderBy(d => d.Id).ToReadOnly();
        await repo.LoadChildren(documents);
        var exhibits = new Notebook(data) { Name = "Exhibits" };
        await repo.Insert([exhibits, new Notebook(data) { Name = "Witnesses" }]);
        await repo.InsertChildren(exhibits, 0, documents.Select(d => new Notebook(data) { ParentId = exhibits.AutoId, Attachment = d.Children.ReadOnly[0] }).ToReadOnly());
        await (await repo.CommitChanges(true)).Send();
    }

    /// <summary>
    /// Scenes added at the end of a list of <see cref="MediaTreeMenuJobTests.DesignateTwoLists"/> (P-1 unless named),
    /// each designating the transcript's lines in one range, as the transcript viewer adds a
    /// selection of lines.
    /// </summary>
    private async Task AddToP1(params PageLineRange[] ranges) => await AddTo("P-1", ranges);

    private async Task AddTo(string listId, params PageLineRange[] ranges)
    {
        var toolkit = Host.Container.Resolve<ITranscriptToolkit>();
        using var repo = await Case.Repository.OpenReadWrite();
        var script = (await repo.Select<DesignationScript>()).Single(s => s.Id == listId);
        var deposition = (await repo.Select<Deposition>()).Single();
        await repo.LoadChildren([deposition]);
        Assert.True(deposition.TryGetTranscriptLines(out var lines));
        foreach (var range in ranges)
            Assert.NotNull(await toolkit.InsertDesignationScenes(script.ChildCount, script, deposition, null!, lines.Where(l => range.Contains(l.PageLine)).ToArray(), repo));
        await (await repo.CommitChanges(true)).Send();
    }

    private static PageLineRange Range(int page, int line, int lastPage, int lastLine) =>
        new(new PageLine(page, line), new PageLine(lastPage, lastLine));

    /// <summary>
    /// The fonts a PDF stamp embeds, in the install folder's Assets/Fonts (the program's installer
    /// puts Source Sans Pro and Arial Narrow there; the repository has none): the system's DejaVu
    /// Sans under each of their names.
    /// </summary>
    private void InstallFonts()
    {
        var paths = (Paths)Host.Container.Resolve<IPaths>();
        paths.InstallFolder = Host.Folder;
        foreach (var variant in new[] { FontVariant.Regular, FontVariant.Bold, FontVariant.Italic, FontVariant.BoldItalic })
            foreach (var font in new[] { paths.GetDefaultFont(variant), paths.GetSansCondensedFont(variant) })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(font.Path)!);
                File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", font.Path, true);
            }
    }

    /// <summary>
    /// Add Exhibit Sticker run from the documents tab's menu on both documents, their pages as
    /// <see cref="ScanPages"/> makes them. The dialog as its view shows it: it appears with a
    /// sticker for each document; the user drops the sticker near the page's top right corner
    /// (the drop anchors every sticker not yet placed there) and accepts.
    /// </summary>
    private async Task<CommandResult> StickBothDocuments(float rotation = 0)
    {
        await _tree.TwoDocuments();
        await ScanPages(rotation);
        OpenPagesThroughTheCore();
        InstallFonts();
        Host.Navigation.Setup(n => n.Show(It.IsAny<IDialogViewModel<DialogResult>>())).Returns(async (IDialogViewModel<DialogResult> dialog) =>
        {
            var vm = (ExhibitStickerViewModel)dialog;
            vm.ViewAttached(new object());
            vm.ViewAppearing();
            vm.ViewAppeared();
            Assert.Equal(["EX-1", "EX-2"], vm.Placements.Select(p => p.Document.Id));
            foreach (var placement in vm.Placements)
                (placement.Settings.ReferencePoint, placement.Settings.Offset) = (AnchorPoint.TopRight, new Vector(-120, 20));
            Assert.True(await vm.TryClose(DialogResult.Yes));
            return vm.Result;
        });
        Host.Navigation.Setup(n => n.Close(It.IsAny<IDialogViewModel<DialogResult>>(), DialogResult.Yes)).ReturnsAsync(true);
        var menu = await _tree.MenuOnBoth(bar => bar.DocumentsTabModel);

        Assert.True(menu.PrepareForShow());
        Assert.True(menu.CanStampDocuments);
        return await Commands.AddExhibitSticker.Execute(menu.RecordCommandParameter);
    }

    [Fact]
    public async Task Add_exhibit_sticker_on_two_documents_stamps_the_first_page_of_each_where_it_was_dropped()
    {
        var result = await StickBothDocuments();

        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
        var stamper = Mvx.IoCProvider!.Resolve<IImageStamper>();
        foreach (var document in await Read<Document>())
        {
            var sticker = await stamper.GetExhibitStickerSettings(document);
            Assert.Equal((AnchorPoint.TopRight, new Vector(-120, 20)), (sticker?.ReferencePoint, sticker?.Offset));
        }
        var provider = Mvx.IoCProvider.Resolve<IMediaProvider>();
        var pages = await Pages();
        Assert.Equal([true, false, true, false], pages.Select(p => provider.GetImageableFile(p).HasStamp("OblaRoSticker")));
        // The sticker's fill is in the pixels near the top right corner (on a page laid out 792
        // high: the page's 400 pixels, so the sticker at 474,20 is at 240,10).
        using var stamped = SKBitmap.Decode(pages[2].GetAbsoluteFilePath());
        Assert.Equal(SKColor.Parse("#B6E4F6"), stamped.GetPixel(244, 30));
        // The PDF's page, stamped as a raster of the page, keeps the scan's 3:4, and its sticker
        // shows its labels. (The PNG's labels are drawn by Skia, which has no fonts here.)
        using (var reader = new PdfReader(pages[0].GetAbsoluteFilePath()))
            Assert.Equal(0.75f, reader.GetPageSize(1).Width / reader.GetPageSize(1).Height, 0.001f);
        Assert.InRange(TextPixels(provider.GetImageableFile(pages[0])), 100, int.MaxValue);
    }

    /// <summary>
    /// The black pixels of the page's image (the sticker's labels') in the middle of the sticker's
    /// fill, away from its stroked, rounded edge.
    /// </summary>
    private static int TextPixels(IImageableFile page)
    {
        using var image = page.GetImage(new ImageParameters(page), 400);
        using var bitmap = SKBitmap.Decode(image);
        var (width, pixels) = (bitmap.Width, bitmap.Pixels);
        var fill = Enumerable.Range(0, pixels.Length).Where(i => pixels[i] == SKColor.Parse("#B6E4F6")).ToArray();
        var (left, right, top, bottom) = (fill.Min(i => i % width), fill.Max(i => i % width), fill[0] / width, fill[^1] / width);
        var inset = (right - left) / 10;
        return Enumerable.Range(0, pixels.Length).Count(i => pixels[i].Red < 64 && pixels[i].Green < 64 && pixels[i].Blue < 64
            && i % width > left + inset && i % width < right - inset && i / width > top + inset && i / width < bottom - inset);
    }

    /// <summary>
    /// A page turned a quarter is stamped with its sticker's text scaled to the turned page's
    /// aspect: once for each sticker, the template (the stickers' fields come from it) left as it
    /// was.
    /// </summary>
    [Fact]
    public async Task Stickers_on_pages_turned_a_quarter_scale_each_stickers_text_once_and_leave_the_template_as_it_was()
    {
        var result = await StickBothDocuments(rotation: 90);

        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
        var stamper = Mvx.IoCProvider!.Resolve<IImageStamper>();
        var sizes = new List<float[]>();
        foreach (var document in await Read<Document>())
            sizes.Add((await stamper.GetExhibitStickerSettings(document))!.Fields.Select(f => MathF.Round(f.TextStyle.Format.FontSize, 2)).ToArray());
        // The 300 by 400 page turned is 400 by 300: 4/3 the sticker's layout.
        Assert.All(sizes, s => Assert.Equal([16f, 32f, 13.33f], s));
        Assert.Equal([12f, 24f, 10f], Host.App.Object.AppSettings.ImageStamper.ExhibitStickerTemplates.ReadOnly[0]!.Value.Fields.Select(f => f.TextStyle.Format.FontSize));
    }

    [Fact]
    public async Task Mark_full_document_as_admitted_on_notebook_entries_of_two_documents_pages_admits_both_documents_whole()
    {
        await _tree.TwoDocuments();
        await NotebookOfFirstPages();
        var tab = await _tree.OpenTab(bar => bar.NotebooksTabModel);
        var menu = MenuOn(tab, await Expand(tab.TreeItems.Single(n => n.Item!.Name == "Exhibits"), 2));

        Assert.True(menu.PrepareForShow());
        Assert.True(menu.CanMarkL1AsAdmitted);
        var result = await ((ICommand<IRecordCommandParameter>)Commands.MarkL1MediaAsAdmitted).Execute(menu.RecordCommandParameter);

        // The command ends as cancelled, for the views to load again.
        Assert.Null(result.HandledException);
        Assert.All((await Read<Document>()).Cast<IAdmittableRecord>().Concat(await Read<Page>()), r => Assert.NotNull(r.AdmittedOn));
    }

    /// <summary>
    /// The deskew measure reads the page image's pixels, which the platform's image media give
    /// (here the page file's image: EX-1's PDF page as the PDF rasterizer renders it).
    /// </summary>
    [Fact]
    public async Task Deskew_pages_on_a_document_turns_each_of_its_pages_back_by_the_skew_of_its_scan()
    {
        await _tree.TwoDocuments();
        await ScanPages();
        OpenPagesThroughTheCore();
        var tab = await _tree.OpenTab(bar => bar.DocumentsTabModel);
        var menu = MenuOn(tab, tab.TreeItems.Single(n => ((Document)n.Item!).Id == "EX-1"));

        Assert.True(menu.PrepareForShow());
        Assert.True(menu.CanCleanupDocuments);
        var result = await Commands.DeskewPages.Execute(menu.RecordCommandParameter);

        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
        var pages = await Pages();
        Assert.All(pages[..2], p => Assert.Equal(-2f, p.GetAttributes().RotationDegrees, 0.15f));
        Assert.All(pages[2..], p => Assert.Equal(0f, p.GetAttributes().RotationDegrees));
    }

    [Fact]
    public async Task Merge_page_to_page_on_two_designation_scenes_joins_them_across_the_page_break()
    {
        await _tree.DesignateTwoLists();
        await AddToP1(Range(1, 20, 1, 25), Range(2, 1, 2, 4));
        var tab = await _tree.OpenTab(bar => bar.DesignationsTabModel);
        var scenes = await Expand(List(tab, "P-1"), 3);
        var menu = MenuOn(tab, scenes[1], scenes[2]);

        Assert.True(menu.PrepareForShow());
        Assert.True(menu.HasDesignationSceneOptions);
        await menu.MergeSelectedPageToPage();

        Assert.Equal(["1:03-1:05", "1:20-2:04"], (await Scenes("P-1")).Select(Lines));
    }

    /// <summary>
    /// The menu shows Merge Page to Page for a list too; a list not expanded has not loaded its
    /// scenes.
    /// </summary>
    [Fact]
    public async Task Merge_page_to_page_on_a_list_not_expanded_joins_its_scenes_across_the_page_break()
    {
        await _tree.DesignateTwoLists();
        await AddToP1(Range(1, 20, 1, 25), Range(2, 1, 2, 4));
        var tab = await _tree.OpenTab(bar => bar.DesignationsTabModel);
        var menu = MenuOn(tab, List(tab, "P-1"));

        Assert.True(menu.PrepareForShow());
        Assert.True(menu.HasDesignationSceneOptions);
        await menu.MergeSelectedPageToPage();

        Assert.Equal(["1:03-1:05", "1:20-2:04"], (await Scenes("P-1")).Select(Lines));
    }

    /// <summary>
    /// Each list merges in turn and deletes the scenes it absorbed (the case's scene rows of each list
    /// are read back), the second list's within the delete command's repeat delay of the first.
    /// </summary>
    [Fact]
    public async Task Merge_page_to_page_on_two_lists_one_expanded_deletes_the_absorbed_scenes_of_each()
    {
        await _tree.DesignateTwoLists();
        await AddToP1(Range(1, 20, 1, 25), Range(2, 1, 2, 4));
        await AddTo("D-1", Range(1, 22, 1, 25), Range(2, 1, 2, 2));
        var tab = await _tree.OpenTab(bar => bar.DesignationsTabModel);
        await Expand(List(tab, "D-1"), 3);
        var menu = MenuOn(tab, List(tab, "P-1"), List(tab, "D-1"));

        Assert.True(menu.PrepareForShow());
        await menu.MergeSelectedPageToPage();

        Assert.Equal(["1:03-1:05", "1:20-2:04"], (await Scenes("P-1")).Select(Lines));
        Assert.Equal(["2:10-2:12", "1:22-2:02"], (await Scenes("D-1")).Select(Lines));
    }

    [Fact]
    public async Task Sort_by_page_and_line_puts_a_lists_scenes_in_transcript_order()
    {
        await _tree.DesignateTwoLists();
        await AddToP1(Range(2, 20, 2, 22), Range(1, 10, 1, 12));
        var tab = await _tree.OpenTab(bar => bar.DesignationsTabModel);
        var menu = MenuOn(tab, List(tab, "P-1"));

        Assert.True(menu.PrepareForShow());
        Assert.True(menu.HasDesignationScriptOptions);
        await menu.SortChildDesignationScenes(byDeposition: false, byHighlighter: false, byPageLine: true);

        Assert.Equal(["1:03-1:05", "1:10-1:12", "2:20-2:22"], (await Scenes("P-1")).Select(Lines));
    }

    [Fact]
    public async Task Sorting_lists_by_transcript_sorts_them_when_one_has_no_scenes()
    {
        await _tree.DesignateTwoLists();
        await AddToP1(Range(2, 20, 2, 22), Range(1, 10, 1, 12));
        var tab = await _tree.OpenTab(bar => bar.DesignationsTabModel);
        using (var repo = await Case.Repository.OpenReadWrite())
        {
            await repo.Insert([new DesignationScript(Host.Container.Resolve<IDataContext>()) { Id = "X-1", Name = "X-1 designations" }]);
            await (await repo.CommitChanges(true)).Send();
        }
        await Poll.Until(() => tab.TreeItems.Count == 3);
        var menu = MenuOn(tab, List(tab, "P-1"), List(tab, "X-1"));

        Assert.True(menu.PrepareForShow());
        await menu.SortChildDesignationScenes(byDeposition: true, byHighlighter: false, byPageLine: true);

        Assert.Equal(["1:03-1:05", "1:10-1:12", "2:20-2:22"], (await Scenes("P-1")).Select(Lines));
    }

    [Fact]
    public async Task The_single_edit_renames_the_selected_document_as_F2_does()
    {
        await _tree.TwoDocuments();
        var tab = await _tree.OpenTab(bar => bar.DocumentsTabModel);
        Host.Navigation.Setup(n => n.MediaBar.ActiveContent).Returns(tab);
        var menu = MenuOn(tab, tab.TreeItems.Single(n => ((Document)n.Item!).Id == "EX-2"));
        // The edit dialog as its view shows it: it appears, the user types the new name and saves.
        Host.Navigation.Setup(n => n.Show(It.IsAny<IDialogViewModel<DialogResult>>())).Returns(async (IDialogViewModel<DialogResult> dialog) =>
        {
            var vm = (EditRecordViewModel)dialog;
            vm.ViewAttached(new object());
            vm.ViewAppearing();
            vm.ViewAppeared();
            Assert.Equal(("Edit Name and ID", "Letter"), (vm.DisplayName, vm.Name));
            vm.Name = "Reply";
            Assert.True(await vm.TryClose(DialogResult.Yes));
            return vm.Result;
        });
        Host.Navigation.Setup(n => n.Close(It.IsAny<IDialogViewModel<DialogResult>>(), DialogResult.Yes)).ReturnsAsync(true);

        Assert.True(menu.PrepareForShow());
        Assert.True(menu.CanEditSingle);
        Assert.Equal("Edit Name and ID...", menu.EditCaption);
        await PresentationJobTests.Press(Commands.EditRecords, "F2");

        Assert.Equal(["EX-1 Contract", "EX-2 Reply"], (await Read<Document>()).Select(d => $"{d.Id} {d.Name}").Order());
    }

    /// <summary>
    /// The checked items that the menu shows for its selection, named and joined.
    /// </summary>
    private static string Shown(MediaTreeContextualMenuViewModel menu)
    {
        Assert.True(menu.PrepareForShow());
        return string.Join(" ", new (string, bool)[]
        {
            ("stamp", menu.CanStampDocuments), ("cleanup", menu.CanCleanupDocuments), ("admit-full", menu.CanMarkL1AsAdmitted),
            ("scene-options", menu.HasDesignationSceneOptions), ("list-options", menu.HasDesignationScriptOptions),
            ($"edit({menu.EditCaption})", menu.CanEditSingle), ("auto-advance", menu.CanAutoAdvance),
        }.Where(f => f.Item2).Select(f => f.Item1));
    }

    [Fact]
    public async Task Each_item_shows_for_the_selections_it_acts_on_and_not_for_others()
    {
        await _tree.TwoDocuments();
        await NotebookOfFirstPages();
        await _tree.DesignateTwoLists();
        await AddToP1(Range(1, 20, 1, 25));
        var documents = await _tree.OpenTab(bar => bar.DocumentsTabModel);
        var pages = await Expand(documents.TreeItems[0], 2);
        var notebooks = await _tree.OpenTab(bar => bar.NotebooksTabModel);
        var entries = await Expand(notebooks.TreeItems.Single(n => n.Item!.Name == "Exhibits"), 2);
        var lists = await _tree.OpenTab(bar => bar.DesignationsTabModel);
        var scenes = await Expand(List(lists, "P-1"), 2);

        Assert.Equal(
        [
            "stamp cleanup",
            "stamp cleanup edit(Edit Name and ID...)",
            "cleanup admit-full",
            "cleanup admit-full",
            "scene-options list-options auto-advance",
            "scene-options auto-advance",
            "scene-options auto-advance",
        ],
        [
            Shown(MenuOn(documents, documents.TreeItems.ToArray())),
            Shown(MenuOn(documents, documents.TreeItems[0])),
            // A document's pages, and notebook entries of two documents' pages.
            Shown(MenuOn(documents, pages)),
            Shown(MenuOn(notebooks, entries)),
            Shown(MenuOn(lists, lists.TreeItems.ToArray())),
            Shown(MenuOn(lists, scenes)),
            // A scene alone has no single edit.
            Shown(MenuOn(lists, scenes[0])),
        ]);
    }
}
