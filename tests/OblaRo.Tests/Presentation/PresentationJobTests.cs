using System.Reflection;
using Autofac;
using iTextSharp.text.pdf;
using Moq;
using MvvmCross;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Commands.Presentation;
using OblaRo.Data;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Drawing.Annotations;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Tests.Jobs;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.MediaRegistration;
using OblaRo.ViewModels.Presentation;
using Xunit;
using Fit = OblaRo.Graphics.Layout.Fit;
using HorizontalAlign = OblaRo.Graphics.Layout.HorizontalAlign;
using MediaRegistration = OblaRo.Models.MediaRegistration;
using VerticalAlign = OblaRo.Graphics.Layout.VerticalAlign;

namespace OblaRo.Tests.Presentation;

/// <summary>
/// Two PDFs of a case the New Case and Add Media commands make, shown in the viewer through the
/// presentation commands as their hotkeys run them; the core's media provider makes the page
/// drawings (the platform part's image media a loaded mock).
/// </summary>
[Collection(nameof(MvxContainer))]
public class PresentationJobTests : IAsyncLifetime
{
    private readonly CaseJobHost _host = new(typeof(INewCaseViewModel), typeof(IMediaRegistrationViewModel));
    private ICaseContext _case = null!;
    private IPresentationContext _presentation = null!;
    internal IViewerViewModel _viewer = null!;
    private string _typed = "";

    internal ICommands Commands => _host.Manager.Commands;

    public async Task InitializeAsync()
    {
        _case = await _host.NewCase("smith v jones");
        var candidates = new ObservableList<MediaRegistration>();
        var registration = _host.Answer(Mock.Of<IMediaRegistrationViewModel>(r => r.RegistrationCandidates == candidates));
        Mock.Get(registration).Setup(r => r.Registrations).Returns(() => candidates.ReadOnly);
        Mock.Get(registration).Setup(r => r.ShowDialog()).Returns(async () =>
        {
            foreach (var reg in candidates.ReadOnly)
                _case.MediaRegistrar.PrepareRegistration(reg, new ExecutionStatus());
            await _case.MediaRegistrar.ValidateL1Ids(candidates.ReadOnly);
            return DialogResult.Yes;
        });
        // The host's container and MvvmCross's copy of it (through which the commands come) each
        // hold their own platform mocks: both are set up.
        foreach (var scope in new Func<Type, object>[] { _host.Container.Resolve, Mvx.IoCProvider.Resolve })
        {
            Mock.Get(((IPaths)scope(typeof(IPaths))).Comparer).Setup(c => c.PathBeginsWith(It.IsAny<string>(), It.IsAny<string>()))
                .Returns((string path, string start) => path.StartsWith(start, StringComparison.Ordinal));
            // The core's media provider, over the platform's factories; its image media report loaded.
            var media = (IMediaContext)scope(typeof(IMediaContext));
            var ctor = typeof(MediaProvider).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance).Single();
            var provider = new Mock<MediaProvider>(ctor.GetParameters().Select(p => p.ParameterType == typeof(Func<IImageParameters, IImageMedia>)
                ? (Func<IImageParameters, IImageMedia>)LoadedImage : scope(p.ParameterType)).ToArray()) { CallBase = true }.Object;
            var platform = Mock.Get(media.MediaProvider);
            platform.Setup(p => p.GetPdfDocument(It.IsAny<string>(), It.IsAny<bool>())).Returns((string path, bool _) => new TextSharpPdfDocument(path, media));
            platform.Setup(p => p.GetMediaDrawings(It.IsAny<IReadOnlyArray<IRecord>>(), It.IsAny<bool>(), It.IsAny<ICanvasContext>(), It.IsAny<CancellationToken>()))
                .Returns((IReadOnlyArray<IRecord> r, bool keep, ICanvasContext c, CancellationToken t) => provider.GetMediaDrawings(r, keep, c, t));
        }

        var exhibits = Directory.CreateDirectory(Path.Combine(_host.Folder, "Exhibits")).FullName;
        WritePdf(Path.Combine(exhibits, "EX-1 Contract.pdf"));
        WritePdf(Path.Combine(exhibits, "EX-2 Letter.pdf"));
        Assert.True((await Commands.RegisterMedia.Execute(new RegisterMediaParameter(ReadOnlyArray.AsReadOnlyArrayOf(exhibits)))).IsCompleted);

        // The viewer as the commands find it: the navigation's presentation, focused for hotkeys.
        Mock.Get(Mvx.IoCProvider.Resolve<ISystemInfo>()).Setup(s => s.Displays).Returns(new ObservableList<IDisplay>());
        _presentation = Mvx.IoCProvider.Resolve<IPresentationContext>();
        _viewer = _presentation.Viewer;
        _presentation.RegisterViewModel(_viewer);
        // The viewer's view comes up.
        _viewer.ViewAttached(new object());
        ((ViewModelBase)_viewer).ViewAppearing();
        ((ViewModelBase)_viewer).ViewAppeared();
        _host.Navigation.Setup(n => n.Presentation).Returns(_presentation);
        _host.Navigation.Setup(n => n.HotkeyFocusedViewModel).Returns(_viewer);
        // The key hook hands Show Media what was typed.
        Mock.Get(Mvx.IoCProvider.Resolve<IKeyHookService>()).Setup(k => k.BeginCapture(It.IsAny<KeyHookCaptureComplete>(), It.IsAny<KeyHookCaptureOptions>()))
            .Callback((KeyHookCaptureComplete done, KeyHookCaptureOptions _) => done(_typed));
    }

    public async Task DisposeAsync()
    {
        _case?.Dispose();
        await _host.DisposeAsync();
    }

    private static IImageMedia LoadedImage(IImageParameters parameters)
    {
        var image = new Mock<IImageMedia> { DefaultValue = DefaultValue.Mock };
        image.Setup(m => m.Parameters).Returns(parameters);
        image.As<IMedia>().Setup(m => m.Parameters).Returns(parameters);
        image.Setup(m => m.Status).Returns(MediaStatus.Loaded);
        // A loaded page has its size (a letter page at the media height).
        image.Setup(m => m.Size).Returns(new Size(612, 792));
        var held = Mock.Of<IAsyncDisposable>();
        image.Setup(m => m.TryHoldReferenceIfAny(out held)).Returns(true);
        return image.Object;
    }

    private static void WritePdf(string path)
    {
        using var stream = File.Create(path);
        var document = new iTextSharp.text.Document();
        PdfWriter.GetInstance(document, stream);
        document.Open();
        document.Add(new iTextSharp.text.Paragraph("Page 1"));
        document.NewPage();
        document.Add(new iTextSharp.text.Paragraph("Page 2"));
        document.Close();
    }

    internal async Task<CommandResult> ShowMedia(string typed)
    {
        _typed = typed;
        var run = Commands.Presentation.ShowRecord.Execute();
        Assert.Same(run, await Task.WhenAny(run, Task.Delay(10000)));
        return await run;
    }

    /// <summary>
    /// A key as the key hook runs it: the command (given the key <c>RegisterHotkeys</c> gives it,
    /// where named), on the hotkey-focused view model, if it can run, with no parameter.
    /// </summary>
    internal static async Task<CommandResult> Press(ICommand command, string? key = null)
    {
        if (key is not null)
            Assert.True(command.TrySetHotkey(key, true, true));
        Assert.True(command.CanExecute(), key ?? command.DisplayName);
        var result = await command.Execute();
        Assert.True(result.IsCompleted, key + " " + result.Status + " " + result.HandledException);
        return result;
    }

    /// <summary>
    /// A press at <paramref name="start"/> (canvas units) dragged by <paramref name="drag"/> with the
    /// pan tool, as the canvas control pans the drawing under the press: the drag in the drawing's
    /// units at the press, one pan interaction from press to release.
    /// </summary>
    private void DragPan(CanvasDrawing page, Point start, Vector drag)
    {
        var atPress = start.Transform(page.Transforms.ToCanvas.Inverse);
        var pan = page.BeginInteraction(new PanInteraction(), _viewer.CanvasContext);
        var delta = (start + drag).Transform(page.Transforms.ToCanvas.Inverse) - atPress;
        pan.Pan(ref delta);
        pan.End();
    }

    [Fact]
    public async Task A_colour_preset_key_with_the_arrow_tool_colours_the_arrow_placed_next()
    {
        Assert.True((await ShowMedia("EX-1")).IsCompleted);
        await Press(Commands.Annotations.ArrowTool, "Shift+A");
        var tools = _viewer.CanvasContext.Settings.ToolSettings;
        Assert.Equal(CanvasTool.Arrow, tools.Tool);
        // The canvas places the arrow tool's annotation with the arrow settings of its tools.
        var page = Assert.IsAssignableFrom<AnnotatedDrawing>(_viewer.Content.ActivePane?.ActiveMedia);
        Color PlaceArrow()
        {
            var arrow = page.CreateChild<ArrowAnnotation>();
            tools.ArrowSettings.CopyTo(arrow, true);
            page.Children.Add(arrow);
            _viewer.AddUndoAction(arrow);
            return Assert.IsType<SolidColorBrush>(((StrokedStyle)arrow.Style).Stroke?.Brush).Color;
        }
        var before = PlaceArrow();

        await Press(Commands.Annotations.ColorPreset2, "Shift+2");
        Assert.NotEqual(_presentation.Settings.ColorPresets[2], before);
        Assert.Equal(_presentation.Settings.ColorPresets[2], PlaceArrow());
    }

    [Fact]
    public async Task The_pan_key_and_a_drag_move_the_zoomed_shown_page_with_the_pointer()
    {
        Assert.True((await ShowMedia("EX-1")).IsCompleted);
        var page = _viewer.Content.ActivePane!.ActiveMedia!;
        // Zoomed in with the zoom tool's rubber band over the middle of the page.
        await Press(Commands.Presentation.ZoomTool, "Z");
        var full = page.Bounds;
        _viewer.AddUndoAction(FitLayout.ShowBounds(page, new Extent(full.Width / 4, full.Height * 3 / 8, full.Width / 2, full.Height / 4)), new UserAction("Zoom"));

        await Press(Commands.Presentation.PanTool, "S");
        Assert.Equal(CanvasTool.Pan, _viewer.CanvasContext.Settings.ToolSettings.Tool);
        var start = page.Bounds.Center.Transform(page.Transforms.ToCanvas);
        var pressed = start.Transform(page.Transforms.ToCanvas.Inverse);
        DragPan(page, start, new Vector(40, 30));

        // The point of the page that was under the press is under the pointer where the drag ends.
        var under = (start + new Vector(40, 30)).Transform(page.Transforms.ToCanvas.Inverse);
        Assert.True(under.IsEquivalent(pressed, Tolerance.Offset(0.5f)), $"{pressed} moved to {under}");
    }

    [Fact]
    public async Task The_rotate_keys_turn_the_shown_page_which_stays_turned_when_shown_again()
    {
        Assert.True((await ShowMedia("EX-1")).IsCompleted);
        var page = _viewer.Content.ActivePane!.ActiveMedia!;
        Assert.True(page.Bounds.Height > page.Bounds.Width);

        await Press(Commands.Presentation.RotateRight, "]");
        Assert.Equal(90, ((MediaBrush)page.GetFill()!).Rotation);
        Assert.True(page.Bounds.Width > page.Bounds.Height);

        using (var read = await _case.Repository.OpenRead())
            Assert.Equal(90, (await read.Select<Page>()).Single(p => p.Barcode == "EX-1.1").Attributes?.RotationDegrees);

        // Another page shown, then this one again: a new drawing of the page, turned as saved.
        Assert.True((await ShowMedia("EX-2")).IsCompleted);
        Assert.True((await ShowMedia("EX-1")).IsCompleted);
        page = _viewer.Content.ActivePane!.ActiveMedia!;
        Assert.Equal(90, ((MediaBrush)page.GetFill()!).Rotation);
        Assert.True(page.Bounds.Width > page.Bounds.Height);

        await Press(Commands.Presentation.RotateLeft, "[");
        Assert.Equal(0, ((MediaBrush)page.GetFill()!).Rotation);
        Assert.True(page.Bounds.Height > page.Bounds.Width);
    }

    [Fact]
    public async Task Show_Media_and_Go_To_make_a_page_active_that_zooms_splits_publishes_to_history_and_goes_back()
    {
        Assert.NotNull(Commands.Presentation.ShowLastL2Media);
        Assert.NotNull(Commands.Presentation.ShowNextL1Media);
        Assert.NotNull(Commands.Presentation.ShowNextL2Media);
        Assert.NotNull(Commands.Presentation.ShowNextL2Media2);
        Assert.NotNull(Commands.Get<IShowNextHistoryCommand>());

        var shown = await ShowMedia("EX-1");
        Assert.True(shown.IsCompleted, shown.Status + " " + shown.HandledException);
        Assert.Equal(("EX-1.1", "EX-1.1"), (_viewer.Content.ActiveRecordSet.MediaRecord?.Barcode, _viewer.Content.ActiveRecordSet.MediaSourceRecord?.Barcode));
        Assert.Equal(CommandResult.Cancelled, await ShowMedia(""));
        _viewer.GoToText = "EX-2";
        await _viewer.GoToSelectedRecord();
        var page = _viewer.Content.ActivePane?.ActiveMedia;
        Assert.Equal("EX-2.1", page?.RecordSet.MediaSourceRecord?.Barcode);
        Assert.True(_viewer.IsMediaLoaded);

        Assert.Equal(CommandResult.Completed, await Commands.Presentation.ZoomFullWidthAtTop.Execute(_viewer));
        Assert.Equal(CommandResult.Completed, await Commands.Presentation.LayoutSplitVertical.Execute(_viewer));
        Assert.True(_viewer.Content.MediaContainer?.Panes.IsSplit);

        var published = await Commands.Presentation.Publish.Execute(null);
        Assert.True(published.IsCompleted, published.Status + " " + published.HandledException);
        Assert.Contains("EX-2.1", _presentation.PresentationContent.DescendantMediaRecords.Select(r => r.MediaSourceRecord?.Barcode));
        Assert.Single(_presentation.History.ReadOnly);

        // A second page published, Back shows the first again.
        Assert.True((await ShowMedia("EX-1")).IsCompleted);
        // Past the commands' repeat delay.
        await Task.Delay(250);
        Assert.True((await Commands.Presentation.Publish.Execute(null)).IsCompleted);
        Assert.Equal(2, _presentation.History.ReadOnly.Count);
        Assert.True((await Commands.Get<IShowPreviousHistoryCommand>().Execute()).IsCompleted);
        Assert.Equal(["EX-2.1"], _presentation.PresentationContent.DescendantMediaRecords.Select(r => r.MediaSourceRecord?.Barcode));
    }

    /// <summary>
    /// Two annotations placed on the shown page as the canvas places a tool's annotation (a child
    /// of the page with the tool's settings, recorded for undo), one erased and brought back, then
    /// saved as a treatment of the page.
    /// </summary>
    [Fact]
    public async Task Annotations_placed_on_a_shown_page_come_back_on_undo_after_an_erase_and_save_as_a_treatment()
    {
        Assert.True((await ShowMedia("EX-2")).IsCompleted);
        var page = Assert.IsAssignableFrom<AnnotatedDrawing>(_viewer.Content.ActivePane?.ActiveMedia);
        var tools = _presentation.Settings.ToolSettings;
        TAnnotation Place<TAnnotation>(AnnotationSettings settings) where TAnnotation : Annotation, new()
        {
            var annotation = page.CreateChild<TAnnotation>();
            settings.CopyTo(annotation, true);
            Assert.True(page.CanHaveAnnotation(annotation));
            page.Children.Add(annotation);
            _viewer.AddUndoAction(annotation);
            return annotation;
        }
        var arrow = Place<ArrowAnnotation>(tools.ArrowSettings);
        var ellipse = Place<EllipseAnnotation>(tools.ActiveEllipseSettings);
        Assert.Equal([arrow, ellipse], _viewer.Content.ActiveCanvas!.Descendants.OfType<Annotation>());

        _viewer.SelectedContent.SetItems(ellipse);
        Assert.True((await Commands.Annotations.EraseSelected.Execute(_viewer)).IsCompleted);
        Assert.Null(ellipse.Parent);
        await _viewer.UndoService.Undo();
        Assert.Same(page, ellipse.Parent);

        Assert.True(Commands.Presentation.SaveTreatment.CanExecute(_viewer), $"{_viewer.Content.IsBlanked()} {_viewer.Content.ActiveRecordSet.MediaSourceRecord?.FindL2Media()}");
        var saved = await Commands.Presentation.SaveTreatment.Execute(_viewer);
        Assert.True(saved.IsCompleted, saved.Status + " " + saved.HandledException);
        using var read = await _case.Repository.OpenRead();
        var treatment = Assert.Single(await read.Select<Treatment>());
        Assert.Equal("EX-2.1", ((IMediaRecord)treatment.Parent!).Barcode);
    }

    /// <summary>
    /// Annotations saved with Ctrl+S on a PDF page and on a photo, each treatment shown again by its
    /// ID: a new drawing read from the saved file, the page under the annotations; a callout placed
    /// on it magnifies that page.
    /// </summary>
    [Fact]
    public async Task A_saved_treatment_shown_again_draws_its_page_under_its_annotations_and_takes_a_callout()
    {
        var photo = Path.Combine(Directory.CreateDirectory(Path.Combine(_host.Folder, "Photos")).FullName, "EX-3 Photo.png");
        File.WriteAllBytes(photo, MediaRegistrationJobTests.Png);
        // Past the commands' repeat delay (Add Media ran at the start), as before each Ctrl+S.
        await Task.Delay(250);
        Assert.True((await Commands.RegisterMedia.Execute(new RegisterMediaParameter(ReadOnlyArray.AsReadOnlyArrayOf(photo)))).IsCompleted);
        var tools = _presentation.Settings.ToolSettings;
        foreach (var (shown, source) in new[] { ("EX-1", "EX-1.1"), ("EX-3", "EX-3.1") })
        {
            Assert.True((await ShowMedia(shown)).IsCompleted);
            var page = Assert.IsAssignableFrom<AnnotatedDrawing>(_viewer.Content.ActivePane?.ActiveMedia);
            var arrow = page.CreateChild<ArrowAnnotation>();
            tools.ArrowSettings.CopyTo(arrow, true);
            var ellipse = page.CreateChild<EllipseAnnotation>();
            tools.ActiveEllipseSettings.CopyTo(ellipse, true);
            page.Children.Add(arrow);
            page.Children.Add(ellipse);
            await Task.Delay(250);
            await Press(Commands.Presentation.SaveTreatment, "Ctrl+S");
            var treatment = Assert.IsType<Treatment>(_viewer.Content.ActiveRecordSet.MediaRecord);

            Assert.True((await ShowMedia("EX-2")).IsCompleted);
            Assert.True((await ShowMedia(treatment.Barcode)).IsCompleted);
            var again = Assert.IsAssignableFrom<MediaDrawing>(_viewer.Content.ActivePane?.ActiveMedia);
            Assert.NotSame(page, again);
            Assert.Equal(source, again.RecordSet.MediaSourceRecord?.Barcode);
            Assert.Equal(2, again.Children.ReadOnly.OfType<Annotation>().Count());
            var media = Assert.IsType<MediaBrush>(again.GetFill()).Media;
            Assert.NotNull(media);
            Assert.Same(again.Media, media);

            var callout = again.CreateChild<CalloutAnnotation>();
            tools.CalloutSettings.CopyTo(callout, true);
            again.Children.Add(callout);
            Assert.Same(media, Assert.IsType<MediaBrush>(callout.Style.Fill).Media);
        }
    }

    // Page commands on a document shown by its ID, and the page made active when a show is undone
    // or redone and when the viewer's content is published.

    private static string? ShownPage(ICanvasViewModel viewModel) =>
        viewModel.Content.ActivePane?.ActiveMedia?.RecordSet.MediaSourceRecord?.Barcode;

    /// <summary>
    /// Full Width as its hotkey runs it on the focused view model: the active page's layout
    /// shows its top edge across the width.
    /// </summary>
    private async Task PressFullWidth(ICanvasViewModel viewModel)
    {
        _host.Navigation.Setup(n => n.HotkeyFocusedViewModel).Returns(viewModel);
        await Press(Commands.Presentation.ZoomFullWidthAtTop);
        var layout = Assert.IsType<FitLayout>(viewModel.Content.ActivePane?.ActiveMedia?.Layout);
        Assert.Equal((Fit.Scaled, HorizontalAlign.Fit, VerticalAlign.Top), (layout.Fit, layout.HorizontalAlign, layout.VerticalAlign));
    }

    /// <summary>
    /// Two displays connected: the presentation makes a display view model for each; the first
    /// one's view comes up, as presenting shows it.
    /// </summary>
    internal async Task<IPresentationDisplayViewModel> ConnectDisplays()
    {
        var added = new System.Threading.Tasks.TaskCompletionSource();
        _presentation.DisplaysChanged += (_, _) => added.TrySetResult();
        var displays = (ObservableList<IDisplay>)Mvx.IoCProvider.Resolve<ISystemInfo>().Displays;
        displays.AddRange(ReadOnlyArray.AsReadOnlyArray(new[] { 0, 1920 }.Select(x => Mock.Of<IDisplay>(d =>
            d.PixelBounds == new ExtentI(x, 0, 1920, 1080) && d.Aspect == new Aspect(1920, 1080) && d.Name == $"Display {x}")).ToArray()));
        Assert.Same(added.Task, await Task.WhenAny(added.Task, Task.Delay(10000)));
        var display = _presentation.Displays.OfType<IPresentationDisplayViewModel>().First();
        display.ViewAttached(new object());
        ((ViewModelBase)display).ViewAppearing();
        ((ViewModelBase)display).ViewAppeared();
        return display;
    }

    [Fact]
    public async Task Show_Next_and_Show_Previous_step_through_the_pages_of_a_document_shown_by_its_ID()
    {
        Assert.True((await ShowMedia("EX-1")).IsCompleted);
        Assert.Equal("EX-1.1", ShownPage(_viewer));
        Assert.True(Commands.Presentation.ShowLastL2Media.CanExecute(_viewer));
        Assert.True(Commands.Presentation.ShowNextL2Media2.CanExecute(_viewer));

        await Press(Commands.Presentation.ShowNextL2Media);
        Assert.Equal("EX-1.2", ShownPage(_viewer));
        Assert.True(Commands.Presentation.ShowFirstL2Media.CanExecute(_viewer));
        await Press(Commands.Presentation.ShowPreviousL2Media);
        Assert.Equal("EX-1.1", ShownPage(_viewer));
    }

    [Fact]
    public async Task Go_Back_and_Go_Forward_in_history_show_the_pages_shown_on_the_display_in_turn()
    {
        var display = await ConnectDisplays();
        _host.Navigation.Setup(n => n.HotkeyFocusedViewModel).Returns(display);
        Assert.True((await ShowMedia("EX-1")).IsCompleted);
        Assert.True((await ShowMedia("EX-2")).IsCompleted);
        Assert.Equal(2, _presentation.History.ReadOnly.Count);

        await Press(Commands.Get<IShowPreviousHistoryCommand>());
        Assert.Equal("EX-1.1", ShownPage(display));
        await Press(Commands.Get<IShowNextHistoryCommand>());
        Assert.Equal("EX-2.1", ShownPage(display));
    }

    [Fact]
    public async Task Undoing_and_redoing_a_show_make_the_page_shown_active_for_Full_Width()
    {
        Assert.True((await ShowMedia("EX-1")).IsCompleted);
        Assert.True((await ShowMedia("EX-2")).IsCompleted);

        await _viewer.Undo();
        Assert.Equal("EX-1.1", ShownPage(_viewer));
        await _viewer.Redo();
        Assert.Equal("EX-2.1", ShownPage(_viewer));
        await _viewer.Undo();
        await PressFullWidth(_viewer);
    }

    /// <summary>
    /// A media script of the two documents' first pages shown in the viewer by its ID, published
    /// while publishing is locked to admitted media, the publish lock dialog cancelled.
    /// </summary>
    [Fact]
    public async Task A_script_whose_publish_is_cancelled_at_the_publish_lock_stays_in_the_viewer()
    {
        var data = _host.Container.Resolve<IDataContext>();
        var script = new MediaScript(data) { Id = "S1", Name = "Opening" };
        using (var repo = await _case.Repository.OpenReadWrite())
        {
            await repo.Insert([script]);
            await repo.Insert((await repo.Select<Page>()).Where(p => p.DisplayOrder == 1).Select((p, i) => new MediaScene(data) { Parent = script, Attachment = p, DisplayOrder = i, BarcodeId = i + 1 }).ToArray<IRecord>());
            await repo.UpdateChildCounts(script.DatabaseId.AsReadOnlyArrayOf());
            await repo.CommitChanges();
        }
        Assert.True((await ShowMedia("S1")).IsCompleted);
        var shown = Assert.IsType<ScriptCanvas>(_viewer.Content.ActiveCanvas);
        _host.App.Object.AppSettings.Presentation.IsPublishRestrictedToAdmittedOnly = true;
        // Cancel closes the dialog with no choice made.
        _host.Navigation.Setup(n => n.Show(It.IsAny<IDialogViewModel<PublishLockDialogResult>>())).ReturnsAsync(default(PublishLockDialogResult));

        Assert.Equal(CommandResult.Cancelled, await Commands.Presentation.Publish.Execute(null));
        Assert.Same(shown, _viewer.Content.ActiveCanvas);
    }

    [Fact]
    public async Task A_published_page_is_active_on_the_display_for_Full_Width()
    {
        var display = await ConnectDisplays();
        Assert.True((await ShowMedia("EX-1")).IsCompleted);
        Assert.True((await Commands.Presentation.Publish.Execute(null)).IsCompleted);

        Assert.Equal("EX-1.1", ShownPage(display));
        await PressFullWidth(display);
    }
}
