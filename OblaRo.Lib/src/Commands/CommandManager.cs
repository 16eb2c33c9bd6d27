/*
 * Connects app messages to command re-evaluation. Initialize subscribes to licence, case and
 * presentation messages, and each one picks out the commands whose matching InvalidatesWhen flag
 * is set. Invalidate raises CanExecuteChanged for each chosen command on the main thread, then
 * calls NotifyAll and, if asked, ForceRequery. The command list and context are resolved lazily,
 * and hotkeys come from injected factories. A derived class can supply its own requery step.
 */
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Licensing;
using OblaRo.Messaging;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.Commands
{
  public abstract class CommandManager : ServiceBase, ICommandManager
  {
    #region Fields

    /// <summary>
    /// Lazy so the manager can be built before the commands and context it serves.
    /// </summary>
    private readonly Lazy<ICommands> _commands;
    private readonly Lazy<ICommandContext> _commandContext;

    private readonly Func<IHotkey> _hotkeyFactory;
    private readonly Func<string, IHotkey> _stringHotkeyFactory;

    #endregion

    #region Public Methods

    public IHotkey CreateHotkey()
    {
      // Each call returns a new hotkey from the factory; every command asks for two, current and
      // default.
      return _hotkeyFactory();
    }

    public IHotkey CreateHotkey(string hotkey)
    {
      return _stringHotkeyFactory(hotkey);
    }

    public virtual Task Initialize()
    {
      // Each message type re-evaluates only the commands whose InvalidatesWhen flag matches,
      // except licence changes, which re-evaluate all.
      OblaRoContext.AppMessenger.Register<LicenseStatusChangedMessage>(this, HandleLicenseStatusChanged);
      OblaRoContext.AppMessenger.Register<CaseCloseRequestedMessage>(this, HandleCaseChanged);
      OblaRoContext.AppMessenger.Register<CaseCloseCancelledMessage>(this, HandleCaseChanged);
      OblaRoContext.AppMessenger.Register<CaseClosedMessage>(this, HandleCaseChanged);
      OblaRoContext.AppMessenger.Register<CaseOpenedMessage>(this, HandleCaseChanged);
      OblaRoContext.AppMessenger.Register<PresentationRecordChangedMessage>(this, HandlePresentationContentChanged);
      OblaRoContext.AppMessenger.Register<PresentationModeChangedMessage>(this, HandlePresentationModeChanged);
      
      // Ends with a full pass so every command reports its state right after the subscriptions are
      // in place.
      return InvalidateAll();
    }

    #region Invalidation

    public Task InvalidateAll(bool forceFullRequery = false)
    {
      return Invalidate(Commands.All, forceFullRequery);
    }

    public Task InvalidateTimelineCommands()
    {
      return Invalidate(c => c.InvalidatesWhen.PlaybackStateChanged);
    }

    public Task InvalidatePresentationModeCommands()
    {
      return Invalidate(c => c.InvalidatesWhen.PresentationModeChanged);
    }

    protected Task Invalidate(Func<ICommand, bool> predicate)
    {
      // The predicate is applied once, here, and the result copied into an array. A command whose
      // flag is set later is not included in this pass.
      return Invalidate(Commands.All.Where(predicate).ToReadOnly());
    }

    protected virtual Task Invalidate(IReadOnlyArray<ICommand> commands, bool forceFullRequery = false)
    {
      // CanExecuteChanged handlers are UI-bound, so all raising happens on the main thread before
      // NotifyAll and the optional requery.
      return OblaRoContext.MainThreadDispatcher.InvokeAsync(() =>
      {
        foreach (var c in commands)
        {
          c.Invalidate();
        }

        Commands.NotifyAll();

        // The task from ForceRequery is not awaited; an override that works asynchronously
        // completes after Invalidate's task.
        if (forceFullRequery) ForceRequery();
      });
    }

    protected virtual Task ForceRequery()
    {
      // Does nothing by default, so forceFullRequery changes nothing unless a derived class
      // overrides this.
      return Task.CompletedTask;
    }

    #endregion

    #endregion

    #region Private Methods

    private Task HandleCaseChanged(object _, CaseMessage msg, System.Threading.CancellationToken t)
    {
      // All four case messages share this handler; the message itself is not read.
      return Invalidate(a => a.InvalidatesWhen.CaseChanged);
    }

    private Task HandleLicenseStatusChanged(object _, LicenseStatusChangedMessage msg, System.Threading.CancellationToken t)
    {
      // Not awaited, so the handler returns before the commands have been re-evaluated.
      InvalidateAll();

      return Task.CompletedTask;
    }

    private Task HandlePresentationContentChanged(object _, PresentationRecordChangedMessage msg, System.Threading.CancellationToken t)
    {
      return Invalidate(a => a.InvalidatesWhen.ActiveMediaChanged);
    }

    private Task HandlePresentationModeChanged(object _, PresentationModeChangedMessage msg, System.Threading.CancellationToken t)
    {
      return Invalidate(a => a.InvalidatesWhen.PresentationModeChanged);
    }

    private void HandleRecordSelectionsChanged(object? sender, EventArgs e)
    {
      // An event handler cannot return the task, so it is dropped and this method does not wait
      // for the invalidation.
      Invalidate(a => a.InvalidatesWhen.RecordSelectionChanged);
    }

    #endregion

    #region Public Properties

    public ICommandContext CommandContext => _commandContext.Value;

    public ICommands Commands => _commands.Value;

    #endregion

    #region Constructors

    /// <summary>
    /// Only stores its arguments; no subscriptions exist until Initialize runs.
    /// </summary>
    protected CommandManager(Lazy<ICommands> commands, Func<IHotkey> hotkeyFactory, Func<string, IHotkey> stringHotkeyFactory, Lazy<ICommandContext> commandContext, Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
    {
      _commandContext = commandContext;

      _hotkeyFactory = hotkeyFactory;
      _stringHotkeyFactory = stringHotkeyFactory;

      _commands = commands;
    }

    #endregion
  }
}
