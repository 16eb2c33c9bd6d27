/*
 * Coordinates windows, dialogs, workspaces and focus by sending view-models to an MvvmCross
 * navigation service. Platform work such as file dialogs, layouts, bindings and the application
 * focus check is left abstract for subclasses. SetFocus keeps FocusHistory ordered from oldest to
 * newest focus. TryGetLastFocused reads that order, and ShowErrorDialog uses it to add messages to
 * an error view already on screen. RefreshUserWorkspaces rebuilds the workspace list from disk and
 * raises UserWorkspacesChanged only when the list differs. PublishInfo supplies captions for the
 * kinds of content that can be presented.
 */
using System.Diagnostics;
using System.Web;
using MvvmCross.Navigation;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Diagnostics;
using OblaRo.ViewModels.MediaTrees;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Services;


/// <summary>
/// Pairs whether a file or folder dialog was accepted with the chosen paths; the one-argument
/// constructor gives an empty path list.
/// </summary>
public readonly struct FileDialogResult
{
  public FileDialogResult(bool result)
    : this(result, ReadOnlyArray<string>.Empty)
  {}
  public FileDialogResult(bool result, IReadOnlyArray<string> paths)
  {
    Result = result;
    Paths = paths;
  }

  public bool Result { get; }
  public IReadOnlyArray<string> Paths { get; }
}


public abstract class NavigationService: ServiceBase, INavigationService
{
  private readonly Func<IMessageBoxViewModel> _messageDialogFactory;
  private readonly Func<IErrorViewModel> _errorDialogFactory;
  private readonly Func<IEditColorViewModel> _editColorDialogFactory;
  /// <summary>
  /// The lazy dependencies are resolved on first use through the properties below, so building this
  /// service does not build them.
  /// </summary>
  private readonly Lazy<IPresentationContext> _presentation;
  private readonly Lazy<IMediaBarViewModel> _mediaBarModel;
  private readonly Lazy<IMainViewModel> _mainModel;
  private readonly Lazy<ICommandManager> _commandManager;
  private bool _isApplicationFocused = true;
  /// <summary>
  /// Stays null until RefreshUserWorkspaces first assigns UserWorkspaces, which is why
  /// HasUserWorkspaces reads the count with a null check.
  /// </summary>
  private IReadOnlyArray<Workspace> _userWorkspaces =null!;
  /// <summary>
  /// The error view-model being shown by ShowErrorDialog, shared under SyncLock so concurrent
  /// errors reuse one view-model instead of creating several.
  /// </summary>
  private IErrorViewModel? _lastError;
  private IViewModel? _hotkeyFocusedViewModel;
  public event EventHandler? UserWorkspacesChanged;

  protected NavigationService(Func<IMessageBoxViewModel> messageDialogFactory,
                               Func<IErrorViewModel> errorDialogFactory,
                               Func<IEditColorViewModel> editColorDialogFactory,
                               IMvxNavigationService mvxNavigationService,
                               Lazy<IMainViewModel> mainModel,
                               Lazy<IMediaBarViewModel> mediaBarModel,
                               Lazy<IPresentationContext> presentation,
                               Lazy<ICommandManager> commandManager,
                               Lazy<IOblaRoContext> oblaRoContext)
    : base(oblaRoContext)
  {
    _messageDialogFactory = messageDialogFactory;
    _errorDialogFactory = errorDialogFactory;
    _editColorDialogFactory = editColorDialogFactory;
    _mainModel = mainModel;
    _mediaBarModel = mediaBarModel;
    _presentation = presentation;
    _commandManager = commandManager;

    MvxNavigationService = mvxNavigationService;
  }


  public abstract Task<TViewModel?> Find<TViewModel>(Func<TViewModel, bool>? predicate = null) where TViewModel: class, IViewModel;
  public abstract Task<FileDialogResult> ShowOpenFolderDialog(string? folderPath = null, string? title = null);
  public abstract Task<FileDialogResult> ShowOpenFileDialog(IFileFilter filter, string? folderPath = null, string? title = null, bool allowMultiple = false, string? filename = null);
  public abstract Task<FileDialogResult> ShowSaveFileDialog(IFileFilter filter, string? folderPath = null, string? title = null);
  public abstract Task<bool> TryLoadLayout(string path);
  public abstract Task<bool> TrySaveLayout(string path);
  public abstract void SetViewSynchronizationEnabled<T>(IReadOnlyObservableList<T> collection, bool isEnabled);
  public abstract Task<bool> UpdateBindings(IViewModel viewModel, BindingUpdateDirection direction = BindingUpdateDirection.Both);
  public abstract Task<bool> UpdateAllBindings(BindingUpdateDirection direction = BindingUpdateDirection.Both);
  public abstract Task<bool> RefreshView(IViewModel viewModel);
  /// <summary>
  /// Scans the user workspace folder, creating it if needed, for names ending in ".ocws", compared
  /// case-sensitively. It skips the file named by the user-workspace resource and URL-decodes each
  /// name without its extension for display, so "My%20Layout.ocws" is shown as "My Layout". The
  /// work runs synchronously and a completed task is returned.
  /// </summary>
  public Task RefreshUserWorkspaces()
  {
    List<Workspace> workspaces = new();

    string folder = OblaRoContext.Paths.UserWorkspaceFolder;
    OblaRoContext.FileManager.EnsureFolder(folder);
    DirectoryInfo? di = new (folder);
    string defaultWsPath = Properties.Resources.Workspace_Filename_User;
    foreach (FileInfo fi in di.EnumerateFiles())
    {
      if(fi.Name.EndsWith(".ocws") && fi.Name != defaultWsPath)
      {
        string name = HttpUtility.UrlDecode(Path.GetFileNameWithoutExtension(fi.Name));
        workspaces.Add(new Workspace(fi.FullName, name));
      }
    }
    UserWorkspaces = workspaces.AsReadOnlyArray();
    return Task.CompletedTask;
  }

  /// <summary>
  /// Saves the current layout to the user workspace path, then records that path as the active
  /// workspace. The stored path is absolute, so Path.Combine in LoadUserWorkspace returns it
  /// unchanged.
  /// </summary>
  public async Task SaveUserWorkspace()
  {
    string path = OblaRoContext.Paths.UserWorkspace;
    OblaRoContext.FileManager.EnsureFolder(Path.GetDirectoryName(path)!);
    await CommandManager.Commands.SaveWorkspace.Execute(path);
    OblaRoContext.AppSettings.UserInterface.ActiveWorkspace = new Workspace(path, Properties.Resources.Workspace_Recent);
  }

  public async Task LoadUserWorkspace()
  {
    string? wsPath = OblaRoContext.AppSettings.UserInterface.ActiveWorkspace?.Path;
    // Path.Combine returns the second argument as-is when it is rooted, so absolute stored paths
    // skip the folder. With no active workspace the empty string yields the folder path itself.
    string p = Path.Combine(OblaRoContext.Paths.UserWorkspaceFolder, wsPath ?? string.Empty);
    // The combined path p is only used to test that the file exists; OpenWorkspace receives the
    // stored Workspace object.
    if(!OblaRoContext.FileManager.IsFile(p))
    {
      p = Path.Combine(OblaRoContext.Paths.AppWorkspaceFolder, wsPath ?? string.Empty);
      if(!OblaRoContext.FileManager.IsFile(p))
      {
        // Use the default workspace.
        OblaRoContext.AppSettings.UserInterface.ActiveWorkspace = new Workspace(Properties.Resources.Workspace_Filename_AnnotatePresent);
      }
    }
    Workspace? ws = OblaRoContext.AppSettings.UserInterface.ActiveWorkspace;
    if(ws is not null)
    {
      // If the stored workspace fails to open, the default workspace is made active and opened
      // once more, and the result of that second attempt is not checked.
      CommandResult result = await CommandManager.Commands.OpenWorkspace.Execute(ws);
      if(!result.IsCompleted)
      {
        // Rollback to default workspace.
        ws = new Workspace(Properties.Resources.Workspace_Filename_AnnotatePresent);
        OblaRoContext.AppSettings.UserInterface.ActiveWorkspace = ws;
        await CommandManager.Commands.OpenWorkspace.Execute(ws);
      }
    }
  }

  /// <summary>
  /// A dialog that is already shown is not navigated again: the call awaits its close completion
  /// source, when there is one, and returns the dialog's current Result. Otherwise navigation runs
  /// on the thread pool and its result is returned.
  /// </summary>
  public async Task<TResult?> Show<TResult>(IDialogViewModel<TResult> viewModel)
  {    
    if(viewModel.IsShown)
    {
      Task<object?>? closeTask = viewModel.CloseCompletionSource?.Task;
      if(closeTask is not null) await closeTask;
      return viewModel.Result;
    }
    return await Task.Run(async () => await MvxNavigationService.Navigate(viewModel));
  }

  public async Task Show(IWindowViewModel viewModel)
  {
    // Window view-models that are also dialogs take the dialog path, so an open dialog is awaited
    // rather than navigated to twice.
    if(viewModel is IDialogViewModel dialog)
    {
      await Show<DialogResult>(dialog);
    }
    else
    {
      await Task.Run(async() => await MvxNavigationService.Navigate(viewModel));
    }
  }

  /// <summary>
  /// Virtual so subclasses can place the view-model by dock position; the base class only navigates
  /// on the thread pool.
  /// </summary>
  public virtual async Task Show(IDockableViewModel viewModel, DockPosition dockPosition = DockPosition.DockedRight)
  {
    await Task.Run(async () => await MvxNavigationService.Navigate(viewModel));
  }

  public virtual Task OpenInBrowser(string url, IExecutionStatus? status)
  {
    return TaskHelper.InvokeAndReturnAsTask(() => {
      // UseShellExecute hands the URL to the operating system shell, which opens it with the
      // registered default handler.
      return Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    });
  }
 
  public async Task<bool> Close<TResult>(IDialogViewModel<TResult> viewModel, TResult? result)
  {
    // The null-forgiving operator lets a null result pass to the MvvmCross close call, which takes
    // a non-nullable result.
    return await MvxNavigationService.Close(viewModel, result!);
  }

  public async Task<bool> Close(ICloseableViewModel viewModel)
  {
    return await MvxNavigationService.Close(viewModel);
  }
  
  public virtual IMessageBoxViewModel CreateMessageDialog(IMessageBoxConfig? config = null)
  {
    // Each call gets a fresh view-model from the factory; the configuration is applied only when
    // one is given.
    IMessageBoxViewModel vm = _messageDialogFactory();
    if(config is not null) vm.Configure(config);
    return vm;
  }

  public virtual async Task ShowErrorDialog(string? message, string? title = null, string? details = null)
  {
    if(message is null) message = "Unknown error.";
    // First tries to append the error to the most recently focused error view that is shown. If
    // that fails, it tries again after 250 ms, so an error view that gains focus in that time can
    // take the message.
    if(TryGetLastFocused<IErrorViewModel>(out IErrorViewModel? errVm) && await errVm.AddError(message, details)) return;
    await Task.Delay(250);
    if(TryGetLastFocused<IErrorViewModel>(out errVm) && await errVm.AddError(message, details)) return;

    // Under the lock, callers share _lastError until its dialog closes, so errors that arrive
    // while it is open are added to the same view-model.
    using(TimedLocker.Lock(SyncLock))
    {
      _lastError ??= _errorDialogFactory();
      errVm = _lastError;
    }
    if(title != null) errVm.DisplayName = title;

    await errVm.AddError(message ?? "Unknown error.", details);
    await errVm.ShowDialog();
    // Nullify the '_lastError' field so that it can be used again.
    using(TimedLocker.Lock(SyncLock))
    {
      // The field is cleared only if it still holds this instance, so a view-model created by
      // another caller after a reset is not discarded.
      if(errVm == _lastError) _lastError = null;
    }
  }

  /// <summary>
  /// Seeds a new color editor with the given color and palette. It returns null unless the dialog
  /// ends with Yes, and only then copies the edited palette back into allColors, so the caller's
  /// list changes only when the dialog is accepted.
  /// </summary>
  public async Task<Color?> ShowColorDialog(Color? color = default, IObservableList<Color>? allColors = null, string? title = null)
  {
    IEditColorViewModel cvm = _editColorDialogFactory();
    cvm.SelectedColor = color;
    if(allColors is not null)
      cvm.AllColors.SetItems(allColors.ReadOnly);
    if(!String.IsNullOrEmpty(title))
      cvm.DisplayName = title;
    if(await cvm.ShowDialog() != DialogResult.Yes) return null;
    allColors?.SetItems(cvm.AllColors.ReadOnly);
    return cvm.SelectedColor;
  }
  
  /// <summary>
  /// Ordered from oldest to newest focus; SetFocus removes a view-model before adding it, so each
  /// view-model appears at most once.
  /// </summary>
  protected IndexedList<IViewModel> FocusHistory { get; } = new();
  protected IMvxNavigationService MvxNavigationService { get; }
  protected ICommandManager CommandManager => _commandManager.Value;
  public bool IsPresentationFocused => (HotkeyFocusedViewModel as IPresentationDisplayViewModel) is not null;

  public bool IsApplicationFocused
  {
    get => _isApplicationFocused;
    protected set
    {
      // Returns without callbacks when SetProperty reports no change; OnApplicationFocused runs
      // only when the value becomes true.
      if(!Notifier.SetProperty(ref _isApplicationFocused, value)) return;
      if(value) OnApplicationFocused();
      OnPropertyChanged(nameof(IsApplicationFocused));
    }
  }

  public IViewModel? HotkeyFocusedViewModel
  {
    get => _hotkeyFocusedViewModel;
    protected set
    {
      if(!Notifier.SetProperty(ref _hotkeyFocusedViewModel, value)) return;
      OnPropertyChanged(nameof(HotkeyFocusedViewModel));
    }
  }

  public IMainViewModel? MainViewModel => _mainModel.Value;
  public IReadOnlyArray<Workspace> UserWorkspaces
  {
    get => _userWorkspaces;
    private set
    {
      // Ignores null, the same reference, and lists of equal count that IsSequenceEquivalent
      // reports as matching. Any other list is stored, UserWorkspacesChanged is raised
      // synchronously, and then the property notifications follow.
      if(value is null || value == _userWorkspaces) return;
      var oldWorkspaces = _userWorkspaces;
      // Avoid redundant notifications if workspaces haven't changed.
      if(value.Count == oldWorkspaces?.Count && value.IsSequenceEquivalent(oldWorkspaces)) return;

      Notifier.SetProperty(ref _userWorkspaces, value);
      Notifier.RaiseEvent(UserWorkspacesChanged, sync: true);
      OnPropertyChanged(nameof(HasUserWorkspaces));
      OnPropertyChanged(nameof(UserWorkspaces));
    }
  }
  public bool HasUserWorkspaces => (UserWorkspaces?.Count ?? 0) > 0;
  public IMediaBarViewModel? MediaBar => _mediaBarModel.Value;
  public IPresentationContext? Presentation => _presentation.Value;

  public bool TryGetLastFocused<TViewModel>(out TViewModel? viewModel, Func<TViewModel, bool>? predicate)
      where TViewModel: class, IViewModel
  {
    // LastOrDefault returns the newest matching entry. Entries that are not shown stay in the
    // history but are skipped, and the predicate runs only on shown entries because &&
    // short-circuits.
    viewModel = FocusHistory.ReadOnly.OfType<TViewModel>().LastOrDefault(a =>
      a.IsShown && (predicate is null || predicate.Invoke(a)));
    return viewModel is not null;
  }
  public bool TryGetLastFocused<TViewModel>(out TViewModel? viewModel)
      where TViewModel: class, IViewModel
  {
    return TryGetLastFocused(out viewModel, null);
  }

  public async Task SetFocus(IViewModel viewModel, bool hasFocus)
  {
    Guard.IsNotNull(viewModel);

    // Gaining focus stops here when a subclass vetoes it, or when this view-model already holds
    // hotkey focus while the application is focused. Losing focus never returns early.
    if(hasFocus && (!OnFocusRequested(viewModel) || (IsApplicationFocused && HotkeyFocusedViewModel == viewModel)))
      return;

    IsApplicationFocused = await CheckApplicationFocused();
    // The media bar should always be eligible to receive input focus if any of its sub-view-models gain focus.
    if(viewModel is IMainViewModel && hasFocus && TryGetLastFocused(out IDockableViewModel? dockedVm))
      viewModel = dockedVm;
    // Only input-focusable view-models that gain focus become the hotkey target; losing focus
    // leaves HotkeyFocusedViewModel unchanged.
    bool setInputFocus = viewModel.IsInputFocusable && hasFocus;
    if(setInputFocus)
    {
      HotkeyFocusedViewModel = viewModel;
      // Send a message to notify of this view-model changing focus.
      await OblaRoContext.AppMessenger.SendAsync(new FocusChangedMessage());
    }

    // A subclass can veto the history update, but IsPresentationFocused is still raised
    // afterwards.
    if(await OnFocusChanging(viewModel, hasFocus))
    {
      using(var lck = TimedLocker.Lock(FocusHistory.SyncRoot))
      {
        // When focus is lost the view-model simply leaves the history. When a media bar gains
        // focus, its active tree is moved after it: history [T, A] becomes [T, A, MB] and then [A,
        // MB, T], so TryGetLastFocused finds the tree first.
        FocusHistory.RemoveAll(viewModel);
        if(hasFocus)
        {
          FocusHistory.Add(viewModel);
          if(viewModel is IMediaBarViewModel mbVm)
          {
            IMediaTreeViewModel tVm = mbVm.ActiveContent;
            FocusHistory.RemoveAll(tVm);
            FocusHistory.Add(tVm);
          }
        }
        if(setInputFocus) // We must raise the 'HasInputFocus' property on all view-models to trigger bindings.
        {
          foreach(IViewModel vm in FocusHistory)
            vm.HasInputFocus = (vm == viewModel);
        }
      }
      // The subclass callback and command invalidation run after the history lock is released.
      await OnFocusChanged(viewModel, hasFocus);
      await CommandManager.InvalidateAll();
    }
    OnPropertyChanged(nameof(IsPresentationFocused));
  }
  protected virtual bool OnFocusRequested(IViewModel viewModel) => true;
  protected virtual Task<bool> OnFocusChanging(IViewModel viewModel, bool hasFocus) => Task.FromResult(true);
  protected virtual Task OnFocusChanged(IViewModel viewModel, bool hasFocus) => Task.CompletedTask;
  /// <summary>
  /// Called on every SetFocus pass that gets past the early return, and its result sets
  /// IsApplicationFocused.
  /// </summary>
  protected abstract Task<bool> CheckApplicationFocused();
  protected virtual void OnApplicationFocused() {}
}


/// <summary>
/// Describes a kind of content that can be presented, together with its caption. The private
/// constructor means only the static members create instances: the static properties are shared
/// single instances, while Native and MediaBarRecord build a new instance on each call with the
/// name embedded.
/// </summary>
public class PublishInfo
{
  private PublishInfo(PublishContentType type, string caption)
  {
    ContentType = type;
    Caption = caption;
  }

  public static PublishInfo Native(string filename) =>
    new(PublishContentType.NativeFile, $"Open '{filename}' in its default app");
  public static PublishInfo ViewerPaneContent { get; } =
    new(PublishContentType.ViewerPaneContent, "Present the active pane from the Viewer");
  public static PublishInfo ViewerContent { get; } =
    new(PublishContentType.ViewerContent, "Present what's in the Viewer");
  public static PublishInfo ViewerContentAsLink { get; } =
    new(PublishContentType.ViewerContentAsLink, "Present what's in the Viewer as linked media");
  public static PublishInfo MediaBarRecord(IMediaRecord record, IMediaTreeViewModel tree) =>
    new(PublishContentType.MediaBarRecord, $"Present '{record.MediaId}' from {GetTreeCaption(tree)}");
  public static PublishInfo TranscriptSelectionAsVideo { get; } =
    new(PublishContentType.TranscriptSelectionAsVideo, "Present the selected transcript lines as video");
  public static PublishInfo None { get; } = new(PublishContentType.None, "Nothing found to present");

  public string Caption { get; }
  public PublishContentType ContentType { get; }

  /// <summary>
  /// The first matching pattern wins, so a view-model that implements both a tab and a sidebar
  /// interface gets the tab caption; any other type maps to an empty string.
  /// </summary>
  private static string GetTreeCaption(IMediaTreeViewModel vm)
  {
    return vm switch {
      IDocumentsTabViewModel =>       "the Documents tab in the Media Bar",
      IAudiovisualsTabViewModel =>    "the Audiovisuals tab in the Media Bar",
      ITranscriptsTabViewModel =>     "the Transcripts tab in the Media Bar",
      IDesignationsTabViewModel =>    "the Designations tab in the Media Bar",
      IMediaScriptsTabViewModel =>    "the Media Scripts tab in the Media Bar",
      ITimelineScriptsTabViewModel => "the Timelines tab in the Media Bar",
      INotebooksTabViewModel =>       "the Notebooks tab in the Media Bar",

      IDesignationsSidebarViewModel =>    "the Designations sidebar",
      IMediaScriptsSidebarViewModel =>    "the Media Scripts sidebar",
      ITimelineScriptsSidebarViewModel => "the Timelines sidebar",
      INotebooksSidebarViewModel =>       "the Notebooks sidebar",

      _ => string.Empty
    };
  }
}
