using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Drawing
{
	/// <summary>
	/// Places a drawing (a page of a scrolled document) at a vertical range of its parent, in units
	/// of the parent's height: (0, 1) fills the parent, (0.3, 1.3) has scrolled it down by three
	/// tenths, so that only part of it is in view.
	/// </summary>
	public class ScrollingLayout : Layout<ScrollingLayout>
	{
		private Range _normalizedRange = new(0, 1);

		public override bool IsEquivalent(object other, Tolerance tolerance)
		{
			return other?.GetType() == GetType()
				&& other is ScrollingLayout target
				&& NormalizedRange.IsEquivalent(target.NormalizedRange, tolerance);
		}

		public override ScrollingLayout Interpolate(float percent, ScrollingLayout final)
		{
			if (percent <= 0 || IsEquivalent(final))
				return this;
			if (percent >= 1)
				return final;

			var from = NormalizedRange;
			var to = final.NormalizedRange;
			var result = (ScrollingLayout)Clone(true);
			result.NormalizedRange = new Range(
				from.Begin + ((to.Begin - from.Begin) * percent),
				from.End + ((to.End - from.End) * percent));
			return result;
		}

		/// <summary>
		/// The drawing takes the parent's size, scaled by the range's length and moved down by
		/// the range's beginning.
		/// </summary>
		public override LayoutTransformChanges UpdateTransforms(ILayoutTransforms? parentTransforms, LayoutTransforms result)
		{
			var parentSize = (parentTransforms?.LayoutSize).GetValueOrDefault();
			if (parentSize.IsEquivalentToZero())
				return LayoutTransformChanges.None;

			var range = NormalizedRange;
			var toParent = new ScaleTranslateMatrix(
				new Vector(range.Length, range.Length),
				new Vector(0, range.Begin * parentSize.Height));

			return result.Update(parentSize, toParent);
		}

		protected override void FillSerializableFields(IDataFields fields)
		{
			base.FillSerializableFields(fields);
			fields.ForType<ScrollingLayout>()
				.Add("Begin", r => r.NormalizedRange.Begin, (r, v) => r.NormalizedRange = new Range(v, v + r.NormalizedRange.Length))
				.Add("End", r => r.NormalizedRange.End, (r, v) => r.NormalizedRange = new Range(r.NormalizedRange.Begin, v));
		}

		/// <summary>
		/// The drawing's vertical place in its parent, in units of the parent's height.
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
				OnPropertyChanged(nameof(RangeInView));
				OnPropertyChanged(nameof(IsInView));
			}
		}

		/// <summary>
		/// How much of the parent's height the drawing covers (0 when it has scrolled out).
		/// </summary>
		public float RangeInView
		{
			get
			{
				var range = NormalizedRange;
				var begin = System.Math.Max(range.Begin, 0f);
				var end = System.Math.Min(range.End, 1f);
				return end > begin ? end - begin : 0f;
			}
		}

		public bool IsInView => RangeInView > 0f;
	}
}
