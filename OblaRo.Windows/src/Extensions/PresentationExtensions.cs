using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Windows.Controls;
using OblaRo.Windows.Devices;
using OblaRo.Windows.Services;

using Size = OblaRo.Spatial.Size;

namespace OblaRo.Windows.Extensions
{
    public static partial class PresentationExtensions
    {
        /// <summary>
        ///     Gets the <see cref="CanvasContainerVisual" /> for the provided ICanvasList.
        /// </summary>
        /// <param name="c">The canvasControl</param>
        /// <returns>
        ///     A CanvasContainerVisual instance or null
        /// </returns>
        public static CanvasContainerVisual GetCanvasVisual(this ICanvasList c)
        {
            return ((c?.Renderer as IWindowsCanvasRenderer))?.Visual;
        }

        /// <summary>
        ///     Converts a size in screen coordinates to a size relative to the visual.
        /// </summary>
        /// <param name="size">
        ///     The size to convert.
        /// </param>
        /// <param name="relativeTo">
        ///     The visual to convert the size relative to.
        /// </param>
        /// <returns>The converted size.</returns>
        public static Size FromScreenSize(this Size size, Visual relativeTo)
        {
            // Maps both corners through the visual's transform, so scaling is applied and the
            // offset of the visual cancels out. For example, at a scale of 2, a 100 by 50 screen
            // size becomes 50 by 25.
            var start = relativeTo.PointFromScreen(new Point(0, 0));
            var end = relativeTo.PointFromScreen(new Point(size.Width, size.Height));
            var diff = end - start;
            return new Size((float)diff.X, (float)diff.Y);
        }

        /// <summary>
        ///     Converts a size relative to the visual to a size in screen coordinates.
        /// </summary>
        /// <param name="size">
        ///     The size to convert.
        /// </param>
        /// <param name="relativeTo">
        ///     The visual to convert the size relative to.
        /// </param>
        /// <returns>The converted size.</returns>
        public static Size ToScreenSize(this Size size, Visual relativeTo)
        {
            var start = relativeTo.PointToScreen(new Point(0, 0));
            var end = relativeTo.PointToScreen(new Point(size.Width, size.Height));
            var diff = end - start;
            return new Size((float)diff.X, (float)diff.Y);
        }

        /// <summary>
        ///     Converts a WPF <see cref="MouseEventArgs"/> to <see cref="WindowsMouseAction"/>.
        /// </summary>
        /// <param name="e">The event data</param>
        /// <param name="el">The element to extract the action</param>
        /// <param name="positionTransform">The position transform</param>
        /// <returns>
        ///     A <see cref="WindowsMouseAction"/> that contains the event data.
        /// </returns>
        public static WindowsMouseAction ToMouseAction(this MouseEventArgs e, IInputElement el, 
            ITransform positionTransform = null)
        {
            return WindowsMouseAction.Create(e, el, positionTransform);
        }

        /// <summary>
        ///     Finds the first child of the CanvasVisual that displays the provided item.
        /// </summary>
        /// <param name="v">The CanvasVisual to Search</param>
        /// <param name="item">The item to search for</param>
        /// <param name="useEquivalency">When true, match comparison is performed using IsEquivalent</param>
        /// <returns>
        ///     The child item if found otherwise null.
        /// </returns>
        public static ItemVisual<CanvasDrawing> FindFirstChild(this CanvasVisual v,
            CanvasDrawing item, bool useEquivalency = false)
        {
            return FindFirstChild<ItemVisual<CanvasDrawing>>(v, item, useEquivalency);
        }

        /// <summary>
        ///     Finds the first child of the CanvasVisual that displays the provided item.
        /// </summary>
        /// <param name="v">The CanvasVisual to Search</param>
        /// <param name="item">The item to search for</param>
        /// <param name="useEquivalency">When true, match comparison is performed using IsEquivalent</param>
        /// <returns>
        ///     The child item if found otherwise null.
        /// </returns>
        public static TVisual FindFirstChild<TVisual>(this CanvasVisual v, 
            CanvasDrawing item, bool useEquivalency = false)
            where TVisual : ItemVisual<CanvasDrawing>
        {
            // Only direct children are searched. Without useEquivalency, items are matched by
            // reference.
            return v.Children.OfType<TVisual>()
                .FirstOrDefault(c => useEquivalency
                    ? c.Item.IsEquivalent(item)
                    : c.Item == item);
        }

        //Locates the nearest visual of p that can be zoomed or annotated.
        public static CanvasDrawingVisual FindAnnotatedVisual(this CanvasDrawingVisual p)
        {
            //Canvases, panes and overlays are never annotated.
            if (p.Item is Canvas || p.Item is MediaPane || p.Item is OverlayContainer)
            {
                return null;
            }

            //Walk up to parent pane/canvas.
            return FindVisual(p, i => i.Item.IsInteractive &&
                (i.Item.CanUserZoom || ((i.Item as AnnotatedDrawing)?.CanHaveChildAnnotations ?? false)));
        }

        /// <summary>
        /// Returns the nearest MediaPane visual, with the same fallback search as FindVisual.
        /// </summary>
        public static CanvasDrawingVisual FindPaneVisual(this CanvasDrawingVisual p)
        {
            return FindVisual(p, i => i.Item is MediaPane);
        }

        public static CanvasDrawingVisual FindVisual(this CanvasDrawingVisual p,
            Func<CanvasDrawingVisual, bool> predicate)
        {
            var curr = p;
            while (curr != null)
            {
                if (predicate(curr))
                {
                    return curr;
                }

                //If we encounter an annotation, jump to the pane that owns it
                //and find the visual of the annotation's pane. The annotation's 
                //parent might not itself be a pane.
                var item = curr.Item;
                if (item is AnnotationDrawing annotation)
                {
                    // The canvas search starts from the starting visual p, not from curr. The
                    // annotation's owner is then looked up under that canvas, because the owner's
                    // visual is not an ancestor of the annotation.
                    var annotationCanvas = p.FindAncestors<CanvasDrawingVisual>(a => a.Item is Canvas)
                        .FirstOrDefault();
                    curr = annotationCanvas?.FindDescendants<CanvasDrawingVisual>(a => a.Item == annotation.Owner)
                        .FirstOrDefault();
                }
                else
                {
                    // The walk stops at the first parent that is not a CanvasDrawingVisual, and
                    // the search then falls back to the whole subtree.
                    curr = curr.Parent as CanvasDrawingVisual;
                }
            }

            //Walk the full visual tree.
            return p.FindDescendants<CanvasDrawingVisual>(predicate).FirstOrDefault();
        }

        public static void DrawDebugOverlay(this DrawingContext context, Spatial.Extent bounds,
            params string[] messages)
        {
            var rect = bounds.ToRect();
            // A translucent random fill per call makes overlapping debug overlays easy to tell
            // apart.
            var c = OblaRo.Drawing.Color.Random(32, 32);
            context.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B)),
                new Pen(Brushes.White, 1), rect);

            var texts = new List<FormattedText>();
            foreach (var message in messages)
            {
                AddBoundedText(message, 12, 1, texts);
            }
            DrawBoundedText(context, rect, texts);
        }

        private static void DrawBoundedText(DrawingContext context, Rect bounds, List<FormattedText> texts)
        {
            var textsToDraw = new List<FormattedText>();
            var maxWidth = 0d;
            var totalHeight = 0d;

            foreach (var ft in texts)
            {
                //Skip texts that are too long.
                if (ft.Width > bounds.Width)
                {
                    // A line wider than the bounds is dropped, but later lines that fit are still
                    // drawn.
                    continue;
                }

                //Stop once we exceed the bounds.
                if (totalHeight + ft.Height > bounds.Height)
                {
                    // Lines are kept in order until the height is used up, so the last messages
                    // are the first to be cut.
                    break;
                }

                totalHeight += ft.Height;
                maxWidth = Math.Max(maxWidth, ft.Width);
                textsToDraw.Add(ft);
            }

            // Puts the backing box in the bottom-right corner, inset by 2. With no lines kept, the
            // box has zero size.
            bounds = new Rect(bounds.Right - maxWidth - 2, bounds.Bottom - totalHeight - 2, maxWidth, totalHeight);

            context.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromArgb(128, 0, 0, 0)),
                null, bounds);

            var right = bounds.Left;
            var top = bounds.Top;

            foreach (var text in textsToDraw)
            {

                // Right-aligns each line inside the box.
                context.DrawText(text, new Point(right + maxWidth - text.Width, top));
                top += text.Height;
            }
        }

        /// <summary>
        ///     Determines whether the drawing's fill or stroke uses a pattern brush.
        /// </summary>
        /// <param name="i">The drawing</param>
        /// <returns>
        ///     True if the fill or the stroke brush of the drawing is a pattern brush; 
        ///     otherwise false.
        /// </returns>
        public static bool HasComplexBrush(this CanvasDrawing i)
        {
            return i?.GetFill() is PatternBrush || i?.GetStroke()?.Brush is PatternBrush;
        }

        public static bool IsMediaCropped(this CanvasDrawing i)
        {
            var media = i.FindFirstMedia();
            // A drawing without media counts as not cropped.
            return media?.IsCropped() == true;
        }

        public static bool HasFailedMedia(this CanvasDrawing i)
        {
            if (i is MediaDrawing mediaDrawing)
            {
                return mediaDrawing.HasFailedMedia;
            }

            // A null drawing, or one without media, counts as not failed.
            return i?.Media?.Status.IsAllFailed() == true;
        }
    }
}
