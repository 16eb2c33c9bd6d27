/*
 * Draws the target's outline in the hover style taken from the presentation settings. It stacks
 * above resize indicators and below selection and rubber-band ones, and it restyles and redraws
 * whenever the presentation hook fires.
 */
using OblaRo.Drawing;
using OblaRo.ViewModels;
using OblaRo.Controls;

namespace OblaRo.Windows.Controls.Indicators
{
	public class HoverIndicator : Indicator
	{
		#region Constructors

		public HoverIndicator(ItemVisual<CanvasDrawing> target, ICanvasViewModel canvasViewModel)
			: base(target, canvasViewModel)
		{
			this.ZIndex = Indicator.ZIndex_HoverIndicator;
		}

		#endregion

		#region Methods

		protected override void UpdateIndicatorStyle()
		{
			// With no canvas context the style is null, so the media provider is handed null for
			// both brushes.
			var style = this.CanvasContext?.AppSettings.Presentation.HoverIndicatorStyle;
			this.UpdateIndicatorStyle(style);
		}

		protected override void OnPresentationSettingsChanged()
		{
			base.OnPresentationSettingsChanged();

			// Restyle first: the geometry drawings built for the parts take Fill and Stroke as
			// they are when each drawing is created.
			this.UpdateIndicatorStyle();
			this.InvalidateRender(true);
		}

		#endregion

		#region Constants

		public const float HoverIndicatorStrokeThickness = 4.0f;

		public const float HoverIndicatorStrokeOpacity = 0.5f;

		#endregion
	}
}
