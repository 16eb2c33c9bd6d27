/*
 * Keeps command state in step with app events. Initialize subscribes messenger handlers for
 * license, case and presentation messages, then invalidates every command. Each handler
 * invalidates a subset picked by the command's InvalidatesWhen flags. Invalidation is dispatched
 * to the main thread, where each selected command is invalidated and then all commands are
 * notified. Commands and the command context are resolved lazily, which lets them depend on this
 * manager.
 */
using OblaRo.Commands;
using OblaRo.Collections;
using OblaRo.Threading;
using OblaRo.Messaging;
using OblaRo.Extensions;
using OblaRo.MediaBoxes;
using OblaRo.Models;
using OblaRo.Settings;
using System.Threading.Tasks;

namespace OblaRo.Services;

public abstract class CommandManager : ServiceBase, ICommandManager
{
    private readonly Lazy<ICommands> _commands;
    private readonly Lazy<ICommandContext> _commandContext;
    private readonly Func<IHotkey> _hotkeyFactory;
    private readonly Func<string, IHotkey> _stringHotkeyFactory;

    protected CommandManager(Lazy<ICommands> commands, Func<IHotkey> hotkeyFactory, Func<string, IHotkey> stringHotkeyFactory,
                             Lazy<ICommandContext> commandContext,
                             Lazy<IOblaRoContext> oblaRoContext)
        : base(oblaRoContext)
    {
        _commandContext = commandContext;
        _hotkeyFactory = hotkeyFactory;
        _stringHotkeyFactory = stringHotkeyFactory;
        _commands = commands;
    }

    public IHotkey CreateHotkey() => _hotkeyFactory();

    public IHotkey CreateHotkey(string hotkey) => _stringHotkeyFactory(hotkey);

    public virtual Task Initialize()
    {
        // Apply command states when the license status changes.
        OblaRoContext.AppMessenger.Register<LicenseStatusChangedMessage>(this, HandleLicenseStatusChanged);

        // Reinitialize commands when the case closes or reopens.
        OblaRoContext.AppMessenger.Register<CaseCloseRequestedMessage>(this, HandleCaseChanged);
        OblaRoContext.AppMessenger.Register<CaseCloseCancelledMessage>(this, HandleCaseChanged);
        OblaRoContext.AppMessenger.Register<CaseClosedMessage>(this, HandleCaseChanged);
        OblaRoContext.AppMessenger.Register<CaseOpenedMessage>(this, HandleCaseChanged);

        // React to changes to the records on the presentation tab.
        OblaRoContext.AppMessenger.Register<PresentationRecordChangedMessage>(this, HandlePresentationContentChanged);
        OblaRoContext.AppMessenger.Register<PresentationModeChangedMessage>(this, HandlePresentationModeChanged);

        // The returned task finishes once the first full invalidation has run on the main thread.
        return InvalidateAll();
    }

    public Task InvalidateAll(bool forceFullRequery = false) => Invalidate(Commands.All, forceFullRequery);

    public Task InvalidateTimelineCommands() => Invalidate(c => c.InvalidatesWhen.PlaybackStateChanged);

    /// <summary>
    /// The filter runs at call time, so the set of commands is fixed before the work is queued to
    /// the main thread.
    /// </summary>
    protected Task Invalidate(Func<ICommand, bool> predicate) => Invalidate(Commands.All.Where(predicate).ToReadOnly());

    /// <summary>
    /// Notification follows invalidation of the selected commands, and NotifyAll covers every
    /// command, not only the selected ones.
    /// </summary>
    protected virtual Task Invalidate(IReadOnlyArray<ICommand> commands, bool forceFullRequery = false)
    {
        return OblaRoContext.MainThreadDispatcher.InvokeAsync(() =>
        {
            foreach (var command in commands)
            {
                command.Invalidate();
            }

            Commands.NotifyAll();

            if (forceFullRequery)
            {
                // Force a full requery.
                ForceRequery();
            }
        });
    }

    /// <summary>
    /// The base version does nothing; derived managers override it to add a fuller requery.
    /// </summary>
    protected virtual Task ForceRequery()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reevaluates command states when the case changes.
    /// </summary>
    /// <param name="a"></param>
    /// <param name="msg"></param>
    /// <param name="t"></param>
    private Task HandleCaseChanged(object? a, CaseMessage msg, CancellationToken t) => Invalidate(c => c.InvalidatesWhen.CaseChanged);

    /// <summary>
    /// Starts a full invalidation and returns at once without waiting for the dispatched work to
    /// complete.
    /// </summary>
    private Task HandleLicenseStatusChanged(object? a, LicenseStatusChangedMessage msg, CancellationToken t)
    {
        InvalidateAll();
        return Task.CompletedTask;
    }

    private Task HandlePresentationContentChanged(object? a, PresentationRecordChangedMessage msg, CancellationToken t) => Invalidate(c => c.InvalidatesWhen.ActiveMediaChanged);

    private Task HandlePresentationModeChanged(object? a, PresentationModeChangedMessage msg, CancellationToken t) => Invalidate(c => c.InvalidatesWhen.PresentationModeChanged);

    private void HandleRecordSelectionsChanged(object? sender, EventArgs e) => Invalidate(c => c.InvalidatesWhen.RecordSelectionChanged);

    public ICommandContext CommandContext => _commandContext.Value;
    public ICommands Commands => _commands.Value;
}
