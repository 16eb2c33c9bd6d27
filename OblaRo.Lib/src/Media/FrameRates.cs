namespace OblaRo.Media
{
    /// <summary>
    /// Defines significant standard frame rates used within the media industry.
    /// </summary>
    public static class FrameRates
    {


        /// <summary>
        /// Gets the equivalent of NTSC 29.97.
        /// </summary>
        public static FractionI Ntsc => new FractionI(30000, 1001);

        /// <summary>
        /// Gets the equivalent of PAL 25.
        /// </summary>
        public static FractionI Pal => new FractionI(25, 1);

        /// <summary>
        /// Gets the quanta-rate equivalent of NTSC 29.97.
        /// </summary>
        public static FractionI QNtsc => new FractionI(30000, 1001);

        /// <summary>
        /// Gets the quanta-rate equivalent of PAL 25.
        /// </summary>
        public static FractionI QPal => new FractionI(25, 1);

        /// <summary>
        /// Gets the SMPTE equivalent of NTSC 29.97.
        /// </summary>
        public static FractionI SNtsc => new FractionI(30000, 1001);

        /// <summary>
        /// Gets the SMPTE equivalent of PAL 25.
        /// </summary>
        public static FractionI SPal => new FractionI(25, 1);

        /// <summary>
        /// Gets the HDTV equivalent of a Film frame rate.
        /// </summary>
        public static FractionI Film => new FractionI(24, 1);

        /// <summary>
        /// Gets the HDTV equivalent of an NTSC Film frame rate.
        /// </summary>
        public static FractionI NtscFilm => new FractionI(24000, 1001);
    }
}
