using OblaRo.Services;
using System.Windows;
using System.Windows.Media;
using static OblaRo.PropertyHelper;

namespace OblaRo.Windows.Controls
{
    /// <summary>
    ///  A vector object that supplies the ability to describe a drawing with shapes, video, and text. The owner 
    ///  of this instance can render this object via the rendering context when needed.
    /// </summary>
    public class OwnedDrawingVisual : OwnedDrawingVisualBase, IHasOwner
    {
        Drawing _sourceDrawing;
        Brush _background;

        #region C O N S T R U C T O R S

        /// <summary>
        /// Create a new instance of the <see cref="OwnedDrawingVisual"/> class.
        /// </summary>
        /// <param name="owner">The canvas drawing instance to assigned as the owner of this instance.</param>
        public OwnedDrawingVisual(CanvasDrawingVisual owner) : this(owner, owner.CanvasContext) { }

        /// <summary>
        /// Create a new instance of the <see cref="OwnedDrawingVisual"/> class.
        /// </summary>
        /// <param name="owner">The effect shape instance to assigned as the owner of this instance.</param>
        public OwnedDrawingVisual(EffectRenderer owner) : this(owner, owner.Owner.CanvasContext) { }

        /// <summary>
        /// Create a new instance of the <see cref="OwnedDrawingVisual"/> class.
        /// </summary>
        /// <param name="owner">The object to assigned as the owner of this instance.</param>
        public OwnedDrawingVisual(object owner, ICanvasContext canvasContext) : base(owner, canvasContext)
        {
            // The group is created once and stays for the life of the instance; SourceDrawing
            // swaps only its children, so the group reference drawn in OnRender never changes.
            DrawingGroup = new DrawingGroup();
            // High quality scaling is set on the group so that any bitmap inside a source drawing
            // is resampled smoothly when the canvas scales it.
            RenderOptions.SetBitmapScalingMode(DrawingGroup, BitmapScalingMode.HighQuality);
        }

        #endregion  // C O N S T R U C T O R S
        #region P R O P E R T I E S

        /// <summary>
        /// Gets the actual Drawing Group's drawing attached to this instance.
        /// </summary>
        protected DrawingGroup DrawingGroup { get; }

        /// <summary>
        /// Gets/Sets the background for this drawing visual instance.
        /// </summary>
        public Brush Background
        {
            get { return _background; }
            set
            {
                // Set returns false when the value is unchanged, so assigning the same brush does
                // not force a redraw.
                if (!Set(ref _background, value)) return;
                InvalidateRender();
            }
        }

        /// <summary>
        /// Gets/Sets the source drawing to render.
        /// </summary>
        public Drawing SourceDrawing
        {
            get { return _sourceDrawing; }
            set
            {
                if (!Set(ref _sourceDrawing, value)) return;
                // At most one child is kept: the previous drawing is always removed before the new
                // one is added, and a null value leaves the group empty.
                DrawingGroup.Children.Clear();
                if (value != null)
                {
                    DrawingGroup.Children.Add(value);
                }

                InvalidateRender();
            }
        }

        #endregion // P R O P E R T I E S

        #region P U B L I C    M E T H O D S

        /// <summary>
        /// Each assignment below invalidates the render on a change, so clearing an already empty
        /// visual causes no redraw.
        /// </summary>
        public virtual void Clear()
        {
            Background = default;
            SourceDrawing = null;
        }

        #endregion  // P U B L I C    M E T H O D S
        #region P R O T E C T E D  /  I N T E R N A L    M E T H O D S

        protected override void OnRender()
        {
            // RenderOpen replaces the visual's previous content, so when hidden or without a
            // source the visual ends up blank rather than keeping the old drawing.
            using var dc = RenderOpen();
            if (IsVisible && SourceDrawing is Drawing z)
            {
                var background = Background;
                if (background != null)
                {
                    // The background fills only the source drawing's bounds, not the whole canvas;
                    // no pen is passed, so no outline is drawn.
                    dc.DrawRectangle(background, null, z.Bounds);
                }
                dc.DrawDrawing(DrawingGroup);
            }
        }

        #endregion //  P R O T E C T E D / I N T E R N A L    M E T H O D S
    }
}
