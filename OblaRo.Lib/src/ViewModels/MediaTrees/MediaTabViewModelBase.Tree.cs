using Humanizer;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using System;
using System.Linq;
using System.Threading.Tasks;
using Resources = OblaRo.Properties.Resources;

namespace OblaRo.ViewModels.MediaTrees
{
	/// <summary>
	/// Manages a tree of L1 media records such as depositions
	/// </summary>
	public abstract class MediaTabViewModelBase<TRoot>
		: MediaTreeViewModelBase<TRoot>
		, IMediaTabViewModel
		where TRoot : class, ICaseRecord
	{
		private	enum SearchState
		{
			NotSearching		= 0,
			SearchPending		= 1,
			Searching			= 2,
			SearchComplete		= 3,
			SearchClearing		= 4,
			SelectingSearchResult	= 5,
		}

		private		string _searchText = string.Empty;
		private		string? _searchStatus;

		private		bool _isSearchBarVisible;
		private		bool _isSearchLocal;
		private		SearchState _searchState;
		private		int	_searchStateId;

		public		Options<RecordSearchFilter>	LocalFilters
						{ get; } = new();

		private		bool _isLocalFilterActive;
		private		bool _isFilteredForAdmitted;
		private		bool _isSearchExact;

		/// <summary>
		/// Instantiates a base class for other media tree view models
		/// </summary>
		protected
		MediaTabViewModelBase(
			IMediaTreeContext<TRoot>	mediaTreeContext)
			: base(mediaTreeContext)
		{
			IsSearchLocal			= true;

			LocalFilters.ItemSelectedChanged	+= LocalFilters_ItemSelectedChanged;
			LocalFilters.ItemsChanged			+= LocalFilters_ItemsChanged;

			this.SetViewSynchronizationEnabled(LocalFilters, true);
		}

		/// <summary>
		/// Clears the local filter
		/// </summary>
		public void
		ClearLocalSearchFilter()
		{
			// Notifications are suspended so deselecting several filters raises one change, not
			// one search per filter.
			using( LocalFilters.BeginNotifySuspensionScope() )
			{
				foreach( var filter in LocalFilters.GetOptions().Where(i => i.IsSelected) )
				{
					filter.IsSelected		= false;
				}

				// Set inside the scope too, although its own setter still starts a search if it
				// was true.
				IsFilteredForAdmitted	= false;
			}
		}

		/// <summary>
		/// Selects and navigates to the first search result if the tree view model is searching
		/// </summary>
		public async Task<bool>
		ShowFirstSearchResult()
		{
			var result					= false;

			try
			{
				ICaseRecord? selected;

				using( TimedLocker.Lock(SyncLock, false) )
				{
					if( _searchState.EqualsAny(SearchState.NotSearching, SearchState.SearchClearing) )
					{
						return false;
					}

					// The selected hit is preferred; when nothing is selected the first top-level
					// tree item is used. An empty tree leaves the state unchanged and returns
					// false.
					selected		= TreeItems.SelectedDescendants.FirstOrDefault()?.Item
									?? TreeItems.FirstOrDefault()?.Item;

					if( selected!= null )
					{
						result					= true;
						// The selecting state makes both Search overloads return early, so typing
						// or filter changes cannot start a new search before ClearSearch runs.
						_searchState			= SearchState.SelectingSearchResult;
						_searchStateId++;
					}
				}

				if( selected != null )
				{
					TreeItems.SetItemSelection(selected.AsReadOnlyArrayOf());
					await ClearSearch();
				}
			}
			catch( Exception e )
			{
				// Errors are logged and swallowed; the caller receives false unless a result had
				// been chosen.
				Log.Handle(e, LogAspect.MediaTree_Search);
			}

			return result;
		}

		/// <summary>
		/// Called by each tree when the user requests to create a new record
		/// </summary>
		public void
		HandleAddClick()
		{
			try
			{
				OnAdd();
			}
			catch( Exception e )
			{
				Log.Handle(e, LogAspect.Record_Create);
			}
		}

		/// <summary>
		/// Called when a request for data changes should be immediately submitted
		/// to the user interface
		/// </summary>
		/// <param name="forceRefresh">
		/// Set to true to force the UI to refresh even if the records reloaded are
		/// exactly the same as those previously loaded
		/// </param>
		public override async Task
		Reload(bool forceRefresh)
		{
			// Returns silently when no case is open; the held case context is released after the
			// reload.
			if( !ViewModelContext.Case.TryHold(out var caseContext) )
			{
				return;
			}

			using( caseContext )
			{
				// While the search bar is shown, a reload reruns the search so the tree keeps
				// showing only hits.
				if( IsSearchBarVisible )
				{
					await Search(true);
				}
				else
				{
					TreeRoot.RefreshSorter();
					await base.Reload(forceRefresh);
				}
			}
		}

		/// <summary>
		/// Clears the current search, and performs a reload
		/// </summary>
		public Task
		ClearSearch()
		{
			return TaskHelper.InvokeOnThreadPool(async () =>
			{
				try
				{
					var selected		= TreeItems.SelectedDescendants.FirstOrDefault()?.Item;

					if( !IsSearchLocal )
					{
						// For global searches a hit belonging to another media type resolves to an
						// L1 record that is not TRoot; that hit is handed to the media bar instead
						// of being selected in this tree.
						var root		= selected is TRoot ? selected : selected is IMediaRecord m ? m.FindL1Media() : null;

						// A null root falls through to the local path below, which clears and
						// reselects in this tree.
						if( root is not TRoot && root != null )
						{
							if( ClearSearchResults() )
							{
								await Reload(true);
							}

							if( selected != null )
							{
								var show		= new ShowInMediaBarMessage(selected);

								ViewModelContext.AppMessenger.SendAsync(show)
									.HandleFaulted(LogAspect.Tasks_BackgroundOperation);
							}

							return;
						}
					}

					if( ClearSearchResults() )
					{
						await Reload(true);
					}

					if( selected != null )
					{
						await SelectRecord(selected, true);
					}
				}
				catch( Exception e )
				{
					Log.Handle(e, LogAspect.MediaTree_Search);
				}
			});
		}

		/// <summary>
		/// Begins a search of the loaded records
		/// </summary>
		protected async Task
		Search(bool clearFirst)
		{
			try
			{
				var hasSearchText		= !string.IsNullOrWhiteSpace(SearchText);
				IDisposable? locked		= TimedLocker.Lock(SyncLock, true);
				ExecutionToken token;

				try
				{
					var state			= _searchState;

					// While a clear or a result selection is in progress, a new search would
					// refill the tree they are emptying, so it is ignored.
					if( state.EqualsAny(SearchState.SearchClearing, SearchState.SelectingSearchResult) )
					{
						return;
					}

					// With no text and no filter, the call becomes a plain reload, and the status
					// is updated for the full item count.
					if( !hasSearchText && !IsFilteredOnly )
					{
						// The lock is released before awaiting the reload; the finally block skips
						// a null lock, so it is not disposed twice.
						locked.Dispose();
						locked			= null;

						await base.Reload(true);

						await UpdateSearchResultStatus(TreeItems.Count);
						return;
					}

					// Only a running search is cancelled; a pending one is superseded through the
					// new state id.
					if( state == SearchState.Searching )
					{
						ViewModelContext.SearchOp.CancelAllTokens();
					}

					_searchState		= SearchState.SearchPending;
					_searchStateId++;
					
					// Any pending load is cancelled so it cannot repopulate the tree underneath
					// the search results.
					ViewModelContext.LoadOp.CancelAllTokens();

					token				= ViewModelContext.SearchOp.CreateToken(true);
				}
				finally
				{
					locked?.Dispose();
				}

				using( token )
				{
					await token.Run(async t =>
					{
						await Search(SearchText, clearFirst, t);
					});
				}
			}
			catch( OperationCanceledException ) {}
		}

		/// <summary>
		/// Performs a search, optionally clearing the currently loaded search hits
		/// before adding match results
		/// </summary>
		protected async Task
		Search(
			string				search,
			bool				clearFirst,
			IExecutionStatus	status)
		{
			try
			{
				int	searchStateId;

				using( TimedLocker.Lock(SyncLock) )
				{
					var state			= _searchState;

					// Checked again because the state may have changed between the token being
					// created and this run starting.
					if( state.EqualsAny(SearchState.SearchClearing, SearchState.SelectingSearchResult) )
					{
						return;
					}

					_searchState		= SearchState.Searching;
					_searchStateId++;
					// Captured under the lock so the completion step can detect that anything else
					// changed the state while the search was running.
					searchStateId		= _searchStateId;
				}

				if( clearFirst )
				{
					TreeRoot.ClearChildren();
				}

				IsSearchBarVisible		= true;
				SearchStatus			= Resources.MediaBar_Search_Searching;

				var maxResults			= OblaRoContext.AppSettings.MediaBar.SearchMaxResultCount;
				var filters				= SelectedFilters;
				var hasMoreResults		= false;
				var matchCount			= 0;

				// NOTE: Stop before the search starts even if the status token is never
				// really canceled for some reason...
				status.CancellationToken.ThrowIfCancellationRequested();

				if( !ViewModelContext.Case.TryHold(out var caseContext) )
				{
					return;
				}

				using( caseContext )
				{
					var options		= new RecordSearchOptions(filters, maxResults)
					{
						QueryMatchLevel	= IsSearchExact
											? RecordSearchQueryMatchLevel.Exact
											: RecordSearchQueryMatchLevel.CaseInsensitive,
					};

					if( !IsFilteredOnly )
					{
						ViewModelContext.ClearExpandedStates();

						options.Query	= search;
					}

					// A local search with no type filter selected falls back to the record
					// source's default filter for this tree; Deposition trees ask for the
					// non-media variant.
					if( IsSearchLocal && !IsLocalFilterActive )
					{
						var forMedia	= typeof(TRoot) != typeof(Deposition);

						TreeRoot.RecordSource
							.GetDefaultFilter(forMedia, out var searchFilters);

						options.Filters	= searchFilters;
					}

					if( IsFilteredForAdmitted )
					{
						options.AdmittedMediaOnly	= true;
					}

					var info	= await TreeRoot.Search(options, caseContext, status);

					hasMoreResults		= info.AreMoreResultsAvailable;
					matchCount			= info.Count;
				}

				// Checked both before and inside the lock; a cancellation arriving while the lock
				// is awaited still stops the update.
				status.CancellationToken.ThrowIfCancellationRequested();

				using( TimedLocker.Lock(SyncLock) )
				{
					status.CancellationToken.ThrowIfCancellationRequested();

					// Don't change anything if the searching has stopped,
					// and ClearSearch() has already cleared the results.
					if( _searchStateId != searchStateId )
					{
						return;
					}

					// Status is refreshed before the state check below, so the count shows even if
					// a clear or selection is in progress.
					UpdateSearchResultStatus(matchCount, hasMoreResults)
						.HandleFaulted(LogAspect.Tasks_BackgroundOperation);

					var state		= _searchState;

					if( state.EqualsAny(SearchState.SearchClearing, SearchState.SelectingSearchResult) )
					{
						return;
					}

					// Only this method moves the state to Searching, and the id check above rules
					// out any other transition, so anything else here is a logic error.
					Guard.AreEqual(state, SearchState.Searching, nameof(state));

					_searchState	= SearchState.SearchComplete;
					_searchStateId++;
				}
			}
			catch( OperationCanceledException ) {}
		}

		/// <summary>
		/// Called when the search text changes
		/// </summary>
		protected virtual void
		OnSearchTextChanged()
		{
			// The selection is reset only when a search starts from idle; refining an active
			// search keeps the tree items it already holds.
			var resetSelection		= _searchState == SearchState.NotSearching;
			OnPropertyChanged(nameof(HasSearchText));

			Search(resetSelection)
				.HandleFaulted(LogAspect.Tasks_BackgroundOperation);
		}

		/// <summary>
		/// Called when the case closes, so the view model can handle any special cleanup
		/// </summary>
		protected override async Task
		OnCaseClosed(
			CaseClosedMessage	msg)
		{
			await base.OnCaseClosed(msg);

			// Cleared on the thread pool after the base cleanup, so the case close does not wait
			// on the search locks.
			TaskHelper.InvokeOnThreadPool(() => ClearSearchResults())
				.HandleFaulted(LogAspect.Tasks_BackgroundOperation);
		}

		/// <summary>
		/// Called by each tree when the user requests to create a new record
		/// </summary>
		protected virtual Task
		OnAdd()
		{
			return Task.CompletedTask;
		}

		private bool
		ClearSearchResults()
		{
			int	searchStateId;
			
			using( TimedLocker.Lock(SyncLock) )
			{
				var state		= _searchState;

				if( state.EqualsAny(SearchState.NotSearching, SearchState.SearchClearing) )
				{
					return false;
				}

				// The expanded state of the selected item survives clearing, so a hit the user
				// opened stays open after results are dropped.
				var selected	= TreeItems.SelectedDescendants.FirstOrDefault();
				var wasExpanded	= selected?.IsExpanded == true;

				ViewModelContext.ClearExpandedStates();

				if( wasExpanded )
				{
					ViewModelContext.SetExpandedState(selected.Item.AsReadOnlyArrayOfWhereNotNull(), true);
				}

				ViewModelContext.SearchOp.CancelAllTokens();

				_searchState	= SearchState.SearchClearing;
				_searchStateId++;
				// Remembered so the second lock can tell whether a new search started while the
				// search bar and tree were being cleared outside the lock.
				searchStateId	= _searchStateId;

				UpdateSearchResultStatus(0);
			}

			IsSearchBarVisible	= false;

			SearchText			= string.Empty;

			TreeItems.ClearAll();

			using( TimedLocker.Lock(SyncLock) )
			{
				// A search started during the unlocked clearing owns the state now, so it is left
				// alone, yet results were still cleared and true is returned.
				if( _searchStateId != searchStateId )
				{
					return true;
				}

				Guard.IsTrue(_searchState == SearchState.SearchClearing, "state == SearchState.SearchClearing");

				_searchState		= SearchState.NotSearching;
				_searchStateId++;
			}

			return true;
		}

		private Task
		UpdateSearchResultStatus(
			int			matchCount,
			bool		hasMoreResults = false)
		{
			return TaskHelper.InvokeOnThreadPool(() =>
			{
				using( TimedLocker.Lock(SyncLock) )
				{
					var category	= IsSearchLocal
										? DisplayName
										: Resources.MediaBar_Search_AllMedia;

					// With no text and no filter the status is cleared instead of reporting a
					// count of the whole tree.
					if( !HasSearchText && !IsFilteredOnly )
					{
						SearchStatus	= null;
						OnPropertyChanged(nameof(IsSearchingOrFiltered));
						return;
					}

					if( matchCount == 0 )
					{
						SearchStatus	= Resources.MediaBar_Search_NoMatchesFoundIn.Format(category);
						return;
					}

					var maxCount		= OblaRoContext.AppSettings.MediaBar.SearchMaxResultCount;
					// When more results exist the shown count is capped at the configured maximum,
					// e.g. maximum 200 with 250 counted shows "more than 200 matches".
					var countString		= hasMoreResults
											? "more than " + Math.Min(maxCount, matchCount) + " matches"
											: Resources.MediaBar_Search_Match.ToQuantity(matchCount, ShowQuantityAs.Numeric);

					SearchStatus	= Resources.MediaBar_Search_MatchesFoundIn.Format(countString, category);
				}

				OnPropertyChanged(nameof(IsSearchingOrFiltered));
			});
		}

		/// <summary>
		/// Called when any filter selection state changes in our local filter collection
		/// </summary>
		private void
		LocalFilters_ItemSelectedChanged(
			object												sender,
			ItemEventArgs<Option<RecordSearchFilter>>			e)
		{
			var count				= LocalFilters.Count(t => t.IsSelected);

			IsLocalFilterActive		= count > 0;
			// Selecting a filter forces local mode; clearing filters never switches back to global
			// mode.
			IsSearchLocal			= IsSearchLocal || IsLocalFilterActive;

			Search(IsSearchLocal)
				.HandleFaulted(LogAspect.Tasks_BackgroundOperation);

			OnPropertyChanged(nameof(IsSearchingOrFiltered));
		}

		/// <summary>
		/// Called when any items are added or removed from our local filters collection
		/// </summary>
		private void
		LocalFilters_ItemsChanged(
			object												sender,
			CollectionChangeEventArgs<Option<RecordSearchFilter>>	e)
		{
			OnPropertyChanged(nameof(HasAnyLocalFilters));
		}

		/// <summary>
		/// Returns a list of all media filter options for the tree view model
		/// </summary>
		private static IReadOnlyArray<RecordSearchFilter>
		AllFilters
		{
			get
			{
				return RecordSearchFilter.AllMediaTypes;
			}
		}

		/// <summary>
		/// Returns the actively selected search filters
		/// </summary>
		protected IReadOnlyArray<RecordSearchFilter>?
		SelectedFilters
		{
			get
			{
				if( IsSearchLocal )
				{
					var filters		= LocalFilters.GetOptions()
											.Where(t => t.IsSelected)
											.Select(t => t.Value)
											.WhereNotNull()
											.ToReadOnly();

					// An empty selection returns null rather than an empty array, so the search is
					// not restricted to zero types.
					return filters.Count > 0 ? filters : null;
				}

				// Global searches always cover every media type, regardless of local filter
				// selections.
				return AllFilters;
			}
		}

		/// <summary>
		/// Returns true if a local filter or the admitted media filter is active (e.g. has been applied to
		/// records in the tree), the search query text is empty, and we're in local media search mode.
		/// </summary>
		protected bool
		IsFilteredOnly
		{
			get
			{
				return (IsLocalFilterActive || IsFilteredForAdmitted) && IsSearchLocal && !HasSearchText;
			}
		}

		/// <summary>
		/// Returns true if the user has searched for text, or is applying a filter for
		/// the current media tree.
		/// </summary>
		public bool
		IsSearchingOrFiltered
		{
			get
			{
				return HasSearchText || IsLocalFilterActive || IsFilteredForAdmitted;
			}
		}

		/// <summary>
		/// Returns the name of the first local filter, if any
		/// </summary>
		public string?
		LocalFilterCaption
		{
			get
			{
				return LocalFilters.FirstOrDefault()?.Name;
			}
		}

		/// <summary>
		/// Returns true if one or more local filter options are selected
		/// </summary>
		public bool
		IsLocalFilterActive
		{
			get
			{
				return _isLocalFilterActive;
			}

			set
			{
				Notifier.SetProperty(ref _isLocalFilterActive, value);
			}
		}

		/// <summary>
		/// Returns true if the search text is exact, and does not allow
		/// for regex or wild cards.
		/// </summary>
		public bool
		IsSearchExact
		{
			get
			{
				return _isSearchExact;
			}

			set
			{
				// The change notification is raised below, and a new exact-match setting reruns
				// the search from an empty tree.
				if( !Notifier.SetProperty(ref _isSearchExact, value, out _, true) )
				{
					return;
				}

				OnPropertyChanged(nameof(IsSearchExact));

				Search(true)
					.HandleFaulted(LogAspect.Tasks_BackgroundOperation);
			}
		}

		/// <summary>
		/// Returns true if the caller wants to filter media that has been admitted
		/// </summary>
		public bool
		IsFilteredForAdmitted
		{
			get
			{
				return _isFilteredForAdmitted;
			}

			set
			{
				if( !Notifier.SetProperty(ref _isFilteredForAdmitted, value) )
				{
					return;
				}

				OnPropertyChanged(nameof(IsSearchingOrFiltered));
				OnPropertyChanged(nameof(IsFilteredForAdmitted));

				Search(true)
					.HandleFaulted(LogAspect.Tasks_BackgroundOperation);
			}
		}

		/// <summary>
		/// Returns true if there is at least one local filter in the local filter collection
		/// </summary>
		public bool
		HasAnyLocalFilters
		{
			get
			{
				return LocalFilters.Count > 0;
			}
		}

		/// <summary>
		/// Returns the currently typed search text
		/// </summary>
		public string
		SearchText
		{
			get
			{
				return _searchText;
			}

			set
			{
				using( TimedLocker.Lock(SyncLock, true) )
				{
					// During clearing any incoming text is forced to empty, so a late keystroke
					// cannot restart a search while results are being removed.
					if( _searchState == SearchState.SearchClearing )
					{
						value	= "";
					}
				}

				if( !Notifier.SetProperty(ref _searchText, value) )
				{
					return;
				}

				OnSearchTextChanged();
			}
		}

		/// <summary>
		/// Returns true if there is actively a non-empty result for <see cref="SearchText" />
		/// </summary>
		public bool
		HasSearchText
		{
			get
			{
				return !string.IsNullOrEmpty(SearchText);
			}
		}

		/// <summary>
		/// Returns the search result summary
		/// </summary>
		public string?
		SearchStatus
		{
			get
			{
				return _searchStatus;
			}

			set
			{
				Notifier.SetProperty(ref _searchStatus, value);
			}
		}

		/// <summary>
		/// Returns true if the search input area is visible
		/// </summary>
		public bool
		IsSearchBarVisible
		{
			get
			{
				return _isSearchBarVisible;
			}

			set
			{
				if( !Notifier.SetProperty(ref _isSearchBarVisible, value, out _, true) )
				{
					return;
				}

				if( value )
				{
					// A filter-only view has no text that would trigger a search, so showing the
					// bar starts one explicitly.
					if( IsFilteredOnly )
					{
						// NOTE: Search results should be refreshed when the
						// search button is shown or hidden in the set tab
						// So, this forces a search when the bar appears,
						// in case we're only filtering the records by a single
						// media type option that produces no search results
						Search(true)
							.HandleFaulted(LogAspect.Tasks_BackgroundOperation);
					}
					else
					{
						UpdateSearchResultStatus(TreeItems.Count)
							.HandleFaulted(LogAspect.Tasks_BackgroundOperation);
					}
				}
				else
				{
					// NOTE: Clearing the search seems to break sorting the tree view records
					// by the most recently updated case records, so we'll refresh
					// the tree view sorter here if the search bar in the media pane is hidden
					TreeRoot.RefreshSorter();
				}

				OnPropertyChanged(nameof(IsSearchBarVisible));
			}
		}

		/// <summary>
		/// Returns true if we're searching local media, or if we're searching across
		/// the entire budge for records within the curret media tree
		/// </summary>
		public bool
		IsSearchLocal
		{
			get
			{
				return _isSearchLocal;
			}

			set
			{
				if( !Notifier.SetProperty(ref _isSearchLocal, value) )
				{
					return;
				}

				if( !value )
				{
					// Leaving local mode drops local filters, since SelectedFilters ignores them
					// outside local mode.
					ClearLocalSearchFilter();
				}

				if( IsSearchingOrFiltered )
				{
					Search(IsSearchLocal)
						.HandleFaulted(LogAspect.Tasks_BackgroundOperation);
				}
			}
		}
	}
}
