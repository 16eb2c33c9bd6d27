/*
 * Owns the single open case and switches between cases. OpenCase resolves a folder, asking the
 * user if none is given. It then builds and opens the new case, closes the prior one through
 * CloseCaseInternal, makes the new case current, and broadcasts opening and opened messages. Any
 * failure becomes a warning dialog and a false result. Closing saves the case properties,
 * broadcasts messages that listeners can deny, and uses ConfirmClose to wait for case-scoped
 * background work. A case's lifetime is reference counted: OpenCase adds a reference, and a case
 * still held elsewhere is set to close when its last reference is removed.
 */
using Autofac;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Properties;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.IO;

namespace OblaRo.Services;

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ICaseProvider))]
public class CaseProvider : ServiceBase, ICaseProvider
{
    private readonly Lazy<INavigationService> _navigationService;
    /// <summary>
    /// Builds an unopened lifecycle context for a given case folder path.
    /// </summary>
    private readonly Func<string, ICaseLifecycleContext> _caseFactory;
    private readonly Func<ITaskManagerViewModel>         _taskWaitModelFactory;

    public CaseProvider(Func<string, ICaseLifecycleContext> caseFactory, IWorkList workList, Func<ITaskManagerViewModel> taskWaitModelFactory, Lazy<INavigationService> navigationService, Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
    {
        WorkList = workList;
        _taskWaitModelFactory = taskWaitModelFactory;
        _caseFactory = caseFactory;
        _navigationService = navigationService;
    }

    /// <summary>
    /// Reports false with a null context when no case is open. Otherwise it delegates to the case,
    /// so the caller must dispose the context it receives.
    /// </summary>
    public bool TryHold(out ICaseContext? caseContext)
    {
        caseContext = null;
        return CaseContext is not null && CaseContext.TryHold(out caseContext);
    }

    protected ICaseLifecycleContext? CaseContext { get; private set; }
    protected IWorkList WorkList { get; }
    protected INavigationService NavigationService => _navigationService.Value;
    protected IPaths Paths => OblaRoContext.Paths;
    protected IMessenger Messenger => OblaRoContext.AppMessenger;
    protected IAppSettings AppSettings => OblaRoContext.AppSettings;

    /// <summary>
    /// Always false for this provider.
    /// </summary>
    public bool IsCaseContextInUse => false;
    /// <summary>
    /// True only while the current context reports that it still has a reference.
    /// </summary>
    public bool IsCaseOpen => CaseContext?.HasReference() is true;

    /// <summary>
    /// Returns true only when the new case is fully open and announced. Every other path returns
    /// false, and the finally block then releases the reference taken on the new case.
    /// </summary>
    public async Task<bool> OpenCase(string? caseFolderPath, IExecutionStatus status)
    {
        var priorCase = CaseContext;
        ICaseLifecycleContext? newCase = null;
        var didComplete = false;
        try
        {
            // A null or empty path opens a folder dialog. Cancelling that dialog throws
            // OperationCanceledException, which the handler below turns into false.
            caseFolderPath = await EnsureCasePath(caseFolderPath);
            if (caseFolderPath is null)
            {
                Log.Info("Cancelled opening case.", LogAspect.Case_Lifecycle);
                return false;
            }

            var caseFolderName = new DirectoryInfo(caseFolderPath).Name;
            status.Message = $"Opening {caseFolderName}...";
            status.PercentComplete = 0.1f;

            var isRefreshing = false;
            // Refreshing means reopening the folder that is already open. It uses plain string
            // equality and is passed on to the close messages.
            if (priorCase?.TryHold(out var priorContext) is true)
                using (priorContext)
                    isRefreshing = caseFolderPath == priorContext?.CasePaths.CaseFolder;

            // The new case is opened before the prior one is closed, so a failed open leaves the
            // prior case current and untouched.
            newCase = _caseFactory(caseFolderPath);
            newCase.AddReference();
            await newCase.Open(status.ToRange(0.5f));
            newCase.TryHold(out var newCaseContext);
            using (newCaseContext)
            {
                status.PercentComplete = 0.2f;
                // If the prior close is cancelled, the prior case stays current, and the finally
                // block drops the new case's reference.
                if (priorCase is not null)
                {
                    // NOTE: CloseCase will return false if the user cancels closing due
                    // to a long-running scoped operation
                    if (!await CloseCaseInternal(isRefreshing))
                    {
                        Log.Info("Cancelled opening case.", LogAspect.Case_Lifecycle);
                        return false;
                    }
                }

                status.PercentComplete = 0.8f;
                // The new case becomes current only after the prior case has been closed.
                CaseContext = newCase;
                Globals.HasAdmittedExhibits = false;

                await UpdateRecentCases(caseFolderPath);
                OnPropertyChanged(nameof(IsCaseOpen));

                var successMessage = string.Format(Resources.Notification_OpenedCase, caseFolderPath);
                Log.Info(successMessage, LogAspect.Case_Lifecycle);
                Messenger.Notify(successMessage);

                await Messenger.SendAsync(new CaseOpeningMessage(newCaseContext.CaseProperties));
                // HACK: Add a slight delay to ensure that presentations can process the incoming eject instruction
                // before we instruct them to reload the canvases.
                await Task.Delay(500);
                await Messenger.SendAsync(new CaseOpenedMessage(newCaseContext.CaseProperties));
                status.PercentComplete = 1;
                // This is set last so that the finally block keeps the reference the new case
                // holds as the open case.
                didComplete = true;

                return true;
            }
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (CaseDatabaseNotFoundException ex)
        {
            var message = string.Format(Resources.Case_OpenCase_ErrorInvalidRepositoryPath, caseFolderPath);
            await NavigationService.ShowWarningDialog(message, Resources.Case_OpenCase);
            return false;
        }
        catch (CaseFolderNotWriteableException ex)
        {
            var message = "Unable to write to the case folder:" + Str.Nl2 + caseFolderPath + Str.Nl2 + "Please ensure that you have write permissions on the case folder and files.";
            await NavigationService.ShowWarningDialog(message, Resources.Case_OpenCase);
            return false;
        }
        catch (CaseFolderNotFoundException ex)
        {
            // IndexOf returns -1 for a path not in the recent list, so such a path gets the plain
            // invalid-path warning. A path near the top of the list instead offers to remove it
            // from recents.
            if (AppSettings.General.RecentCasePaths.IndexOf(caseFolderPath).IsBetween(0, 4))
            {
                var dialog = NavigationService.CreateMessageDialog();
                dialog.Configure(
                    string.Format(Resources.Case_OpenCase_ErrorRecentCaseNotFoundDialog_Message, caseFolderPath),
                    Resources.Case_OpenCase_ErrorRecentCaseNotFoundDialog_Title,
                    Resources.Case_OpenCase_ErrorRecentCaseNotFoundDialog_RemoveFromRecents, Resources.Case_OpenCase_ErrorRecentCaseNotFoundDialog_DoNotRemoveFromRecents);

                dialog.Icon = MessageBoxIcon.Warning;
                var result = await dialog.ShowDialog();
                if (result == DialogResult.Yes)
                {
                    // Removes every occurrence of the path and then saves the settings.
                    AppSettings.General.RecentCasePaths.RemoveAll(caseFolderPath);
                    await AppSettings.Save();
                }
            }
            else
            {
                var message = string.Format(Resources.Case_OpenCase_ErrorInvalidCasePath, caseFolderPath);
                await NavigationService.ShowWarningDialog(message, Resources.Case_OpenCase);
            }

            return false;
        }
        catch (CaseOpenException ex)
        {
            await NavigationService.ShowWarningDialog(ex.Message, Resources.Case_OpenCase);
            return false;
        }
        catch (Exception ex)
        {
            await NavigationService.ShowWarningDialog(ex.Message, Resources.Case_OpenCase);
            Log.Handle(ex, LogAspect.Case_Lifecycle);
            return false;
        }
        finally
        {
            if (!didComplete)
                newCase?.RemoveReference();
        }
    }

    public Task<bool> CloseCase() => CloseCaseInternal(false);

    /// <summary>
    /// Returns true at once when no case is current or it cannot be held. The case properties are
    /// saved and committed before any close message is sent, so they persist even if the close is
    /// later cancelled or denied.
    /// </summary>
    private async Task<bool> CloseCaseInternal(bool isRefreshing)
    {
        var currentCase = CaseContext;
        if (currentCase is null || !currentCase.TryHold(out var context))
            return true;

        var didCloseWithReference = false;
        CaseProperties properties;
        using (context)
        {
            properties = context.CaseProperties;
            var path = context.CasePaths.CaseFolder;

            using var repo = await context.Repository.OpenReadWrite();
            await repo.Save(properties);
            await repo.CommitChanges();
        }

        // Listeners receive this first message before the reference is removed, which gives them a
        // chance to release their own holds.
        var requestedMessage = new CaseCloseRequestReceivedMessage(properties, isRefreshing);
        await Messenger.SendAsync(requestedMessage);

        // Remove the reference before checking whether we can close.
        // We don't want the user clicking abort to wind up in a state
        // where the case safety has been doubled-removed.
        currentCase.RemoveReference();

        // Check if the user cancelled closing due to running tasks
        if (currentCase.TryHold(out var held))
        {
            // If the case can still be held after this provider's reference is gone, something
            // else holds it, so the user is asked to wait for or stop case-scoped work.
            var didCloseNormally = await ConfirmClose();
            if (!didCloseNormally)
            {
                Log.Info("Cancelled closing case.", LogAspect.Case_Lifecycle);
                return false;
            }

            didCloseWithReference = true;
        }

        var closingMessage = new CaseCloseRequestedMessage(properties, isRefreshing);
        await Messenger.SendAsync(closingMessage);
        // A denial re-adds the reference removed above, and the case stays open.
        if (closingMessage.IsDenied)
        {
            currentCase.AddReference();
            return false;
        }

        // While other holders remain, the case is marked to close on its last reference and this
        // provider releases its own hold. Otherwise the case is closed directly.
        if (didCloseWithReference)
        {
            currentCase.CloseOnLastReferenceRemoved = true;
            held?.Dispose();
        }
        else
        {
            await currentCase.Close();
        }

        // CaseContext is cleared before CaseClosedMessage is sent.
        CaseContext = null;
        await Messenger.SendAsync(new CaseClosedMessage(properties, isRefreshing));

        return true;
    }

    /// <summary>
    /// Returns true immediately, with a warning logged, when no case-scoped work is running.
    /// Otherwise it shows a dialog listing that work and polls every 0.5 s on the thread pool,
    /// refreshing the list each time. If the user closes the dialog, the result is false only on
    /// Cancel. If all work ends first, the loop closes the dialog itself and returns true. For
    /// example, two tasks that finish at 1.2 s are seen by the poll at 1.5 s, and the method
    /// returns true.
    /// </summary>
    protected async Task<bool> ConfirmClose()
    {
        var scopedWork = WorkList
            .GetWork()
            .Where(w => w.ExecutionTokenSource is CaseScopedOperation)
            .ToReadOnly();
        if (!scopedWork.Any())
        {
            Log.Warning("Force-allowing case closure while context is held (no case ops in progress)!", LogAspect.Case_Lifecycle);
            return true;
        }

        var vm = _taskWaitModelFactory();
        vm.Message = "The current case can't be closed while the following background tasks are running:";
        vm.FooterMessage = "When all of the tasks have either completed or are stopped, this message will automatically close.";
        vm.DisplayName = "Close Case";

        vm.Work.SetItems(scopedWork);

        var showTask = vm.ShowDialog();

        // Create task to wait for all tasks to complete
        var userCancelled = !await Task.Run(async () =>
        {
            var interval = TimeSpan.FromSeconds(0.5);
            IReadOnlyArray<IWork> intervalWork = ReadOnlyArray<IWork>.Empty;

            var didCancel = false;
            var didClose = false;
            do
            {
                // The dialog counts as closed once its show task is no longer active, and only
                // then is its result read.
                didClose = !showTask.IsActive();
                didCancel = didClose && showTask.Result == DialogResult.Cancel;

                intervalWork = WorkList.GetWork()
                    .Where(w => w.ExecutionTokenSource is CaseScopedOperation)
                    .ToReadOnly();
                vm.Work.SetItems(intervalWork);

                await Task.Delay(interval);
            } while (!didClose && intervalWork.Count > 0);

            // Ensure the dialog is closed if all work has completed / stopped.
            if (didClose)
                return !didCancel;

            await vm.TryClose();
            return true;
        });

        // Awaiting the show task ensures the dialog has fully closed before the result is
        // returned.
        await showTask;

        // Returns true if the cancelled flag is false, meaning both
        // that the user closed the dialog normally and the work was completed / stopped.
        return !userCancelled;
    }

    /// <summary>
    /// Moves the path to the front of the recent list, matching entries with the path comparer,
    /// then saves the workspace and the settings. For example, the list B, A, C with A opened
    /// becomes A, B, C.
    /// </summary>
    protected async Task UpdateRecentCases(string casePath)
    {
        // Early bail out if recents contains casePath at index 0
        if (AppSettings.General.RecentCasePaths.Count(p => Paths.Comparer.Equals(p, casePath)) == 1 && Paths.Comparer.Equals(casePath, AppSettings.General.RecentCasePaths.ReadOnly.FirstOrDefault()))
            return;

        // Remove the new case path from the recents list
        AppSettings.General.RecentCasePaths.RemoveAll(p => Paths.Comparer.Equals(p, casePath));

        // Push the new case path to the beginning of the recents list
        AppSettings.General.RecentCasePaths.Insert(0, casePath);

        await NavigationService.SaveUserWorkspace();
        await AppSettings.Save();
    }

    /// <summary>
    /// A non-empty path is returned unchanged. Otherwise the user picks a folder, starting from the
    /// default case folder location.
    /// </summary>
    private async Task<string?> EnsureCasePath(string? casePath)
    {
        if (!string.IsNullOrEmpty(casePath))
            return casePath;

        var lastLoadPath = Paths.DefaultCaseFolderLocation;
        var dialogResult = await NavigationService.ShowOpenFolderDialog(lastLoadPath, Resources.Case_OpenCase);
        if (!dialogResult.Result)
            throw new OperationCanceledException();

        // Exactly one selected folder is required.
        Guard.AreEqual(dialogResult.Paths.Count, 1, "path count");
        return dialogResult.Paths[0];
    }
}
