/*
 * Provides the preferences utility's application context on top of the shared Windows context
 * base. Startup defers to the base; if that throws, the user is asked whether to reset
 * preferences, and the app then exits. The main-view and hardware-acceleration hooks do nothing
 * here.
 */
using System;
using System.Threading.Tasks;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Preferences;
using OblaRo.Windows.Services;
using OblaRo.Windows.Views;
using OblaRo.Views;

namespace OblaRo.Windows.PreferencesUtility;

/// <summary>
/// Registered as a singleton under four service types.
/// </summary>
[ServiceRegistration(
    ServiceInstanceScope.Singleton,
    new[]
        {
            typeof(IPreferencesAppContext), typeof(IWindowsOblaRoContext), typeof(IOblaRoContext),
            typeof(OblaRo.Services.IAppContext)
        })]
public class PreferencesAppContext : WindowsOblaRoContextBase, IPreferencesAppContext
{
    public PreferencesAppContext(
        Func<IPreferencesViewModel> mainModel,
        Lazy<IAppSettings> appSettings,
        Lazy<OblaRo.Messaging.IMessenger> messenger,
        Lazy<OblaRo.Threading.IWorkList> workList,
        Lazy<OblaRo.Services.ICommandManager> commandManager,
        Lazy<OblaRo.IO.IFileManager> fileManager,
        Lazy<OblaRo.Services.IKeyHookService> keyHookService,
        Lazy<OblaRo.Licensing.ILicenseService> licenseService,
        Lazy<OblaRo.Services.ILogger> logger,
        Lazy<OblaRo.Services.ISystemInfo> systemInfo,
        Lazy<OblaRo.Services.INavigationService> navigationService,
        Lazy<OblaRo.IO.IPaths> paths,
        Lazy<ILicenseActivationViewModel> licenseActivationModel,
        Lazy<OblaRo.Threading.IMainThreadDispatcher> mainThreadDispatcher,
        Lazy<OblaRo.Services.ISignatureValidator> signatureValidator,
        Lazy<OblaRo.Services.ICaseProvider> caseProvider,
        Lazy<OblaRo.Services.IHelpDirectory> help)
        : base(
            mainModel, appSettings, messenger, workList, commandManager, fileManager, keyHookService, null, logger, systemInfo,
            navigationService, paths, licenseActivationModel, mainThreadDispatcher, signatureValidator, caseProvider, help)
    {
    }

    // Returns an already completed task, so callers awaiting it continue at once.
    public Task InitializeMainView(MainView view)
    {
        // do nothing
        return Task.CompletedTask;
    }

    public Task ResetHardwareAcceleration(int msDelay = 3000)
    {
        // do nothing
        return Task.CompletedTask;
    }
    
    protected override async Task OnStartingUp()
    {
        try
        {
            await base.OnStartingUp();
        }
        catch (Exception)
        {
            // Any exception from the base startup lands here, whatever its cause.
            var text = "An error occurred while loading preferences." + Str.Nl2 +
                       "This is likely due to an outdated or invalid preferences file. If you'd like to show the file location now, to manually verify its contents or make a backup copy, use the link below." +
                       Str.Nl2 +
                       "Would you like the reset all preferences to the default values?" +
                       "This will erase and recreate the preference file, then the application will close.";
            var messageModel = NavigationService.CreateMessageDialog();
            messageModel.Icon = MessageBoxIcon.Question;
            messageModel.ButtonOrder = MessageBoxButtonOrder.YesNoCancel;
            messageModel.Link = "Show preferences file location";
            messageModel.LinkAction = HandleLinkClick;
            messageModel.Configure(text, "Error", "Reset Preferences", "Close");

            // Only Yes resets the settings; No, Cancel or any other result skips the reset.
            if (await messageModel.ShowDialog() == DialogResult.Yes)
            {
                await CommandManager.Commands.ResetSettings.Execute();
            }

            // Exit runs after every choice, so a failed startup never continues into the app.
            await CommandManager.Commands.Exit.Execute();
        }
    }

    private void HandleLinkClick()
    {
        // Passes the local settings path to the command that opens it in the file system.
        CommandManager.Commands.OpenInFilesystem.Execute(Paths.LocalSettings);
    }
}
