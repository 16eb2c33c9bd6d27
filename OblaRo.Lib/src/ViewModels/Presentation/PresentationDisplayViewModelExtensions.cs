using System.Collections.Generic;
using System.Linq;
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.ViewModels.Presentation
{
    public static class PresentationDisplayViewModelExtensions
    {
        /// <summary>
        /// The pixel bounds that enclose the displays the view models show on, e.g. two 1920x1080
        /// displays side by side give 3840x1080 at the first one's corner; empty when none has a
        /// display.
        /// </summary>
        public static ExtentI GetPixelBounds(this IEnumerable<IPresentationDisplayViewModelBase> displays)
        {
            var bounds = displays.Select(d => d.TargetDisplay).WhereNotNull().Select(d => d.PixelBounds).ToList();
            if (bounds.Count == 0)
                return default;

            return new ExtentI(
                new PointI(bounds.Min(b => b.Left), bounds.Min(b => b.Top)),
                new PointI(bounds.Max(b => b.Right), bounds.Max(b => b.Bottom)));
        }
    }
}
