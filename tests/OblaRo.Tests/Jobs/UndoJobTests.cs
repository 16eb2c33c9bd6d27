using Autofac;
using Moq;
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels.Presentation;
using Xunit;

namespace OblaRo.Tests.Jobs;

/// <summary>
/// The presentation's undo history, as the presentation context keeps it for the commands that
/// change what it shows.
/// </summary>
[Collection(nameof(MvxContainer))]
public class UndoJobTests : OpenCaseTests
{
    /// <summary>
    /// A limit lowered a little below a long, even history drops only the excess: 20 undos and 19
    /// redos under a limit of 36 keep 18 of each.
    /// </summary>
    [Fact]
    public async Task Lowering_the_history_limit_drops_only_the_excess()
    {
        var history = new UndoService(new Lazy<IOblaRoContext>(() => Host.App.Object)) { MaxItems = 50 };
        for (var i = 0; i < 39; i++)
            history.AddAction(() => { }, () => { }, new UserAction("Draw"));
        for (var i = 0; i < 19; i++)
            await history.Undo();

        history.MaxItems = 36;

        var undos = 0;
        for (; history.CanUndo; undos++)
            await history.Undo();
        var redos = 0;
        for (; history.CanRedo; redos++)
            await history.Redo();
        Assert.Equal((18, 36), (undos, redos));
    }

    [Fact]
    public async Task An_erased_annotation_comes_back_on_undo_and_goes_again_on_redo()
    {
        // The platform part lists the displays; here there are none.
        Mock.Get(Host.Container.Resolve<ISystemInfo>()).Setup(s => s.Displays).Returns(new ObservableList<IDisplay>());
        var presentation = Host.Container.Resolve<IPresentationContext>();
        // The viewer registers with the context, which sizes the history from the settings.
        presentation.RegisterViewModel(presentation.Viewer);
        var record = new Page(Data);
        var page = new ImageDrawing(new MediaRecordSet(record, record, record));
        var ellipse = new EllipseAnnotation();
        page.Children.Add(ellipse);
        page.Children.Add(new ArrowAnnotation());
        var history = presentation.UndoService;

        var erase = CanvasChange.Create(null, ellipse, page);
        page.Children.Remove(ellipse);
        presentation.AddUndoAction(erase, new UserAction("Erase"));

        Assert.Equal(("Undo Erase", "Redo"), (history.UndoCaption, history.RedoCaption));
        await history.Undo();
        Assert.Same(page, ellipse.Parent);
        Assert.Equal(("Undo", "Redo Erase"), (history.UndoCaption, history.RedoCaption));
        await history.Redo();
        Assert.Null(ellipse.Parent);
        Assert.True(history.CanUndo);
        Assert.False(history.CanRedo);
    }
}
