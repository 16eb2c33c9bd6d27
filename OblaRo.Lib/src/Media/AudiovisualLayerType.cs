namespace OblaRo.Media;

/// <summary>
/// The members after Unknown take implicit values 1 to 4, so inserting one shifts every later
/// stored value.
/// </summary>
public enum AudiovisualLayerType
{
    Unknown = 0,
    
    /// <summary>
    /// Static image with no embedded audio; a Pdf page image, for example:
    /// </summary>
    Image,

    /// <summary>
    /// Audio stream with no legacy static image stream and no video stream;
    /// </summary>
    AudioOnly,

    /// <summary>
    /// Video stream with no legacy static image stream and no audio stream;
    /// </summary>
    VideoOnly,

    /// <summary>
    /// Video stream with embedded audio stream, and no legacy static image stream;
    /// </summary>
    VideoAndAudio
}
