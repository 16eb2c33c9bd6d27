namespace OblaRo.Media;

/// <summary>
/// Codec families sit in separate numeric ranges; aliases share a value, so they are equal and not
/// distinct entries.
/// </summary>
public enum AudioCodec
{
    Unknown = 0,

    // AAC
    Aac = 100,

    // MPEG-1 Layer 2 (Audio)
    Mpeg1Layer2 = 1000,
    /// <summary>
    /// An alias; switch statements cannot list both this and Mpeg1Layer2.
    /// </summary>
    Mp2 = Mpeg1Layer2,

    // MPEG-1 Layer 3 (Audio)
    Mpeg1Layer3 = 1010,
    Mp3 = Mpeg1Layer3,

    // PCM Signed 16-bit Little-Endian (Audio)
    Pcm_s16le = 2020,

    // Windows Media Audio
    WindowsMediaAudio = 9000,
    Wma = WindowsMediaAudio,

    // Windows Media Audio Professional
    WindowsMediaAudioPro = 9001,
    WmaPro = WindowsMediaAudioPro,

    // Windows Media Audio 2
    WindowsMediaAudio2 = 9002,
    Wma2 = WindowsMediaAudio2,

    // Other Unknown Codec
    Other = int.MaxValue,
}
