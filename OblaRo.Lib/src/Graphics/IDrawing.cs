using OblaRo.Collections;
using OblaRo.Graphics.Geometry;
using OblaRo.Graphics.Layout;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Models;

namespace OblaRo.Graphics
{
    /// <summary>
    /// A node of a drawing tree: a styled shape laid out in its parent, with child drawings.
    /// Renderers draw it, and note which of them have drawn it since it last changed.
    /// </summary>
    public interface IDrawing : ITransformable, IChild, IParent, IHasDescendants, IHeirarchical
    {
        new IDrawing Parent { get; set; }

        new IReadOnlyArray<IDrawing> Children { get; }

        new IReadOnlyArray<IDrawing> Descendants { get; }

        int ChildCount { get; }

        int Id { get; set; }

        IStyle Style { get; set; }

        IGeometry Shape { get; set; }

        ILayout Layout { get; set; }

        ILayoutTransform LayoutTransform { get; }

        Extent LayoutBounds { get; }

        Extent StyledBounds { get; }

        ICanvasContext CanvasContext { get; }

        void AddChild(IDrawing drawing);

        void RemoveChild(IDrawing drawing);

        void SetChildren(params IDrawing[] drawings);

        bool IsRenderValid(int rendererId);

        void ValidateRender(int rendererId);

        bool IsLayoutValid();

        bool ValidateLayout();

        void InvalidateLayout();

        void InvalidateRender();

        /// <summary>
        /// Holds back render invalidation until the returned scope is disposed; the drawing is
        /// then laid out and rendered again once.
        /// </summary>
        IDisposable BeginInvalidationScope();
    }

    /// <summary>
    /// The root drawing shown by a canvas view.
    /// </summary>
    public interface ICanvas : IDrawing
    {
        new ICanvasContext CanvasContext { get; }

        /// <summary>
        /// Shows the media of the record sets, replacing what the canvas showed.
        /// </summary>
        void ShowMedia(IReadOnlyList<MediaRecordSet> records, bool reuseActivePaneIfPossible = false);
    }
}
