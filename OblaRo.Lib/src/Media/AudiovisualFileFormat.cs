namespace OblaRo.Media;

/// <summary>
/// Unknown means not yet probed; Other covers an unmatched format or a failed conversion.
/// </summary>
public enum AudiovisualFileFormat
{
    /// <summary>
    /// The default value of the enum, so an unset field reads as Unknown.
    /// </summary>
    Unknown = 0,

    /// Advanced Systems Format (ASF): *.asf
    Asf = 1,

    /// Graphics Interchange Format (GIF) Image: *.gif
    Gif = 2,

    /// Moving Picture Experts Group (MPEG-1) Video: *.mpeg
    Mpeg1Video = 3,

    /// Moving Picture Experts Group (MPEG-4) Video: *.mp4
    Mpeg4Video = 4,

    /// Moving Picture Experts Group (MPEG-4) Audio: *.m4a
    Mpeg4Audio = 5,

    /// Moving Picture Experts Group (MPEG-1 Layer 3 Audio): *.mp3
    Mp3 = 6,

    /// Waveform Audio Format (WAV): *.wav
    Wav = 7,

    /// Windows Media Audio (WMA): *.wma
    Wma = 8,

    /// Windows Media Video (WMV): *.wmv
    Wmv = 9,

    // Other format, or conversion error
    Other = int.MaxValue
}
