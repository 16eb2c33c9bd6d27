/*
 * Makes the views let go of a media file, found by its path, and then clears the media provider's
 * cache.
 */
using OblaRo.Collections;
using OblaRo.Services;
using OblaRo.ViewModels.Designations;
using System.Threading.Tasks;

namespace OblaRo.Media;

public static class MediaContextExtensions
{
    /// <summary>
    /// A null path does nothing. Views match when one of their media source paths equals path as a
    /// plain string. The editor's content is then cleared, the preview is closed, and each
    /// presentation view shows a blank canvas.
    /// </summary>
    public static async Task UnloadMedia(this IMediaContext mediaContext, string? path)
    {
        if (path is null)
            return;

        var ns = mediaContext.NavigationService;
        var mp = mediaContext.MediaProvider;
        var editorVm = await ns.Find<IDesignationEditorViewModel>();
        var previewVm = await ns.Find<IDesignationPreviewViewModel>();
        
        if (editorVm is not null && editorVm.Content.DescendantMedia.OfType<IMedia>().Select(a => a.Parameters.Source.Path).ToReadOnly().Contains(path))
            await editorVm.ClearContent();

        if (previewVm is not null && previewVm.Content.DescendantMedia.OfType<IMedia>().Select(a => a.Parameters.Source.Path).ToReadOnly().Contains(path))
            await previewVm.TryClose();

        foreach (var i in ns.Presentation.ViewModels)
        {
            if (i.Content.DescendantMedia.OfType<IMedia>().Select(a => a.Parameters.Source.Path).ToReadOnly().Contains(path))
                await i.Content.ShowBlankCanvas();
        }

        // The provider cache is cleared last, after the views have let go of the media.
        mp.ClearCache();
    }
}
