using OblaRo.Extensions;

namespace OblaRo.Graphics
{
    /// <summary>
    /// Provides useful extensions for the <see cref="IMediaBrush"/>.
    /// </summary>
    public static class MediaBrushExtensions
    {
        /// <summary>
        /// Determines whether the <see cref="IMediaBrush.Rotation" /> is rotated left [diamond].
        /// </summary>
        /// <param name="b">The <see cref="IMediaBrush"/>.</param>
        /// <returns>
        ///   <c>true</c> if [is rotated left]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsRotatedLeft(this IMediaBrush b)
            => null != b && b.Rotation.IsBetween(225.0f, 315.0f);

        /// <summary>
        /// Determines whether the <see cref="IMediaBrush.Rotation" /> is rotated right [diamond].
        /// </summary>
        /// <param name="b">The <see cref="IMediaBrush"/>.</param>
        /// <returns>
        ///   <c>true</c> if [is rotated right]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsRotatedRight(this IMediaBrush b)
            => null != b && b.Rotation.IsBetween(45.0f, 135.0f);
    }
}
