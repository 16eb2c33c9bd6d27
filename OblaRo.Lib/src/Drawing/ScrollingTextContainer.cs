using OblaRo.Services;

namespace OblaRo.Drawing
{
	/// <summary>
	/// The container of scrolling text that moves up as the text scrolls; its positioned layout
	/// is what the scroll animation drives.
	/// </summary>
	public class ScrollingTextContainer : DrawingContainer
	{
		public ScrollingTextContainer(ICanvasContext canvasContext) : base(canvasContext)
		{
		}

		public new PositionedLayout Layout => (PositionedLayout)base.Layout;

		public override CanvasDrawing CloneEmpty() => new ScrollingTextContainer(CanvasContext);

		protected override Layout CreateDefaultLayout() => new PositionedLayout();
	}
}
