namespace OblaRo.Media;

internal partial class CommandBuilder
{
	/// <summary>
	/// Input options for hardware decoding, placed before the layer's -i. Only video layers get
	/// them; software and auto decoding add nothing. A Cuda output format keeps the decoded frames
	/// on the GPU for NVENC.
	/// </summary>
	private static bool TryGetInputHwAccelArg(AudiovisualLayerType type, FFmpegDevices devices, out string arg)
	{
		arg = string.Empty;
		if (type is not (AudiovisualLayerType.VideoOnly or AudiovisualLayerType.VideoAndAudio))
			return false;

		string? hwaccel = devices.Decoder switch
		{
			FFmpegDecodeDevice.Cuda => "cuda",
			FFmpegDecodeDevice.D3d11va => "d3d11va",
			FFmpegDecodeDevice.Dxva2 => "dxva2",
			FFmpegDecodeDevice.OpenCl => "opencl",
			FFmpegDecodeDevice.IntelQsv => "qsv",
			FFmpegDecodeDevice.Vulkan => "vulkan",
			_ => null
		};
		if (hwaccel != null)
			arg += $" -hwaccel {hwaccel} ";
		if (devices.DecoderOutputFormat == FFmpegDecodeOutputFormat.Cuda)
			arg += " -hwaccel_output_format cuda ";
		return arg.Length > 0;
	}
}
