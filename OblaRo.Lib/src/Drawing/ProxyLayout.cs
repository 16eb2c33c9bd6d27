/*
 * A layout that reuses another drawing's transforms. Its size is the source's layout size, and its
 * transform is the override if set, otherwise the source's transform to the canvas; the parent's
 * transforms are unused.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.Spatial;

namespace OblaRo.Drawing
{
	public class ProxyLayout : Layout<ProxyLayout>
	{
		public ILayoutTransforms Source { get; set; }
		public IScaleTranslateMatrix ToParentOverride { get; set; }

		public ProxyLayout() { }
		public ProxyLayout(ILayoutTransforms source) : this()
		{
			Source = source;
		}
		public override ProxyLayout Interpolate(float percent, ProxyLayout final)
		{
			// The layout jumps to final once percent reaches 1; a NaN percent also gives final.
			if (!(percent < 1))
				return final;
			return this;
		}

		public override Layout Clone(bool deepCopy = false)
		{
			var instance = CloneEmpty();
			CopyTo(instance, deepCopy);
			return instance;
		}

		public override void CopyTo(Layout destination, bool deepCopy = false)
		{
			// Only Source is copied, so a clone starts without ToParentOverride.
			if (destination is ProxyLayout { } layout)
				layout.Source = Source;
		}

		public override LayoutTransformChanges UpdateTransforms(ILayoutTransforms parentTransforms, LayoutTransforms result)
		{
			var source = Source;
			if (source == null)
				return LayoutTransformChanges.None;
			var size = source.LayoutSize;
			var toRoot = ToParentOverride ?? source.ToCanvas;
			return result.Update(size, toRoot);
		}

		public override Layout CloneEmpty()
		{
			var source = Source;
			if (source == null)
				return new ProxyLayout();
			return new ProxyLayout(source);
		}
	}
}
