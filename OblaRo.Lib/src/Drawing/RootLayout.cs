/*
 * The top layout, sized to the canvas context, which ignores any parent transforms.
 */
using OblaRo.Collections;
using OblaRo.Spatial;
using OblaRo.Services;

namespace OblaRo.Drawing
{
	public class RootLayout : Layout
	{
		private ICanvasContext CanvasContext { get; }

		public RootLayout(ICanvasContext canvasContext)
		{
			Guard.IsNotNull(canvasContext, nameof(CanvasContext));
			CanvasContext = canvasContext;
		}

		public override void CopyTo(Layout destination, bool deepCopy = false)
		{
			// There is nothing to copy
			return;
		}

		public override LayoutTransformChanges UpdateTransforms(ILayoutTransforms parentTransforms, LayoutTransforms result)
		{
			var size = CanvasContext.Size;
			// The scale maps layout units to resolution: a size of 800 by 600 at a resolution of
			// 1600 by 1200 gives a scale of 2.
			var toParent = new ScaleTranslateMatrix((Vector)(CanvasContext.Resolution.ToSize() / CanvasContext.Size));
			return result.Update(size, toParent);
		}

		public override Layout CloneEmpty() => new RootLayout(CanvasContext);
	}
}
