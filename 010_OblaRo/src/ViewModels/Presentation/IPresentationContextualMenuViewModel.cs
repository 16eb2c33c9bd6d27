using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using OblaRo.Models;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Implementation.Commands;
using OblaRo.Services;
using NullService = OblaRo.NullExport.ImplementationExportAttribute;
using OblaRo.Implementation.Commands.Handlers;
using OblaRo.Settings;
using F = OblaRo.Settings.ApplicationSettings;
using ObservableDictionary = OblaRo.Collections.ObservableDictionary<string, bool>;
using OblaRo.Drawing.Samplers;
using OblaRo.Commands;
using Hand = OblaRo.Devices.Hand;

namespace OblaRo.ViewModels.Presentation
{
    /// <summary>
    /// Context menu for a presentation canvas.
    /// </summary>
    public interface IPresentationContextualMenuViewModel : IContextualMenuViewModel
    {
        ICanvasViewModel Target { get; }
    }
}
