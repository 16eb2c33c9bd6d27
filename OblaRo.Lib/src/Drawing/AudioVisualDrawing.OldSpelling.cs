/*
 * A media drawing whose media must be audio-visual and which serves that media as its animation
 * timeline. Unbinding from a canvas pauses the timeline, with the pause task's faults sent to
 * HandleFaulted.
 */
using OblaRo.Dto;
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using ITimelineSource = OblaRo.Graphics.Animation.ITimelineSource;
using ITimeline = OblaRo.Graphics.Animation.ITimeline;

namespace OblaRo.Drawing {
    public class AudioVisualDrawing : MediaDrawing, ITimelineSource {
        public AudioVisualDrawing(MediaRecordSet record) : base(record) { }

        public override CanvasDrawing CloneEmpty() => new AudioVisualDrawing(this.RecordSet);

        protected override void UnbindCanvas(Canvas canvas) {
            base.UnbindCanvas(canvas);
            this.Timeline?.Pause().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        public override bool CanHaveChildAnnotations => false;

        public new IAudioVisualMedia Media {
            get {
                var media = base.Media;
                // Null media passes through as null. Any other media that isn't an
                // IAudioVisualMedia fails the guard before the cast.
                if(media != null) Guard.IsOfType<IAudioVisualMedia>(media, "media");
                return (IAudioVisualMedia)media;
            }
        }
        public ITimeline Timeline => this.Media;
    }
}
