/*
 * Base class for commands. It gates execution on the context, the license and a minimum gap
 * between runs, and logs each run's begin, outcome and exceptions through hooks that the derived
 * Command classes call in order: OnExecuteBegin, then OnResult or OnException, then OnExecuteEnd.
 * Command names and display names are built from the type name. A lazily built WorkOperation runs
 * the work. GetRecords turns a parameter or the media bar selection into typed records. Hotkey
 * state is kept here and changed through CommandExtensions.
 */
using Humanizer;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Licensing;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace OblaRo.Commands
{
  public abstract class CommandBase : ObservableObject, ICommandBase
  {
    #region Fields

    private readonly Lazy<WorkOperation> _defaultExecutionOp;
    private string? _displayNameMultiLine;
    private IHotkey? _defaultHotkey;
    private bool _isHotkeyReadOnly = true;
    private IHotkey? _hotkey;

    #endregion

    #region Public Methods
    
    public abstract bool CanExecute();

    public abstract Task<CommandResult> Execute();
    
    public void Invalidate()
    {
      // The handler is copied to a local first, so the null check and the invocation see the same
      // delegate even if subscribers change in between.
      var handler = CanExecuteChanged;

      if (handler != null)
      {
        CommandContext.MainThreadDispatcher.InvokeChecked(() => handler(this, EventArgs.Empty));
      }
    }
    
    /// <summary>
    /// Starts at MinValue so that the first execution always passes the HasExecutionBufferElapsed
    /// check.
    /// </summary>
    protected DateTime LastExecutionTime { get; private set; } = DateTime.MinValue;

    /// <summary>
    /// The records of the parameter, or of its attachments, falling back to the media bar selection.
    /// </summary>
    protected IReadOnlyArray<IRecord> GetRecords(object? parameter) => GetRecords<IRecord>(parameter, true, true, out _);

    protected IReadOnlyArray<TRecord> GetRecords<TRecord>(object? parameter) where TRecord : class, IRecord => GetRecords<TRecord>(parameter, true, true, out _);

    protected IReadOnlyArray<IRecord> GetRecords(object? parameter, bool getAttachmentsIfPossible, bool fallbackToMediaBarSelection)
    {
      return GetRecords<IRecord>(parameter, getAttachmentsIfPossible, fallbackToMediaBarSelection, out _);
    }

    protected IReadOnlyArray<IRecord> GetRecords(object? parameter, bool getAttachmentsIfPossible, bool fallbackToMediaBarSelection, out bool? isInNotebookTree)
    {
      return GetRecords<IRecord>(parameter, getAttachmentsIfPossible, fallbackToMediaBarSelection, out isInNotebookTree);
    }

    protected IReadOnlyArray<TRecord> GetRecords<TRecord>(object? parameter, bool getAttachmentsIfPossible, bool fallbackToMediaBarSelection) where TRecord : class, IRecord
    {
      return GetRecords<TRecord>(parameter, getAttachmentsIfPossible, fallbackToMediaBarSelection, out _);
    }

    /// <summary>
    /// The parameter is matched in case order, so an object that is both an
    /// IReadOnlyArray&lt;IRecord&gt; and an IHasRecords is used as the array. An empty or null
    /// result goes to the media bar only when the fallback flag is set. isInNotebookTree stays null
    /// unless a media bar is active.
    /// </summary>
    protected virtual IReadOnlyArray<TRecord> GetRecords<TRecord>(object? parameter, bool getAttachmentsIfPossible, bool fallbackToMediaBarSelection, out bool? isInNotebookTree) where TRecord : class, IRecord
    {
      isInNotebookTree = null;

      IReadOnlyArray<IRecord>? records = ReadOnlyArray<IRecord>.Empty;

      switch(parameter)
      {
        case IReadOnlyArray<IRecord> r: records = r; break;
        case IRecord r: records = r.AsReadOnlyArrayOf(); break;
        case IHasRecords r: records = r.Records; break;
      }

      if (records is null || records.Count == 0)
      {
        if (fallbackToMediaBarSelection)
        {
          var mediaBar = CommandContext.NavigationService.MediaBar.ActiveContent;

          if (mediaBar != null) isInNotebookTree = mediaBar.ViewModelContext.RootItemType == typeof(Notebook);

          // With no active media bar, records becomes null and the check below returns an empty
          // array.
          records = mediaBar?.TreeItems.SelectedDescendants.SelectToReadOnlyWhereNotNull(d => d.Item);
        }

        if (records is null || records.Count == 0)
        {
          return ReadOnlyArray<TRecord>.Empty;
        }
      }

      // Tries GetAttachmentOrSelf with true, then with false, and returns the first pass that
      // yields any TRecord. If neither pass does, the records themselves are filtered by type, the
      // same as when attachments are not requested.
      if (getAttachmentsIfPossible)
      {
        var attachments = records.SelectToReadOnlyWhereNotNull(r => Record.GetAttachmentOrSelf(r, true) as TRecord);

        if (attachments.Count > 0) return attachments;

        var attachmentOnes = records.SelectToReadOnlyWhereNotNull(r => Record.GetAttachmentOrSelf(r, false) as TRecord);

        if (attachmentOnes.Count > 0) return attachmentOnes;

        return records.ToReadOnlyWhereOfType<TRecord>();
      }

      return records.ToReadOnlyWhereOfType<TRecord>();
    }

    #endregion

    #region Explicit Protected Methods

    protected void OnExecuteBegin()
    {
      Log.Info($"Command {CommandName}: Execute begin", LogAspect.Command_Execution);
    }

    protected void OnExecuteEnd()
    {
      LastExecutionTime = DateTime.Now;
    }

    /// <summary>
    /// The checks run in a fixed order: null, then cancelled, then exception, then completed. Only
    /// a completed result is written to the case activity log, and only when the case context can
    /// be held. The held context is disposed after the write. A result that matches none of these
    /// is not logged.
    /// </summary>
    protected async Task OnResult(CommandResult? result, DateTime beginTime)
    {
      if (result == null)
      {
        Log.Info($"Command {CommandName}: Execute rejected", LogAspect.Command_Execution);
      }
      else if(result.Value.IsCancelled)
      {
        Log.Info($"Command {CommandName}: Execute cancelled via return", LogAspect.Command_Execution);
      }
      else if(result.Value.HasException)
      {
        Log.Info($"Command {CommandName}: Execute failed via return", LogAspect.Command_Execution);
      }
      else if (result.Value.IsCompleted)
      {
        Log.Info($"Command {CommandName}: Execute complete", LogAspect.Command_Execution);

        if (CommandContext.Case.TryHold(out var caseContext))
        {
          using (caseContext)
          {
            await caseContext.ActivityLogger.LogCommandExecution(this, beginTime);
          }
        }
      }
    }

    protected void OnException(Exception ex)
    {
      switch(ex)
      {
        case OperationCanceledException _:
          Log.Info($"Command {CommandName}: Execute cancelled by exception", LogAspect.Command_Execution);
          break;
        case { }:
          Log.Info($"Command {CommandName}: Execute failed by exception", LogAspect.Command_Execution);
          break;
      }
    }

    #endregion

    #region Explicit Protected Properties

    /// <summary>
    /// License validity is only checked when ExecutionRequires.ValidLicense is set. The context's
    /// own IsExecutionEnabled must hold in every case.
    /// </summary>
    protected bool IsExecutionEnabled => CommandContext.IsExecutionEnabled && (CommandContext.LicenseStatus.IsActive() || !ExecutionRequires.ValidLicense);

    protected IDispatcher Dispatcher
    {
      get
      {
        // The long-running hint takes precedence over IsSynchronous. Only without that hint does
        // IsSynchronous pick the current thread.
        return ExecutionHint.IsLongRunning() ? TaskDispatcher.LongRunning : IsSynchronous ? TaskDispatcher.CurrentThread : TaskDispatcher.Default;
      }
    }

    protected bool IsLongRunning
    {
      get
      {
        return ExecutionHint.IsLongRunning();
      }
      set
      {
        if (value)
        {
          ExecutionHint |= ExecutionHint.IsLongRunning;
        }
        else
        {
          ExecutionHint &= ~ExecutionHint.IsLongRunning;
        }
      }
    }

    protected bool HasResults
    {
      get
      {
        return ExecutionHint.HasResults();
      }
      set
      {
        if (value)
        {
          ExecutionHint |= ExecutionHint.HasResults;
        }
        else
        {
          ExecutionHint &= ~ExecutionHint.HasResults;
        }
      }
    }

    protected ExecutionHint ExecutionHint { get; set; }

    protected bool IsSynchronous { get; set; }

    /// <summary>
    /// With the 200 ms default, a run that ended at 12:00:00.000 blocks a new attempt at
    /// 12:00:00.150, because 150 ms is less than 200 ms. An attempt at 12:00:00.200 passes.
    /// </summary>
    protected bool HasExecutionBufferElapsed => DateTime.Now.Subtract(LastExecutionTime) >= ExecutionRequires.ElapsedSinceLastExecution;

    /// <summary>
    /// The Lazy builds the operation on first use, so it captures DisplayName and Dispatcher as
    /// they are at that moment. Later changes to DisplayName, ExecutionHint or IsSynchronous do not
    /// reach it.
    /// </summary>
    protected WorkOperation DefaultExecutionOp => _defaultExecutionOp.Value;
    #endregion

    #region Public Properties

    public CommandInvalidationOptions InvalidatesWhen { get; } = new CommandInvalidationOptions();
    public bool IsValidatedOnExecute { get; protected set; }
    public CommandExecutionRequirements ExecutionRequires { get; } = new CommandExecutionRequirements();

    #endregion

    #region Constructors

    protected CommandBase(ICommandContext commandContext)
    {
      CommandContext = commandContext;

      IsValidatedOnExecute = true;

      ExecutionRequires.ValidLicense = true;

      ExecutionRequires.ElapsedSinceLastExecution = TimeSpan.FromMilliseconds(200);
      
      InvalidatesWhen.PresentationModeChanged = false;
      InvalidatesWhen.PlaybackStateChanged = false;
      InvalidatesWhen.ActiveMediaChanged = false;
      InvalidatesWhen.RecordSelectionChanged = false;

      // Builds names from the type: "OblaRo.Commands.Case.OpenCaseCommand" gives CommandName
      // "Case.OpenCase" and DisplayName "Open Case". Only the first ".Commands." is used; without
      // one the full name is kept.
      var name = GetType().FullName;
      // Guard.IsNotNull is given the name and is called before any string work is done on it.
      Guard.IsNotNull(name, nameof(name));

      var commandSuffix = "Command";
      var commandsNamespace = ".Commands.";
      var namespaceIndex = name.IndexOf(commandsNamespace, StringComparison.Ordinal);
      var nameStart = namespaceIndex >= 0 ? namespaceIndex + commandsNamespace.Length : 0;
      name = name.Substring(nameStart);

      if (name.EndsWith(commandSuffix))
      {
        name = name.Substring(0, name.Length - commandSuffix.Length);
      }

      CommandName = name;

      // Only the last dotted segment is humanized, so "Case.OpenCase" becomes "Open Case" without
      // the namespace part.
      DisplayName = name.Split('.').Last().Humanize(LetterCasing.Title);

      Category = CommandCategory.General;

      // Current and default hotkeys start as two separate instances from CreateHotkey().
      _hotkey = CommandContext.CommandManager.CreateHotkey();
      _defaultHotkey = CommandContext.CommandManager.CreateHotkey();

      _defaultExecutionOp = new Lazy<WorkOperation>(() => new WorkOperation(DisplayName, Dispatcher, CommandContext.WorkList));
    }

    #endregion

    #region ICommandBase Implementation

    public event EventHandler? CanExecuteChanged;

    public ICommandContext CommandContext { get; }

    #endregion

    #region ICommand Implementation

    // Readable Properties
    public string CommandName { get; protected set; }

    public string DisplayName { get; protected set; }

    /// <summary>
    /// Falls back to DisplayName whenever no multi-line text is set, and assigning null brings the
    /// fallback back.
    /// </summary>
    public string DisplayNameMultiLine { get => _displayNameMultiLine ?? DisplayName; set => _displayNameMultiLine = value; }

    public CommandCategory Category { get; protected set; }

    public IHotkey? DefaultHotkey { get => _defaultHotkey; set => Notifier.SetProperty(ref _defaultHotkey, value); }

    public IHotkey? Hotkey { get => _hotkey; set => Notifier.SetProperty(ref _hotkey, value); }

    /// <summary>
    /// Is false both when no hotkey is assigned and when the assigned one reports IsNone.
    /// </summary>
    public bool HasHotkey => Hotkey?.IsNone == false;

    public bool IsHotkeyOverridden => !DefaultHotkey.IsEquivalent(Hotkey);

    public bool IsHotkeyReadOnly { get => _isHotkeyReadOnly; set => Notifier.SetProperty(ref _isHotkeyReadOnly, value); }

    public int Priority { get; set; }

    #endregion
  }
}
