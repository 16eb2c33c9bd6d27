/*
 * Dialog view model that edits a new ProxySettings instance and blocks the Yes result with a
 * warning while the port is zero. Once the port check passes, the base class's validation decides
 * the result.
 */
using OblaRo.Services;
using OblaRo.Settings;


namespace OblaRo.ViewModels
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IProxySettingsViewModel))]
    public class ProxySettingsViewModel : DialogViewModelBase, IProxySettingsViewModel
    {
        public ProxySettings Settings { get; } = new ProxySettings();


        public ProxySettingsViewModel(IViewModelContext viewModelContext) : base(viewModelContext)
        {
            DisplayName = "Proxy Settings";
        }


        protected override async System.Threading.Tasks.Task<bool> ValidateYesResult()
        {
            try
            {
                if (this.Settings.Port == 0)
                {
                    var m = "Please enter a non-zero port number.";
                    await NavigationService.ShowWarningDialog(m);
                    return false;
                }
            }
            catch (System.Exception e)
            {
                // An exception during the port check is logged and does not block; validation then
                // continues in the base class.
                Log.Handle(e, LogAspect.Licensing_Options);
            }

            return await base.ValidateYesResult();
        }
    }
}
