/*
 * Exercises the drawing layer: annotations on a canvas, layout transforms and split panes, a
 * timeline drawing, scrolling text measurement, timeline seeking and spatial helpers. Canvases and
 * records are built with FakeContext, a DispatchProxy that answers interface calls with a fixed
 * size, a neutral scale, an empty string, a completed task or another proxy. Text measurement
 * comes from Moq mocks that return TextMetrics subclasses. Undo and redo are checked through
 * change objects, whose ApplyInitial restores the state before a change and ApplyFinal the state
 * after it. Several tests update LayoutTransforms twice with the same input to show that a repeat
 * reports no change.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Data;
using OblaRo.Drawing.Annotations;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Spatial;
using Xunit;
using TimelineSeekOrigin = OblaRo.Graphics.Animation.TimelineSeekOrigin;

namespace OblaRo.Tests.Drawing;

public class AnnotationOnCanvasTests
{
    [Fact]
    public void AnnotationsAreAddedMovedArrangedAndErasedOnACanvas()
    {
        // Every call on this context gets a FakeContext answer, so any Size it returns is 1920 by
        // 1080 and any Scale member returns 1.
        var context = FakeContext.Create<ICanvasContext>();
        var canvas = new Canvas(context);
        // Annotations are drawn on a shown medium, as the viewer's page drawing holds them.
        var record = new Page(FakeContext.Create<IDataContext>());
        // The same Page record fills all three slots of the MediaRecordSet; the test only needs a
        // drawing to hold the annotations.
        var page = new ImageDrawing(new MediaRecordSet(record, record, record));
        canvas.ActivePane.Children.Add(page);

        var arrow = new ArrowAnnotation();
        var ellipse = new EllipseAnnotation();
        var highlight = new HighlightAnnotation();
        // Only the arrow gets a shape: a line from (10, 10) to (110, 60), whose bounds start at
        // left 10, top 10.
        arrow.Shape = new Line(new Point(10, 10), new Point(110, 60));
        page.Children.Add(arrow);
        page.Children.Add(ellipse);
        page.Children.Add(highlight);

        // Added: each annotation is a child of the page and belongs to the canvas.
        Assert.Equal(3, page.ChildCount);
        Assert.Same(page, arrow.Parent);
        Assert.Same(canvas, arrow.Canvas);

        // Moved: a move interaction shifts the shape and reports an undoable change.
        var bounds = arrow.Shape.Bounds;
        // The interaction kind is chosen by the generic argument and runs against the fake
        // context.
        var move = arrow.BeginInteraction<MoveInteraction>(context);
        var offset = new Vector(15, -5);
        // Translate takes the offset by ref and returns whether anything moved. With (15, −5) the
        // bounds go from left 10, top 10 to left 25, top 5, checked to three places.
        Assert.True(move.Translate(ref offset));
        // End closes the interaction and returns the change record, which must report changes so
        // it can be undone.
        var moved = move.End();
        Assert.True(moved.HasChanges);
        Assert.Equal(bounds.Left + 15, arrow.Shape.Bounds.Left, 3);
        Assert.Equal(bounds.Top - 5, arrow.Shape.Bounds.Top, 3);

        // Arranged: the arrow comes to the front, then goes back one place.
        Assert.True(arrow.CanArrangeForward);
        // toFront puts the arrow above both siblings at once, after which nothing is left above it
        // to step past.
        Assert.True(arrow.BringForward(toFront: true).HasChanges);
        Assert.True(arrow.ZIndex > ellipse.ZIndex && arrow.ZIndex > highlight.ZIndex);
        Assert.False(arrow.CanArrangeForward);
        // One step back leaves exactly one of the two siblings above the arrow, so the arrow can
        // move either way again.
        arrow.SendBackward();
        Assert.Equal(1, (ellipse.ZIndex > arrow.ZIndex ? 1 : 0) + (highlight.ZIndex > arrow.ZIndex ? 1 : 0));
        Assert.True(arrow.CanArrangeForward && arrow.CanArrangeBackward);

        // Erased, and the erase undone and redone.
        var erase = CanvasChange.Create(null, ellipse, page);
        page.Children.Remove(ellipse);
        Assert.Null(ellipse.Parent);
        erase.ApplyInitial(null).Wait();
        Assert.Same(page, ellipse.Parent);
        erase.ApplyFinal(null).Wait();
        Assert.Equal(2, page.ChildCount);
    }

    [Fact]
    public async Task AShownDrawingIsTakenOffByUndoAndPutBackByRedo()
    {
        var parent = new CanvasDrawing();
        var drawing = new CanvasDrawing();

        // Transition adds the drawing and returns the change that undoes and redoes it; its other
        // arguments are null here.
        var change = await parent.Children.Transition(null!, drawing, null!);
        Assert.Same(parent, drawing.Parent);

        // Undo leaves the parent with no children, and redo reattaches the same drawing.
        await change.ApplyInitial(null!);
        Assert.Equal(0, parent.ChildCount);
        await change.ApplyFinal(null!);
        Assert.Same(parent, drawing.Parent);
    }

    [Fact]
    public void ASiblingWithALowerZIndexIsBehindTheOther()
    {
        var parent = new CanvasDrawing();
        var back = new CanvasDrawing { ZIndex = 1 };
        var front = new CanvasDrawing { ZIndex = 2 };
        parent.Children.Add(back);
        parent.Children.Add(front);

        // ZIndex 1 is behind ZIndex 2, and not the reverse.
        Assert.True(back.IsBehindOther(front));
        Assert.False(front.IsBehindOther(back));
    }

    [Fact]
    public void AStampPlacedWithTheToolSettingsTakesTheChosenStampsShape()
    {
        var tools = new OblaRo.Settings.CanvasToolSettings();
        tools.SetDefaults();
        // Selecting the second stamp option is expected to give the X stamp.
        tools.StampSettings.StampOptions.GetOptions()[1].IsSelected = true;

        var stamp = new StampAnnotation { Shape = new Rectangle(5, 5, 40, 40) };
        // CopyTo replaces the rectangle with an Svg of the chosen stamp's data, and the asserts
        // require the original extent (5, 5, 40, 40) to remain.
        tools.StampSettings.CopyTo(stamp, true);

        var svg = Assert.IsType<Svg>(stamp.Shape);
        Assert.Equal(Stamps.X.Data, svg.Data);
        Assert.Equal(new Extent(5, 5, 40, 40), svg.Bounds);
    }
}

public class LayoutTransformTests
{
    [Fact]
    public void TransformsComposeAndOnlyRealChangesAreReported()
    {
        var transforms = new LayoutTransforms(new CanvasDrawing());
        // Scale 2 in both axes, then translate by (10, 20): a point (x, y) maps to (2x + 10, 2y +
        // 20).
        var toParent = new ScaleTranslateMatrix(new Vector(2, 2), new Vector(10, 20));

        // The first update reports both the new bounds, 0, 0, 200, 100, and the new transform to
        // the parent as changes.
        var first = transforms.Update(new Size(200, 100), toParent);
        Assert.True(first.DidLayoutBoundsChange && first.DidTransformToParentChange && first.DidAnyChange);
        Assert.Equal(new Extent(0, 0, 200, 100), transforms.LayoutBounds);

        // Without a parent the transform to the canvas is the transform to the parent, and without
        // a canvas the transform to the resolution is that too (read, as a drawing reads it for its
        // media resolution once told of a change).
        var corner = new Point(5, 5).Transform(transforms.ToCanvas);
        // (5, 5) maps to (2·5 + 10, 2·5 + 20) = (20, 30).
        Assert.Equal(20f, corner.X, 3);
        Assert.Equal(30f, corner.Y, 3);
        Assert.Equal(20f, new Point(5, 5).Transform(transforms.ToResolution).X, 3);

        // The same size and matrix again report nothing changed.
        Assert.False(transforms.Update(new Size(200, 100), toParent).DidAnyChange);

        // A child composes its transform with its parent's; once read, the same update is no change.
        var parent = new CanvasDrawing();
        var child = new CanvasDrawing();
        parent.Children.Add(child);
        ((LayoutTransforms)parent.Transforms).Update(new Size(200, 100), toParent);
        var childTransforms = new LayoutTransforms(child);
        var childToParent = new ScaleTranslateMatrix(new Vector(1, 1), new Vector(1, 1));
        // The child is offset by (1, 1) in its parent, so its origin reaches the canvas at (1·2 +
        // 10, 1·2 + 20) = (12, 22); only the Y of 22 is checked.
        Assert.True(childTransforms.Update(new Size(50, 50), childToParent).DidTransformToCanvasChange);
        Assert.Equal(22f, Point.Origin.Transform(childTransforms.ToCanvas).Y, 3);
        Assert.Equal(22f, Point.Origin.Transform(childTransforms.ToResolution).Y, 3);
        // Once read above, the composed transforms count as current, so the repeated update is no
        // change.
        Assert.False(childTransforms.Update(new Size(50, 50), childToParent).DidAnyChange);
    }

    [Fact]
    public void OnADrawnCanvasTheSameUpdateIsNoChangeOnceRead()
    {
        // Here the chain runs canvas, pane, parent, child, and each parent's transforms are
        // updated before the child's.
        var canvas = new Canvas(FakeContext.Create<ICanvasContext>());
        var toParent = new ScaleTranslateMatrix(new Vector(2, 2), new Vector(10, 20));
        ((LayoutTransforms)canvas.Transforms).Update(new Size(200, 100), toParent);
        var parent = new CanvasDrawing();
        canvas.ActivePane.Children.Add(parent);
        ((LayoutTransforms)parent.Transforms).Update(new Size(200, 100), toParent);
        var child = new CanvasDrawing();
        parent.Children.Add(child);
        var childTransforms = new LayoutTransforms(child);
        var childToParent = new ScaleTranslateMatrix(new Vector(1, 1), new Vector(1, 1));

        childTransforms.Update(new Size(50, 50), childToParent);
        // Only ToResolution is read before the repeat update, and that read alone must settle the
        // child so the second update reports nothing.
        _ = childTransforms.ToResolution;

        Assert.False(childTransforms.Update(new Size(50, 50), childToParent).DidAnyChange);
    }

    [Fact]
    public void AnInteractionBegunOnADrawingCancelsTheOneStillRunning()
    {
        var drawing = new CanvasDrawing();
        // Starting a second interaction on the same drawing deactivates the first and makes the
        // second current; the context argument is null.
        var first = drawing.BeginInteraction(new PanInteraction(), null!);
        var second = drawing.BeginInteraction(new PanInteraction(), null!);

        Assert.False(first.IsActive);
        Assert.True(second.IsActive);
        Assert.Same(second, drawing.CurrentInteraction);
    }

    [Theory]
    [InlineData(0, 0f, 100f)]
    [InlineData(1, 110f, 100f)]
    public void SplitPanesShareTheParentWithAGap(int index, float expectedTop, float expectedHeight)
    {
        var parent = new LayoutTransforms(new CanvasDrawing());
        // The parent is 400 by 210 with the identity transform.
        parent.Update(new Size(400, 210), ScaleTranslateMatrix.Identity);
        var pane = new LayoutTransforms(new CanvasDrawing());
        // Two panes are stacked with a gap of 10: (210 − 10) / 2 = 100 high each at the full width
        // of 400. Pane 0 starts at 0 and pane 1 at 100 + 10 = 110.
        var layout = new SplitHorizontalLayout { Count = 2, Index = index, GapSize = 10 };

        layout.UpdateTransforms(parent, pane);

        Assert.Equal(400f, pane.LayoutSize.Width, 3);
        Assert.Equal(expectedHeight, pane.LayoutSize.Height, 3);
        Assert.Equal(expectedTop, Point.Origin.Transform(pane.ToParent).Y, 3);
    }
}

public class TimelineDrawingTests
{
    [Fact]
    public void APointOnATimelineDrawnAwayFromTheOriginMapsToItsDateAndBack()
    {
        var media = new Moq.Mock<IMediaProvider>();
        // GetTextMetrics returns a bare TextMetrics for any text, so labels can be measured
        // without a renderer.
        media.Setup(m => m.GetTextMetrics(Moq.It.IsAny<string>(), Moq.It.IsAny<OblaRo.Graphics.Text.ITextFormat>()))
            .Returns((string text, OblaRo.Graphics.Text.ITextFormat format) => new Metrics(text, format));
        // DefaultValue.Mock makes mockable members that are not set up return another mock instead
        // of null.
        var context = new Moq.Mock<ICanvasContext> { DefaultValue = Moq.DefaultValue.Mock };
        context.Setup(c => c.MediaProvider).Returns(media.Object);
        // The drawing starts at x = 100 and is 1200 wide.
        var timeline = new TimelineDrawing(context.Object) { Shape = new Rectangle(100, 0, 1200, 50) };
        var begin = new DateTime(2020, 1, 1);
        // One hour is spread across 1200 units: 30 minutes is half, so 100 + 600 = 700, and
        // XToDate(700) must give the same time back.
        timeline.SetVisibleRange(new DateTimeRange(begin, begin.AddHours(1)));

        Assert.Equal(700f, timeline.DateToX(begin.AddMinutes(30)), 3);
        Assert.Equal(begin.AddMinutes(30), timeline.XToDate(700));
    }

    /// <summary>
    /// The primary constructor passes text and format straight to TextMetrics.
    /// </summary>
    private sealed class Metrics(string text, OblaRo.Graphics.Text.ITextFormat format) : TextMetrics(text, format);
}

public class ScrollingTextTests
{
    [Fact]
    public void ALineMeasuredAgainAfterTheFontSizeChangesHasTheNewHeight()
    {
        var context = MeasuringContext();
        var text = new ScrollingText(context);
        // Metrics below sets line height to the font size, so 40 reflects the text style's font
        // size before any change.
        Assert.Equal(40f, text.GetLineMetrics(context).NaturalLineHeight);

        // The new size must reach the next GetLineMetrics call rather than reuse the 40 measured
        // before.
        text.Settings.TextStyle.Format!.FontSize = 20f;

        Assert.Equal(20f, text.GetLineMetrics(context).NaturalLineHeight);
    }

    [Fact]
    public void ADesignationsScrollingTextMeasuredAgainAfterTheFontSizeChangesHasTheNewHeight()
    {
        var context = MeasuringContext();
        // The same check runs on ScrollingTextDrawing.
        var text = new ScrollingTextDrawing(context);
        Assert.Equal(40f, text.GetLineMetrics(context).NaturalLineHeight);

        text.Settings.TextStyle.Format!.FontSize = 20f;

        Assert.Equal(20f, text.GetLineMetrics(context).NaturalLineHeight);
    }

    /// <summary>
    /// A canvas context whose media provider measures a line as high as its font size.
    /// </summary>
    private static ICanvasContext MeasuringContext()
    {
        var media = new Moq.Mock<IMediaProvider>();
        media.Setup(m => m.GetTextMetrics(Moq.It.IsAny<string>(), Moq.It.IsAny<OblaRo.Graphics.Text.ITextFormat>()))
            .Returns((string text, OblaRo.Graphics.Text.ITextFormat format) => new Metrics(text, format));
        // DefaultValue.Mock lets the text objects read other context members without setups.
        var context = new Moq.Mock<ICanvasContext> { DefaultValue = Moq.DefaultValue.Mock };
        context.Setup(c => c.MediaProvider).Returns(media.Object);
        return context.Object;
    }

    private sealed class Metrics : TextMetrics
    {
        public Metrics(string text, OblaRo.Graphics.Text.ITextFormat format) : base(text, format)
        {
            // Line height copies the font size, so the measured height follows any change of size.
            NaturalLineHeight = format.FontSize;
        }
    }
}

public class TimelineSeekTests
{
    [Fact]
    public async Task SeekMovesWithinTheRangeFromEachOrigin()
    {
        // A timeline over 0 to 10 seconds.
        var timeline = new Timeline(true, new TimeRange(TimeSpan.Zero, TimeSpan.FromSeconds(10)));
        var reported = TimeSpan.Zero;
        // The handler keeps the last position the event reported.
        timeline.PositionChanged += (_, e) => reported = e.Value;

        await timeline.Seek(TimeSpan.FromSeconds(3));
        Assert.Equal(TimeSpan.FromSeconds(3), timeline.Position);
        Assert.Equal(TimeSpan.FromSeconds(3), reported);

        // Relative to Current: 3 + 1 = 4 seconds.
        await timeline.Seek(TimeSpan.FromSeconds(1), TimelineSeekOrigin.Current);
        Assert.Equal(TimeSpan.FromSeconds(4), timeline.Position);

        // Relative to End: 10 − 1 = 9 seconds.
        await timeline.Seek(TimeSpan.FromSeconds(-1), TimelineSeekOrigin.End);
        Assert.Equal(TimeSpan.FromSeconds(9), timeline.Position);

        // A seek past the end stops at the end.
        await timeline.Seek(TimeSpan.FromSeconds(30));
        Assert.Equal(TimeSpan.FromSeconds(10), timeline.Position);
    }

    [Fact]
    public async Task AtTheEndOnlyASeekBackIsOffered()
    {
        var timeline = new Timeline(true, new TimeRange(TimeSpan.Zero, TimeSpan.FromSeconds(10)));

        // At 10 seconds, the end of the range, forward is off and backward is on.
        await timeline.Seek(TimeSpan.FromSeconds(10));

        Assert.False(timeline.CanSeekForward);
        Assert.True(timeline.CanSeekBackward);
    }

    [Fact]
    public async Task ASceneTimelineSeeksItsSourceShiftedByTheOffset()
    {
        var source = new Timeline(true, new TimeRange(TimeSpan.Zero, TimeSpan.FromSeconds(10)));
        var scene = new OffsetTimeline { Source = source };
        // With offset −3, scene time t plays source time t + 3, so a seek to 1 puts the source at
        // 4; the scene range is 0 to 5 seconds.
        scene.SetOffset(TimeSpan.FromSeconds(-3), TimeSpan.FromSeconds(5));

        await scene.Seek(TimeSpan.FromSeconds(1));

        Assert.Equal(TimeSpan.FromSeconds(4), source.Position);
        Assert.Equal(TimeSpan.FromSeconds(1), scene.Position);
        Assert.Equal(new TimeRange(TimeSpan.Zero, TimeSpan.FromSeconds(5)), scene.TotalRange);
    }

    [Fact]
    public async Task ContinuousSeekingWithTheDefaultIntervalKeepsMovingThePosition()
    {
        // This is the Graphics.Animation timeline, a different type from the Timeline used above.
        var timeline = new OblaRo.Graphics.Animation.Timeline(true, new TimeRange(TimeSpan.Zero, TimeSpan.FromSeconds(10)));

        // ContinuouslySeek(4) starts the motion and returns. The loop polls every 10 ms until the
        // position passes 0.5 seconds, giving up after one second, and Pause stops the motion
        // before the check.
        await timeline.ContinuouslySeek(4);
        var deadline = DateTime.Now.AddSeconds(1);
        while (timeline.Position < TimeSpan.FromSeconds(0.5) && DateTime.Now < deadline)
            await Task.Delay(10);
        await timeline.Pause();

        Assert.True(timeline.Position >= TimeSpan.FromSeconds(0.5), $"Position {timeline.Position}");
    }

    [Fact]
    public void PausedStatesWhosePositionsDifferWithinTheToleranceAreEquivalent()
    {
        var at = TimeSpan.FromSeconds(5);
        // 5 ms apart.
        var near = at + TimeSpan.FromMilliseconds(5);

        // Both PlaybackState types, the drawing one and the Graphics one, must treat the 5 ms gap
        // as within Tolerance.Offset(0.01f).
        Assert.True(PlaybackState.Paused(at).IsEquivalent(PlaybackState.Paused(near), Tolerance.Offset(0.01f)));
        Assert.True(OblaRo.Graphics.Animation.PlaybackState.Paused(at)
            .IsEquivalent(OblaRo.Graphics.Animation.PlaybackState.Paused(near), Tolerance.Offset(0.01f)));
    }
}

public class SpatialTests
{
    [Fact]
    public void AnExtentFittedWithItsAspectIsCentredInBoundsAwayFromTheOrigin()
    {
        // The 10 by 5 extent keeps its 2:1 aspect in a 20 by 20 box at (100, 100): width 20,
        // height 10, and (20 − 10) / 2 = 5 down, so the top is 105.
        var fitted = new Extent(0, 0, 10, 5).FitWithinBounds(new Extent(100, 100, 20, 20), true);

        Assert.Equal(new Extent(100, 105, 20, 10), fitted);
    }

    [Fact]
    public void AnInvertedAngleTurnsCounterClockwiseFromEast()
    {
        var east = Vector.FromAngle(new Angle(0), invertDirection: true);
        // With invertDirection, 90 degrees gives (0, −1), compared to five places to allow for
        // rounding in the sine and cosine.
        var north = Vector.FromAngle(new Angle(90), invertDirection: true);

        Assert.Equal((1f, 0f), (east.X, east.Y));
        Assert.Equal(0f, north.X, 5);
        Assert.Equal(-1f, north.Y, 5);
    }
}

/// <summary>
/// An object of any interface whose members answer with empty values: a size of 1920 by 1080 for
/// the canvas, default values for other value types, and another such object for interfaces.
/// </summary>
public class FakeContext : DispatchProxy
{
    /// <summary>
    /// Casts the proxy to T, which must be an interface for DispatchProxy to build it.
    /// </summary>
    public static T Create<T>() where T : class => (T)Create(typeof(T));

    private static object Create(Type type) => DispatchProxy.Create(type, typeof(FakeContext));

    /// <summary>
    /// Answers by return type alone, whatever the arguments; the float check also looks at the
    /// method name.
    /// </summary>
    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        var type = method!.ReturnType;
        if (type == typeof(void))
            return null;
        if (type == typeof(Size))
            return new Size(1920, 1080);
        if (type == typeof(SizeI))
            return new SizeI(1920, 1080);
        // Scale factors come back as 1 so nothing multiplied by them collapses to zero, while
        // other floats fall through to 0.
        if (type == typeof(float) && method.Name.Contains("Scale"))
            return 1f;
        if (type == typeof(string))
            return string.Empty;
        if (type == typeof(Task))
            return Task.CompletedTask;
        // Non-generic interfaces get a fresh proxy on each call, so chained member reads keep
        // working; generic interfaces fall through.
        if (type.IsInterface && !type.IsGenericType)
            return Create(type);
        // Remaining value types get their default, and remaining reference types, Task<T> and
        // generic interfaces included, get null.
        return type.IsValueType ? Activator.CreateInstance(type) : null;
    }
}
