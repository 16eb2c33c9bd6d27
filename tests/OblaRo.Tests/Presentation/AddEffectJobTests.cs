using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Effects;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Tests.Jobs;
using OblaRo.ViewModels.Presentation;
using Xunit;

namespace OblaRo.Tests.Presentation;

/// <summary>
/// The canvas's right-click menu on annotations of a shown page (the presentation job tests' case
/// and viewer): Add Effect's items and Clear Effects, kept in the page's saved treatment.
/// </summary>
[Collection(nameof(MvxContainer))]
public class AddEffectJobTests : IAsyncLifetime
{
    private readonly PresentationJobTests _job = new();

    public Task InitializeAsync() => _job.InitializeAsync();

    public Task DisposeAsync() => _job.DisposeAsync();

    private TAnnotation Place<TAnnotation>(AnnotatedDrawing page, AnnotationSettings settings) where TAnnotation : Annotation, new()
    {
        var annotation = page.CreateChild<TAnnotation>();
        settings.CopyTo(annotation, true);
        page.Children.Add(annotation);
        _job._viewer.AddUndoAction(annotation);
        return annotation;
    }

    /// <summary>
    /// The menu as a right-click on <paramref name="drawing"/> opens it: the canvas makes the
    /// drawing the viewer's contextual content and the view model's menu prepares to show.
    /// </summary>
    private PresentationContextualMenuViewModel RightClick(ICanvasDrawing drawing)
    {
        _job._viewer.ContextualContent.SetItems(drawing);
        var menu = (PresentationContextualMenuViewModel)_job._viewer.ContextualMenuModel;
        Assert.True(menu.PrepareForShow());
        Assert.Same(drawing, menu.ActiveContent);
        return menu;
    }

    /// <summary>
    /// Saves the shown page as a treatment and shows that treatment by its ID: a new drawing of
    /// the page read from the saved file.
    /// </summary>
    private async Task<IReadOnlyList<Annotation>> SaveAndShowAgain()
    {
        var saved = await _job.Commands.Presentation.SaveTreatment.Execute(_job._viewer);
        Assert.True(saved.IsCompleted, saved.Status + " " + saved.HandledException);
        var treatment = _job._viewer.Content.ActiveRecordSet.MediaRecord;
        Assert.IsType<Treatment>(treatment);
        Assert.True((await _job.ShowMedia("EX-1")).IsCompleted);
        Assert.True((await _job.ShowMedia(treatment!.Barcode)).IsCompleted, treatment.Barcode);
        var page = Assert.IsAssignableFrom<AnnotatedDrawing>(_job._viewer.Content.ActivePane?.ActiveMedia);
        Assert.Equal(treatment.Barcode, _job._viewer.Content.ActiveRecordSet.MediaRecord?.Barcode);
        return page.Children.ReadOnly.OfType<Annotation>().ToList();
    }

    [Fact]
    public async Task Add_Effect_on_annotations_is_saved_with_the_treatment_and_Clear_Effects_removes_it()
    {
        Assert.True((await _job.ShowMedia("EX-2")).IsCompleted);
        var page = Assert.IsAssignableFrom<AnnotatedDrawing>(_job._viewer.Content.ActivePane?.ActiveMedia);
        var tools = _job._viewer.CanvasContext.Settings.ToolSettings;
        var arrow = Place<ArrowAnnotation>(page, tools.ArrowSettings);
        var rectangle = Place<RectangleAnnotation>(page, tools.ActiveRectangleSettings);

        // Drop Shadow on the arrow, Blur and Overlay on the rectangle, as the items' clicks add
        // them: Blur with the blur tool's radius, Overlay with the menu's colour.
        RightClick(arrow).AddEffect(new DropShadowEffect());
        var menu = RightClick(rectangle);
        menu.AddEffect(new BlurEffect(menu.Target.CanvasContext.Settings.ToolSettings.BlurSettings.BlurRadius));
        menu.AddEffect(new OverlayEffect(menu.ActiveColor));
        var colour = menu.ActiveColor;

        var shown = await SaveAndShowAgain();
        Assert.Equal(2, shown.Count);
        Assert.DoesNotContain(arrow, shown);
        var shadow = Assert.IsType<DropShadowEffect>(Assert.Single(Assert.IsType<ArrowAnnotation>(shown[0]).Effects.ReadOnly));
        Assert.True(shadow.IsEquivalent(new DropShadowEffect()), $"{shadow.Depth} {shadow.Direction} {shadow.BlurRadius} {shadow.Color}");
        var effects = Assert.IsType<RectangleAnnotation>(shown[1]).Effects.ReadOnly;
        Assert.Equal(2, effects.Count);
        Assert.Equal(tools.BlurSettings.BlurRadius, Assert.IsType<BlurEffect>(effects[0]).BlurRadius);
        Assert.NotEqual(0, tools.BlurSettings.BlurRadius);
        Assert.Equal(colour, Assert.IsType<OverlayEffect>(effects[1]).Color);
        Assert.NotEqual(default, colour);

        foreach (var annotation in shown)
            RightClick(annotation).ClearEffects();
        Assert.All(shown, a => Assert.Empty(a.Effects.ReadOnly));
        // Past the commands' repeat delay.
        await Task.Delay(250);
        Assert.All(await SaveAndShowAgain(), a => Assert.Empty(a.Effects.ReadOnly));
    }

    [Fact]
    public async Task Add_Effect_on_a_part_of_a_callout_goes_on_the_callout()
    {
        Assert.True((await _job.ShowMedia("EX-2")).IsCompleted);
        var page = Assert.IsAssignableFrom<AnnotatedDrawing>(_job._viewer.Content.ActivePane?.ActiveMedia);
        var callout = Place<CalloutAnnotation>(page, _job._viewer.CanvasContext.Settings.ToolSettings.CalloutSettings);
        _job._viewer.ContextualContent.SetItems(callout.Connector);
        var menu = (PresentationContextualMenuViewModel)_job._viewer.ContextualMenuModel;
        Assert.True(menu.PrepareForShow());

        menu.AddEffect(new DropShadowEffect());
        Assert.IsType<DropShadowEffect>(Assert.Single(callout.Effects.ReadOnly));
    }

    [Fact]
    public async Task A_presentation_display_offers_no_menu_on_its_annotations()
    {
        var display = await _job.ConnectDisplays();
        Assert.True((await _job.ShowMedia("EX-2")).IsCompleted);
        Assert.True((await _job.Commands.Presentation.Publish.Execute(null)).IsCompleted);
        var page = Assert.IsAssignableFrom<AnnotatedDrawing>(display.Content.ActivePane?.ActiveMedia);
        var arrow = page.CreateChild<ArrowAnnotation>();
        page.Children.Add(arrow);

        display.ContextualContent.SetItems(arrow);
        Assert.False(display.ContextualMenuModel.PrepareForShow());
    }
}
