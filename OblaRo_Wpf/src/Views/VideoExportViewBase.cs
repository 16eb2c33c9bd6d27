/*
 * Fixes DialogViewBase to IVideoExportViewModel as a non-generic base for the view.
 */
using OblaRo.ViewModels;

namespace OblaRo.Views
{
    public abstract class VideoExportViewBase : DialogViewBase<IVideoExportViewModel>
    {
    }
}
