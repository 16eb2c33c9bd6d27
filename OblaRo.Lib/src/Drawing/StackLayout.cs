using System;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Drawing
{
	/// <summary>
	/// Places a drawing at a range of its parent along the stack's orientation, in units of the
	/// parent's length in that direction: with a vertical stack, (0, 0.5) is the top half and
	/// (0.3, 1.3) a full-height drawing moved down by three tenths. Across the stack the drawing
	/// takes the parent's whole size.
	/// </summary>
	public abstract class StackLayout : Layout
	{
		private Range _normalizedRange = new(0, 1);

		protected StackLayout(StackOrientation orientation)
		{
			Orientation = orientation;
		}

		public StackOrientation Orientation { get; }

		/// <summary>
		/// The drawing's place along the stack, in units of the parent's length.
		/// </summary>
		public Range NormalizedRange
		{
			get => _normalizedRange;
			set
			{
				if (!Notifier.SetProperty(ref _normalizedRange, value, out _))
					return;

				OnChanged();
				OnPropertyChanged(nameof(NormalizedRange));
				OnNormalizedRangeChanged();
			}
		}

		public override bool IsEquivalent(object other, Tolerance tolerance)
		{
			return other?.GetType() == GetType()
				&& other is StackLayout target
				&& target.Orientation == Orientation
				&& NormalizedRange.IsEquivalent(target.NormalizedRange, tolerance);
		}

		public override LayoutTransformChanges UpdateTransforms(ILayoutTransforms? parentTransforms, LayoutTransforms result)
		{
			var parentSize = (parentTransforms?.LayoutSize).GetValueOrDefault();
			if (parentSize.IsEquivalentToZero())
				return LayoutTransformChanges.None;

			GetPlacement(parentSize, out var size, out var offset);
			return result.Update(size, new ScaleTranslateMatrix(new Vector(1, 1), offset));
		}

		/// <summary>
		/// The drawing's size and its offset in the parent for the given parent size.
		/// </summary>
		protected virtual void GetPlacement(Size parentSize, out Size size, out Vector offset)
		{
			var range = NormalizedRange;

			if (Orientation == StackOrientation.Vertical)
			{
				size = new Size(parentSize.Width, parentSize.Height * range.Length);
				offset = new Vector(0, parentSize.Height * range.Begin);
			}
			else
			{
				size = new Size(parentSize.Width * range.Length, parentSize.Height);
				offset = new Vector(parentSize.Width * range.Begin, 0);
			}
		}

		protected virtual void OnNormalizedRangeChanged()
		{
		}

		protected Range InterpolateRange(float percent, Range final)
		{
			var from = NormalizedRange;
			return new Range(
				from.Begin + ((final.Begin - from.Begin) * percent),
				from.End + ((final.End - from.End) * percent));
		}

		protected override void FillSerializableFields(IDataFields fields)
		{
			base.FillSerializableFields(fields);
			fields.ForType<StackLayout>()
				.Add("NormalizedRange", r => r.NormalizedRange.ToString(), (r, v) =>
				{
					if (Range.TryParse(v, out var range))
						r.NormalizedRange = range;
				});
		}
	}
}
