/*
 * WPF version of audiovisual media. It turns a media brush into a WPF TileBrush through the
 * attached player, and it clones itself from copied parameters that carry the current cue range,
 * cue restriction and position. The clone shares the original's command manager and media context.
 */
using System.Windows.Media;
using OblaRo.Commands;
using OblaRo.Settings;
using ICommandManager = OblaRo.Services.ICommandManager;

namespace OblaRo.Media
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IWpfAudiovisualMedia), typeof(IAudiovisualMedia))]
    public class WpfAudioVisualMedia
        : AudiovisualMedia,
          IWpfAudiovisualMedia
    {
        // MARK: Constructors
        public WpfAudioVisualMedia(
            IAudiovisualParameters parameters,
            ICommandManager commandManager,
            IMediaContext mediaContext)
                : base(parameters, commandManager, mediaContext)
        {

        }

        // MARK: IWpfAudiovisualMedia Members
        /// <inheritdoc/>
        public TileBrush ToWpfBrush(OblaRo.Drawing.MediaBrush source)
        {
            // When no player is attached, the result is null.
            return this.Player?.ToWpfBrush(source);
        }

        /// <inheritdoc />
        public override IAudiovisualMedia Clone(bool deepCopy = false)
        {
            // The parameters are cloned without a deep copy, and then the live cue range,
            // restriction flag and position replace their values, so the clone starts where this
            // media is now.
            var newParameters = (AudiovisualParameters)this.Parameters.Clone(false);
            newParameters.CueRange = this.CueRange;
            newParameters.IsPositionRestrictedToCueRange = this.IsPositionRestrictedToCueRange;
            newParameters.Position = this.Position;

            // The new instance shares this one's command manager and media context; it does not
            // copy them.
            return new WpfAudioVisualMedia(
                newParameters,
                this.CommandManager,
                this.MediaContext);
        }

        // MARK: Properties
        protected new IWpfAudiovisualPlayer? Player => (IWpfAudiovisualPlayer?)base.Player;
    }
}
