/*
 * One shared preview page, registered as IPrintPreviewViewModel. It reuses the base page layout,
 * renders at half the content size, and holds the PrintJobPage being shown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MvvmCross.ViewModels;
using Autofac;
using MvvmCross.Base;
using OblaRo.Printing;
using OblaRo.Spatial;
using OblaRo.Settings;
using OblaRo.ViewModels;

namespace OblaRo.ViewModels.Printing
{
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IPrintPreviewViewModel))]
    public class PrintPreviewViewModel : PrintPageViewModelBase, IPrintPreviewViewModel
    {
        #region Construction

        public PrintPreviewViewModel(IPrintViewModelContext printContext) : base(printContext)
        {
            DisplayName = "Print Preview";
        }

        #endregion

        #region Functions

        protected override void OnAvailableSizeChanged()
        {
            // Halves the content size where the base doubles it, so each side renders at a quarter
            // of a print page's resolution.
            AvailableResolution = AvailableSize / 2;
        }
        #endregion

        #region Public Propreties

        public PrintJobPage Page {
            get {
                return _page;
            }
            set {
                // A page equivalent to the current one is ignored, and the existing instance is
                // kept. When no page is set yet, any value, including null, goes on to
                // SetProperty.
                if (_page != null && _page.IsEquivalent(value))
                    return;

                if(!Notifier.SetProperty(ref _page, value, out _, true, nameof(Page)))
                    return;

                OnPropertyChanged();
            }
        } private PrintJobPage _page;

        #endregion
    }
}
