/*
 * Adapts the shared audiovisual media model to WPF. It is registered as transient under both the
 * Windows-specific and the general media interface. Brush conversion is passed on to the player,
 * and cloning builds a new instance from copied parameters and the current playback state.
 */
using OblaRo.Drawing;
using OblaRo.Media;
using OblaRo.Services;
using System.Windows.Media;

namespace OblaRo.Windows.Media
{
    [ServiceRegistration(ServiceInstanceScope.Transient, typeof(IWindowsAudiovisualMedia), typeof(IAudiovisualMedia))]
    public class WindowsAudiovisualMedia : AudiovisualMedia, IWindowsAudiovisualMedia
    {
        public WindowsAudiovisualMedia(IAudiovisualParameters parameters, ICommandManager commandManager, IMediaContext mediaContext) :
            base(parameters, commandManager, mediaContext)
        {
        }

        /// <summary>
        /// The explicit cast throws InvalidCastException if the base player does not implement
        /// IWindowsAudiovisualPlayer.
        /// </summary>
        protected IWindowsAudiovisualPlayer Player => (IWindowsAudiovisualPlayer)base.Player;

        public TileBrush ToWpfBrush(MediaBrush source)
        {
            return Player.ToWpfBrush(source);
        }

        public override IAudiovisualMedia Clone(bool deepCopy = false)
        {
            // The parameters are cloned shallowly, then the live cue range, restriction flag and
            // position are copied in so the clone starts where this instance currently is.
            var parameters = (AudiovisualParameters)((ICanClone<MediaParameters>)Parameters).Clone(false);
            parameters.CueRange = CueRange;
            parameters.IsPositionRestrictedToCueRange = IsPositionRestrictedToCueRange;
            parameters.Position = Position;
            return new WindowsAudiovisualMedia(parameters, CommandManager, MediaContext);
        }
    }
}
