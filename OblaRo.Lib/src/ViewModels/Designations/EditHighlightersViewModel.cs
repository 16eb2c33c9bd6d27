/*
 * Runs a dialog for editing the case's designation highlighters. When the view appears it loads
 * the highlighters from the case repository. The user can then add, remove, reorder or reset them
 * to the application defaults, and the changes are saved on confirmation. Confirmation has a fixed
 * order: ValidateYesResult checks the list locally, then asks the transcript toolkit how to treat
 * removed highlighters and stores that answer in RemovedHighlighterBehavior. OnYesResult then
 * renumbers DisplayOrder, saves with the stored behavior and reloads. Highlighters is the state
 * shared with the view, and SelectedHighlighter drives the move and remove availability flags.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

using OblaRo.ViewModels;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Transcripts;
using OblaRo.Views;

using Autofac;

using AsyncTask = System.Threading.Tasks.Task;

namespace OblaRo.ViewModels.Designations
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IEditHighlightersViewModel))]
    public class EditHighlightersViewModel : CaseScopedDialogViewModel, IEditHighlightersViewModel
    {
        #region Constructor

        public EditHighlightersViewModel(ICaseContext caseContext, ITranscriptToolkit transcriptToolkit, IDataContext dataContext, IViewModelContext viewModelContext) : base(caseContext, viewModelContext)
        {
            DisplayName = "Designation Highlighters";
            YesOkCaption = "Save Changes";

            TranscriptToolkit = transcriptToolkit;
            _dataContext = dataContext;

            this.SetViewSynchronizationEnabled(Highlighters, true);
        }


        #endregion

        #region Public Methods
        /// <summary>
        /// Replaces the whole list with new Highlighter objects that copy Id, group, description
        /// and color from the application-wide defaults. Edits made afterwards change these copies
        /// and not the settings entries, and nothing is persisted until confirmation.
        /// </summary>
        public void SetDefaultHighlighters()
        {
            Highlighters.Clear();

            var defaultHighlighters = OblaRoContext.AppSettings.Designations.DefaultHighlighters.ReadOnly;

            foreach (var defaultHighlighter in defaultHighlighters)
            {
                var highlighter = new Highlighter(_dataContext)
                {
                    Group = defaultHighlighter.Group,
                    Description = defaultHighlighter.Description,
                    Color = defaultHighlighter.Color,
                    Id = defaultHighlighter.Id
                };

                Highlighters.Add(ViewModelContext.CreateItem(highlighter));
            }
        }

        /// <summary>
        /// Picks the smallest positive Id not already in the list. For Ids {1, 2, 4} the loop
        /// rejects 1 and 2 and stops at 3, and an empty list gives 1.
        /// </summary>
        public void AddHighlighter()
        {
            // Get the first easily available ID number...

            var ids = Highlighters.Select(h => h.Item.Id).ToReadOnly();

            var id = 1;

            while (ids.Contains(id))
            {
                id += 1;
            }

            var highlighter = new Highlighter(_dataContext)
            {
                Color = TranscriptToolkit.GetRandomHighlighterColor(),
                Id = id,
            };

            // Assigned after the initializer, so Id and Color are already set when the default
            // description is computed.
            highlighter.Description = highlighter.GetDefaultDescription();

            Highlighters.Add(ViewModelContext.CreateItem(highlighter));
        }

        public void RemoveSelectedHighlighter()
        {
            var highlighter = SelectedHighlighter;
            var highlighters = Highlighters;

            if (highlighter == null)
            {
                return;
            }

            // Rows are matched by DatabaseId, not by reference, and only the first match is
            // removed.
            var databaseId = highlighter.Item.DatabaseId;

            foreach (var item in highlighters)
            {
                if (item.Item.DatabaseId == databaseId)
                {
                    Highlighters.Remove(item);
                    // Returning straight after Remove stops the foreach from continuing over a
                    // collection it has just changed.
                    return;
                }
            }
        }

        #endregion

        #region Protected Methods
        /// <summary>
        /// Runs its checks in order (empty list, then Ids, then names), and each failure overwrites
        /// the message, so only the last failure is shown. For example, duplicate Ids plus a blank
        /// name report only the name problem. Ids must all be 1 or above and unique: for {1, 1, 3},
        /// Distinct gives 2 values against a count of 3, so the list fails. On success it returns
        /// true without showing any dialog.
        /// </summary>
        protected async System.Threading.Tasks.Task<bool> ValidateHighlighters()
        {
            string errorMessage = null;

            var highlighters = Highlighters.ReadOnly.ToItems();

            if (highlighters.Count == 0)
            {
                errorMessage = $"No highlighters have been set.{Str.Nl2}Please add at least one highlighter and try again.";
            }
            else
            {
                var ids = highlighters.Select(c => c.Id).ToList();

                var hasInvalidId = ids.Any(i => i <= 0);
                var hasDuplicates = ids.Distinct().Count() != ids.Count;

                if (hasInvalidId || hasDuplicates)
                {
                    errorMessage = $"Highlighter IDs are invalid.{Str.Nl2}Please ensure all IDs are unique and set to 1 or above.";
                }

                if (highlighters.Any(h => string.IsNullOrWhiteSpace(h.Description)))
                {
                    errorMessage = $"Highlighter names are invalid.{Str.Nl2}Please ensure all highlighters have a name set.";
                }
            }

            if (errorMessage == null)
            {
                return true;
            }

            await NavigationService.CreateMessageDialog(MessageBox.Warning(errorMessage, "Error", null)).ShowDialog();
            return false;
        }

        protected override async System.Threading.Tasks.Task<bool> ValidateYesResult()
        {
            // Local validation runs first, so the toolkit prompt about removed highlighters only
            // appears for a list that could be saved.
            if (!await ValidateHighlighters())
            {
                return false;
            }

            // Check if highlighters were REMOVED... If so, then find out if there were any 
            // designations assigned to any of the removed highlighters. If so, then...
            // prompt the user to determine what to do with those dangling designations...

            var highlighters = Highlighters.ReadOnly.ToItems();

            var captionConfig = new OkCancelCaptionConfig()
            {
                CancelCaption = "Go Back",
                YesOkCaption = "Continue",
            };

            var removedHighlighterBehavior = await TranscriptToolkit.ConfirmHighlighterEdits(highlighters, captionConfig, CaseContext);

            // Cancel ("Go Back") returns false, which keeps the dialog open for more edits.
            if (removedHighlighterBehavior.Cancel)
            {
                return false;
            }

            // Kept for OnYesResult, which runs after this method and passes the value to
            // SaveHighlighters.
            RemovedHighlighterBehavior = removedHighlighterBehavior;
            return true;
        }

        /// <summary>
        /// Disables the dialog while saving. The finally block re-enables it even if the save or
        /// the reload throws.
        /// </summary>
        protected override async AsyncTask OnYesResult()
        {
            try
            {
                IsEnabled = false;

                var highlighters = Highlighters.ReadOnly.ToItems();

                // DisplayOrder is taken from the current list position starting at 1, so the third
                // row gets 3. ReloadHighlighters sorts by this value, which is what keeps the
                // user's ordering.
                for (var i = 0; i < highlighters.Count; i++)
                {
                    highlighters[i].DisplayOrder = i + 1;
                }

                var removedHighlighterBehavior = RemovedHighlighterBehavior;

                await TranscriptToolkit.SaveHighlighters(highlighters, removedHighlighterBehavior, CaseContext);
                // Reloads before the base confirmation, so the list reflects what was stored.
                await ReloadHighlighters();
                await base.OnYesResult();
            }
            finally
            {
                IsEnabled = true;
            }
        }

        protected override void OnViewAppearing()
        {
            base.OnViewAppearing();
            // Not awaited: the reload runs in the background, and HandleFaulted deals with any
            // fault under the background-operation log aspect.
            ReloadHighlighters().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        protected async AsyncTask ReloadHighlighters()
        {
            var repository = CaseContext.Repository;

            // Sorts by DisplayOrder and breaks ties by Id. Each row is wrapped as a Clone(true)
            // copy, so edits in the dialog act on copies rather than on the objects the repository
            // returned.
            var items = (await repository.Read((ctx) => ctx.Select<Highlighter>()))
                .OrderBy(j => j.DisplayOrder)
                .ThenBy(j => j.Id)
                .Select(i => ViewModelContext.CreateItem(i.Clone(true)))
                .ToReadOnly();

            Highlighters.SetItems(items);
        }

        #endregion

        #region Private Properties

        private ITranscriptToolkit TranscriptToolkit { get; }
        /// <summary>
        /// Set only by ValidateYesResult and read only by OnYesResult.
        /// </summary>
        private RemovedHighlighterBehavior RemovedHighlighterBehavior { get; set; }

        #endregion

        #region Public Properties

        public ObservableList<IItemViewModel<Highlighter>> Highlighters { get; } = new ObservableList<IItemViewModel<Highlighter>>();

        /// <summary>
        /// Shifts the selected index by -1, and the first row does nothing. The flags are raised by
        /// hand because the selection's position changed while SelectedHighlighter itself did not,
        /// so its setter sends no notification.
        /// </summary>
        public void MoveSelectedUp()
        {
            var item = SelectedHighlighter;

            if (item == null)
            {
                return;
            }

            var index = Highlighters.IndexOf(item);

            if (index > 0)
            {
                Highlighters.ShiftItems(ReadOnlyArray.AsReadOnlyArrayOf(index), -1);

                OnPropertyChanged(nameof(CanMoveSelectedUp));
                OnPropertyChanged(nameof(CanMoveSelectedDown));
            }
        }

        /// <summary>
        /// Mirror of MoveSelectedUp, shifting by +1, and the last row does nothing.
        /// </summary>
        public void MoveSelectedDown()
        {
            var item = SelectedHighlighter;

            if (item == null)
            {
                return;
            }

            var index = Highlighters.IndexOf(item);

            if (index < Highlighters.Count - 1)
            {
                Highlighters.ShiftItems(ReadOnlyArray.AsReadOnlyArrayOf(index), 1);

                OnPropertyChanged(nameof(CanMoveSelectedUp));
                OnPropertyChanged(nameof(CanMoveSelectedDown));
            }
        }

        public bool CanMoveSelectedUp
        {
            get
            {
                var item = SelectedHighlighter;

                if (item == null)
                {
                    return false;
                }

                // IndexOf returns -1 for an item not in the list, and that also gives false here.
                if (Highlighters.IndexOf(item) > 0)
                {
                    return true;
                }

                return false;
            }
        }

        public bool CanMoveSelectedDown
        {
            get
            {
                var item = SelectedHighlighter;

                if (item == null)
                {
                    return false;
                }

                var index = Highlighters.IndexOf(item);
                var last = Highlighters.Count - 1;

                if (index < last)
                {
                    return true;
                }

                return false;
            }
        }

        public bool CanRemoveSelected => SelectedHighlighter != null;

        private readonly IDataContext _dataContext;
        private IItemViewModel<Highlighter>? _selectedHighlighter;

        /// <summary>
        /// Raises the three availability flags only when SetProperty reports an actual change of
        /// selection.
        /// </summary>
        public IItemViewModel<Highlighter>? SelectedHighlighter
        {
            get => _selectedHighlighter;
            set
            {
                if (Notifier.SetProperty(ref _selectedHighlighter, value))
                {
                    OnPropertyChanged(nameof(CanMoveSelectedUp));
                    OnPropertyChanged(nameof(CanMoveSelectedDown));
                    OnPropertyChanged(nameof(CanRemoveSelected));
                }
            }
        }
        #endregion
    }
}
