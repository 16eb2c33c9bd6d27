using System;

using OblaRo.Threading;

namespace OblaRo.Media {
    /// <summary>
    /// Defines parameters for audio visual media.
    /// </summary>
    public interface IAudioVisualParameters : IMediaParameters {
		/// <summary>
		/// Gets or sets the initial position into the source.
		/// </summary>
		/// <remarks>
		/// New setter function is created to set the initial position.
		/// Use the position to update the Start and End time properties. And call the Initialize function of media.
		/// The SetParameters is now public for AudioVisualDevice when the position changes after the Load operation.
		/// </remarks>
		TimeSpan Position { get; }

        /// <summary>Gets the range that the position will be limited to. Pass null if not required</summary>
        TimeRange CueRange { get; }

        /// <summary>Gets whether the position will be limited to the cue range.</summary>
        bool IsPositionRestrictedToCueRange { get; }

        /// <summary>
		/// Gets the owning dispatcher of the thread that will issue platform commands.
		/// </summary>
        IDispatcher PlayerDispatcher { get; }
    }
}
