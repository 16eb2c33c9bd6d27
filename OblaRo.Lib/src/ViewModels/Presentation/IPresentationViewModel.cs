using OblaRo.Drawing;
using OblaRo.Graphics;
using MvvmCross;
using MvvmCross.ViewModels;

namespace OblaRo.ViewModels.Presentation
{
    /// <summary>
    /// Canvas view model taking part in presentation.
    /// </summary>
    public interface IPresentationViewModel : ICanvasViewModel
    {
        void SetPresentationMode(PresentationMode mode);
        /// <summary>
        /// Both members have the same type. They are exposed under two names for different
        /// consumers.
        /// </summary>
        IPresentationContext PresentationContext { get; }
        IPresentationContext ViewModelContext { get; }
        /// <summary>
        /// The display the view model is shown on.
        /// </summary>
        Devices.IDisplay ShownOn { get; set; }
    }
}
