/*
 * Extension helpers that query a canvas drawing's content and style, and manage media lifetimes.
 * Content checks walk the drawing's descendant media drawings and test the type of each media
 * source record. Style helpers read fill, stroke, blend mode, effects, viewport and mask, and
 * return neutral values when a style part is absent. HoldMediaReference gathers every media item
 * used by a set of drawings and adds a reference to each. It returns a disposable that removes
 * those references, so callers must dispose it once the media is no longer needed.
 */
using System;
using System.Collections.Concurrent;

using System.Linq;

using System.Threading.Tasks;

using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Spatial;
using OblaRo.Utils;
using StrokeJointStyle = OblaRo.Graphics.StrokeJointStyle;

namespace OblaRo.Drawing
{
    #region Internal Types
    public static class DrawingExtensions
    {
        public static bool HasAudiovisualContent(this ICanvasDrawing c)
        {
            if (c == null)
            {
                return false;
            }

            // A null drawing gives false. Otherwise the result is true as soon as one descendant
            // AudiovisualDrawing has a media source record that is an AudiovisualSegment.
            return c.Children.DescendantMediaDrawings
                .OfType<AudiovisualDrawing>()
                .Select(a => a.RecordSet.MediaSourceRecord)
                .OfType<AudiovisualSegment>()
                .Any();
        }

        public static bool HasDepositionContent(this ICanvasDrawing c)
        {
            if (c == null)
            {
                return false;
            }

            // Same walk as HasAudiovisualContent, but it matches DepositionSegment records
            // instead.
            return c.Children.DescendantMediaDrawings
                .OfType<AudiovisualDrawing>()
                .Select(a => a.RecordSet.MediaSourceRecord)
                .OfType<DepositionSegment>()
                .Any();
        }

        /// <summary>
        /// A null or empty array returns a new Disposable without touching any media. If any
        /// AddReference task faults, the await throws and no disposable is returned.
        /// </summary>
        public static async Task<IDisposable> HoldMediaReference(this IReadOnlyArray<CanvasDrawing> drawings)
        {
            if (drawings == null || drawings.Count == 0)
            {
                return new Disposable();
            }

            var media = new System.Collections.Generic.List<IMedia>();
            foreach (CanvasDrawing f in drawings)
            {
                // Media reached directly through each drawing or its descendants' Media property.
                var m1 = f.FindRelations<CanvasDrawing>(RelationScope.CurrentAndDescendants)
                    .Select(i => i.Media)
                    .WhereNotNull();

                // Media reached indirectly, where a FilledStyle's fill is a MediaBrush. Drawings
                // without such a fill give null here, and WhereNotNull drops them.
                var m2 = f.FindRelations<CanvasDrawing>(RelationScope.CurrentAndDescendants)
                    .Select(i => (i.Style as FilledStyle)?.Fill as MediaBrush)
                    .Select(b => b?.Media)
                    .WhereNotNull();

                media.AddRange(m1);
                media.AddRange(m2);
            }

            // Media found by both paths, or by several drawings, lands in one list before Dedupe.
            media.Dedupe();

            // All references are added concurrently, and the method continues only after every one
            // has completed.
            await Task.WhenAll(media.Select(i => i.AddReference()));

            // action performed when disposed
            var action = new DeferredAction(() =>
            {
                foreach (IMedia i in media)
                {
                    // RemoveReference is not awaited, so disposal returns at once. Faults are
                    // passed to HandleFaulted under the background-operation log aspect instead of
                    // being thrown.
                    i.RemoveReference().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
                }
            });

            return action;
        }

        public static bool HasShadow(this CanvasDrawing i)
        {
            return i.Effects.OfType<Drawing.Effects.DropShadowEffect>().Any();
        }

        public static bool IsBlended(this CanvasDrawing i)
        {
            return i.Style.BlendMode != BlendMode.Normal;
        }

        public static bool HasStroke(this CanvasDrawing i)
        {
            // A drawing with no StrokedStyle or no stroke yields thickness 0 here, so it does not
            // count as stroked.
            return GetStrokeThickness(i).IsGreaterThanAndNotEquivalent(0, Tolerance.Offset(0.1f));
        }

        public static Brush GetFill(this CanvasDrawing d)
        {
            return (d?.Style as FilledStyle)?.Fill;
        }

        public static Stroke GetStroke(this CanvasDrawing d)
        {
            return (d?.Style as StrokedStyle)?.Stroke;
        }

        public static float GetStrokeThickness(this CanvasDrawing d)
        {
            return d.GetStrokeThickness(out StrokeJointStyle _);
        }

        public static float GetStrokeThickness(this CanvasDrawing d, out StrokeJointStyle jointStyle)
        {
            Stroke s = d.GetStroke();
            // With no stroke, the joint style falls back to Angled and the thickness to 0.
            jointStyle = s?.JointStyle ?? StrokeJointStyle.Angled;
            return s?.Thickness ?? 0;
        }

        public static bool HasFill(this CanvasDrawing d)
        {
            return d.GetFill() != null;
        }

        /// <summary>
        /// Whether the drawing shows only part of its media: its fill looks at the media through a
        /// viewport that does not take in the whole media.
        /// </summary>
        public static bool IsCropped(this CanvasDrawing d)
        {
            return d.GetFill() is IHasViewport { Viewport: { } viewport } && !viewport.IsFullBounds;
        }

        public static bool IsRemovingSelfOrAncestor(this ICanvasDrawing d)
        {
            // True when FindAncestors returns at least one drawing whose IsRemoving is set.
            return d.FindAncestors<ICanvasDrawing>(a => a.IsRemoving).Count > 0;
        }

        public static bool IsMasked(this ICanvasDrawing d)
        {
            Shape mask = d.Mask;
            Shape shape = d.Shape;
            // Both conditions must hold: a mask must be set and it must be IsEquivalent to the
            // drawing's own shape. A null mask gives false.
            return mask != null && mask.IsEquivalent(shape);
        }
    }
    #endregion
}
