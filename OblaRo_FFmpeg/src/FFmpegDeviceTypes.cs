namespace OblaRo.Media
{
    /// <summary>
    /// The order of the values is not used for fallback; TryDowngradeHwDevices sets each step
    /// explicitly.
    /// </summary>
    public enum FFmpegDecodeDevice
    {
        /// <summary>
        /// Software (libVPX/libx265/libx264/libaom-av1). No hardware acceleration.
        /// </summary>
        Software,

        /// <summary>
        /// Auto (not currently supported).
        /// </summary>
        Auto,

        /// <summary>
        /// NVIDIA CUDA/NVENC (hardware decode). Recommended for GPU decode on NVIDIA.
        /// For decode+encode, use format=cuda with encode.
        /// </summary>
        Cuda,

        /// <summary>
        /// Direct3D 11 Video Acceleration
        /// </summary>
        D3d11va,

        /// <summary>
        /// DirectX Video Acceleration 2
        /// </summary>
        Dxva2,

        /// <summary>
        /// OpenCL (hardware decode)
        /// </summary>
        OpenCl,

        /// <summary>
        /// Intel Quick Sync Video (hardware decode). 
        /// Recommended for decode+encode.
        /// </summary>
        IntelQsv,

        /// <summary>
        /// Vulkan (hardware decode)
        /// </summary>
        Vulkan
    }

    /// <summary>
    /// Combined with a decoder to control where decoded frames end up.
    /// </summary>
    public enum FFmpegDecodeOutputFormat
    {
        /// <summary>
        /// No output format specified.
        /// </summary>
        Default,

        /// <summary>
        /// Emit frames on GPU memory as CUDA. Required for NVENC encode.
        /// </summary>
        Cuda,

        /// <summary>
        /// Copy decoded frames back to system memory (no output format argument); the fallback
        /// sets it whenever it changes the decoder.
        /// </summary>
        Copy
    }

    /// <summary>
    /// The names are parsed from the stored settings text, so renaming a value makes saved settings
    /// fail to parse and fall back to the NVIDIA defaults.
    /// </summary>
    public enum FFmpegEncodeDevice
    {
        /// <summary>
        /// Software (libx265/libx264/libaom-av1). No hardware acceleration.
        /// </summary>
        Software,

        /// <summary>
        /// AMD AMF (hardware encode)
        /// </summary>
        AmdAmf,

        /// <summary>
        /// NVIDIA NVENC (hardware encode). Requires -hwaccel cuda -hwaccel_output_format cuda.
        /// </summary>
        Nvenc,

        /// <summary>
        /// Media Foundation (hardware encode)
        /// </summary>
        MediaFoundation,

        /// <summary>
        /// Intel QSV (hardware encode). Requires -hwaccel qsv.
        /// </summary>
        IntelQsv
    }
}
