using OblaRo;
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
    public abstract class OwnedDrawingVisualBase : DrawingVisual, IHasOwner
    {
        /// <summary>
        /// Starts false, so the first Render call after attaching draws even if no property has
        /// changed.
        /// </summary>
        bool _isRenderValid;
        bool _isVisible = true;

        #region C O N S T R U C T O R S

        /// <summary>
        /// Create a new instance of the <see cref="OwnedDrawingVisualBase"/> class.
        /// </summary>
        /// <param name="owner">The object to assigned as the owner of this instance.</param>
        public OwnedDrawingVisualBase(object owner, ICanvasContext canvasContext)
        {
            Owner = owner;
            CanvasContext = canvasContext;
        }

        #endregion  // C O N S T R U C T O R S
        #region P R O P E R T I E S 

        /// <summary>
        /// Gets/Sets whether this shape has completed its render cycle.
        /// </summary>
        protected bool IsRenderValid
        {
            get { return _isRenderValid; }
            // Set only stores the flag; changing it does not itself trigger a render.
            set { Set(ref _isRenderValid, value); }
        }

        /// <summary>
        /// Gets the current context of the running canvas instance.
        /// </summary>
        protected ICanvasContext CanvasContext { get; }

        /// <summary>
        /// Gets/Sets whether this object should render.
        /// </summary>
        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                // Hiding invalidates too, so the next Render clears the content rather than
                // leaving the last drawing on screen.
                if (!Set(ref _isVisible, value)) return;
                InvalidateRender();
            }
        }

        /// <summary>
        /// Gets the distinct owner instance of this shape. The owner is responsible for rendering this object.
        /// </summary>
        public object Owner { get; }

        #endregion  // P R O P E R T I E S
        #region P U B L I C    M E T H O D S

        public virtual void OnAttached() { }

        public virtual void OnDetached() { }

        /// <summary>
        /// Perform an action on this instance to indicate it needs to be rendered.
        /// </summary>
        public void InvalidateRender()
        {
            IsRenderValid = false;
        }

        /// <summary>
        /// Perform the isolated rendering process for this instance. 
        /// </summary>
        public void Render()
        {
            // Renders are skipped until something calls InvalidateRender, so repeated Render calls
            // from the owner cost nothing.
            if (IsRenderValid) return;

            // Without a presentation source the visual is not connected to a display; the flag
            // stays invalid so the pending render happens once it is connected.
            if (PresentationSource.FromVisual(this) == null) return;

            OnRender();
            // Marked valid only after OnRender returns; if it throws, the next Render retries.
            IsRenderValid = true;
        }

        #endregion  // P U B L I C    M E T H O D S
        #region P R O T E C T E D  /  I N T E R N A L    M E T H O D S

        protected virtual void OnRender() { }

        #endregion //  P R O T E C T E D / I N T E R N A L    M E T H O D S
    }
}
