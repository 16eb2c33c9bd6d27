namespace OblaRo.Media;

/// <summary>
/// Aliases share values; Gif is numbered out of order.
/// </summary>
public enum VideoCodec
{
    Unknown = 0,

    Avc = 100,
    Gif = 10,
    H264 = Avc,
    H265 = 1000,
    Hevc = H265,
    Mpeg1 = 3000,
    MsMpeg4v3 = 5000,

    // SMPTE-2168 "VC-1" Video.
    // It's the codec used by Windows Media video files.
    Vc1 = 8000,

    // Windows Media Video
    WindowsMediaVideo = 9000,
    Wmv = WindowsMediaVideo,

    // Windows Media Video 2
    Wmv2 = 9001,

    // Windows Media Video 3
    WindowsMediaVideo9 = 9002,
    Wmv3 = WindowsMediaVideo9,

    Other = int.MaxValue,
}
