/*
 * Problems a media item can have, with Unknown as the default 0 value.
 */
namespace OblaRo.ViewModels;

public enum MediaProblem
{
    Unknown,
    NonVideoDeposition,
    Slow,
    Missing
}
