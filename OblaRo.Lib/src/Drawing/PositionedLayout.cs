/*
 * A layout that places a child at a fixed X and Y offset in its parent's coordinates, at unit
 * scale and at the parent's full size. X and Y are serialized, animated linearly and raise change
 * notices when set.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Drawing
{
	public class PositionedLayout : Layout<PositionedLayout>
	{
		private float _x;
		private float _y;


		public override bool IsEquivalent(object other, Tolerance tolerance)
		{
			// Only the exact same type counts, and X and Y are compared exactly, so the tolerance
			// plays no part.
			if (other?.GetType() != GetType())
				return false;
			if (other is not PositionedLayout target)
				return false;
			return (X == target.X && Y == target.Y);
		}

		public override PositionedLayout Interpolate(float percent, PositionedLayout final)
		{
			// A percent at or below zero, or an equivalent target, gives back this same instance.
			if (percent <= 0 || IsEquivalent(final))
				return this;
			if (percent >= 1)
				return final;
			var targetX = final.X;
			var targetY = final.Y;
			var originX = X;
			var originY = Y;
			// Example: X going from 10 to 30 at a percent of 0.25 gives 15.
			var Xoffset = (targetX - originX) * percent;
			var Yoffset = (targetY - originY) * percent;
			var result = (PositionedLayout)base.Clone(true);
			var x = originX + Xoffset;
			var y = originY + Yoffset;
			result.X = x;
			result.Y = y;
			return result;
		}

		public override LayoutTransformChanges UpdateTransforms(ILayoutTransforms parentTransforms, LayoutTransforms result)
		{
			var parentCanvasSize = (parentTransforms?.LayoutSize).GetValueOrDefault();
			// A zero-sized parent leaves the result untouched.
			if (parentCanvasSize.IsEquivalentToZero())
				return LayoutTransformChanges.None;
			var scale = new Vector(1, 1);
			var translation = new Vector(X, Y);
			var toParent = new ScaleTranslateMatrix(scale, translation);
			return result.Update(parentCanvasSize, toParent);
		}

		protected override void FillSerializableFields(IDataFields fields)
		{
			base.FillSerializableFields(fields);
			fields.ForType<PositionedLayout>()
				.Add("X", (r) => r.X, (r, v) => r.X = v)
				.Add("Y", (r) => r.Y, (r, v) => r.Y = v);
		}

		public float X
		{
			get => _x;
			set
			{
				// SetProperty reports false for an unchanged value, so no notices are raised then.
				if (!Notifier.SetProperty(ref _x, value, out var oldValue))
					return;
				OnChanged();
				OnPropertyChanged(nameof(X));
			}
		}
		public float Y
		{
			get => _y;
			set
			{
				if (!Notifier.SetProperty(ref _y, value, out var oldValue))
					return;
				OnChanged();
				OnPropertyChanged(nameof(Y));
			}
		}
	}
}
