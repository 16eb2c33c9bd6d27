using OblaRo.Spatial;
using System;
using System.Collections.Generic;

namespace OblaRo.Drawing
{
    /// <summary>
    /// Represents an interactive operation to alter the <see cref="DateTimeRange"/> visible
    /// in the timeline
    /// </summary>
    public class ZoomTimelineInteraction : DrawingInteraction
    {
        /// <summary>
        /// Gets the initial visible range at the beginning of the interaction
        /// </summary>
        private DateTimeRange? _initialVisibleRange;

        /// <summary>
        /// Alters the <see cref="TimelineDrawing"/>'s visible <see cref="DateTimeRange"/> if
        /// possible
        /// </summary>
        /// <param name="factor">The relative amount to zoom the visible range
        /// <para>Only the sign of the value is taken into account.</para></param>
        /// <param name="relativePosition">The position, in device coordinates relative to the <see cref="CanvasDrawing.Bounds"/> of
        /// <see cref="Interaction{T}.Target"/> that the zoom operation takes effect where the <see cref="Point.X"/>
        /// component identifies the <see cref="DateTime"/> the visible range will anchor around.</param>
        /// <returns>True if the visible range is altered, otherwise false</returns>
        public bool Zoom(float factor, Point relativePosition)
        {
            if (this.Target is not TimelineDrawing timeline)
            {
                return false;
            }

            // Determine the time range at the anchor point.
            var oldRange = timeline.VisibleRange;
            // The anchor date stays fixed under the cursor while both sides of the range scale
            // around it.
            var anchorDate = timeline.XToDate(relativePosition.X);

            // Scale the time, in seconds, on either side of the anchor point.
            var duration = oldRange.Duration.TotalSeconds;
            // Fraction of the drawing width left of the cursor; for example X = 100 on a 400 wide
            // timeline gives 0.25.
            var position = (relativePosition.X - timeline.Bounds.X) / timeline.Bounds.Width;
            // Only the sign of factor matters: negative narrows the visible range to 75%,
            // otherwise it widens it to 133%.
            var changeFactor = factor < 0 ? .75f : 1.33f;
            // For example a 100 second range at position 0.25 zooming in gives 18.75 seconds
            // before the anchor and 56.25 after.
            double start = position * duration * changeFactor;
            double end = (1 - position) * duration * changeFactor;
            var startTime = TimeSpan.FromSeconds(start);
            var endTime = TimeSpan.FromSeconds(end);

            // Validate the start time:end time for reasonableness.
            var newValue1 = anchorDate - startTime;
            var newValue2 = anchorDate + endTime;
            // An empty or reversed range is rejected and the visible range is left as it was.
            if (newValue1 >= newValue2)
            {
                return false;
            }

            // Alter the visible range accordingly.
            var newRange = new DateTimeRange(newValue1, newValue2);
            timeline.SetVisibleRange(newRange);
            return true;
        }

        protected override void OnBegin()
        {
            base.OnBegin();

            // Determine the original visible range when interactive state starts.
            if (this.Target is TimelineDrawing timeline)
            {
                this._initialVisibleRange = timeline.VisibleRange;
            }
        }

        protected override void OnCancel()
        {
            // The base cancel may clear the target, so it is read first.
            var target = this.Target;     // save for local use before calling base

            base.OnCancel();

            // Restore the original visible range if possible.
            var range = this._initialVisibleRange;
            if (target is TimelineDrawing timeline &&
                range != null)
            {
                // Restores the visible range captured in OnBegin, since it is not part of the
                // layout, shape or style the base restores.
                timeline.SetVisibleRange(range.Value);
            }

            this._initialVisibleRange = null;
        }

        protected override CanvasChange OnEnd()
        {
            // The base end may clear the target, so it is read first.
            var target = this.Target;     // save for local use before calling base
            var change = base.OnEnd();

            if (target is TimelineDrawing timeline)
            {
                // Include a notification to the rest of the application of the zoom operation.
                var changes = new List<CanvasChange>() { change };

                var initialRange = this._initialVisibleRange;
                var finalRange = timeline.VisibleRange;

                if (initialRange != null)
                {
                    // The visible range is not covered by the base change, so undo and redo of the
                    // zoom are added as a separate change combined with it.
                    var changeItem = new DelegatedCanvasChange(
                        _ => timeline.SetVisibleRange(initialRange.Value),
                        _ => timeline.SetVisibleRange(finalRange));

                    changes.Add(changeItem);
                }

                change = CanvasChange.Create(changes.ToArray());
            }

            this._initialVisibleRange = null;
            return change;
        }
    }
}
