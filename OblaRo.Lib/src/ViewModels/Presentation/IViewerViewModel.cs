/*
 * Declares a dockable presentation view model with commands to go to the selected record and to
 * show or hide native help for a filesystem item.
 */
using System.Threading.Tasks;
using OblaRo.Drawing;
using OblaRo.IO;
using OblaRo.Services;

namespace OblaRo.ViewModels.Presentation;

public interface IViewerViewModel : IPresentationViewModel, IDockableViewModel
{
/* Commands */

    Task GoToSelectedRecord();
    Task ShowNativeHelp(IFilesystemItem nativeItem);
    void HideNativeHelp();


/* Properties */

    IFilesystemItem NativeItem { get; }
    ITuningViewModel TuningModel { get; }
    /// <summary>
    /// Hides the inherited Content member, typing it as ICanvasList with a setter.
    /// </summary>
    new ICanvasList Content { get; set; }
    string GoToText { get; set; }
    IUndoService ViewerUndoService { get; }



}
