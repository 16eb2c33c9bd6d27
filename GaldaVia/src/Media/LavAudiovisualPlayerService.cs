/*
 * Registers one shared instance of the player as ILavAudiovisualPlayer; the constructor passes
 * every dependency unchanged to the base class, and the brush conversion is exposed through the
 * WPF player interface.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.Drawing;
using OblaRo.Media;
using OblaRo.Settings;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Windows.Media;
using System;
using System.Windows.Media;

namespace OblaRo.Media
{
    /// <summary>
    /// Singleton version of LavAudiovisualPlayer.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.Singleton, typeof(ILavAudiovisualPlayer))]
    public class LavAudiovisualPlayerService : LavAudiovisualPlayer, ILavAudiovisualPlayer
    {
        [SuppressMessage("Usage", "MVX1000:Invalid Bindable Property/Command Name", Justification = "Bug")]
        public LavAudiovisualPlayerService(LavPlayerSettings settings, IDispatcher dispatcher, IMediaContext mediaContext, Lazy<IOblaRoContext> oblaRoContext) : base(settings, dispatcher, mediaContext, oblaRoContext)
        { }

        /// <summary>
        /// As an explicit implementation, this is reachable only through an IWpfAudiovisualPlayer
        /// reference and simply forwards to the base conversion.
        /// </summary>
        TileBrush IWpfAudiovisualPlayer.ToWpfBrush(MediaBrush source) => base.ToWpfBrush(source);
    }
}
