namespace OblaRo.Media
{
    using OblaRo;
    using OblaRo.Data;
    using OblaRo.Extensions;
    using OblaRo.Media;
    using OblaRo.Threading;
    using Autofac;
    using Autofac.Core;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// An implementation of <see cref="IAudioVisualParameters"/>.
    /// </summary>
    public class AudioVisualParameters : MediaParameters, IAudioVisualParameters
    {
        public AudioVisualParameters(IAudioVisualFile source)
            : base(source, 4096)
        { }

        /// <summary>
        /// Creates a copy of the current object.
        /// </summary>
        /// <param name="destination">Copy to this destination.</param>
        /// <param name="deepCopy">Indicates whether to copy related objects in addition
        /// to the top-level object.</param>
        public override void CopyTo(MediaParameters destination, bool deepCopy = false)
        {
            base.CopyTo(destination, deepCopy);

            // Only an AudioVisualParameters destination receives the playback fields. Any other
            // subtype gets the base properties alone.
            if (destination is AudioVisualParameters d)
            {
                d.Position = Position;
                d.CueRange = CueRange;
                d.IsPositionRestrictedToCueRange = IsPositionRestrictedToCueRange;
                // The dispatcher reference is shared rather than cloned, even on a deep copy.
                d.PlayerDispatcher = PlayerDispatcher;
            }
        }

        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            if (!base.IsEquivalent(other, tolerance))
            {
                return false;
            }

            if (!(other is AudioVisualParameters o))
            {
                return false;
            }

            // The cue range is compared by its ends, and the dispatcher by reference.
            return Position == o.Position
                && PlayerDispatcher == o.PlayerDispatcher
                && CueRange.Begin == o.CueRange.Begin
                && CueRange.End == o.CueRange.End
                && IsPositionRestrictedToCueRange == o.IsPositionRestrictedToCueRange
                ;
        }

        /// <summary>
        /// Returns a<see cref="MediaParameters"/> object of the most derived <see cref="MediaParameters"/>
        /// type with the same property management capabilities (refer to <see cref="IPropertyManager"/>).
        /// All properties have default values.
        /// </summary>
        public override MediaParameters CloneEmpty()
        {
            // This cast throws if Source is not an IAudioVisualFile.
            return new AudioVisualParameters((IAudioVisualFile)Source);
        }

        /// <summary>
        /// Gets or sets the player position.
        /// </summary>
        public TimeSpan Position { get; set; }

        /// <summary>
        /// Gets or sets the range surrounding a cue for viewing.
        /// </summary>
        public TimeRange CueRange { get; set; }

        public bool IsPositionRestrictedToCueRange { get; set; }

        public IDispatcher PlayerDispatcher { get; set; }
    }
}
