/*
 * Animates a drawing's visibility and layout through two property animations that share one target
 * and one timeline. Constructor overloads default the layout property to
 * AnimatableProperty.DrawingLayout and the visibility property to
 * AnimatableProperty.DrawingVisibility. The generic subclass only narrows Target to T.
 */
using ITimeline = OblaRo.Graphics.Animation.ITimeline;
namespace OblaRo.Drawing.Animation;

public class DrawingAnimation<T> : DrawingAnimation where T : CanvasDrawing
{
	/// <summary>
	/// The cast holds because every constructor of this class takes a T.
	/// </summary>
	public new T Target => (T)base.Target!;

	public DrawingAnimation(T target) : this(target, AnimatableProperty.DrawingLayout) { }

	public DrawingAnimation(T target, AnimatablePropertyBase<CanvasDrawing, Layout> layoutProperty) : this(target, layoutProperty, AnimatableProperty.DrawingVisibility) { }

	public DrawingAnimation(T target, AnimatablePropertyBase<CanvasDrawing, Layout> layoutProperty, AnimatablePropertyBase<CanvasDrawing, IBoxed<bool>> visibilityProperty) : base(target, layoutProperty, visibilityProperty) { }
}

public class DrawingAnimation : Animation
{
	public CanvasDrawing Target { get; }
	public IPropertyAnimation<CanvasDrawing, IBoxed<bool>> VisibilityAnimation { get; }
	public IPropertyAnimation<CanvasDrawing, Layout> LayoutAnimation { get; }

	public DrawingAnimation(CanvasDrawing target) : this(target, AnimatableProperty.DrawingLayout) { }

	public DrawingAnimation(CanvasDrawing target, AnimatablePropertyBase<CanvasDrawing, Layout> layoutProperty) : this(target, layoutProperty, AnimatableProperty.DrawingVisibility) { }

	public DrawingAnimation(CanvasDrawing target, AnimatablePropertyBase<CanvasDrawing, Layout> layoutProperty, AnimatablePropertyBase<CanvasDrawing, IBoxed<bool>> visibilityProperty)
	{
		// Both property animations are created from the given properties and aimed at the same
		// drawing.
		VisibilityAnimation = PropertyAnimation.Create(visibilityProperty);
		LayoutAnimation = PropertyAnimation.Create(layoutProperty);
		VisibilityAnimation.Target = target;
		LayoutAnimation.Target = target;
		Target = target;
	}

	/// <summary>
	/// After base binding, the same timeline is passed to both property animations so they advance
	/// together.
	/// </summary>
	protected override void BindTimeline(ITimeline timeline)
	{
		base.BindTimeline(timeline);
		VisibilityAnimation.Timeline = timeline;
		LayoutAnimation.Timeline = timeline;
	}

	/// <summary>
	/// On unbinding, each property animation gets its own new empty Timeline rather than null.
	/// </summary>
	protected override void UnbindTimeline(ITimeline timeline)
	{
		base.UnbindTimeline(timeline);
		VisibilityAnimation.Timeline = new Timeline();
		LayoutAnimation.Timeline = new Timeline();
	}
}
