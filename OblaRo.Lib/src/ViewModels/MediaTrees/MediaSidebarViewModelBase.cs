/*
 * Base for sidebar trees that show either every root record of the open case or only a chosen set
 * of them. Reload switches between the two modes and refills TreeItems under a load token. When a
 * case closes for refresh while filtered, the shown root keys and case id are saved. OnCaseOpened
 * then re-reads just those records, or all of them, from the repository and reloads. Visibility
 * hooks register the sidebar with the media bar.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.ViewModels.MediaTrees
{
    public abstract class MediaSidebarViewModelBase<TRoot> : MediaTreeViewModelBase<TRoot>, IMediaSidebarViewModel
        where TRoot : class, ICaseRecord
    {
        private bool _canAdd;
        private bool _isAddEnabled = true;
        private string _addCaption = "Add";
        /// <summary>
        /// Pairs with _previousRootKeys: the saved set is restored only when the reopened case has
        /// this id.
        /// </summary>
        private string? _previousCaseId;
        private IReadOnlyArray<int>? _previousRootKeys; // Only set if not showing all records.

        protected MediaSidebarViewModelBase(MediaTreeSettings settings, Func<MediaTreeSettings, IMediaTreeContext<TRoot>> contextFactory)
            : this(contextFactory.Invoke(settings)) { }

        protected MediaSidebarViewModelBase(IMediaTreeContext<TRoot> context)
            : base(context)
        {
            // A new sidebar starts in show-all mode until Reload is called with showAllRecords
            // false.
            ShowAllRecords = true;
        }

        public bool ShowAllRecords { get; private set; }
        public string AddCaption { get => _addCaption; set => Notifier.SetProperty(ref _addCaption, value); }
        public bool CanAdd { get => _canAdd; set => Notifier.SetProperty(ref _canAdd, value); }
        public bool IsAddEnabled { get => _isAddEnabled; set => Notifier.SetProperty(ref _isAddEnabled, value); }

        public void HandleAddClick()
        {
            try
            {
                // An exception thrown by this call is passed to Log.Handle; the catch does not
                // rethrow.
                OnAdd();
            }
            catch (Exception ex)
            {
                Log.Handle(ex, LogAspect.MediaTree_Load, false);
            }
        }

        /// <summary>
        /// While filtered, newly inserted root records are ignored, so the tree keeps showing only
        /// the chosen set.
        /// </summary>
        protected override Task OnRootRecordsInserted(IReadOnlyArray<IRecord> records) =>
            ShowAllRecords ? base.OnRootRecordsInserted(records) : Task.CompletedTask;

        public virtual async Task Reload(IReadOnlyArray<ICaseRecord> records, bool showAllRecords = false, bool doNotExpandSingle = false)
        {
            try
            {
                ShowAllRecords = showAllRecords;

                // A lone root is expanded before loading unless doNotExpandSingle is set; with
                // zero or several records nothing is expanded here.
                if (records.Count == 1 && !doNotExpandSingle)
                    ViewModelContext.SetExpandedState(records, true);

                // The token is disposed when Reload exits. An OperationCanceledException from the
                // run is swallowed below, and the tree is left as the cancelled load left it.
                using var token = ViewModelContext.LoadOp.CreateToken();

                await token.Run(status => TreeItems.SetItems(records, status));
            }
            catch (OperationCanceledException) { }
        }

        protected virtual Task OnAdd() => Task.CompletedTask;

        protected override async Task OnCaseClosed(CaseClosedMessage msg)
        {
            // Example: a filtered sidebar showing keys 4 and 9 gets a refresh close for case A.
            // Keys [4, 9] and A are kept, and reopening A re-reads only those two records.
            if (msg.IsRefreshing && !ShowAllRecords)
            {
                // Close for refresh while already filtered.
                _previousRootKeys = TreeItems.Select(t => t.Item?.PrimaryKey).WhereHasValue().ToReadOnly();
                _previousCaseId = msg.Case.Id;
            }
            else
            {
                // Close for clear or refresh while unfiltered.
                ShowAllRecords = true;
                _previousRootKeys = null;
                _previousCaseId = null;
            }

            await base.OnCaseClosed(msg);
        }

        protected override async Task OnCaseOpened(CaseOpenedMessage msg)
        {
            await base.OnCaseOpened(msg);
            // The saved keys are read after the base open handler has run.
            var currentRootKeys = _previousRootKeys;

            // Returns without reloading when filtered but nothing was saved, the saved list is
            // empty, or a different case opened; show-all mode passes this check.
            if (!ShowAllRecords && (currentRootKeys == null || currentRootKeys.Count == 0 || _previousCaseId != msg.Case.Id))
                return;

            // If the case can't be held, nothing is read and the tree keeps its current items.
            if (!ViewModelContext.Case.TryHold(out var caseContext))
                return;

            using (caseContext)
            {
                IRecordRange? range = null;

                // In show-all mode range stays null; otherwise it limits the read to the saved
                // primary keys.
                if (!ShowAllRecords && currentRootKeys is not null)
                    range = new RecordRange(new PrimaryKeyInFilter(currentRootKeys.ToArray()));

                var records = (await caseContext.Repository.Read(r => r.Select(TreeRoot.RecordSource, range))).ToReadOnly<ICaseRecord>();

                // Reload receives the current mode, so a restored filtered view stays filtered.
                await Reload(records, ShowAllRecords);
            }
        }

        protected override void OnViewAppeared()
        {
            base.OnViewAppeared();
            // The sidebar is registered with the media bar on appearing and removed on
            // disappearing. IsOpened is set after registration and cleared before removal.
            NavigationService.MediaBar.Sidebars.Add(this); 
            IsOpened = true;
        }

        protected override void OnViewDisappearing()
        {
            IsOpened = false;
            NavigationService.MediaBar.Sidebars.Remove(this);
            base.OnViewDisappearing();
        }

        public override bool IsInputFocusable => true;
    }
}
