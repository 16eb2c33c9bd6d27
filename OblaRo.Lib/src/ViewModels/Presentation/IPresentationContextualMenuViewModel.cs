/*
 * Declares the context menu contract for a presentation canvas, adding to the general contextual
 * menu the canvas it acts on.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using OblaRo.Models;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Commands;

namespace OblaRo.ViewModels.Presentation
{
    /// <summary>
    /// Context menu for a presentation canvas.
    /// </summary>
    public interface IPresentationContextualMenuViewModel : IContextualMenuViewModel
    {
        /// <summary>
        /// The canvas view model this menu acts on.
        /// </summary>
        ICanvasViewModel Target { get; }
    }
}
