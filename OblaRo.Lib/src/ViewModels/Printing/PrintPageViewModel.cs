/*
 * Concrete print page, registered as IPrintPageViewModel with a new instance per dependency. It
 * adds only a constructor, so its layout and resolution behaviour all come from
 * PrintPageViewModelBase.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MvvmCross.ViewModels;
using Autofac;
using MvvmCross.Base;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Settings;
using OblaRo.Spatial;

namespace OblaRo.ViewModels.Printing
{
    /// <summary>
    /// Represents a page in a print job.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IPrintPageViewModel))]
    public class PrintPageViewModel : PrintPageViewModelBase, IPrintPageViewModel
    {
        #region Construction
        public PrintPageViewModel(IPrintViewModelContext printContext) : base(printContext)
        {
            // Repeats the display name the base constructor already sets.
            DisplayName = "Print Page";
        }
        #endregion
    }
}
