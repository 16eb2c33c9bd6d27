/*
 * A layout that gives a child a normalized part of its parent, the full area by default, and turns
 * it into a size and an offset at unit scale whenever transforms update. Changes to the range
 * raise the layout's change notice, and the range is serialized and animated linearly.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Drawing
{
	public class RangeLayout : Layout<RangeLayout>
	{
		public Viewport Range { get; }

		public RangeLayout() : this(new Extent(0, 0, 1, 1)) { }

		public RangeLayout(Extent normalizedBounds)
		{
			Range = new Viewport()
			{
				NormalizedBounds = normalizedBounds
			};
			Range.Changed += HandleRangeChanged;
		}

		public override RangeLayout Interpolate(float percent, RangeLayout final)
		{
			if (percent <= 0 || IsEquivalent(final))
				return this;
			if (percent >= 1)
				return final;
			var targetBounds = final.Range.NormalizedBounds;
			var originBounds = Range.NormalizedBounds;
			// Example: going from (0, 0, 1, 1) to (0.5, 0, 0.5, 1) at a percent of 0.5 gives
			// (0.25, 0, 0.75, 1).
			var topRightOffset = ((targetBounds.TopLeft - originBounds.TopLeft) * percent);
			var sizeOffsets = (targetBounds.Size.ToVector() - originBounds.Size.ToVector()) * percent;
			var result = (RangeLayout)base.Clone(true);
			var location = originBounds.TopLeft + topRightOffset;
			Size size = originBounds.Size + sizeOffsets.ToSize();
			result.Range.NormalizedBounds = new Extent(location, size);
			return result;
		}

		public override bool IsEquivalent(object other, Tolerance tolerance)
		{
			if (other?.GetType() != GetType())
				return false;
			if (other is not RangeLayout target)
				return false;
			return Range.NormalizedBounds.IsEquivalent(target.Range.NormalizedBounds, tolerance);
		}

		public override LayoutTransformChanges UpdateTransforms(ILayoutTransforms parentTransforms, LayoutTransforms result)
		{
			var parentCanvasSize = (parentTransforms?.LayoutSize).GetValueOrDefault();
			if (parentCanvasSize.IsEquivalentToZero())
				return LayoutTransformChanges.None;
			// The full size is set to the parent's size before Bounds is read, so the bounds are
			// taken against the current parent.
			Range.FullSize = parentCanvasSize;
			var newBounds = Range.Bounds;
			var scale = new Vector(1, 1);
			var translation = newBounds.TopLeft.ToVector();
			var toParent = new ScaleTranslateMatrix(scale, translation);
			return result.Update(newBounds.Size, toParent);
		}

		protected override void FillSerializableFields(IDataFields fields)
		{
			base.FillSerializableFields(fields);
			// The stored range is copied into the existing viewport, which keeps its change
			// handler attached; a null value is ignored.
			fields.ForType<RangeLayout>().Add("Range", (r) => r.Range, (r, v) => v?.CopyTo(r.Range));
		}

		private void HandleRangeChanged(object sender, EventArgs e)
			=> OnChanged();
	}
}
