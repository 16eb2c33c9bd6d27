/*
 * A non-interactive canvas view model titled "Image" that holds its own ImageWriterSettings,
 * created fresh for each instance because the type is registered per dependency.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using OblaRo.Drawing;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using System.Text.Json;

namespace OblaRo.ViewModels
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, [typeof(IImageWriterViewModel)])]
    public class ImageWriterViewModel : CanvasViewModel, IImageWriterViewModel
    {
        public ImageWriterViewModel(IImageWriterContext canvasContext)
            : base(canvasContext)
        {
            DisplayName = "Image";
            IsInteractionEnabled = false;
        }

        /// <summary>
        /// The settings object is fixed for the view model's lifetime; callers change its members
        /// rather than replacing it.
        /// </summary>
        public ImageWriterSettings Settings { get; } = new ImageWriterSettings();
    }
}
