using System;
using System.Threading;
using System.Threading.Tasks;

using OblaRo.Spatial;
using OblaRo.Threading;

namespace OblaRo.Media {
    /// <summary>Defines an interface to a media player.</summary>
    public interface IAudioVisualPlayer : IDisposable, IHasDispatcher {
        /// <summary>Raised after the position changes.</summary>
        event EventHandler<ChangeEventArgs<TimeSpan>> PositionChanged;

        /// <summary>Unloads the current media and loads the specified media.</summary>
        /// <param name="info">Media to be loaded.</param>
        /// <param name="position">Initial position into media.</param>
        Task Load(IAudioVisualInfo info, TimeSpan position, CancellationToken token = default);

        /// <summary>Unloads the current media.</summary>
        Task Unload();

        /// <summary>Starts playback.</summary>
        /// <returns>True, on success, false if playback is already active.</returns>
        Task<bool> Play();

        /// <summary>Pauses playback.</summary>
        /// <returns>True, on success, false, if playback is already paused.</returns>
        Task<bool> Pause();

        /// <summary>Sets the position of the media.</summary>
        Task<bool> Seek(TimeSpan position);

        /// <summary>Gets the duration of the current media.</summary>
        TimeSpan Duration { get; }

        /// <summary>Gets the current position.</summary>
        TimeSpan Position { get; }

        /// <summary>The path of media currently being played.</summary>
        /// <remarks>This will be null if player is not playing media.</remarks>
        string SourcePath { get; }

        /// <summary>Gets the size of the media display.</summary>
        SizeI Size { get; }

        /// <summary>Gets or sets the playback rate.</summary>
        /// <remarks>
        /// <para>
        /// The maximum playback rate is the value of PlaybackRates.Maximum. The minimum playback rate is the value of PlaybackRates.Minimum.
        /// </para>
        /// </remarks>
        float PlaybackRate { get; set; }

        /// <summary>
        /// Specifies a range of supported playback rates.
        /// The range is created from an array of rates supported by all inserted media files.
        /// The range has a step value of 1 and will only include values of the supported playback rate values corresponding to their 
        /// index in the array.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This property can be read any time after the MFPlayerItem_StateChanged event returns
        /// the state described by MFP_MEDIAITEM_STATE.MFP_MEDIAITEM_CREATED on that item.
        /// </para>
        /// </remarks>
        Range SupportedPlaybackRates { get; }

        /// <summary>
        /// This is read-only on the player. IAudioVisualMedia gives MediaOffset the same meaning:
        /// the total gap at the start of the file that results from synchronizing or re-aligning
        /// audio and video streams. Keep the two in agreement when media is loaded.
        /// </summary>
        TimeSpan MediaOffset { get; }
    }
}
