using OblaRo.Models;

namespace OblaRo.IO.Export
{
    /// <summary>
    /// One piece of a video export: the span of a source video file that a clip or a scene plays.
    /// </summary>
    public class VideoExportClip
    {
        /// <summary>
        /// A clip plays its range of the segment it belongs to.
        /// </summary>
        public VideoExportClip(IClipRecord clip)
            : this(clip, clip.MediaSourceRecord, clip.TimeRange)
        {
        }

        /// <summary>
        /// A scene plays the range of its attachment in the attachment's source video.
        /// </summary>
        public VideoExportClip(ISceneRecord scene)
            : this(scene, scene.MediaSourceRecord, scene.TimeRange)
        {
        }

        private VideoExportClip(IMediaRecord record, IMediaSourceRecord? source, TimeRange timeRange)
        {
            Record = record;
            Source = source;
            TimeRange = timeRange;
        }

        /// <summary>
        /// The clip or scene exported.
        /// </summary>
        public IMediaRecord Record { get; }

        /// <summary>
        /// The record of the video file played; null when the record has none.
        /// </summary>
        public IMediaSourceRecord? Source { get; }

        /// <summary>
        /// The part of the source video played.
        /// </summary>
        public TimeRange TimeRange { get; }

        /// <summary>
        /// The path of the source video file, when the file is there.
        /// </summary>
        public bool TryFindSourcePath(out string? path)
        {
            path = null;
            return Source is not null && Source.TryFindExistingMediaPath(out path);
        }
    }
}
