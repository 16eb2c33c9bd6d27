using System;

namespace OblaRo.Media {
    /// <summary>Specifies the audio visual file container format.</summary>
    /// <remarks>These values must be consistent with the IDs column of OcFormat, table in OcSchema.accdb..</remarks>
    public enum AudioVisualFileFormat {
        /// <summary>The container format could not be determined.</summary>
        Unknown = 0,

        /// <summary>Media Foundation ASF File format.</summary>
        Asf = 1,

        /// <summary>Video 1 video / mpeg audio with reg4 container / ffmpeg.</summary>
        Mpeg1 = 2,

        /// <summary>Mpeg-4 file format.</summary>
        Mpeg4 = 3,

        /// <summary>MP3 audio file format.</summary>
        Mp3 = 4,

        /// <summary>Windows Media Audio File.</summary>
        Wma = 5,

        /// <summary>Windows Media Video File.</summary>
        Wmv = 6,

        /// <summary>The container format is recognized but unsupported.</summary>
        Other = Int32.MaxValue
    }
}
