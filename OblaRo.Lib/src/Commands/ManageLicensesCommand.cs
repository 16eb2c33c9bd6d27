using System;
using System.Threading.Tasks;
using OblaRo.Licensing;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Commands;


/// <summary>
/// Interface for the <see cref="ManageLicensesCommand"/>.
/// </summary>
public interface IManageLicensesCommand : ICommand<ILicenseActivationParameters> { }


/// <summary>
/// Display UI for the user to manage the licenses activated
/// for the application user.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IManageLicensesCommand))]
public class ManageLicensesCommand : Command<ILicenseActivationParameters>, IManageLicensesCommand
{
  private readonly Func<IManageLicensesViewModel> _manageLicensesModelFactory;


  // [.ctor]
  public ManageLicensesCommand(
    ILicenseService licenseService,
    Func<IManageLicensesViewModel> licenseModelFactory,
    ICommandContext commandContext)
    : base(commandContext)
  {
    this.LicenseService = licenseService;

    DisplayName = "Manage License Activations";
    _manageLicensesModelFactory = licenseModelFactory;

    // Must run without a valid license, so users can fix their activations.
    ExecutionRequires.ValidLicense = false;
  }


  private ILicenseService LicenseService { get; }


  protected override async Task<CommandResult> ExecuteOverride(ILicenseActivationParameters param, IExecutionStatus status)
  {
    // License management is blocked while an emergency activation is in use.
    if (this.LicenseService.IsEmergencyActivationInUse)
    {
      await this.CommandContext.NavigationService.ShowMessageDialog("Unable to manage licenses when using an emergency activation.");
      return CommandResult.Cancelled;
    }

    var provider = this.LicenseService.DefaultProvider;

    // Find the provider specified by the param, or default to the set provider.
    if (param is not null)
    {
      // An unknown method falls back to the default provider instead of failing.
      provider = this.LicenseService.GetFirstProvider(param.Method) ?? provider;
    }

    if (provider.HasLocalLicenseManagement)
    {
      // Local UI license manager.
      var vm = _manageLicensesModelFactory();
      vm.ActivationParameters = param;

      await vm.ShowDialog();
      return CommandResult.Completed;
    }
    else
    {
      // Let the license provider handle its own license management.
      var url = provider.GetManageLicensesUrl(param);

      // A provider without local management and without a portal URL can't be managed.
      if (string.IsNullOrEmpty(url))
      {
        await this.CommandContext.NavigationService.ShowMessageDialog("Unable to open online license portal.");
        return CommandResult.Cancelled;
      }

      return await this.CommandContext.CommandManager.Commands.OpenInBrowser.Execute(url);
    }
  }

}
