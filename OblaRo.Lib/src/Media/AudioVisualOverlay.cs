/*
 * Settable description of an overlay: a source path, optional pixel bounds and time range, and
 * audio and video inclusion flags.
 */
using OblaRo.Spatial;
using System;

namespace OblaRo.Media
{
    public class AudioVisualOverlay
    {
        public ExtentI? Bounds { get; set; }
        public String Path { get; set; }
        public Boolean IncludeAudio { get; set; }
        public Boolean IncludeVideo { get; set; }

        public TimeRange? TimeRange { get; set; }
    }
}
