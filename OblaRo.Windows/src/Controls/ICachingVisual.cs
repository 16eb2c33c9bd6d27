using System.Windows.Media;

using OblaRo.Spatial;
using OblaRo.Threading;

namespace OblaRo.Windows.Controls
{
    /// <summary>
    /// Interface for a visual object that presents a static content that needs to 
    /// be periodically captured as a native platform object type.
    /// </summary>
    public interface ICachingVisual : IHasDispatcher
	{
        /// <summary>Invalidates the visual as needing a new rendering.</summary>
        void InvalidateRender();


        /// <summary>Render the visual content to a cached bitmap for capture.</summary>
        void Render();

        /// <summary><c>true</c> if the holding target has been rendered, <c>false</c> otherwise.</summary>
        bool IsRenderValid { get; }

        /// <summary>Visual to be captured for export.</summary>
        Visual CaptureTarget { get; }

        /// <summary>the scale factor to backing device drawing space.</summary>
        Vector CaptureScale { get; }

        /// <summary>Extent of the the full captured rendered bounds of the target.</summary>
        Extent FullCacheBounds { get; }
    }
}
