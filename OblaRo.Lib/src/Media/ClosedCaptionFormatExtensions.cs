/*
 * Maps each closed-caption format to the file extension used for its files, including the leading
 * dot.
 */
using System;

namespace OblaRo.Media
{
    public static class ClosedCaptionFormatExtensions
    {
        public static string GetExtension(this ClosedCaptionFormat f)
        {
            switch (f)
            {
                case ClosedCaptionFormat.SAMI:
                    return ".smi";
                case ClosedCaptionFormat.SRT:
                    return ".srt";
                case ClosedCaptionFormat.WebVTT:
                    return ".vtt";
                default:
                    // Any value without a case here, such as an integer cast to the enum, throws
                    // instead of returning an extension.
                    throw new ArgumentOutOfRangeException(nameof(f));
            }
        }
    }
}
