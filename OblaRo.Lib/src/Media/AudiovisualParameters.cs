/*
 * Extends media parameters with playback state for audiovisual sources: a position, a cue range,
 * whether the position is confined to that range, and a player dispatcher. CopyTo and IsEquivalent
 * run the base logic first and then handle these four values, so a new property needs adding to
 * both.
 */
using OblaRo.Threading;
using System;

namespace OblaRo.Media
{
    public class AudiovisualParameters : MediaParameters, IAudiovisualParameters
    {
        public AudiovisualParameters(IAudiovisualFile source) : base(source, Constants.MediaMaxVerticalResolutionDefault)
        {
        }

        public override void CopyTo(MediaParameters destination, bool deepCopy = false)
        {
            base.CopyTo(destination, deepCopy);

            // Other MediaParameters destinations get only the base copy.
            if (destination is AudiovisualParameters avDestination)
            {
                avDestination.Position = Position;
                avDestination.CueRange = CueRange;
                avDestination.IsPositionRestrictedToCueRange = IsPositionRestrictedToCueRange;
                // The dispatcher is shared by reference, even when deepCopy is true.
                avDestination.PlayerDispatcher = PlayerDispatcher;
            }
        }

        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            if(!base.IsEquivalent(other, tolerance))
            {
                return false;
            }

            if(!(other is AudiovisualParameters otherParams))
            {
                return false;
            }

            // Position and cue bounds compare exactly, so tolerance reaches only the base check;
            // dispatchers must be the same reference.
            return
                (Position == otherParams.Position)
                && (PlayerDispatcher == otherParams.PlayerDispatcher)
                && (CueRange.Begin == otherParams.CueRange.Begin)
                && (CueRange.End == otherParams.CueRange.End)
                && (IsPositionRestrictedToCueRange == otherParams.IsPositionRestrictedToCueRange);
        }

        public override MediaParameters CloneEmpty()
        {
            // The cast throws if Source is not an IAudiovisualFile; the clone starts without any
            // playback values.
            return new AudiovisualParameters((IAudiovisualFile)Source);
        }

        public TimeSpan Position { get; set; }
        public TimeRange CueRange { get; set; }
        public bool IsPositionRestrictedToCueRange { get; set; }
        public IDispatcher PlayerDispatcher { get; set; }
    }
}
