using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Messaging;

namespace OblaRo.Services
{
    /// <summary>
    /// Represents a service that allows adding undo actions from Undo/Redo delegates.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IUndoService))]
    public class UndoService
        : ServiceBase, IUndoService, ICanUndo
    {
        /// <summary>
        /// Gets the stack of undo commands.
        /// </summary>
        protected Stack<UndoRedoDelegates> Undos { get; } =
            new Stack<UndoRedoDelegates>();

        /// <summary>
        /// Gets the stack of redo commands.
        /// </summary>
        protected Stack<UndoRedoDelegates> Redos { get; } =
            new Stack<UndoRedoDelegates>();

        #region Fields

        /// <summary>
        /// Starts at 0, and CheckCount clears both stacks whenever MaxItems is 0 or less, so no
        /// history is kept until a positive limit is set.
        /// </summary>
        private int _maxItems = 0;
        private bool _canUndo = false;
        private bool _canRedo = false;
        private bool _isUndoing = false;
        private bool _isRedoing = false;

        #endregion
        #region Events

        /// <summary>
        /// Occurs when the state of the undo system changes.
        /// </summary>
        public event EventHandler Changed;

        #endregion
        #region Public Properties

        /// <summary>
        /// Gets or sets if it is possible to undo.
        /// </summary>
        public bool CanUndo
        {
            get { return _canUndo; }
            protected set { Notifier.SetProperty(ref _canUndo, value); }
        }

        /// <summary>
        /// Gets or sets the maximum number of items to store in the undo and redo stacks.
        /// </summary>
        public int MaxItems
        {
            get { return _maxItems; }
            set
            {
                if (!Notifier.SetProperty(ref _maxItems, value, out var old))
                    return;

                var changed = false;
                using (SyncLock.Lock())
                {
                    var undoCount = Undos.Count;
                    var redoCount = Redos.Count;
                    // Trimming happens only when the new limit is below the current total, and
                    // Changed fires only if entries were removed.
                    if (undoCount + redoCount - MaxItems > 0)
                    {
                        changed = CheckCount();
                        UpdateLabels();
                    }
                }

                if (changed)
                    OnChanged();

                OnPropertyChanged(nameof(MaxItems));
            }
        }

        /// <summary>
        /// Gets a value that indicates if it is possible to issue a Redo operation.
        /// </summary>
        public bool CanRedo
        {
            get { return _canRedo; }
            protected set { Notifier.SetProperty(ref _canRedo, value); }
        }

        /// <summary>
        /// Gets a value that indicates if the Undo operation is currently executing.
        /// </summary>
        public bool IsUndoing
        {
            get { return _isUndoing; }
            protected set
            {
                if (Notifier.SetProperty(ref _isUndoing, value, out _))
                {
                    // IsBusy is derived from both flags, so its change is reported along with
                    // each.
                    OnPropertyChanged(nameof(IsBusy));
                    OnPropertyChanged(nameof(IsUndoing));
                }
            }
        }

        /// <summary>
        /// Gets a value that indicates if the Redo operation is currently executing.
        /// </summary>
        public bool IsRedoing
        {
            get { return _isRedoing; }
            protected set
            {
                if (Notifier.SetProperty(ref _isRedoing, value, out _))
                {
                    OnPropertyChanged(nameof(IsBusy));
                    OnPropertyChanged(nameof(IsRedoing));
                }
            }
        }

        /// <summary>
        /// Gets a value that indicates if the service is busy or not.
        /// </summary>
        public bool IsBusy =>
            IsUndoing || IsRedoing;

        /// <summary>
        /// The caption to display for the Undo operation.
        /// </summary>
        public string UndoCaption
        {
            get { return _undoLabel; }
            protected set { Notifier.SetProperty(ref _undoLabel, value); }
        }
        private string _undoLabel = "Undo";

        /// <summary>
        /// The caption to display for the Redo operation.
        /// </summary>
        public string RedoCaption
        {
            get { return _redoLabel; }
            protected set { Notifier.SetProperty(ref _redoLabel, value); }
        }
        private string _redoLabel = "Redo";

        #endregion
        #region Public Methods

        /// <summary>
        /// Creates a new undo service instance.
        /// </summary>
        /// <param name="oblaRoContext">The OblaRo context.</param>
        public UndoService(Lazy<IOblaRoContext> oblaRoContext)
            : base(oblaRoContext)
        {
            // Both stacks are empty here, so the captions are the bare "Undo" and "Redo".
            UpdateLabels();
        }

        /// <summary>
        /// Perform the redo.
        /// </summary>
        /// <returns>A task representing the operation.</returns>
        public async Task Redo()
        {
            // Quick check without the lock; CanRedo stays false while any operation runs, so
            // repeated calls return here.
            if (!CanRedo || IsBusy)
                return;

            UndoRedoDelegates redo = null;

            try
            {
                // Only lock while we're modifying the undo and redo stacks.
                using (SyncLock.Lock())
                {
                    // Checked again under the lock, since another caller may have started an
                    // operation after the first check.
                    if (Redos.Count > 0 && !IsBusy)
                    {
                        IsRedoing = true;

                        // Make UI unavailable during the operation.
                        CanUndo = false;
                        CanRedo = false;

                        // Pop the redo command and put it into the undo stack.
                        redo = Redos.Pop();
                        // The entry moves to the undo stack before its delegate runs, so it stays
                        // there even if the delegate throws; the failure is only logged.
                        Undos.Push(redo);

                        CheckCount();
                        UpdateLabels();
                    }
                }

                if (redo != null)
                {
                    try
                    {
                        // Issue the redo command.
                        await redo.Redo();
                        // Reached only when the delegate completes without throwing.
                        Messenger.Notify($"Redo {redo.Action.DisplayName}");
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"An error occurred while performing an Redo operation.", LogAspect.UndoRedo, ex.ToString());
                    }
                }
            }
            finally
            {
                // A call that found nothing to move leaves the flags alone, since another
                // operation may own them.
                if (redo != null)
                {
                    // Only lock while we're updating any variables that might affect the command library's UI state.
                    using (SyncLock.Lock())
                    {
                        IsRedoing = false;

                        // Availability is rebuilt from the stack counts, replacing the blanket
                        // false set at the start.
                        CanUndo = Undos.Count > 0;
                        CanRedo = Redos.Count > 0;
                    }

                    // Raised outside the lock, so handlers run after it is released.
                    OnChanged();
                }
            }
        }

        /// <summary>
        /// Perform the undo.
        /// </summary>
        /// <returns>A task representing the operation.</returns>
        public async Task Undo()
        {
            if (!CanUndo || IsBusy)
                return;

            UndoRedoDelegates undo = null;

            try
            {
                // Only lock while we're modifying the undo and redo stacks.
                using (SyncLock.Lock())
                {
                    if (Undos.Count > 0 && !IsBusy)
                    {
                        IsUndoing = true;

                        // Make UI unavailable during the operation.
                        CanUndo = false;
                        CanRedo = false;

                        // Pop the undo command and put it into the redo stack.
                        undo = Undos.Pop();
                        // The entry moves to the redo stack before its delegate runs, so it stays
                        // there even if the delegate throws.
                        Redos.Push(undo);

                        CheckCount();
                        UpdateLabels();
                    }
                }

                if (undo != null)
                {
                    try
                    {
                        // Issue the undo command.
                        await undo.Undo();
                        Messenger.Notify($"Undo {undo.Action.DisplayName}");
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"An error occurred while performing an Undo operation.", LogAspect.UndoRedo, ex.ToString());
                    }
                }
            }
            finally
            {
                // Only the call that moved an entry resets the busy flag and recomputes
                // availability.
                if (undo != null)
                {
                    // Only lock while we're updating any variables that might affect the command library's UI state.
                    using (SyncLock.Lock())
                    {
                        IsUndoing = false;

                        CanUndo = Undos.Count > 0;
                        CanRedo = Redos.Count > 0;
                    }

                    OnChanged();
                }
            }
        }

        /// <summary>
        /// Attempts to append an action to the last undo/redo action in the stack.
        /// </summary>
        /// <param name="addUndo">The delegate that performs the undo action to append.</param>
        /// <param name="addRedo">The delegate that performs the redo action to append.</param>
        /// <param name="onlyIfMatchingActionType">Only append the additional undo if the last action matches the specified <see cref="UserActionType"/>.</param>
        /// <returns><b>true</b> If the action was appended to the last undo/redo action; otherwise, <b>false</b>.</returns>
        /// <remarks>
        /// If the stack is empty, or the last action in the undo stack does not match <see cref="onlyIfMatchingActionType"/>,
        /// no action will be appended and the value <b>false</b> is returned.
        /// </remarks>
        public bool TryAppendToLastAction(Action addUndo, Action addRedo, UserActionType? onlyIfMatchingActionType = null)
        {
            // The synchronous delegates run when the merged entry executes, not here; the wrappers
            // only adapt them to tasks.
            return TryAppendToLastAction(
                () => { addUndo(); return Task.CompletedTask; },
                () => { addRedo(); return Task.CompletedTask; },
                onlyIfMatchingActionType);
        }

        /// <summary>
        /// Attempts to append an action to the last undo/redo action in the stack.
        /// </summary>
        /// <param name="undo">The asynchronous delegate that performs the undo action to append.</param>
        /// <param name="redo">The asynchronous delegate that performs the redo action to append.</param>
        /// <param name="onlyIfMatchingActionType">Only append the additional undo if the last action matches the specified <see cref="UserActionType"/>.</param>
        /// <returns><b>true</b> If the action was appended to the last undo/redo action; otherwise, <b>false</b>.</returns>
        /// <remarks>
        /// If the stack is empty, or the last action in the undo stack does not match <see cref="onlyIfMatchingActionType"/>,
        /// no action will be appended and the value <b>false</b> is returned.
        /// </remarks>
        public bool TryAppendToLastAction(Func<Task> addUndo, Func<Task> addRedo, UserActionType? onlyIfMatchingActionType = null)
        {
            UndoRedoDelegates undo;
            using (SyncLock.Lock())
            {
                if (Undos.Count == 0)
                    return false;

                // With no type given, any last entry accepts the append.
                if (onlyIfMatchingActionType != null &&
                     Undos.Peek().Action.Type != onlyIfMatchingActionType)
                {
                    return false;
                }

                undo = Undos.Pop();

                // Undo runs the appended step first and then the original, reversing the order
                // they were applied; redo runs them forwards.
                Func<Task> newUndo = async () =>
                {
                    await addUndo();
                    await undo.Undo();
                };

                Func<Task> newRedo = async () =>
                {
                    await undo.Redo();
                    await addRedo();
                };

                // The merged entry keeps the original Action, so the top entry's caption and the
                // stack counts are unchanged and no trimming or label update happens here.
                var del = new UndoRedoDelegates(newUndo, newRedo, undo.Action);
                Undos.Push(del);

                return true;
            }
        }

        /// <summary>
        /// Clear the undo and redo stacks.
        /// </summary>
        public void Clear()
        {
            using (SyncLock.Lock())
            {
                Undos.Clear();
                Redos.Clear();

                CheckCount();

                CanUndo = false;
                CanRedo = false;

                UpdateLabels();
            }

            OnChanged();
        }

        /// <summary>
        /// Adds an undo action to the undo stack. This will also clear the redo
        /// stack.
        /// </summary>
        /// <param name="del">The undo/redo delegates to add.</param>
        public void AddAction(UndoRedoDelegates del)
        {
            using (SyncLock.Lock())
            {
                Undos.Push(del);
                // A new edit discards the redo history, since those entries followed the state
                // being replaced.
                Redos.Clear();

                // Runs after the push, so with the starting limit of 0 the new entry is removed at
                // once.
                CheckCount();

                // Stays false while an undo or redo runs; that operation recomputes it when it
                // finishes.
                CanUndo = Undos.Count > 0 && !IsBusy;
                CanRedo = false;

                UpdateLabels();
            }

            OnChanged();
        }

        #endregion
        #region Helpers
        
        /// <summary>
        /// Makes sure that the stack(s) do not exceed the specified size.
        /// </summary>
        protected bool CheckCount()
        {
            int undoCount = Undos.Count;
            int redoCount = Redos.Count;
            // Number of entries beyond the limit; e.g. 5 undos plus 4 redos with MaxItems 6 gives
            // 3.
            int over = (undoCount + redoCount) - MaxItems;
            if (over <= 0)
                return false;

            if (MaxItems <= 0)
            {
                // Clear everything.
                Undos.Clear();
                Redos.Clear();
                return true;
            }

            int undosToRemove = 0;
            int redosToRemove = 0;

            // When one stack leads by at least the excess, all of it comes from that stack: 8
            // undos, 1 redo and a limit of 6 give over 3, removing 3 undos.
            if ((undoCount - redoCount) >= over)
            {
                // The undo stack has way more items then the redo stack. Remove from the undo stack.
                undosToRemove = over;
            }
            else if ((redoCount - undoCount) >= over)
            {
                // The redo stack has way more items then the undo stack. Remove from the redo stack.
                redosToRemove = over;
            }
            else
            {
                // The stacks are relatively even. Just try to "even" them out as much as possible and
                // otherwise remove items from the greater count until they're even.
                if (undoCount > over)
                {
                    // Worked case: 5 undos, 4 redos, limit 6 gives over 3; this removes 1 undo
                    // and leaves over at 2, and the split below adds 1 undo and 1 redo, leaving 3
                    // and 3.
                    undosToRemove = undoCount - redoCount;
                    over -= undosToRemove;
                }
                else if (over > undoCount)
                {
                    // E.g. 2 undos, 3 redos, limit 2 gives over 3; this removes 1 redo, and
                    // halving the remaining 2 removes 1 undo and 1 more redo.
                    redosToRemove = over - undoCount;
                    over -= redosToRemove;
                }

                // An odd remainder puts the extra removal on the redo side, since Ceiling goes to
                // redos.
                float halfOver = (float)over / 2;
                undosToRemove += (int)Math.Floor(halfOver);
                redosToRemove += (int)Math.Ceiling(halfOver);
            }

            // Make sure that the operations that should've happened first are the ones to go.
            if (undosToRemove > 0)
            {
                // Enumerating a Stack yields the top (newest) entry first, so Take keeps the
                // newest entries and Reverse lets them be pushed back oldest first, keeping their
                // order; a count at or below zero keeps nothing.
                int toTrim = Undos.Count - undosToRemove;
                List<UndoRedoDelegates> cmds = Undos.Take(toTrim).Reverse().ToList();
                Undos.Clear();
                foreach (UndoRedoDelegates del in cmds)
                    Undos.Push(del);
            }

            if (redosToRemove > 0)
            {
                // Same trimming for redos: the entries nearest the bottom of the stack are the
                // ones dropped.
                int toTrim = Redos.Count - redosToRemove;
                List<UndoRedoDelegates> cmds = Redos.Take(toTrim).Reverse().ToList();
                Redos.Clear();
                foreach (UndoRedoDelegates del in cmds)
                    Redos.Push(del);
            }

            return true;
        }

        /// <summary>
        /// Updates the labels of the undo and redo items.
        /// </summary>
        protected virtual void UpdateLabels()
        {
            UndoCaption = GetLabel("Undo", Undos);
            RedoCaption = GetLabel("Redo", Redos);
        }

        /// <summary>
        /// Gets the label which should be used for an undo/redo item.
        /// </summary>
        protected string GetLabel(string label, Stack<UndoRedoDelegates> stack)
        {
            if (stack.Count == 0)
                return label;

            // E.g. "Undo" and a DisplayName of "Move" give "Undo Move"; Trim removes outer
            // whitespace from the result.
            return (label + " " + stack.Peek().Action.DisplayName).Trim();
        }

        /// <summary>
        /// Raises the <see cref="Changed"/> event when the contents of the undo stack changes.
        /// </summary>
        protected void OnChanged()
        {
            Notifier.RaiseEvent(Changed);
        }

        protected IMessenger Messenger =>
            OblaRoContext.AppMessenger;

        #endregion
    }
}
