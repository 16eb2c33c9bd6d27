/*
 * Diagnostics panel, registered as one shared instance, that exposes the media provider's media
 * cache and prefetched drawing cache for display.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Media;
using OblaRo.Services;

namespace OblaRo.ViewModels.Diagnostics;

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IMediaCacheViewModel))]
public class MediaCacheViewModel : DockableViewModelBase, IMediaCacheViewModel
{
    public MediaCacheViewModel(IMediaProvider mediaProvider, IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        // Both lists are the provider's own observable lists, read once here, so the view binds to
        // them directly.
        DrawingCache = mediaProvider.PrefetchCacheItems;
        MediaCache = mediaProvider.MediaCacheItems;

        DisplayName = "Media Cache";
    }


    public IReadOnlyObservableList<IMedia>   MediaCache   { get; }
    public IReadOnlyObservableList<MediaDrawing> DrawingCache { get; }
}
