/*
 * Bundles a decode device, a decoder output format and an encode device into one immutable value
 * that compares by all three fields. ToString writes the three enum names joined by commas, and
 * TryParse reads that exact shape back, so a value can be stored as text and restored. The four
 * static presets are ordinary instances built with the same constructor.
 */
using System;
using System.Text;

namespace OblaRo.Media;

/// <summary>
/// Represents a grouped collection of arguments which format hardware-aware encoding/decoding output.
/// </summary>
public readonly struct FFmpegDevices : IEquatable<FFmpegDevices>
{
    /// <summary>
    /// Default device for systems with an Nvidia GPU.
    /// </summary>
    public static FFmpegDevices DefaultNvidia { get; } = new FFmpegDevices(
        FFmpegDecodeDevice.Software,
        FFmpegDecodeOutputFormat.Cuda,
        FFmpegEncodeDevice.Nvenc);

    /// <summary>
    /// Default device for systems with Intel graphics.
    /// </summary>
    public static FFmpegDevices DefaultIntel { get; } = new FFmpegDevices(
        FFmpegDecodeDevice.Software,
        FFmpegDecodeOutputFormat.Default,
        FFmpegEncodeDevice.IntelQsv);

    /// <summary>
    /// Microsoft Media Foundation.
    /// </summary>
    public static FFmpegDevices MediaFoundation { get; } = new FFmpegDevices(
        FFmpegDecodeDevice.Dxva2,
        FFmpegDecodeOutputFormat.Default,
        FFmpegEncodeDevice.MediaFoundation);

    /// <summary>
    /// Basic non-hardware-accelerated encoding &amp; decoding device.
    /// </summary>
    public static FFmpegDevices SoftwareOnly { get; } = new FFmpegDevices(
        FFmpegDecodeDevice.Software,
        FFmpegDecodeOutputFormat.Default,
        FFmpegEncodeDevice.Software);

    public FFmpegDevices(FFmpegDecodeDevice decoder, FFmpegDecodeOutputFormat decoderOutputFormat, FFmpegEncodeDevice encoder)
    {
        Decoder = decoder;
        DecoderOutputFormat = decoderOutputFormat;
        Encoder = encoder;
    }

    public FFmpegDecodeDevice Decoder { get; }

    public FFmpegDecodeOutputFormat DecoderOutputFormat { get; }

    public FFmpegEncodeDevice Encoder { get; }

    public override string ToString()
    {
        return $"{Decoder},{DecoderOutputFormat},{Encoder}";
    }

    public override bool Equals(object? obj)
    {
       if(obj is FFmpegDevices devices)
       {
            return Equals(devices);
       }

       return false;
    }


    public bool Equals(FFmpegDevices f)
    {
        return
            Decoder == f.Decoder &&
            DecoderOutputFormat == f.DecoderOutputFormat &&
            Encoder == f.Encoder;
    }

    /// <summary>
    /// Hashes the same comma-joined text that ToString builds, so two values that are equal under
    /// Equals always get the same hash.
    /// </summary>
    public override int GetHashCode()
    {
        return ToString().GetHashCode();
    }


    public static bool TryParse(string? s, out FFmpegDevices devices)
    {
        // On every failed path the out value stays SoftwareOnly, so a caller that ignores the
        // return value still gets a software-only device.
        devices = SoftwareOnly;
        var split = s?.Split(',');

        // A null input makes split null, which fails this pattern; so does any string with more or
        // fewer than two commas, e.g. "Software,Cuda" has Length 2.
        if(split is not { Length: 3 })
        {
            return false;
        }

        if(!Enum.TryParse(split[0], out FFmpegDecodeDevice decoder))
        {
            return false;
        }

        if (!Enum.TryParse(split[1], out FFmpegDecodeOutputFormat decoderOutputFormat))
        {
            return false;
        }

        if(!Enum.TryParse(split[2], out FFmpegEncodeDevice encoder))
        {
            return false;
        }

        // Reached only when all three parts parse, e.g. "Software,Cuda,Nvenc" gives the same
        // fields as DefaultNvidia.
        devices = new(decoder, decoderOutputFormat, encoder);
        
        return true;
    }

    public static bool operator ==(FFmpegDevices a, FFmpegDevices b) => a.Equals(b);
    public static bool operator !=(FFmpegDevices a, FFmpegDevices b) => !a.Equals(b);
}
