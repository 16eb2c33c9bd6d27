/*
 * Registers the media, rotation and viewport of a MediaBrush as serializable fields, after the
 * base brush fields.
 */
using OblaRo.Data;

namespace OblaRo.Graphics
{
    public partial class MediaBrush
    {
        /// <inheritdoc/>
        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            // Rotation is restored through its property setter, so a loaded value such as -90 is
            // wrapped to 270.
            fields.ForType<MediaBrush>()
                .Add<Media.MediaDescriptor>(nameof(Media), r => r.Media, (r, v) => r.Media = v)
                .Add<float>(nameof(Rotation), r => r.Rotation, (r, v) => r.Rotation = v)
                .Add<IViewport>(nameof(Viewport), r => r.Viewport, (r, v) => r.Viewport = v);
        }
    }
}
