using System.Text;

namespace OblaRo.Media;

public static class FFmpegEncodeDeviceExtensions
{
    public static bool CanEncode(this FFmpegDevices device, VideoCodec codec) => CanEncode(device.Encoder, codec);

    /// <summary>
    /// Only MediaFoundation paired with MPEG video (Mpeg1) is refused; every other pair reports true.
    /// </summary>
    public static bool CanEncode(this FFmpegEncodeDevice device, VideoCodec codec)
    {
        if(device == FFmpegEncodeDevice.MediaFoundation && codec == VideoCodec.Mpeg1)
        {
            return false;
        }

        return true;
    }
}
