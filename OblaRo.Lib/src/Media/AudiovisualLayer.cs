/*
 * Describes one input of a composition. AudiovisualLayer names a source path (or none), a time
 * range within that source and the layer kind, and keeps a list of AudiovisualLayerState entries
 * telling whether and where its video shows and for how long. States are immutable and can only be
 * made through the ShownAt and Hidden factories. CreateShown probes a file through the media
 * context, picks the layer kind from the probe result and seeds one state sized by the encoding
 * parameters.
 */
using System;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Spatial;
using System.Text;

namespace OblaRo.Media
{
    public class AudiovisualLayerState
    {
        /// <summary>
        /// Private, so states only come from the factories below; Hidden states always carry null
        /// bounds and viewport.
        /// </summary>
        private AudiovisualLayerState(
            TimeSpan? duration,
            ExtentI? bounds,
            Viewport viewport,
            bool isVideoHidden)
        {
            Duration = duration;
            Bounds = bounds;
            IsVideoHidden = isVideoHidden;
            Viewport = viewport;
        }

        public override string ToString()
        {
            // A null Duration prints as the literal word "duration".
            string d = (Duration is TimeSpan t) ? t.ToString() : "duration";

            if(IsVideoHidden)
                return $"[Hidden for {d}]";

            if (Bounds is ExtentI r)
                return $"[Shown at ({Bounds}) for {d} view=({Viewport?.NormalizedBounds})]";

            return $"[Shown for {d} view=({Viewport?.NormalizedBounds})]";
        }

        public static AudiovisualLayerState ShownAt(ExtentI bounds, Viewport viewport, TimeSpan duration)
        {
            return new AudiovisualLayerState(duration, bounds, viewport, false);
        }

        /// <summary>
        /// Overloads without a duration leave Duration null, and overloads without a viewport leave
        /// Viewport null.
        /// </summary>
        public static AudiovisualLayerState ShownAt(ExtentI bounds, Viewport viewport = null)
        {
            return new AudiovisualLayerState(null, bounds, viewport, false);
        }

        public static AudiovisualLayerState ShownAt(ExtentI bounds, TimeSpan duration)
        {
            return new AudiovisualLayerState(duration, bounds, null, false);
        }

        public static AudiovisualLayerState Hidden(TimeSpan duration)
        {
            return new AudiovisualLayerState(duration, null, null, true);
        }

        public static AudiovisualLayerState Hidden()
        {
            return new AudiovisualLayerState(null, null, null, true);
        }

        public TimeSpan? Duration { get; }
        public ExtentI? Bounds { get; }
        public Viewport Viewport { get; }
        public bool IsVideoHidden { get; }
    }

    public class AudiovisualLayer
    {
        public AudiovisualLayer(string sourcePath, TimeRange sourceRange, AudiovisualLayerType type)
        {
            Type = type;
            SourceRange = sourceRange;
            SourcePath = sourcePath;
        }

        /// <summary>
        /// Makes a layer with no source path.
        /// </summary>
        public AudiovisualLayer(TimeRange sourceRange, AudiovisualLayerType type)
        {
            Type = type;
            SourceRange = sourceRange;
            SourcePath = null;
        }

        public override string ToString()
        {
            var s = new StringBuilder();
            s.AppendLine($"[{Type}: {SourceRange}; {SourcePath}]");
            foreach(var state in States) {
                s.AppendLine("  " + state.ToString());
            }
            return s.ToString();
        }

        /// <summary>
        /// Video and audio are combined only when the file has both moving video and audio. A file
        /// with audio but no moving video, such as a still frame with sound, becomes AudioOnly, and
        /// anything else, including a file with neither, becomes VideoOnly. A null range covers the
        /// whole probed duration from zero.
        /// </summary>
        public static AudiovisualLayer CreateShown(string path, TimeRange? range, AudiovisualEncodingParameters param, IMediaContext mediaContext)
        {
            IAudiovisualInfo info = mediaContext.AudiovisualProbe.GetMediaInfo(path);
            AudiovisualLayerType type = (info.HasMotionVideo() && info.HasAudio)
                ? AudiovisualLayerType.VideoAndAudio
                : (info.HasAudio ? AudiovisualLayerType.AudioOnly : AudiovisualLayerType.VideoOnly);

            TimeRange r = range ?? new TimeRange(TimeSpan.Zero, info.Duration);
            var layer = new AudiovisualLayer(path, r, type);

            // A video layer gets one open-ended ShownAt state sized by the encoding parameters.
            // Any other layer gets a Hidden state lasting the range's duration, and in that case
            // the parameters are not used.
            if (layer.HasVideo) {
                SizeI v = param.GetScaledResolution(info.VideoStream.Resolution);
                ExtentI b = new ExtentI(v);
                layer.States.Add(AudiovisualLayerState.ShownAt(b));
            } else {
                layer.States.Add(AudiovisualLayerState.Hidden(r.Duration));
            }

            return layer;
        }

        public bool HasAudio
        {
            get => Type.EqualsAny(AudiovisualLayerType.AudioOnly, AudiovisualLayerType.VideoAndAudio);
        }

        public bool HasVideo
        {
            get => Type.EqualsAny(AudiovisualLayerType.VideoOnly, AudiovisualLayerType.VideoAndAudio);
        }

        /// <summary>
        /// Unlike HasVideo, this also counts Image layers, which CreateShown never produces.
        /// </summary>
        public bool HasVideoOrImage
        {
            get => Type.EqualsAny(
                AudiovisualLayerType.VideoOnly, AudiovisualLayerType.VideoAndAudio,
                AudiovisualLayerType.Image);
        }

        public AudiovisualLayerType Type { get; }
        public string SourcePath { get; }
        public TimeRange SourceRange { get; }
        public IndexedList<AudiovisualLayerState> States { get; } = new IndexedList<AudiovisualLayerState>();
    }
}
