/*
 * Settable flags, one per kind of state change: playback, record selection, active media,
 * presentation mode.
 */
namespace OblaRo.Commands
{
    public class InvalidationOptions
    {
        public bool PlaybackStateChanged { get; set; }
        public bool RecordSelectionChanged { get; set; }
        public bool ActiveMediaChanged { get; set; }
        public bool PresentationModeChanged { get; set; }
    }
}
