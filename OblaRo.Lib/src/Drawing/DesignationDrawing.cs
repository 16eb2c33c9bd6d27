/*
 * A drawing container tied to a media record set, with separate range layouts for a video and its
 * text, plus properties for the video drawing, a scrolling text, the video timeline, a designation
 * and the video's time range.
 */
using OblaRo.Dto;
using OblaRo.Drawing.Animation;
using OblaRo.Models;
using OblaRo.Services;
using ITimeline = OblaRo.Graphics.Animation.ITimeline;

namespace OblaRo.Drawing {
    public class DesignationDrawing : DrawingContainer {
        /// <summary>
        /// The record set is assigned only after the base constructor has run with the canvas
        /// context.
        /// </summary>
        public DesignationDrawing(MediaRecordSet record, ICanvasContext canvasContext) : base(canvasContext) => this.RecordSet = record;

        /// <summary>
        /// The copy shares this drawing's record set and canvas context instances.
        /// </summary>
        public override CanvasDrawing CloneEmpty() => new DesignationDrawing(this.RecordSet, this.CanvasContext);

        protected AudioVisualDrawing Video { get; }
        protected DrawingContainer TextContainer { get; }
        protected ScrollingText Text { get; set; }

        public RangeLayout VideoLayout { get; } = new RangeLayout();
        public RangeLayout TextLayout { get; } = new RangeLayout();
        public MediaRecordSet RecordSet { get; }
        public ITimeline VideoTimeline { get; private set; }
        public Designation Designation { get; }
        public TimeRange VideoRange { get; }
    }
}
