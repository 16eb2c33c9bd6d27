/*
 * Base settings for opening a media file, holding the source file and a desired vertical
 * resolution. Copying and equivalence consider only the resolution, never the source.
 */
using OblaRo.Extensions;

namespace OblaRo.Media
{
    public abstract class MediaParameters : ConstructibleBase<MediaParameters>, IMediaParameters
    {
        private int _maxVerticalResolution = Constants.MediaMaxVerticalResolutionDefault;

        public MediaParameters(
            IMediaFile source,
            int desiredVerticalResolution = Constants.MediaMaxVerticalResolutionDefault)
        {
            // The resolution must be at least 1 and the source must not be null. Both are checked
            // before anything is assigned.
            Guard.IsBetween(1, int.MaxValue, desiredVerticalResolution, nameof(desiredVerticalResolution));
            Guard.IsNotNull(source, nameof(source));

            Source = source;
            DesiredVerticalResolution = desiredVerticalResolution;
        }

        /// <summary>
        /// Source is get-only, so the destination keeps its own source and receives only the
        /// resolution.
        /// </summary>
        public override void CopyTo(MediaParameters destination, bool deepCopy = false)
        {
            destination.DesiredVerticalResolution = DesiredVerticalResolution;
        }

        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            // Parameters for different source files still compare equivalent when their
            // resolutions match within the tolerance.
            return other is MediaParameters source &&
                source.DesiredVerticalResolution.IsEquivalent(DesiredVerticalResolution, tolerance);
        }

        public IMediaFile Source { get; }

        public int DesiredVerticalResolution
        {
            get => _maxVerticalResolution;
            set
            {
                _maxVerticalResolution = value;
            }
        }
    }
}
