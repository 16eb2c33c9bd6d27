/*
 * Three playback time choices for a status bar; None is zero, so it is the default value.
 */
namespace OblaRo.Settings;

public enum StatusBarPlaybackTimeMode
{
    None      = 0,
    Elapsed   = 1,
    Remaining = 2,
}
