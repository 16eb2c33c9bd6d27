using System;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.Drawing.Animation;

namespace OblaRo.Drawing
{
	/// <summary>
	/// The layout of one pane of a split screen: the parent is divided into <see cref="Count"/>
	/// equal slots along the orientation, <see cref="GapSize"/> apart, and the pane takes slot
	/// <see cref="Index"/>. A horizontal split stacks the panes vertically, a vertical split sets
	/// them side by side.
	/// </summary>
	public abstract class SplitLayout : StackLayout
	{
		private int _index;
		private int _count = 2;
		private float _gapSize;

		protected SplitLayout(StackOrientation orientation) : base(orientation)
		{
			UpdateNormalizedRange();
		}

		/// <summary>
		/// Creates the split layout of the given orientation for slot <paramref name="index"/>.
		/// </summary>
		public static SplitLayout Create(StackOrientation orientation, int index, float gapSize)
		{
			SplitLayout layout = orientation == StackOrientation.Vertical
				? new SplitHorizontalLayout()
				: new SplitVerticalLayout();

			layout.Count = Math.Max(layout.Count, index + 1);
			layout.Index = index;
			layout.GapSize = gapSize;
			return layout;
		}

		public int Index
		{
			get => _index;
			set
			{
				if (!Notifier.SetProperty(ref _index, value, out _))
					return;

				UpdateNormalizedRange();
				OnPropertyChanged(nameof(Index));
			}
		}

		public int Count
		{
			get => _count;
			set
			{
				if (!Notifier.SetProperty(ref _count, Math.Max(1, value), out _))
					return;

				UpdateNormalizedRange();
				OnPropertyChanged(nameof(Count));
			}
		}

		/// <summary>
		/// The space between two slots, in the parent's units.
		/// </summary>
		public float GapSize
		{
			get => _gapSize;
			set
			{
				if (!Notifier.SetProperty(ref _gapSize, value, out _))
					return;

				OnChanged();
				OnPropertyChanged(nameof(GapSize));
			}
		}

		public override bool IsEquivalent(object other, Tolerance tolerance)
		{
			return base.IsEquivalent(other, tolerance)
				&& other is SplitLayout target
				&& target.Index == Index
				&& target.Count == Count;
		}

		/// <summary>
		/// Each slot is (length - gaps) / count long; slot i begins i slots and i gaps in.
		/// </summary>
		protected override void GetPlacement(Size parentSize, out Size size, out Vector offset)
		{
			var length = Orientation == StackOrientation.Vertical ? parentSize.Height : parentSize.Width;
			var gap = Count > 1 ? Math.Min(GapSize, length / (Count - 1)) : 0f;
			var slot = (length - (gap * (Count - 1))) / Count;
			var begin = Index * (slot + gap);

			if (Orientation == StackOrientation.Vertical)
			{
				size = new Size(parentSize.Width, slot);
				offset = new Vector(0, begin);
			}
			else
			{
				size = new Size(slot, parentSize.Height);
				offset = new Vector(begin, 0);
			}
		}

		protected override void FillSerializableFields(IDataFields fields)
		{
			base.FillSerializableFields(fields);
			fields.ForType<SplitLayout>()
				.Add("Count", r => r.Count, (r, v) => r.Count = v)
				.Add("Index", r => r.Index, (r, v) => r.Index = v)
				.Add("GapSize", r => r.GapSize, (r, v) => r.GapSize = v);
		}

		private void UpdateNormalizedRange()
		{
			NormalizedRange = new Range((float)Index / Count, (float)(Index + 1) / Count);
		}
	}

	/// <summary>
	/// A pane of a horizontal split: the panes are stacked top to bottom.
	/// </summary>
	public class SplitHorizontalLayout : SplitLayout, ICanInterpolate<SplitHorizontalLayout>
	{
		public SplitHorizontalLayout() : base(StackOrientation.Vertical)
		{
		}

		public override Layout CloneEmpty() => new SplitHorizontalLayout();

		public SplitHorizontalLayout Interpolate(float percent, SplitHorizontalLayout final) => percent < 1 ? this : final;
	}

	/// <summary>
	/// A pane of a vertical split: the panes are set side by side.
	/// </summary>
	public class SplitVerticalLayout : SplitLayout, ICanInterpolate<SplitVerticalLayout>
	{
		public SplitVerticalLayout() : base(StackOrientation.Horizontal)
		{
		}

		public override Layout CloneEmpty() => new SplitVerticalLayout();

		public SplitVerticalLayout Interpolate(float percent, SplitVerticalLayout final) => percent < 1 ? this : final;
	}
}
