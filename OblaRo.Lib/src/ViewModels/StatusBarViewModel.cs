/*
 * Keeps the status bar's state in one place: background work with results, a stack of short-lived
 * notification messages, other people's activity on the open case, a database-busy flag and the
 * last presentation-mode change. The constructor starts a repeating timer and registers messenger
 * handlers, so most updates arrive from messages, the timer or the work list's count event rather
 * than from callers. UpdateTaskStatus reconciles WorkWithResults with WorkList on the main-thread
 * dispatcher. Notification messages are trimmed on the thread pool, and RefreshUserActivity merges
 * incoming activity, earlier entries and users' last-seen times into OtherUserActivity.
 */
using OblaRo.Commands;
using OblaRo.Commands.Presentation;
using OblaRo.Services;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.ViewModels.Presentation;
using OblaRo.Messaging;
using OblaRo.Collections;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;
using OblaRo.Data;
using System.Timers;
using System.Threading;
using System.Linq;
using OblaRo.Threading;
using Humanizer;

namespace OblaRo.ViewModels {
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IStatusBarViewModel))]
    public class StatusBarViewModel : ViewModelBase, IStatusBarViewModel {
        /// <summary>
        /// Polls user activity; its Enabled flag also serves as RefreshUserActivity's guard against
        /// overlapping runs, since Elapsed is raised on thread-pool threads and can overlap with
        /// message-driven refreshes.
        /// </summary>
        private readonly System.Timers.Timer _activityTimer;
        /// <summary>
        /// Creates a fresh view model for each work item that enters WorkWithResults, and for
        /// LastActiveWork when the running item has none yet.
        /// </summary>
        private readonly Func<INotificationViewModel> _workStatusFactory;
        private string _workStatusCaption;
        private bool _hasMultipleWork;
        private bool _hasActiveWork;
        private bool _hasWorkWithResults;
        private PresentationMode _previousPresentationMode;
        private PresentationMode _currentPresentationMode;
        private bool _hasUnreadNotifications;
        private string _showNotificationsCaption;
        private bool _hasNotifications;
        private INotificationViewModel _lastActiveWork;
		private int _unreadCount;
        private bool _hasOtherUserActivity;
        private User _currentUser;
        private string _userActivityCaption;
        /// <summary>
        /// Null until the first busy message; a null time makes the elapsed-time check in
        /// RefreshUserActivity false, so the busy flag is then left unchanged.
        /// </summary>
        private DateTime? _lastBusyNotification;
        private bool _isDatabaseBusy;

        public ObservableCollection<INotificationViewModel> WorkWithResults { get; } = new ObservableCollection<INotificationViewModel>();
        protected ObservableList<NotificationMessage> NotificationsInternal { get; } = new ObservableList<NotificationMessage>();
        public ObservableList<UserActivityViewModel> OtherUserActivity { get; } = new ObservableList<UserActivityViewModel>();

        public IStopPresentingCommandParameter StopPresentingNowCommandParameter { get; } = new StopPresentingCommandParameter { DoNotBlankFirst = true };

		public IWorkList WorkList { get; }

        public string WorkStatusCaption {
            get => _workStatusCaption;
            set {
                // OnPropertyChanged is raised here only when SetProperty reports that the stored
                // value actually changed.
                if(!Notifier.SetProperty(ref _workStatusCaption, value)) {
                    return;
                }

                OnPropertyChanged(nameof(WorkStatusCaption));
            }
        }

        public bool HasMultipleWork {
            get => _hasMultipleWork;
            set => Notifier.SetProperty(ref _hasMultipleWork, value);
        }

        public bool HasActiveWork {
            get => _hasActiveWork;
            set => Notifier.SetProperty(ref _hasActiveWork, value);
        }

        public bool HasWorkWithResults {
            get => _hasWorkWithResults;
            set => Notifier.SetProperty(ref _hasWorkWithResults, value);
        }

		public int UnreadCount {
			get => _unreadCount;
			set => Notifier.SetProperty(ref _unreadCount, value);
		}

        public PresentationMode CurrentPresentationMode {
            get => _currentPresentationMode;
            private set {
                // The out value becomes PreviousPresentationMode, and each Did... property is then
                // announced again because each one reads both modes.
                if(!Notifier.SetProperty(ref _currentPresentationMode, value, out var currentMode)) {
                    return;
                }

                PreviousPresentationMode = currentMode;
                OnPropertyChanged(nameof(DidPresentOnAirFromNotPresenting));
                OnPropertyChanged(nameof(DidPresentOnAirFromOffAir));
                OnPropertyChanged(nameof(DidPresentOffAirFromNotPresenting));
                OnPropertyChanged(nameof(DidPresentOffAirFromOnAir));
                OnPropertyChanged(nameof(DidStopPresentingFromOnAir));
                OnPropertyChanged(nameof(DidStopPresentingFromOffAir));
                OnPropertyChanged(nameof(CurrentPresentationMode));
            }
        }

        public PresentationMode PreviousPresentationMode {
            get => _previousPresentationMode;
            private set => Notifier.SetProperty(ref _previousPresentationMode, value);
        }

        /// <summary>
        /// Each of these six tests a distinct previous/current pair, so at most one is true at a
        /// time; a change from OffAir to OnAir makes only DidPresentOnAirFromOffAir true.
        /// </summary>
        public bool DidPresentOnAirFromNotPresenting =>
            PreviousPresentationMode == PresentationMode.NotPresenting &&
            CurrentPresentationMode == PresentationMode.OnAir;

        public bool DidPresentOnAirFromOffAir =>
            PreviousPresentationMode == PresentationMode.OffAir &&
            CurrentPresentationMode == PresentationMode.OnAir;

        public bool DidPresentOffAirFromNotPresenting =>
            PreviousPresentationMode == PresentationMode.NotPresenting &&
            CurrentPresentationMode == PresentationMode.OffAir;

        public bool DidPresentOffAirFromOnAir =>
            PreviousPresentationMode == PresentationMode.OnAir &&
            CurrentPresentationMode == PresentationMode.OffAir;

        public bool DidStopPresentingFromOnAir =>
            PreviousPresentationMode == PresentationMode.OnAir &&
            CurrentPresentationMode == PresentationMode.NotPresenting;

        public bool DidStopPresentingFromOffAir =>
            PreviousPresentationMode == PresentationMode.OffAir &&
            CurrentPresentationMode == PresentationMode.NotPresenting;

        public IKeyHookService KeyHookService { get; }

        public INotificationViewModel LastActiveWork {
            get => _lastActiveWork;
            private set => Notifier.SetProperty(ref _lastActiveWork, value);
        }

		/// <summary>
		/// Reflects WorkWithResults and is set in UpdateTaskStatus; HasNotification below is
		/// unrelated and reflects the message stack.
		/// </summary>
		public bool HasNotifications {
			get => _hasNotifications;
			private set => Notifier.SetProperty(ref _hasNotifications, value);
		}

		public bool HasUnreadNotifications {
			get => _hasUnreadNotifications;
            private set => Notifier.SetProperty(ref _hasUnreadNotifications, value);
		}

		public string ShowNotificationsCaption {
			get => _showNotificationsCaption;
            private set => Notifier.SetProperty(ref _showNotificationsCaption, value);
		}

		public IReadOnlyObservableList<NotificationMessage> Notifications => NotificationsInternal;

		public bool HasNotification => TopNotification != null;

		/// <summary>
		/// Messages are appended, so the last item is the newest one; an empty list gives null.
		/// </summary>
		public NotificationMessage TopNotification {
			get {
				var messages = NotificationsInternal.ReadOnly;
				return messages.Count <= 0 ? null : messages[messages.Count - 1];
			}
		}

		/// <summary>
		/// Always counts the current user as one, so two other entries give 3.
		/// </summary>
		public int ActiveUserCount => OtherUserActivity.Count + 1;

        public bool HasOtherUserActivity {
            get => _hasOtherUserActivity;
            private set => Notifier.SetProperty(ref _hasOtherUserActivity, value);
        }

        public User CurrentUser {
            get => _currentUser;
            private set => Notifier.SetProperty(ref _currentUser, value);
        }

        public string UserActivityCaption {
            get => _userActivityCaption;
            private set => Notifier.SetProperty(ref _userActivityCaption, value);
        }

        public bool IsDatabaseBusy {
            get => _isDatabaseBusy;
            private set => Notifier.SetProperty(ref _isDatabaseBusy, value);
        }

        /// <summary>
        /// The timer runs from construction at the case polling interval, before any view appears,
        /// and keeps repeating because AutoReset is set.
        /// </summary>
        public StatusBarViewModel(Func<INotificationViewModel> workStatusFactory, IKeyHookService keyHookService, IWorkList workList, IViewModelContext viewModelContext) : base(viewModelContext) {
            _workStatusFactory = workStatusFactory;
            KeyHookService = keyHookService;
			WorkList = workList;
            _activityTimer = new System.Timers.Timer();
            _activityTimer.Elapsed += HandleActivityIntervalElapsed;
            _activityTimer.Interval = Constants.CaseDatabasePollingIntervalDefault.TotalMilliseconds;
            _activityTimer.AutoReset = true;
            _activityTimer.Enabled = true;
            SetViewSynchronizationEnabled(OtherUserActivity, true);
            SetViewSynchronizationEnabled(Notifications, true);

            OblaRoContext.AppMessenger.Register<NotificationMessage>(this, HandleNotificationMessage);
            OblaRoContext.AppMessenger.Register<UserActivityMessage>(this, HandleRecordSourceActivityChanged);
            OblaRoContext.AppMessenger.Register<CaseClosedMessage>(this, HandleCaseClosedMessage);
            OblaRoContext.AppMessenger.Register<CaseOpenedMessage>(this, HandleCaseOpenedMessage);
            OblaRoContext.AppMessenger.Register<CaseDatabaseBusyMessage>(this, HandleCaseBusyMessage);
            OblaRoContext.AppMessenger.Register<PresentationModeChangedMessage>(this, HandlePresentationModeChanged);
        }

        /// <summary>
        /// OnMessagesChanged is still needed after clearing, because it is what announces
        /// HasNotification and TopNotification.
        /// </summary>
        public void ClearNotifications() {
            NotificationsInternal.Clear();
            OnMessagesChanged();
		}

        /// <summary>
        /// UnreadCount keeps its old value until the next UpdateTaskStatus recounts it.
        /// </summary>
        public void MarkNotificationsRead() {
            foreach(var work in WorkWithResults) {
                work.MarkAsRead();
            }

	        HasUnreadNotifications = false;
        }

		/// <summary>
		/// The whole reconciliation runs on the main-thread dispatcher, so WorkWithResults and the
		/// flags are changed only there; a fault in the delegate is logged through HandleFaulted.
		/// </summary>
		public void UpdateTaskStatus() {
            OblaRoContext.MainThreadDispatcher.InvokeAsyncChecked(
                (Action)delegate {
                    var workList = WorkList.GetWork(includeActive: true, includeInactive: true);
                    // Running work counts only when its hint is long-running; finished work counts
                    // only when it has errors or results.
                    var running = workList.Where(t => t.IsRunning && t.ExecutionHint.IsLongRunning()).ToReadOnly();
                    var completed = from t in workList where !t.IsRunning && (t.HasErrors || t.HasResults) select t;

                    // Running items come first, then completed ones, each newest SortTime first;
                    // running R at 5 with completed C1 at 7 and C2 at 1 gives R, C1, C2.
                    var newWorkWithResults = running.OrderByDescending(l => l.SortTime)
                                                    .Concat(completed.OrderByDescending(l => l.SortTime))
                                                    .ToReadOnly();

                    // Stays empty unless a branch below fills it, so the removal loop does nothing
                    // by default.
                    IReadOnlyArray<INotificationViewModel> removal = ReadOnlyArray<INotificationViewModel>.Empty;

					try {
						if(newWorkWithResults.Count == 0) {
							removal = WorkWithResults.ToReadOnly();
						}
						else if(newWorkWithResults.Count > 0 && WorkWithResults.Count == 0) {
							foreach(var work in newWorkWithResults) {
								var vm = _workStatusFactory();
								vm.Work = work;
								WorkWithResults.Add(vm);
							}
				        } 
						else {
							// Rebuild only when the set may differ: a count mismatch, or any work
							// that has no view model yet; same-count, same-set lists skip
							// to the reorder pass below.
							if(newWorkWithResults.Count != WorkWithResults.Count || newWorkWithResults.Any(w => !WorkWithResults.Any(s => ReferenceEquals(s.Work, w)))) {
								// Missing items are inserted at the front in new-list order
								// (indexes 0, 1, …), and stale ones are only collected here; they
								// are removed after the reorder pass.
								removal = WorkWithResults.Where(v => !newWorkWithResults.Contains(v.Work)).ToReadOnly();
								var added = 0;
								foreach(var work in newWorkWithResults) {
									if(!WorkWithResults.Any(s => ReferenceEquals(s.Work, work))) {
										var vm = _workStatusFactory();
										vm.Work = work;
										WorkWithResults.Insert(added++, vm);
									}
								}
							}

							// Moves the view model for each new-list position into place; with new
							// A, B and current B, A, step 0 moves A to the front. Stale view
							// models are pushed toward the end, and if no view model for an item
							// is found the pass stops.
							for(var i = 0; i < newWorkWithResults.Count && i < WorkWithResults.Count; i++) {
								if(!ReferenceEquals(newWorkWithResults[i], WorkWithResults[i].Work)) {
									var first = WorkWithResults.FirstOrDefault(x => ReferenceEquals(x.Work, newWorkWithResults[i]));
									if(first == null) {
										break;
									}

									WorkWithResults.Remove(first);
									WorkWithResults.Insert(i, first);
								}
							}
						}

						// IsRemoved is set before each item leaves the collection.
						if(removal.Any()) {
							foreach(var item in removal) {
								item.IsRemoved = true;
								WorkWithResults.Remove(item);
							}
						}

						// Picks the first running item in the order GetWork returned, since
						// running is not sorted. An unchanged item keeps its view model, and an
						// item already listed reuses the listed one.
						var lastWork = running.FirstOrDefault();
						if(lastWork != null && !ReferenceEquals(lastWork, LastActiveWork?.Work)) {
							var vm = WorkWithResults.FirstOrDefault(y => ReferenceEquals(y.Work, lastWork));
							if(vm == null) {
								vm = _workStatusFactory();
								vm.Work = lastWork;
							}

							LastActiveWork = vm;
						}
						else if(running.Count == 0) {
							LastActiveWork = null;
						}

						// Counted inside try; if reconciliation throws, the finally block still
						// sets every flag, using whatever UnreadCount then holds.
						UnreadCount = WorkWithResults.Count(@as => !@as.IsRead);
					}
					finally {
						HasNotifications = WorkWithResults.Count > 0;
                        HasActiveWork = running.Count > 0;
                        HasMultipleWork = running.Count > 1;
                        HasUnreadNotifications = UnreadCount > 0;
                        HasWorkWithResults = WorkWithResults.Count > 0;
                        // Humanizer pluralises the noun: 1 gives "1 background task is running."
                        // and 3 gives "3 background tasks are running."
                        var summary = "";
                        if(running.Count > 0) {
                            var isOrAre = running.Count == 1 ? "is" : "are";
                            summary = $"{"background task".ToQuantity(running.Count)} {isOrAre} running.";
                        }
                        else {
                            summary = "No background tasks are currently running.";
                        }

                        ShowNotificationsCaption = summary;
					}
                },
                CancellationToken.None
            ).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
		}

        /// <summary>
        /// Work count changes only trigger UpdateTaskStatus while the view is shown, and appearing
        /// does not run it at once.
        /// </summary>
        protected override void OnViewAppeared() {
            base.OnViewAppeared();
            WorkList.WorkCountChanged += HandleActiveWorkCountChanged;
        }

        protected override void OnViewDisappeared() {
            WorkList.WorkCountChanged -= HandleActiveWorkCountChanged;
            base.OnViewDisappeared();
        }

        /// <summary>
        /// Trims only expired messages at the top of the stack. Scanning from the end, i stops at
        /// the newest live message: live A under expired B and C gives i = 0, so only A is kept.
        /// Expired A under live B leaves the list unchanged, and an all-expired list gives i = -1
        /// and becomes empty. Change notifications are suspended while the list is rewritten, and
        /// the two properties are raised after both scopes close.
        /// </summary>
        private void OnMessagesChanged() {
            TaskHelper.InvokeOnThreadPool(
                delegate {
                    using(NotificationsInternal.BeginNotifySuspensionScope()) {
                        using(NotificationsInternal.SyncRoot.Lock()) {
                            var messages = NotificationsInternal.ReadOnly;
                            int i;
                            for(i = messages.Count - 1; i >= 0; i--) {
                                if(!messages[i].IsExpired) {
                                    break;
                                }
                            }

                            if(i < messages.Count - 1) {
                                var newActiveCount = i + 1;
                                var array = new NotificationMessage[newActiveCount];
                                NotificationsInternal.CopyTo(array, 0, newActiveCount);
                                NotificationsInternal.SetItems(array.ToReadOnly());
                            }
                        }
                    }

                    OnPropertyChanged(nameof(HasNotification));
					OnPropertyChanged(nameof(TopNotification));
                }
            );
        }

        /// <summary>
        /// A disabled timer means a refresh is already running, so the call returns at once; the
        /// flag is cleared for the run and set again in finally, including after the no-case return
        /// and a busy database.
        /// </summary>
        private async Task RefreshUserActivity(IReadOnlyArray<RecordSourceActivity> activity) {
            if(!_activityTimer.Enabled) {
                return;
            }

            try {
                _activityTimer.Enabled = false;
                // With no case available, the list is emptied rather than kept stale.
                if(!ViewModelContext.Case.TryHold(out var caseContext)) {
                    OtherUserActivity.Clear();
                    OnOtherUserActivityChanged();
                    return;
                }

                using(caseContext) {
                    var now = DateTime.Now;
                    // The busy flag clears only once more than one polling interval has passed
                    // since the last busy message.
                    var timeSinceLastBusy = now - _lastBusyNotification;
                    if(timeSinceLastBusy > Constants.CaseDatabasePollingIntervalDefault) {
                        IsDatabaseBusy = false;
                    }

                    var user = caseContext.User;
                    var expiration = DateTime.Now - AppSettings.General.SharedCaseActivityNofifyThreshold;
                    // Earlier entries are kept as candidates only while newer than the notify
                    // threshold and only when the incoming activity has nothing newer for that
                    // user.
                    var currentUsers = OtherUserActivity.ReadOnly.Where(
                        u => u.Time > expiration && !activity.Any(a => a.UserId == u.User.AutoId)
                    ).ToReadOnly();

                    IReadOnlyArray<User> allUsers;
                    using(var repo = await caseContext.Repository.OpenRead()) {
                        allUsers = await repo.Select<User>();
                    }

                    var newUsers = new List<UserActivityViewModel>();
                    // Activity for a user id not found in the repository is dropped.
                    foreach(var a in activity) {
                        var u = allUsers.Where(i => i.AutoId == a.UserId).FirstOrDefault();
                        if(u == null) {
                            continue;
                        }

                        var vm = new UserActivityViewModel(u, a.Operation, a.Time, ViewModelContext);
                        newUsers.Add(vm);
                    }

                    // Merge order: incoming activity, then earlier write entries, then users whose
                    // LastTime is within the threshold (shown as Select), then any remaining
                    // earlier entries. Each later step skips user ids already added.
                    var urWrites = currentUsers.Where(c => c.IsWrite && !newUsers.Any(n => n.User.AutoId == c.User.AutoId));
                    newUsers.AddRange(urWrites);

                    // LastTime compared with a null value is false, so only users with a time
                    // reach the .Value read.
                    var otherUsers = allUsers.Where(u => u.LastTime > expiration && !newUsers.Any(a => a.User.AutoId == u.AutoId)).Select(u => new UserActivityViewModel(u, RecordSourceOperation.Select, u.LastTime!.Value, ViewModelContext)).ToReadOnly();
                    newUsers.AddRange(otherUsers);

                    var otherUsersNotNotified = currentUsers.Where(c => !newUsers.Any(n => n.User.AutoId == c.User.AutoId));
                    newUsers.AddRange(otherUsersNotNotified);

                    // The current user is never listed among the others; with no case user, the
                    // comparison with null matches no entry.
                    newUsers.RemoveAll(u => u.User.AutoId == user?.AutoId);
                    // Sorting happens after merging, so order depends only on the times and not on
                    // the merge order.
                    newUsers.Sort(CompareUserActivity);

                    foreach(var n in newUsers) {
                        // Refresh relative time
                        n.RaiseFriendlyTimePropertyChanged();
                    }

                    // The list is replaced in one call before the caption and counts are
                    // recomputed.
                    OtherUserActivity.SetItems(ReadOnlyArray.AsReadOnlyArray(newUsers));
                    OnOtherUserActivityChanged();
                }
            }
            catch(DatabaseBusyException) {
                // just try again later
                return;
            }
            finally {
                _activityTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Negating the comparison sorts newest first, so an entry at 10:05 comes before one at
        /// 10:01.
        /// </summary>
        private static int CompareUserActivity(UserActivityViewModel x, UserActivityViewModel y) {
            return -Comparer<DateTime>.Default.Compare(x.Time, y.Time);
        }

        private void OnOtherUserActivityChanged() {
            var active = OtherUserActivity.Count;
            // Adds the current user, so two other entries give the caption "being used by 3
            // people, including you".
            var totalActiveUsers = active + 1;
            if(totalActiveUsers > 1) {
                UserActivityCaption = $"This case is being used by {totalActiveUsers} people, including you";
            }
            else {
                UserActivityCaption = "You are the only person using this case";
            }

            // Follows the same count as the caption: any other entry makes it true.
            HasOtherUserActivity = active > 0;
            OnPropertyChanged(nameof(ActiveUserCount));
        }

        private void HandleMessageExpired(object sender, EventArgs e) {
            ((NotificationMessage)sender).Expired -= HandleMessageExpired;
            OnMessagesChanged();
        }

        private void HandleActiveWorkCountChanged(object sender, EventArgs e) {
            UpdateTaskStatus();
        }

        private Task HandlePresentationModeChanged(object a, PresentationModeChangedMessage msg, CancellationToken t) {
            // Setting the property announces the new previous mode and all the transition flags.
            CurrentPresentationMode = msg.CurrentMode;
            return Task.CompletedTask;
        }

        private void HandleNotificationMessage(object a, NotificationMessage notification) {
            Guard.IsNotNull(notification, nameof(notification), LogLevel.Error);
            // A message that is already expired is neither listed nor subscribed.
            if(notification.IsExpired) {
                return;
            }

            // Subscribing before adding lets a later expiry trigger OnMessagesChanged to drop it
            // once nothing live sits above it.
            notification.Expired += HandleMessageExpired;
            NotificationsInternal.Add(notification);
            OnMessagesChanged();
        }

		private void HandleRecordSourceActivityChanged(object a, UserActivityMessage msg) {
            // Fire-and-forget; faults are only logged, and a refresh already in progress makes
            // this call do nothing.
            RefreshUserActivity(msg.Activity).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
		}

		private void HandleActivityIntervalElapsed(object sender, ElapsedEventArgs e) {
            // An empty activity list still refreshes, using earlier entries and users' last-seen
            // times.
            RefreshUserActivity(ReadOnlyArray<RecordSourceActivity>.Empty).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
		}

        private Task HandleCaseClosedMessage(object sender, CaseClosedMessage message, CancellationToken token) {
            return TaskHelper.InvokeAndReturnAsTask(
                delegate {
                    // Closing a case resets the other users, the current user and the busy flag
                    // together.
                    OtherUserActivity.Clear();
                    OnOtherUserActivityChanged();
                    CurrentUser = null;
                    IsDatabaseBusy = false;
                }
            );
        }

        private Task HandleCaseOpenedMessage(object sender, CaseOpenedMessage message, CancellationToken token) {
            return TaskHelper.InvokeAndReturnAsTask(
                delegate {
                    // Old entries are cleared first; if the case cannot be held, CurrentUser and
                    // the busy flag are left as they were.
                    OtherUserActivity.Clear();
                    OnOtherUserActivityChanged();
                    if(!ViewModelContext.Case.TryHold(out var caseContext)) {
                        return;
                    }

                    using(caseContext) {
                        CurrentUser = caseContext.User;
                        IsDatabaseBusy = false;
                    }
                }
            );
        }

        private void HandleCaseBusyMessage(object sender, CaseDatabaseBusyMessage message) {
            // The time is stored so that RefreshUserActivity can clear the flag once the polling
            // interval has passed without another busy message.
            _lastBusyNotification = DateTime.Now;
            IsDatabaseBusy = true;
        }
    }
}
