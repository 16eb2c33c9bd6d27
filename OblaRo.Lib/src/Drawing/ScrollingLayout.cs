using OblaRo.Extensions;
using OblaRo.Drawing.Animation;

namespace OblaRo.Drawing
{
	/// <summary>
	/// Places a page of a scrolled document at a vertical range of its parent, in units of the
	/// parent's height: (0, 1) fills the parent, (0.3, 1.3) has scrolled it down by three tenths,
	/// so that only part of it is in view.
	/// </summary>
	public class ScrollingLayout : StackLayout, ICanInterpolate<ScrollingLayout>
	{
		public ScrollingLayout() : base(StackOrientation.Vertical)
		{
		}

		public override Layout CloneEmpty() => new ScrollingLayout();

		public ScrollingLayout Interpolate(float percent, ScrollingLayout final)
		{
			if (percent <= 0 || IsEquivalent(final))
				return this;
			if (percent >= 1)
				return final;

			var result = (ScrollingLayout)Clone(true);
			result.NormalizedRange = InterpolateRange(percent, final.NormalizedRange);
			return result;
		}

		/// <summary>
		/// How much of the parent's height the page covers (0 when it has scrolled out).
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

		protected override void OnNormalizedRangeChanged()
		{
			OnPropertyChanged(nameof(RangeInView));
			OnPropertyChanged(nameof(IsInView));
		}
	}
}
