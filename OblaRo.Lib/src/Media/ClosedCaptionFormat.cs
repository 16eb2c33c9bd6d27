/*
 * Lists three caption formats; SAMI is zero, so it is the default value.
 */
namespace OblaRo.Media;

public enum ClosedCaptionFormat
{
    SAMI,
    SRT,
    WebVTT
}
