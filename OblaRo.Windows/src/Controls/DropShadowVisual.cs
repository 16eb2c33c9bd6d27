using OblaRo.Drawing.Effects;
using OblaRo.Services;

using WinMedia = System.Windows.Media;
using OblaRo.Controls;

namespace OblaRo.Windows.Controls {
    /// <summary>
    /// The drop shadow of a canvas drawing: its background drawing again, with the platform drop
    /// shadow effect, in a visual placed beneath the drawing's content.
    /// </summary>
    public class DropShadowVisual : WinMedia.ContainerVisual {
        public DropShadowVisual(CanvasDrawingVisual owner, DropShadowEffect effect) {
            Owner = owner;
            DrawingVisual = new OwnedDrawingVisual(owner);

            var mediaProvider = (IWpfMediaProvider)owner.CanvasContext.MediaProvider;
            DrawingVisual.Effect = mediaProvider.GetPlatformEffect(effect, owner.CanvasContext);

            Children.Add(DrawingVisual);
            Refresh();
        }

        public CanvasDrawingVisual Owner { get; }

        /// <summary>
        /// The visual that draws the shadowed drawing.
        /// </summary>
        public OwnedDrawingVisual DrawingVisual { get; }

        /// <summary>
        /// Takes up the owner's current background drawing and visibility.
        /// </summary>
        public void Refresh() {
            DrawingVisual.IsVisible = Owner.IsItemVisible;
            DrawingVisual.SourceDrawing = Owner.Background.SourceDrawing;
            DrawingVisual.Render();
        }
    }
}
