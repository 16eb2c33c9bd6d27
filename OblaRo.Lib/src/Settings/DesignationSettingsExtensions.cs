/*
 * Maps the video size and position presets to numbers for placing media. A size becomes a scale
 * factor, and a position combined with a size becomes a top-left offset in a 0-to-1 space. The Is*
 * helpers group positions by row and by column.
 */
using OblaRo.Spatial;

namespace OblaRo.Settings
{
    public static class DesignationSettingsExtensions
    {
        /// <summary>
        /// QuarterScreen maps to 0.5, SixthScreen to 0.3333 and EighthScreen to 0.25. Any other
        /// value gives 1, full scale.
        /// </summary>
        public static float ToScaleFactor(this VideoSizePreset videoSizePreset)
            => videoSizePreset is VideoSizePreset.QuarterScreen
                    ? 0.5f
                    : videoSizePreset is VideoSizePreset.SixthScreen
                        ? 0.3333f
                        : videoSizePreset is VideoSizePreset.EighthScreen
                            ? 0.25f
                            : 1f;

        /// <summary>
        /// The offset keeps a box of side scale inside the unit square. BottomRight at EighthScreen
        /// (0.25) gives (0.75, 0.75), and MiddleLeft at QuarterScreen (0.5) gives (0, 0.25).
        /// TopLeft and any unlisted value map to (0, 0), and at scale 1 every preset does.
        /// </summary>
        public static Vector ToNormalizedOffset(this VideoPositionPreset preset, VideoSizePreset size)
        {
            var scale = size.ToScaleFactor();
            return preset
            switch
            {
                VideoPositionPreset.BottomRight => new Vector(1f - scale, 1 - scale),
                VideoPositionPreset.BottomLeft => new Vector(0, 1 - scale),
                VideoPositionPreset.MiddleRight => new Vector(1f - scale, (0.5f - scale / 2)),
                VideoPositionPreset.MiddleLeft => new Vector(0, (0.5f - scale / 2)),
                VideoPositionPreset.TopRight => new Vector(1f - scale, 0f),
                _ => new Vector(0f, 0f)
            };
        }

        /// <summary>
        /// Each of the six named presets is true for exactly one column check (IsLeft or IsRight)
        /// and one row check (IsTop, IsMiddle or IsBottom).
        /// </summary>
        public static bool IsRight(this VideoPositionPreset preset)
             => preset is VideoPositionPreset.TopRight or VideoPositionPreset.MiddleRight or VideoPositionPreset.BottomRight;

        public static bool IsLeft(this VideoPositionPreset preset)
            => preset is VideoPositionPreset.TopLeft or VideoPositionPreset.MiddleLeft or VideoPositionPreset.BottomLeft;

        public static bool IsTop(this VideoPositionPreset preset)
            => preset is VideoPositionPreset.TopLeft or VideoPositionPreset.TopRight;

        public static bool IsMiddle(this VideoPositionPreset preset)
           => preset is VideoPositionPreset.MiddleLeft or VideoPositionPreset.MiddleRight;

        public static bool IsBottom(this VideoPositionPreset preset)
            => preset is VideoPositionPreset.BottomLeft or VideoPositionPreset.BottomRight;
    }
}
