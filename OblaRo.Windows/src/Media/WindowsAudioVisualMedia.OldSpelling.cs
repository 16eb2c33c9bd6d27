/*
 * Windows audio-visual media, registered under both its Windows and general media interfaces. It
 * turns media brushes into WPF tile brushes through its player, and clones itself into a new
 * instance that shares the command manager and media context.
 */
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace OblaRo.Windows.Media
{
    using OblaRo.Drawing;
    using OblaRo.Media;

    [OblaRo.ServiceRegistration(ServiceInstanceScope.Dependent, typeof(IWindowsAudioVisualMedia), typeof(IAudioVisualMedia))]
    public class WindowsAudioVisualMedia : AudioVisualMedia, IWindowsAudioVisualMedia
    {
        //  CONSTRUCTORS
        public WindowsAudioVisualMedia(IAudioVisualParameters parameters, Services.ICommandManager commandManager, Services.IMediaContext mediaContext)
            : base(parameters, commandManager, mediaContext)
        {
        }

        //  FUNCTIONS
        public TileBrush ToWpfBrush(MediaBrush source) { return Player.ToWpfBrush(source); }
        public override IAudioVisualMedia Clone(bool deepCopy = false)
        {
            // Clones the parameters shallowly, then overwrites cue range, restriction flag and
            // position from this instance, so the copy starts where this one currently is.
            var localClonedParameters = (AudioVisualParameters)((ICanClone<MediaParameters>)this.Parameters).Clone(false);
            localClonedParameters.CueRange = this.CueRange;
            localClonedParameters.IsPositionRestrictedToCueRange = this.IsPositionRestrictedToCueRange;
            localClonedParameters.Position = this.Position;
            return new WindowsAudioVisualMedia(localClonedParameters, this.CommandManager, this.MediaContext);
        }

        //  PROPERTIES
        protected new IWindowsAudioVisualPlayer Player { get { return (IWindowsAudioVisualPlayer)base.Player; } }
    }
}
