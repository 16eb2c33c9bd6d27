using System;
using System.Linq;
using OblaRo.Data;
using OblaRo.Extensions;

namespace OblaRo.Spatial
{
    /// <summary>
    /// Provides a scalable paging rectangle of a virtual "full" pixel area.
    /// </summary>
    /// <remarks>
    /// The normalized rectangle value is always relative to the top-left corner of <c>0,0</c>
    /// in the same scale as the parent <see cref="Size"/> value.
    /// </remarks>
    public class Viewport : SerializableObject<Viewport>,
        ICanTransform<Viewport>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Viewport"/> class.
        /// </summary>
        /// <param name="viewport">The viewport value to initialize this instance to.</param>
        public Viewport(Viewport viewport)
            : this(viewport.FullSize, viewport.NormalizedBounds)
        {
            // nop
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="Viewport"/> class.
        /// </summary>
        public Viewport()
            : this(new Size(0, 0), FullNormalizedBounds)
        {
            // nop
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Viewport" /> class
        /// with the specified <paramref name="fullSize"/>.
        /// </summary>
        /// <param name="fullSize">The full size do not convert to a new instance.</param>
        public Viewport(SizeI fullSize)
            : this(fullSize.ToSize())
        {
            // nop
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Viewport" /> class
        /// using the specified <paramref name="fullSize" /> and <paramref name="normalizedBounds" />.
        /// </summary>
        /// <param name="fullSize">The full size instance.</param>
        /// <param name="normalizedBounds">The normalized bounds.</param>
        public Viewport(SizeI fullSize, ExtentI normalizedBounds)
            : this(fullSize.ToSize(), normalizedBounds.ToExtent())
        {
            // nop
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Viewport" /> class
        /// using the specified <paramref name="fullSize" /> and <paramref name="normalizedBounds" />.
        /// </summary>
        /// <param name="fullSize">The full size instance.</param>
        /// <param name="normalizedBounds">The normalized bounds.</param>
        public Viewport(SizeI fullSize, Extent normalizedBounds)
            : this(fullSize.ToSize(), normalizedBounds)
        {
            // nop
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Viewport" /> class
        /// with the specified <paramref name="fullSize"/>.
        /// </summary>
        /// <param name="fullSize">The full size instance.</param>
        public Viewport(Size fullSize) : this(fullSize, FullNormalizedBounds)
        {
            // nop
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Viewport" /> class
        /// with the specified <paramref name="fullSize" /> and normalized <paramref name="bounds" />.
        /// </summary>
        /// <param name="fullSize">The full size instance.</param>
        /// <param name="normalizedBounds">The normalized bounds.</param>
        public Viewport(Size fullSize, Extent normalizedBounds)
            : base(DataObjectType.Viewport)
        {
            // Fields are set directly, so construction raises no Changed or PropertyChanged.
            // Neither value is checked, so normalized bounds outside 0..1 are kept.
            _fullSize = fullSize;
            _normalizedBounds = normalizedBounds;
        }

		private Size _fullSize;

		private Extent _normalizedBounds;

        /// <summary>
        /// Occurs when the value for <see cref="FullSize" />, <see cref="NormalizedBounds" />, or <see cref="Bounds" />
        /// has changed.
        /// </summary>
        public event EventHandler? Changed;

        /// <summary>
        /// Updates the bounds of this scaleable rectangle given the specified <paramref name="bounds"/> and <paramref name="fullSize"/>
        /// by properly normalizing the <paramref name="bounds"/> relative to the <paramref name="fullSize"/>.
        /// </summary>
        /// <param name="bounds">The bounds to apply.</param>
        /// <param name="fullSize">The full size to apply.</param>
        /// <returns><see langword="true" /> if anything changed, otherwise, <see langword="false" />.</returns>
        public bool SetBounds(Extent bounds, Size fullSize)
        {
            // Converts absolute bounds to fractions of the fullSize argument, not of the current
            // FullSize. Example: bounds 100,50,200,100 in a 400 x 200 full size give
            // 0.25,0.25,0.5,0.5.
            var x = bounds.X / fullSize.Width;
            var y = bounds.Y / fullSize.Height;
            var width = bounds.Width / fullSize.Width;
            var height = bounds.Height / fullSize.Height;
            var normalized = new Extent(x, y, width, height);

            // Note: order important here because we don't want to short circuit
            bool s1 = Notifier.SetProperty(ref _fullSize, fullSize, out _);
            var s2 = Notifier.SetProperty(ref _normalizedBounds, normalized, out _);
            // Both values equal the stored ones, so neither Changed nor any property notification
            // is raised.
            if (!s1 && !s2)
            {
                return false;
            }

            // One Changed event covers both values, even when both changed.
            OnChanged();

            // All three names are raised whichever value changed, since Bounds is derived from
            // both.
            OnPropertyChanged(nameof(FullSize));
            OnPropertyChanged(nameof(NormalizedBounds));
            OnPropertyChanged(nameof(Bounds));
            return true;
        }

        /// <inheritdoc/>
        public override string ToString() => this.ToDiagnostic(
            NormalizedBounds,
            FullSize
        );

        /// <summary>
        /// Creates a new viewport whose <see cref="FullSize"/> is transformed by the specified <paramref name="matrix"/>
        /// and whose <see cref="NormalizedBounds"/> are the same as this instance.
        /// </summary>
        /// <param name="matrix">The matrix to use to apply to the <see cref="FullSize"/> property.</param>
        /// <returns>The transformed viewport.</returns>
        public Viewport Transform(ITransform matrix) => new(FullSize.Transform(matrix), NormalizedBounds);

        /// <inheritdoc />
        protected override void FillSerializableFields(IDataFields fields)
        {
            // Base fields come first. Both setters go through the properties, so loading raises
            // events for each value that differs, FullSize before NormalizedBounds.
            base.FillSerializableFields(fields);
            fields
                .ForType<Viewport>()
                .Add(
                    nameof(FullSize),
                    r => r.FullSize,
                    (r, v) => r.FullSize = v
                )
                .Add(
                    nameof(NormalizedBounds),
                    r => r.NormalizedBounds,
                    (r, v) => r.NormalizedBounds = v
                );
        }

        /// <inheritdoc />
        public override bool IsEquivalent(object? other, Tolerance tolerance)
        {
            // Only FullSize and NormalizedBounds are compared. Bounds follows from them.
            if (other is not Viewport v) { return false; }
            return FullSize.IsEquivalent(v.FullSize, tolerance)
                && NormalizedBounds.IsEquivalent(v.NormalizedBounds, tolerance);
        }

        /// <summary>
        /// Raises the <see cref="Changed"/> event.
        /// </summary>
        private void OnChanged() => Notifier.RaiseEvent(Changed, false);

		/// <summary>
		/// Gets the normalized bounds have a complete width and height ("full" being <c>0,0</c> and <c>1,1</c>).
		/// </summary>
		/// <value><c>0,0,1,1</c>.</value>
		public static Extent FullNormalizedBounds => new(0, 0, 1, 1);

		/// <summary>
		/// Gets a value indicating whether the <see cref="Bounds"/> fill the area of the <see cref="FullSize"/>.
		/// </summary>
		/// <value><see langword="true" /> if the <see cref="Bounds"/> extents equal the dimensions of the <see cref="FullSize"/>; otherwise, <see langword="false" />.</value>
		public bool IsFullBounds => NormalizedBounds.IsEquivalent(FullNormalizedBounds);

		/// <summary>
		/// Gets a value indicating whether the <see cref="NormalizedBounds"/> are the full <see cref="Extent.Height"/>,
		/// or in other words, the absolute pixel height is equal to no horizontal paging.
		/// </summary>
		public bool IsFullHeight => NormalizedBounds.Height.IsEquivalent(1);

		/// <summary>
		/// Gets a value indicating whether this viewport bounds are at the very top of the <see cref="FullSize"/>.
		/// </summary>
		/// <remarks>This indicates there is no horizontal pages above in the scroll region.
		/// This value does not indicate if there is space below this viewport, rather
		/// that the top of the viewport is at the top of the full size.</remarks>
		public bool IsAtTop => NormalizedBounds.Top.IsEquivalentToZero();

		/// <summary>
		/// Gets a value indicating whether this viewport bounds are at the very bottom of the <see cref="FullSize"/>.
		/// </summary>
		/// <remarks>This indicates there is no horizontal pages below in the scroll region.
		/// This value does not indicate if there is more space above this viewport,
		/// rather that the bottom of the viewport is at the bottom of the full size.</remarks>
		public bool IsAtBottom => NormalizedBounds.Bottom.IsEquivalent(1);

		/// <summary>
		/// Gets or sets the full size which the full document size (at its largest zoom level).
		/// </summary>
		/// <value>The size of the entire full document.</value>
		public Size FullSize
		{
			get => _fullSize;
			set
			{
				// An equal value raises no events. A new full size keeps the normalized fractions,
				// so Bounds rescales: bounds of 200 x 100 in a 400 x 200 full size become 400 x
				// 200 in 800 x 400. NormalizedBounds is not reported as changed.
				if (!Notifier.SetProperty(ref _fullSize, value, out _)) { return; }
				OnChanged();
                OnPropertyChanged(nameof(Bounds));
                OnPropertyChanged(nameof(FullSize));
            }
		}

		/// <summary>
		/// Gets or sets the normalized bounds of the viewport that fits on the normalized height of
		/// <c>0</c> (the top of the <see cref="FullSize"/>) to <c>1</c> (bottom of the <see cref="FullSize"/>)
		/// and normalized width from <c>0</c> (left of the <see cref="FullSize"/>) to <c>1</c> (right of the <see cref="FullSize"/>).
		/// </summary>
		public Extent NormalizedBounds
		{
			get => _normalizedBounds;
			set
			{
				// An equal value raises no events. FullSize stays the same, so only Bounds and
				// NormalizedBounds are reported.
				if (!Notifier.SetProperty(ref _normalizedBounds, value, out _)) { return; }
				OnChanged();
                OnPropertyChanged(nameof(Bounds));
                OnPropertyChanged(nameof(NormalizedBounds));
            }
		}

		/// <summary>
		/// Gets or sets the absolute <see cref="Extent"/> of the <see cref="NormalizedBounds" /> with respect to <see cref="FullSize" />.
		/// </summary>
		/// <remarks>
		/// Setting this property updates <see cref="NormalizedBounds"/> relative to the current <see cref="FullSize"/>.
		/// When the <see cref="FullSize"/> is empty or invalid, the getter returns an empty extent.</remarks>
		public Extent Bounds
		{
			get
			{
				var fullSize = FullSize;
				// An empty or invalid full size yields a default extent rather than scaling by it.
				if (fullSize.IsEmpty || !fullSize.IsValid) { return default; }
				var unscaled = NormalizedBounds;
				// Each normalized value is scaled by the full width or height, so
				// 0.25,0.25,0.5,0.5 in 400 x 200 gives 100,50,200,100.
				return unscaled.Scale(fullSize.Width, fullSize.Height);
			}
			set
			{
				// Normalizes against the current FullSize, which stays unchanged. When both values
				// change, set FullSize first or use SetBounds.
				var fullSize = FullSize;
				var x = value.X / fullSize.Width;
				var y = value.Y / fullSize.Height;
				var width = value.Width / fullSize.Width;
				var height = value.Height / fullSize.Height;
				// Assigning through NormalizedBounds reuses its equality check and notifications.
				NormalizedBounds = new(x, y, width, height);
            }
		}

		/// <summary>
		/// Gets a value indicating whether the full size is empty.
		/// </summary>
		/// <value><see langword="true"/> if the <see cref="FullSize" /> is empty, otherwise, <see langword="false" />.</value>
		public bool IsEmpty => FullSize.IsEmpty;
	}
}
