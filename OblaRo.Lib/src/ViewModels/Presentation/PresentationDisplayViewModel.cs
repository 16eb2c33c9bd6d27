/*
 * A concrete presentation display view model, registered for IPresentationDisplayViewModel, that
 * passes the display, key hook service and presentation context to its base unchanged.
 */
using OblaRo.Services;

namespace OblaRo.ViewModels.Presentation
{
    [ServiceRegistrationAttribute(ServiceInstanceScope.InstancePerDependency, new[] { typeof(IPresentationDisplayViewModel) })]
    public class PresentationDisplayViewModel : PresentationDisplayViewModelBase, IPresentationDisplayViewModel
    {
        #region Constructors

        public PresentationDisplayViewModel(
            Devices.IDisplay target,
            IKeyHookService keyHookService,
            IPresentationContext presentationContext)
            : base(target, keyHookService, presentationContext)
        {
        }

        #endregion
    }
}
