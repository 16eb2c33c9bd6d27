using System.Diagnostics.CodeAnalysis;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Graphics
{
    /// <summary>
    /// Provides information about how media will be framed in an output window.
    /// </summary>
    public sealed class Viewport : Transformable<Viewport>, IViewport
    {
        private Size _fullSize;
        private Extent _normalizedBounds;

        /// <summary>
        /// Initializes a new instance of the <see cref="Viewport"/> class.
        /// </summary>
        public Viewport() : this(new Size(0, 0), FullNormalizedBounds)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Viewport" /> class.
        /// </summary>
        /// <param name="viewport">The viewport.</param>
        public Viewport(Viewport viewport) : this(viewport.FullSize, viewport.NormalizedBounds)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Viewport" /> class.
        /// </summary>
        /// <param name="fullSize">Size of the full.</param>
        public Viewport(SizeI fullSize) : this(fullSize.ToSize())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Viewport" /> class.
        /// </summary>
        /// <param name="fullSize">Size of the full.</param>
        /// <param name="normalizedBounds">The normalized bounds.</param>
        public Viewport(SizeI fullSize, ExtentI normalizedBounds) : this(fullSize.ToSize(), normalizedBounds.ToExtent())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Viewport" /> class.
        /// </summary>
        /// <param name="fullSize">Size of the full.</param>
        /// <param name="normalizedBounds">The normalized bounds.</param>
        public Viewport(SizeI fullSize, Extent normalizedBounds) : this(fullSize.ToSize(), normalizedBounds)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Viewport" /> class.
        /// </summary>
        /// <param name="fullSize">Size of the full.</param>
        public Viewport(Size fullSize) : this(fullSize, FullNormalizedBounds)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Viewport" /> class.
        /// </summary>
        /// <param name="fullSize">Size of the full.</param>
        /// <param name="normalizedBounds">The normalized bounds.</param>
        public Viewport(Size fullSize, Extent normalizedBounds)
        {
            // Bounds are kept as given; nothing checks that they lie within 0 to 1.
            _fullSize = fullSize;
            _normalizedBounds = normalizedBounds;
        }

        /// <inheritdoc />
        public override string ToString() => this.ToDiagnostic(NormalizedBounds, FullSize);

        /// <inheritdoc />
        protected override void TransformProperties(Viewport transformed, ITransform matrix)
        {
            base.TransformProperties(transformed, matrix);

            // Only the full size is scaled; the normalized bounds are fractions of it and stay the
            // same.
            transformed.FullSize = matrix.Transform(FullSize);
        }

        /// <inheritdoc />
        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            // Fields go through the private setters, so loading restores size and bounds without
            // the constructors.
            fields.ForType<Viewport>()
                .Add<Size>(nameof(FullSize), r => r.FullSize, (r, v) => r.FullSize = v)
                .Add<Extent>(nameof(NormalizedBounds), r => r.NormalizedBounds, (r, v) => r.NormalizedBounds = v);
        }

        /// <summary>
        /// Gets the full normalized bounds.
        /// </summary>
        /// <value>
        /// The full normalized bounds.
        /// </value>
        public static Extent FullNormalizedBounds => new(0, 0, 1, 1);

        /// <summary>
        /// Gets a value indicating whether [is full bounds].
        /// </summary>
        /// <value>
        /// <c>true</c> if [is full bounds]; otherwise, <c>false</c>.
        /// </value>
        public bool IsFullBounds => NormalizedBounds.IsEquivalent(FullNormalizedBounds);

        /// <summary>
        /// Gets a value indicating whether [is full height].
        /// </summary>
        /// <value>
        /// <c>true</c> if [is full height]; otherwise, <c>false</c>.
        /// </value>
        public bool IsFullHeight => NormalizedBounds.Height.IsEquivalent(1.0f);

        /// <summary>
        /// Gets a value indicating whether [is at top].
        /// </summary>
        /// <value>
        /// <c>true</c> if [is at top]; otherwise, <c>false</c>.
        /// </value>
        public bool IsAtTop => NormalizedBounds.Top.IsEquivalentToZero();

        /// <summary>
        /// Gets a value indicating whether [is at bottom].
        /// </summary>
        /// <value>
        /// <c>true</c> if [is at bottom]; otherwise, <c>false</c>.
        /// </value>
        public bool IsAtBottom => NormalizedBounds.Bottom.IsEquivalent(1.0f);

        /// <summary>
        /// Gets or sets the full size of the viewport (e.g. the size of the video)
        /// </summary>
        /// <value>
        /// The full size.
        /// </value>
        public Size FullSize
        {
            get => _fullSize;
            private set => _fullSize = value;
        }

        /// <summary>
        /// Gets the normalized bounds.
        /// </summary>
        /// <value>
        /// The normalized bounds.
        /// </value>
        public Extent NormalizedBounds
        {
            get => _normalizedBounds;
            private set => _normalizedBounds = value;
        }

        /// <summary>
        /// Gets the bounds.
        /// </summary>
        /// <value>
        /// The bounds.
        /// </value>
        public Extent Bounds
        {
            get
            {
                var full = FullSize;

                // An empty full size yields an empty default extent instead of scaling by zero.
                return full.IsEmpty
                    ? default
                    : NormalizedBounds.Scale(full.Width, full.Height);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the viewport is empty (e.g., has an empty size).
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is empty; otherwise, <c>false</c>.
        /// </value>
        public bool IsEmpty => FullSize.IsEmpty;
    }
}
