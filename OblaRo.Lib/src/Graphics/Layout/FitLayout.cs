using System;
using System.Diagnostics.CodeAnalysis;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Graphics.Layout
{
    /// <summary>
    /// Provides information about the size of the container area and how it is used
    /// </summary>
    /// <seealso cref="OblaRo.Graphics.Layout.ILayout" />
    public class FitLayout : Layout<FitLayout>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FitLayout" /> class.
        /// </summary>
        public FitLayout() : this(new Viewport())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FitLayout"/> class.
        /// </summary>
        /// <param name="viewport">The viewport.</param>
        public FitLayout(IViewport viewport)
        {
            // The viewport is kept as given; the layout keeps no copy of it.
            FitRange = viewport;
            VerticalAlign = VerticalAlign.Fit;
            HorizontalAlign = HorizontalAlign.Fit;
        }

        /// <inheritdoc />
        public override string ToString() => this.ToDiagnostic(FitRange.Bounds);

        /// <inheritdoc />
        public override ILayoutTransform GetTransform(ILayoutTransform parentTransform)
        {
            // A missing parent is treated as an empty one, which returns the identity transform
            // below.
            if (parentTransform == null)
            {
                parentTransform = new LayoutTransform();
            }

            var layoutSize = parentTransform.LayoutSize;
            // With no container size nothing can be fitted, so an identity transform with empty
            // size is returned.
            if (layoutSize.IsEquivalentToZero())
            {
                return new LayoutTransform();
            }
            
            var scaledBounds = FitRange.NormalizedBounds;
            var nativeBounds = FitRange.Bounds;
            var fullSize = FitRange.FullSize;
            var containerSize = parentTransform.LayoutSize;
            // An empty or invalid viewport, such as one with no full size, would divide by zero
            // below.
            if (!nativeBounds.IsValid || nativeBounds.Size.IsEquivalentToZero())
            {
                return new LayoutTransform();
            }
            
            // Ask what we want to do with this rectangle
            GetFitAlignment(out var fit, out var hAlign, out var vAlign);
            
            // Calculate the factor we want to adjust this layout by: (size) and (scale) separately so that the
            // position of the origin doesn't change. In the process, figure out a new bounds rectangle for
            // this layout
            float sx, sy, width, height;
            // With a fit other than scaled or stretched the scale stays 1 and the size 0, so the
            // result is empty.
            sx = sy = 1.0f;
            width = 0.0f;
            height = 0.0f;

            switch (fit)
            {
                case Fit.Scaled:
                    // A source narrower than the container fills its width; otherwise it fills its
                    // height.
                    if (nativeBounds.Aspect.Ratio.IsLessThanAndNotEquivalent(containerSize.Aspect.Ratio))
                    {
                        width = containerSize.Width;
                        // E.g. a 4:3 source in a 1920x1080 container takes the other branch: width
                        // 1440, height 1080.
                        height = containerSize.Width / nativeBounds.Aspect.Ratio;
                    }
                    else
                    {
                        width = containerSize.Height * nativeBounds.Aspect.Ratio;
                        height = containerSize.Height;
                    }

                    // Both branches fit one side exactly, so this is normally 1; the minimum keeps
                    // the box inside the container.
                    sx = sy = Math.Min(containerSize.Width / width, containerSize.Height / height);
                    break;

                case Fit.Stretched:
                    height = nativeBounds.Height;
                    // Each side is scaled on its own so the box fills the container exactly.
                    width = nativeBounds.Width;

                    sx = containerSize.Width / width;
                    sy = containerSize.Height / height;
                    break;
            }

            // Keeps the native position but replaces the size with the fitted one.
            nativeBounds = new Extent(nativeBounds.X, nativeBounds.Y, width, height);
            nativeBounds = nativeBounds.Scale(sx, sy);

            // Adjust the rectangle (translation) based on the specified alignments
            var adjustedSize = nativeBounds.Size / scaledBounds.Size;

            float x;
            switch (hAlign)
            {
                case HorizontalAlign.Left:
                    x = 0.0f;
                    break;
                case HorizontalAlign.Right:
                    x = containerSize.Width - nativeBounds.Width;
                    break;
                case HorizontalAlign.Center:
                    // Center centers the fitted visible part, as the default case does.
                    x = (containerSize.Width - nativeBounds.Width) / 2.0f;
                    break;
                default:
                    x = (containerSize.Width - nativeBounds.Width) / 2.0f;
                    break;
            }

            float y;
            switch (vAlign)
            {
                case VerticalAlign.Top:
                    y = 0.0f;
                    break;
                case VerticalAlign.Bottom:
                    y = containerSize.Height - nativeBounds.Height;
                    break;
                case VerticalAlign.Middle:
                    // Middle centers the fitted visible part, as the default case does.
                    y = (containerSize.Height - nativeBounds.Height) / 2.0f;
                    break;
                default:
                    y = (containerSize.Height - nativeBounds.Height) / 2.0f;
                    break;
            }

            nativeBounds = new Extent(x, y, nativeBounds.Width, nativeBounds.Height);

            // Maps media pixels to container units, e.g. whole-media width 1440 over full width
            // 720 gives scale 2.
            var scale = new Vector(adjustedSize.Width / fullSize.Width, adjustedSize.Height / fullSize.Height);
            // Moves the origin so the top left of the visible part lands at the aligned position.
            var translate = new Vector(nativeBounds.X - scaledBounds.X * adjustedSize.Width, nativeBounds.Y - scaledBounds.Y * adjustedSize.Height);

            // The resulting layout size is the fitted visible part, passed on as the next parent
            // size.
            return new LayoutTransform(new ScaleTranslateMatrix{Scale = scale, Translate = translate}, nativeBounds.Size);
        }

        /// <summary>
        /// Gets the type of fitting and the alignments used to position the viewport.
        /// </summary>
        /// <param name="fit">The type of fitting.</param>
        /// <param name="horizontalAlign">The horizontal alignment.</param>
        /// <param name="verticalAlign">The vertical alignment.</param>
        protected void GetFitAlignment(out Fit fit, out HorizontalAlign horizontalAlign, out VerticalAlign verticalAlign)
        {
            // Copies the current settings so the calculation reads them once.
            fit = Fit;
            horizontalAlign = HorizontalAlign;
            verticalAlign = VerticalAlign;
        }

        /// <inheritdoc />
        protected override void FillSerializableFields(IDataFields fields)
        {
            // Base fields are registered first so the layout fields follow them.
            base.FillSerializableFields(fields);

            fields.ForType<FitLayout>()
                .Add<IViewport>(nameof(FitRange), r => r.FitRange, (r, v) => r.FitRange = v)
                .Add<Fit>(nameof(Fit), r => r.Fit, (r, v) => r.Fit = v)
                .Add<HorizontalAlign>(nameof(HorizontalAlign), r => r.HorizontalAlign, (r, v) => r.HorizontalAlign = v)
                .Add<VerticalAlign>(nameof(VerticalAlign), r => r.VerticalAlign, (r, v) => r.VerticalAlign = v);
        }

        /// <summary>
        /// Gets the rectangle that fully occupies the top edge of the display rectangle.
        /// </summary>
        /// <value>
        /// The rectangle that occupies the top.
        /// </value>
        /// <remarks>
        /// This rectangle defines a region for full-width legends or captions
        /// </remarks>
        public static Extent FullWidthAtTop => new Extent(0.0f, 0.0f, 1.0f, 0.1f);

        /// <summary>
        /// Gets the rectangle that fully occupies the bottom edge of the display rectangle.
        /// </summary>
        /// <value>
        /// The rectangle that occupies the bottom.
        /// </value>
        public static Extent FullWidthAtBottom => new Extent(0.0f, 0.9f, 1.0f, 0.1f);

        /// <summary>
        /// Gets the full height rectangle (aligned at left).
        /// </summary>
        /// <value>
        /// The full height rectangle.
        /// </value>
        public static Extent FullHeightAtLeft => new Extent(0.0f, 0.0f, 0.1f, 1.0f);

        /// <summary>
        /// Gets the <see cref="Extent"/> (x, y, width, height) that full fills the full area.
        /// </summary>
        /// <value>
        /// The full.
        /// </value>
        public static Extent Full => new Extent(0.0f, 0.0f, 1.0f, 1.0f);

        /// <summary>
        /// Gets the image range fit.
        /// </summary>
        /// <value>
        /// The image range fit.
        /// </value>
        public IViewport FitRange { get; private set; }

        /// <summary>
        /// Gets the type of fitting.
        /// </summary>
        /// <value>
        /// The type of fitting.
        /// </value>
        public Fit Fit { get; private set; }

        /// <summary>
        /// Gets the horizontal alignment.
        /// </summary>
        /// <value>
        /// The horizontal alignment.
        /// </value>
        public HorizontalAlign HorizontalAlign { get; private set; }

        /// <summary>
        /// Gets the vertical alignment.
        /// </summary>
        /// <value>
        /// The vertical alignment.
        /// </value>
        public VerticalAlign VerticalAlign { get; private set; }
    }
}
