/*
 * Releases a file path from every view showing it, then drops the media provider's cache. The
 * editor has its content cleared, the preview is closed, and each presentation canvas shows a
 * blank canvas, but only where that content's descendant media have the given source path. The
 * steps are awaited one after another, and the cache is cleared last.
 */
using OblaRo.Collections;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;

#nullable enable

namespace OblaRo.Services;

public static class MediaContextExtensions
{
    public static async Task UnloadMedia(this IMediaContext mediaContext, string? path)
    {
        // A null path returns before anything else, so the cache is left as it is.
        if (path is null) return;

        var ns = mediaContext.NavigationService;
        var mp = mediaContext.MediaProvider;

        var editorVm = await ns.Find<IDesignationEditorViewModel>();

        var previewVm = await ns.Find<IDesignationPreviewViewModel>();

        if (editorVm is not null)
        {
            var previewMedia = editorVm.Content.DescendantMedia.OfType<Media.IMedia>()
                .Select(static a => a.Parameters.Source.Path).ToReadOnly();

            if (previewMedia.Contains(path))
                await editorVm.ClearContent();
        }

        if (previewVm is not null)
        {
            var previewMedia = previewVm.Content.DescendantMedia.OfType<Media.IMedia>()
                .Select(static a => a.Parameters.Source.Path).ToReadOnly();

            if (previewMedia.Contains(path))
                await previewVm.TryClose();
        }

        foreach (var canvasVm in ns.Presentation.ViewModels)
        {
            var previewMedia = canvasVm.Content.DescendantMedia.OfType<Media.IMedia>()
                .Select(static a => a.Parameters.Source.Path).ToReadOnly();

            if (previewMedia.Contains(path))
                await canvasVm.Content.ShowBlankCanvas();
        }

        // Runs for any non-null path, even when no view held it.
        mp.ClearCache();
    }
}
