/*
 * Keeps the open case's highlighters and depositions cached and runs the designation workflows
 * that edit them: saving highlighters, merging, splitting and trimming designations, building and
 * importing designation scripts, adding links and presenting transcript excerpts. The cached lists
 * start empty and are reloaded by messenger handlers registered in the constructor: both on case
 * opening, highlighters on insert or delete messages, depositions on deposition inserts, and both
 * cleared on case close. Most other public methods take a case context or hold the current case
 * themselves and read or write through repository contexts. Several methods pass a caller's
 * read-write context and only save into it, leaving the commit to the caller, while others open
 * their own context and commit. Dialogs are built from injected factories and shown before any
 * change is written, and a cancelled dialog usually ends in a false, null or cancelled-behavior
 * result or an OperationCanceledException.
 */
using Humanizer;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Utils;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.IO;
using OblaRo.Transcripts;


namespace OblaRo.Services
{
	/// <summary>
	/// Registered as a single instance, so the cached Highlighters, Depositions, DefaultHighlighter
	/// and the stored preview view model are shared by every caller for the life of the
	/// application, not per case.
	/// </summary>
	[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IDesignationHelper))]
	public class DesignationHelper : ContextBase, IDesignationHelper
        {
		/// <summary>
		/// Raised at the end of RefreshHighlighters, after Highlighters and DefaultHighlighter have
		/// been replaced, so handlers read the new values.
		/// </summary>
		public event AsyncEventHandler HighlightersChanged;
		/// <summary>
		/// Raised at the end of RefreshDepositions, after the sorted Depositions list has been
		/// replaced.
		/// </summary>
		public event AsyncEventHandler DepositionsChanged;


		/// <summary>
		/// Dialog view models are not held; each factory is stored and called per use, so every
		/// dialog shown starts from a fresh instance. The constructor only wires state and
		/// subscriptions and does no repository work.
		/// </summary>
		public DesignationHelper(Func<IConfirmRemoveHighlightersViewModel> confirmRemoveHighlightersModelFactory, Func<IConfirmAddHighlightersViewModel> confirmAddHighlightersModelFactory, Func<IDesignationPreviewViewModel> previewModelFactory,
			Func<IEditTranscriptInfoViewModel> editNameDateModelFactory, Func<TuningMode, Change<TimeSpan>, IConfirmUpdateTunePositionViewModel> confirmUpdateModelFactory,
			Func<ICaseContext, IRemoveDesignationOverlapsViewModel> removeOverlappingDesignationsModelFactory, Func<Deposition, ITranscriptLineViewModel> lineFactory, 
			Func<ICaseContext, IEditDepositionOrderViewModel> depoOrderFactory,
			IWorkList workList, INavigationService navigationService, IDataContext dataContext, ICommandManager commandManager, IOblaRoContext oblaRoContext)
			: base(oblaRoContext)
		{
			_depoOrderFactory = depoOrderFactory;
			_previewModelFactory = previewModelFactory;
			_editTranscriptInfoModelFactory = editNameDateModelFactory;
			_confirmUpdateModelFactory = confirmUpdateModelFactory;
			_removeOverlappingDesignationsModelFactory = removeOverlappingDesignationsModelFactory;
			_lineFactory = lineFactory;
			_confirmRemoveHighlightersModelFactory = confirmRemoveHighlightersModelFactory;
			_confirmAddHighlightersModelFactory = confirmAddHighlightersModelFactory;

			// A long-running operation scoped to the open case and queued on the supplied work
			// list; it is created once and exposed for callers.
			CreateDesignationListOp = new CaseScopedOperation("Create designation list", TaskDispatcher.LongRunning, workList);

			CommandManager = commandManager;
			DataContext = dataContext;
			NavigationService = navigationService;

			// Subscriptions are tied to this instance; the case lifecycle drives the caches,
			// loading on opening and emptying on close.
			OblaRoContext.AppMessenger.Register<CaseClosedMessage>(this, HandleCaseClosed);
			OblaRoContext.AppMessenger.Register<CaseOpeningMessage>(this, HandleCaseOpening);
			// The channel argument limits this subscription to root media inserts of the
			// deposition media type, so other inserted root media do not trigger a deposition
			// reload.
			OblaRoContext.AppMessenger.Register<RootMediaInsertedMessage, MediaTypeChannel>(this, new MediaTypeChannel(MediaType.Deposition), HandleDepositionsInserted);

			// Refresh when highlighters are inserted/deleted.
			OblaRoContext.AppMessenger.Register<HighlightersInsertedMessage>(this, HandleHighlightersChanged);
			OblaRoContext.AppMessenger.Register<HighlightersDeletedMessage>(this, HandleHighlightersChanged);

			// Both caches start empty rather than null, so readers such as ConfirmHighlighterEdits
			// and SetHighlighter can enumerate them before any case has been opened.
			Highlighters = ReadOnlyArray<Highlighter>.Empty;
			Depositions = ReadOnlyArray<Deposition>.Empty;
		}


		/// <summary>
		/// Steps the hue 50 degrees from the last generated color, wrapping at 360, and picks a
		/// random lightness, so successive calls give visibly different, fully saturated colors.
		/// </summary>
		public Color GetRandomHighlighterColor()
		{
			// The stored hue starts at 0, so the first call gives 50, then 100, and so on; from a
			// stored 340 the next hue is 390 % 360 = 30.
			int h = (_lastRandomHighlighterColorHue + 50).ToInt32() % 360;
			// NextDouble is in [0, 1), so after halving and adding 0.25 the lightness falls in
			// [0.25, 0.75), avoiding near-black and near-white colors.
			float l = (float)new Random().NextDouble();
			l = (float)(l / 2.0) + 0.25f;

			_lastRandomHighlighterColorHue = h;
			return Color.FromHsl(h, 1, l);
		}

		/// <summary>
		/// Overload for callers that already know what to do with designations tied to removed
		/// highlighters; with a behavior supplied the confirmation dialog is skipped.
		/// </summary>
		public Task SaveHighlighters(IReadOnlyList<Highlighter> editedHighlighters, RemovedHighlighterBehavior removedBehavior, ICaseContext caseContext)
		{
			return SaveHighlighters(editedHighlighters, removedBehavior, null, caseContext);
		}

		/// <summary>
		/// Overload that lets ConfirmHighlighterEdits ask the user, with optional captions for the
		/// dialog's OK and Cancel buttons.
		/// </summary>
		public Task SaveHighlighters(IReadOnlyList<Highlighter> editedHighlighters, IOkCancelCaptionConfig captions, ICaseContext caseContext)
		{
			return SaveHighlighters(editedHighlighters, null, captions, caseContext);
		}

		/// <summary>
		/// Shared path for both overloads: resolve the removed-highlighter behavior, delete or
		/// reassign the associated scenes, then replace the whole stored highlighter set with the
		/// edited list.
		/// </summary>
		protected async Task SaveHighlighters(IReadOnlyList<Highlighter> editedHighlighters, RemovedHighlighterBehavior? removedBehavior, IOkCancelCaptionConfig captions, ICaseContext caseContext)
		{
			// A null behavior means no decision was passed in, so the dialog-driven
			// ConfirmHighlighterEdits produces one; it returns a non-null value on every path.
			if (removedBehavior == null)
				removedBehavior = await ConfirmHighlighterEdits(editedHighlighters, captions, caseContext);

			if (removedBehavior.Value.Cancel)
				return;

			// If confirmed, delete associated scenes or assign them to a new highlighter.
			if (removedBehavior.Value.DeleteAssociated)
			{
				// The user has already chosen deletion in the confirmation dialog, so the shared
				// delete command runs without its own prompt and also removes associated files.
				var p = new DeleteRecordsCommandParameter();
				p.Records = removedBehavior.Value.Associated;
				p.DeleteFiles = true;
				p.SuppressConfirmationPrompt = true;
				await CommandManager.Commands.DeleteRecords.Execute(p);
			}
			else if (removedBehavior.Value.ReassignAssociatedToHighlighterId != null)
			{
				// Reassignment only rewrites HighlighterId on each scene's designation limit;
				// scenes whose attachment is not a designation are skipped without error.
				int assignId = removedBehavior.Value.ReassignAssociatedToHighlighterId.Value;
				var limitsToUpdate = new List<Limit>();

				using (var repo = await caseContext.Repository.OpenReadWrite(CancellationToken.None))
				{
					foreach (ISceneRecord scene in removedBehavior.Value.Associated)
					{
						if (scene == null)
							continue;

						var des = scene.Attachment as Designation;
						if (des != null)
						{
							des.Limit.HighlighterId = assignId;
							limitsToUpdate.Add(des.Limit);
						}
					}

					// The reassigned limits are saved and committed in their own context before
					// the highlighter table is replaced below.
					await repo.Save(limitsToUpdate.AsReadOnlyArray());
					await repo.CommitChanges();
				}
			}

			// Replaces the stored highlighters as a set: every cached highlighter is deleted and
			// every edited one inserted, so ordering or description changes need no per-item diff.
			using (var repo = await caseContext.Repository.OpenReadWrite(CancellationToken.None))
			{
				// Highlighters is the cached list from the last refresh, so the delete targets
				// what this service last loaded, not a fresh read.
				var oldHighlighters = Highlighters;
				await repo.Delete(oldHighlighters);
				await repo.Insert(editedHighlighters);
				await repo.CommitChanges();
			}
		}


		/// <summary>
		/// Works out which cached highlighters are missing from the edited list and, when
		/// designations still use them, asks the user whether to delete those designations or move
		/// them to one of the remaining highlighters.
		/// </summary>
		public async Task<RemovedHighlighterBehavior> ConfirmHighlighterEdits(IReadOnlyList<Highlighter> editedHighlighters, IOkCancelCaptionConfig captions, ICaseContext caseContext)
		{
			var affectedScripts = ReadOnlyArray<IScriptRecord>.Empty;
			var affectedScenes = ReadOnlyArray<ISceneRecord>.Empty;
			// Only used for membership tests; highlighters are matched by Id, so an edited
			// highlighter that keeps its Id counts as kept even if its other fields changed.
			var editedHighlighterIds = editedHighlighters.OrderBy(h => h.DisplayOrder).Select(h => h.Id).ToReadOnly();

			// Find the removed highlighters
			var deletedHighlighters = Highlighters.Where(h => !editedHighlighterIds.Contains(h.Id)).ToReadOnly();
			// Example: cached ids 1, 2, 3 and edited ids 1, 3 leave deleted id 2; if every id
			// survives, the method returns at once without touching the repository.
			var deletedHighlighterIds = deletedHighlighters.Select(h => h.Id).ToReadOnly();

			// If there are no deleted highlighters then nothing else needs handling.
			if (deletedHighlighterIds.Count == 0)
				return RemovedHighlighterBehavior.FromNoneAssociated();

			IReadOnlyArray<DatabaseId> affectedSceneIds;

			// A read-only context is enough here; nothing is written until the caller acts on the
			// returned behavior.
			using (IRepositoryReadContext repo = await caseContext.Repository.OpenRead())
			{
				// Find any designations/scenes that are assigned to one of the deleted highlighters
				Dictionary<DatabaseId, int> scenesFound = await repo.FindSceneIdsByHighlighter(deletedHighlighterIds, CancellationToken.None);
				affectedSceneIds = scenesFound.Keys.ToReadOnly();

				if (affectedSceneIds.Count > 0)
				{
					// Each affected scene id carries its parent script id; scenes without a parent
					// are dropped here so only real scripts are looked up.
					var parentIds = affectedSceneIds
						.Select(s => s.Parent)
						.Where(s => !s.IsEmpty)
						.Select(s => s.PrimaryKey).ToList();

					var l1RecordRange = new RecordRange(new PrimaryKeyInFilter(parentIds));

					// When none of the scenes had a parent, affectedScenes stays empty and the
					// method returns as if nothing were associated.
					if (parentIds.Count > 0)
					{
						IReadOnlyArray<IL1Media> l1Recs = await repo.Select<IL1Media>(l1RecordRange);
						affectedScripts = l1Recs.ToReadOnly<IScriptRecord>();

						var sceneRange = new RecordRange(new PrimaryKeyInFilter(affectedSceneIds.Select(s => s.PrimaryKey).ToArray()));
						IReadOnlyArray<IL2Media> l2Recs = await repo.Select<IL2Media>(sceneRange);
						affectedScenes = l2Recs.ToReadOnly<ISceneRecord>();
					}
				}
			}

			if (affectedScenes.Count == 0)
				return RemovedHighlighterBehavior.FromNoneAssociated();

			// The dialog lists the edited highlighters as reassignment targets and shows which ids
			// were removed and which scripts hold affected designations.
			IConfirmRemoveHighlightersViewModel vm = _confirmRemoveHighlightersModelFactory();
			IReadOnlyArray<IItemViewModel<Highlighter>> editedHighlighterViewModels = editedHighlighters.Select(h => vm.ViewModelContext.CreateItem(h)).ToReadOnly();
			vm.Highlighters.SetItems(editedHighlighterViewModels);
			vm.DeletedHighlightersCaption = deletedHighlighters.Select(h => h.Id.ToString()).Join(", ");
			string verb = affectedScenes.Count == 1 ? "is" : "are";
			// Humanizer's ToQuantity adds the count and pluralizes, so 1 gives "There is 1
			// designation ... that is assigned" and 3 gives "There are 3 designations ... that are
			// assigned".
			vm.AffectedDesignationsCaption = $"There {verb} {"designation".ToQuantity(affectedScenes.Count)} within the following lists/scripts that {verb} assigned one of the" + " removed highlighter IDs";
			var scripts = affectedScripts.Select(d => d.Id).ToReadOnly();
			vm.AssociatedScriptsCaption = scripts.Join(Str.Nl, 5);
			// Reassignment is only offered when at least one highlighter remains; with an empty
			// edited list the user can only delete or cancel.
			vm.AssignHighlighter = editedHighlighterViewModels.Count > 0;
			// The first edited highlighter, if any, is preselected as the reassignment target.
			vm.SelectedHighlighter = editedHighlighterViewModels.FirstOrDefault();

			if (captions != null)
			{
				vm.CancelCaption = captions.CancelCaption;
				vm.YesOkCaption = captions.YesOkCaption;
			}

			// Anything but Yes, including closing the dialog, returns the cancel behavior and
			// SaveHighlighters then stops before changing anything.
			if (await vm.ShowDialog() != DialogResult.Yes)
				return RemovedHighlighterBehavior.FromCancel();

			// Setup list of scenes to update (delete or set new highlighter ID)
			if (vm.DeleteDesignations)
				return RemovedHighlighterBehavior.FromDeleteAssociated(affectedScenes);

			// Choosing reassignment without a target highlighter is treated as a cancel, not as a
			// delete.
			if (vm.SelectedHighlighter == null)
				return RemovedHighlighterBehavior.FromCancel();

			return RemovedHighlighterBehavior.FromReassignAssociated(vm.SelectedHighlighter.Item.Id, affectedScenes);
		}

		/// <summary>
		/// Returns, per script, the depositions its designations come from, in the order the user
		/// wants; a script drawing on several depositions triggers an ordering dialog.
		/// </summary>
		public async Task<Dictionary<IScriptRecord, List<Deposition>>> GetDepositionOrder(IReadOnlyList<IScriptRecord> scripts, ICaseContext caseContext)
		{
			var deposByScript = new Dictionary<IScriptRecord, List<Deposition>>();

			// Children are loaded for all scripts in one repository read before the loop inspects
			// them.
			await caseContext.Repository.Read(async r => await r.LoadChildren(scripts));

			foreach (var s in scripts)
			{
				// A scene's deposition is reached through designation, then segment, then
				// deposition; scenes without that chain are dropped and repeated depositions are
				// collapsed by equivalence.
				IReadOnlyArray<Deposition> depos = s.Children.ReadOnly.OfType<ISceneRecord>()
					.Select(c => (c.Attachment as Designation)?.Parent?.Parent).WhereNotNull().DistinctByEquivalence().ToReadOnly();

				// If the list has Designations from multiple depositions, we have to ask the user for the sort order.
				if (depos.Count > 1)
				{
					var vm = _depoOrderFactory(caseContext);
					vm.Caption = $"The list '{s.Id}' references these transcripts. Move them up or down to set the sort order.";
					vm.AddDepositions(depos);

					// Cancelling any one ordering dialog aborts the whole call with
					// OperationCanceledException, discarding orders already chosen for earlier
					// scripts.
					if (await vm.ShowDialog() != DialogResult.Yes)
						throw new OperationCanceledException();

					// The dictionary is keyed by script and filled with Add, so passing the same
					// script instance twice throws ArgumentException.
					deposByScript.Add(s, vm.Depositions.ToList());
				}
				else
				{
					deposByScript.Add(s, depos.ToList());
				}
			}

			return deposByScript;
		}

		/// <summary>
		/// Builds a line view model bound to its deposition through the factory, then sets the line
		/// and its index in the transcript.
		/// </summary>
		public ITranscriptLineViewModel CreateLineModel(TranscriptLine line, Deposition deposition, int lineIndex)
		{
			ITranscriptLineViewModel lineViewModel = _lineFactory(deposition);
			lineViewModel.Item = line;
			lineViewModel.LineIndex = lineIndex;
			return lineViewModel;
		}

		public IEditTranscriptInfoViewModel CreateEditTranscriptInfoDialog()
		{
			return _editTranscriptInfoModelFactory();
		}

		public IConfirmAddHighlightersViewModel CreateConfirmAddHighlightersDialog()
		{
			return _confirmAddHighlightersModelFactory();
		}

		/// <summary>
		/// Change.Create receives the current position first and the previous second.
		/// </summary>
		public IConfirmUpdateTunePositionViewModel CreateConfirmUpdateDialog(TuningMode mode, TimeSpan previousPosition, TimeSpan currentPosition)
		{
			return _confirmUpdateModelFactory(mode, Change.Create(currentPosition, previousPosition));
		}

		/// <summary>
		/// Joins designations in one script that continue each other across a page break and share
		/// a highlighter and segment into a single designation, optionally saving and deleting the
		/// absorbed scenes.
		/// </summary>
		public async Task MergePageToPage(IReadOnlyList<ISceneRecord> scenes, bool saveChanges, ICaseContext caseContext)
		{
			if (scenes.Count == 0)
				return;

			// Scenes must all be attached to the same script
			IScriptRecord script = scenes[0].Parent;
			// All scenes must share one parent script, since absorbed scenes are later removed
			// from that script's children and the script is saved.
			if (script == null)
			{
				Guard.Throw(new ArgumentException("Scenes must have a parent assigned.", nameof(scenes)));
				return;
			}
			// Checked up front so no scene is changed before a mismatch is found.
			foreach (ISceneRecord scene in scenes)
			{
				if (scene.Parent?.IsEquivalent(script) != true)
					Guard.Throw(new ArgumentException("Scenes must have the same parent.", nameof(scenes)));
			}

			// Merge scenes, but track the whether a scene was merged or not.  Repeat until two scene merges don't take place.
			var updatedDesignations = new List<Designation>();
			var updatedLimits = new List<Limit>();
			var updatedLinks = new List<Link>();
			var deletedScenes = new List<ISceneRecord>();
			// The pool of scenes that can still be absorbed; a scene is removed once merged into
			// another, and the receiving scene itself stays in the pool.
			var availableForMerge = new List<ISceneRecord>(scenes);

			bool didMerge;
			// Repeats full passes while any pass merged something, because an extended designation
			// can become adjacent to another one it did not touch before.
			do
			{
				didMerge = false;

				foreach (ISceneRecord scene in scenes)
				{
					// Scenes already absorbed into another are no longer merge targets.
					if (deletedScenes.Contains(scene))
						continue;

					IMediaRecord media = scene.Attachment;
					if (media is Designation des)
					{
						Limit limit = des.Limit;
						if (limit != null)
						{
							// A designation needs its deposition's transcript to take part;
							// without one the scene is left alone.
							Transcript trans = des.Parent?.Parent?.Transcript;
							if (trans != null)
							{
								// Inner loop keeps absorbing neighbors into the same designation,
								// so a run of three page-adjacent designations can join in one
								// pass.
								while (TryFindMergeable(scene, availableForMerge, out ISceneRecord mergeTo, out bool isMergeableBefore))
								{
									// Removed from the pool first, so TryFindMergeable cannot
									// offer the same candidate again.
									availableForMerge.Remove(mergeTo);
									media = mergeTo.Attachment;
									if (media is Designation mergeDes)
									{
										Limit mergeLimit = mergeDes.Limit;
										if (mergeLimit != null)
										{
											// Marked as deleted even though the scene record is
											// only removed from the script after the loops finish.
											deletedScenes.Add(mergeTo);
											didMerge = true;

											// Link children linked to the designation being merged.
											if (mergeDes.ChildCount > 0)
											{
												// The absorbed designation's links move to the
												// surviving designation and are kept for a later
												// update so their new parent is stored.
												await mergeDes.LoadChildren(caseContext.Repository);
												updatedLinks.AddRange(mergeDes.Children.ReadOnly);
												des.Children.AddRange(mergeDes.Children.ReadOnly);
												mergeDes.Children.Clear();
											}

											// Adjust the limit range of the designation being merged to
											if (isMergeableBefore)
											{
												// The absorbed designation lies before this one, so
												// the surviving designation takes over its start
												// page-line, start time and start tuning.
												limit.FirstPageLine = mergeLimit.FirstPageLine;
												limit.Start = mergeLimit.Start;
												limit.IsStartTuned = mergeLimit.IsStartTuned;
											}
											else
											{
												// The absorbed designation lies after this one, so
												// its end page-line, stop time and stop tuning move
												// onto the surviving designation.
												limit.LastPageLine = mergeLimit.LastPageLine;
												limit.Stop = mergeLimit.Stop;
												limit.IsStopTuned = mergeLimit.IsStopTuned;
											}

											// The longest line display time of either designation
											// is kept; the name is then regenerated for the new
											// range.
											limit.MaxLineTime = Math.Max(limit.MaxLineTime, mergeLimit.MaxLineTime);
											des.SetDefaultName();
											updatedDesignations.Add(des);
											updatedLimits.Add(limit);
										}
									}
								}
							}
						}
					}
				}
			}
			while (didMerge);

			// The pool shrinks by one per merge, so an unchanged count means nothing was merged
			// and nothing needs saving.
			if (availableForMerge.Count == scenes.Count) // No merges happened.
				return;

			// Unload the deleted scenes from the script in preparation for saving.
			script.Children.RemoveRange(deletedScenes.AsReadOnlyArray());

			// Save the changes
			if (saveChanges)
			{
				// Script, designations, limits and moved links are saved and committed together in
				// one read-write context.
				using (IRepositoryReadWriteContext repo = await caseContext.Repository.OpenReadWrite())
				{
					await repo.Save(script);
					await repo.Update(updatedDesignations.AsReadOnlyArray());
					await repo.Update(updatedLimits.AsReadOnlyArray());
					await repo.Update(updatedLinks.AsReadOnlyArray());
					await repo.CommitChanges();
				}

				// Delete the merged scenes.  use the same UI as simple deleting a selection.
				if (deletedScenes.Count > 0)
                {
					// Absorbed scenes go through the shared delete command with its prompt
					// suppressed, after the merged designations have been committed.
					await CommandManager.Commands.DeleteRecords.Execute(new DeleteRecordsCommandParameter
					{
						Records = deletedScenes.AsReadOnlyArray(),
						SuppressConfirmationPrompt = true,
					});
				}
			}
		}

		/// <summary>
		/// Looks for one candidate, with the same highlighter and segment, that continues the scene
		/// across a page boundary; isMergeableBefore tells whether the candidate precedes the scene
		/// or follows it.
		/// </summary>
		private static bool TryFindMergeable(ISceneRecord scene, List<ISceneRecord> mergeCandidates, out ISceneRecord mergeable, out bool isMergeableBefore)
		{
			mergeable = null;
			isMergeableBefore = false;

			// The scene must have a designation with a limit and a transcript on its deposition;
			// otherwise it cannot be merged.
			if (scene.Attachment is not Designation des || des.Limit is not Limit limit || des.Parent?.Parent?.Transcript is not Transcript trans)
				return false;

			// The full transcript line list is needed to see whether the scene's last line is the
			// bottom of a page.
			if (!des.TryGetTranscriptLines(out IReadOnlyArray<TranscriptLine> allTransLines))
				return false;

			bool sceneBeginsAtTop = limit.FirstPageLine.Line == 1;
			// When limit begins at the top of a page after the first page, then any limit ending on the line just before it is mergeable.
			if (limit.FirstPageLine.Page > trans.PageLineRange.BeginPage && sceneBeginsAtTop)
			{
				foreach (ISceneRecord mergeableScene in mergeCandidates)
				{
					if (mergeableScene == scene)
						continue;

					if (mergeableScene.Attachment is Designation mergeableDes)
                    {
						int highlighterId = limit.HighlighterId;
						if (highlighterId == mergeableDes.Limit?.HighlighterId && des.Parent.IsEquivalent(mergeableDes.Parent))
						{
							// The candidate's last designation line must sit immediately before
							// the scene's first line in transcript order, so for a scene starting
							// at index 100 the candidate must end at index 99.
							var mergeableMaxIndex = mergeableDes.GetDesignationLines(false).LastOrDefault()?.Index ?? int.MinValue;
							var mergeableMinIndex = des.GetDesignationLines(false).FirstOrDefault()?.Index ?? int.MinValue;
							if (mergeableMaxIndex + 1 == mergeableMinIndex)
							{
								mergeable = mergeableScene;
								isMergeableBefore = true;
								return true;
							}
						}
					}
				}
			}

			// When limit is on the last line of a page, and it isn't the last page, then then any limit starting on the next page is mergeable.
			int i = allTransLines.FindLineIndex(limit.LastPageLine);
			// A negative index means the scene's last page-line is not in the transcript, so no
			// following candidate is searched.
			if (i >= 0)
			{
				if (i < allTransLines.Count - 1)
				{
					bool sceneEndsAtBottom = limit.LastPageLine.Page + 1 == allTransLines[i+1].Page;
					// A scene on the transcript's final page has no following page to join.
					if (limit.LastPageLine.Page < trans.PageLineRange.EndPage && sceneEndsAtBottom)
					{
						foreach (ISceneRecord mergeableScene in mergeCandidates)
						{
							if (mergeableScene == scene)
								continue;

							if (mergeableScene.Attachment is Designation mergeableDes)
							{
								int highlighterId = limit.HighlighterId;
								if (highlighterId == mergeableDes.Limit?.HighlighterId && des.Parent.IsEquivalent(mergeableDes.Parent))
								{
									var mergeableMinIndex = mergeableDes.GetDesignationLines(false).FirstOrDefault()?.Index ?? int.MinValue;
									var mergeableMaxIndex = des.GetDesignationLines(false).LastOrDefault()?.Index ?? int.MinValue;
									if (mergeableMinIndex == mergeableMaxIndex + 1)
									{
										mergeable = mergeableScene;
										isMergeableBefore = false;
										return true;
									}
								}
							}
						}
					}
				}
			}

			return false;
		}


		/// <summary>
		/// Reloads all highlighters, orders them and resets the default highlighter before
		/// notifying listeners.
		/// </summary>
		private async Task RefreshHighlighters(IRepositoryReadContext repo)
		{
			IReadOnlyArray<Highlighter> highlighters = await repo.Select<Highlighter>(null);

			// Sorted by DisplayOrder and then by Id, so highlighters sharing a display order still
			// come out in a stable order.
			Highlighters = highlighters.OrderBy(h => h.DisplayOrder).ThenBy(h => h.Id).ToReadOnly();
			// The default is the first highlighter in that order, or null when the case has none.
			DefaultHighlighter = Highlighters.FirstOrDefault();

			await HighlightersChanged.InvokeAsync(this, EventArgs.Empty);
		}

		/// <summary>
		/// Reloads all depositions sorted by Id and notifies listeners.
		/// </summary>
		private async Task RefreshDepositions(IRepositoryReadContext repo)
		{
			IReadOnlyArray<Deposition> depositions = await repo.Select<Deposition>(null);
			// Ordered with IdComparer rather than plain string order.
			Depositions = depositions.OrderBy(h => h.Id, IdComparer.Default).ToReadOnly();

			await DepositionsChanged.InvokeAsync(this, EventArgs.Empty);
		}

		#region Private Methods

		/// <summary>
		/// Runs the reload inside TaskHelper.RunChecked; when no case can be held, nothing is
		/// refreshed and the cache keeps its current contents.
		/// </summary>
		private Task HandleDepositionsInserted(object sender, RootMediaInsertedMessage e, CancellationToken token)
		{
			return TaskHelper.RunChecked(async () => {

				// TryHold takes a hold on the open case; the using statement below releases it
				// once the reload completes.
				if (OblaRoContext.Case.TryHold(out ICaseContext caseContext))
				{
					using (caseContext)
					using (var repo = await caseContext.Repository.OpenRead())
					{
						await RefreshDepositions(repo);
					}
				}

			});
		}

		private Task HandleHighlightersChanged(object sender, AsyncMessage e, CancellationToken t)
		{
			return TaskHelper.RunChecked(async () => {

				if (OblaRoContext.Case.TryHold(out ICaseContext caseContext))
				{
					using (caseContext)
					using (var repo = await caseContext.Repository.OpenRead())
					{
						await RefreshHighlighters(repo);
					}
				}

			});
		}

		/// <summary>
		/// Clears the caches at once so nothing from the closed case stays visible; listeners are
		/// not notified here.
		/// </summary>
		private Task HandleCaseClosed(object sender, CaseClosedMessage message, CancellationToken token)
		{
			DefaultHighlighter = null;
			Highlighters = ReadOnlyArray<Highlighter>.Empty;
			Depositions = ReadOnlyArray<Deposition>.Empty;
			return Task.CompletedTask;
		}

		/// <summary>
		/// Loads both caches in one read context when a case is opening, using the message's token
		/// for the open.
		/// </summary>
		private async Task HandleCaseOpening(object sender, CaseOpeningMessage message, CancellationToken token)
		{
			if (!OblaRoContext.Case.TryHold(out ICaseContext caseContext))
				return;

			using (caseContext)
			using (var repo = await caseContext.Repository.OpenRead(token))
			{
				await RefreshHighlighters(repo);
				await RefreshDepositions(repo);
			}
		}

		/// <summary>
		/// Created once in the constructor; see its construction for the work list and dispatcher
		/// it uses.
		/// </summary>
		public CaseScopedOperation CreateDesignationListOp { get; }

		/// <summary>
		/// Holds the last preview dialog so PreviewDesignation can reuse it while it is still
		/// shown.
		/// </summary>
		private IDesignationPreviewViewModel PreviewModel { get; set; }

		/// <summary>
		/// The app-wide messenger, used here for user notifications.
		/// </summary>
		protected IMessenger Messenger => OblaRoContext.AppMessenger;

		protected IDataContext DataContext { get; }

		protected ICommandManager CommandManager { get; }

		public INavigationService NavigationService { get; }

		/// <summary>
		/// The first highlighter of the sorted cache, or null when no case is open or the case has
		/// none.
		/// </summary>
		public Highlighter DefaultHighlighter { get; private set; }

		/// <summary>
		/// Cached, sorted highlighters of the open case; it is only replaced by RefreshHighlighters
		/// and HandleCaseClosed, so it can lag behind the repository until a refresh message
		/// arrives.
		/// </summary>
		public IReadOnlyArray<Highlighter> Highlighters { get; private set; }

		public IReadOnlyArray<Deposition> Depositions { get; private set; }

		/// <summary>
		/// Read from app settings on each access, so setting changes are seen without a restart.
		/// </summary>
		public Settings.DesignationSettings Settings => OblaRoContext.AppSettings.DesignationSettings;

		public IFileManager FileManager => OblaRoContext.FileManager;

		private readonly Func<IConfirmRemoveHighlightersViewModel> _confirmRemoveHighlightersModelFactory;
		private readonly Func<IConfirmAddHighlightersViewModel> _confirmAddHighlightersModelFactory;
		private readonly Func<TuningMode, Change<TimeSpan>, IConfirmUpdateTunePositionViewModel> _confirmUpdateModelFactory;
		private readonly Func<IDesignationPreviewViewModel> _previewModelFactory;
		private readonly Func<IEditTranscriptInfoViewModel> _editTranscriptInfoModelFactory;
		private readonly Func<ICaseContext, IRemoveDesignationOverlapsViewModel> _removeOverlappingDesignationsModelFactory;
		private readonly Func<Deposition, ITranscriptLineViewModel> _lineFactory;
		private readonly Func<ICaseContext, IEditDepositionOrderViewModel> _depoOrderFactory;

		/// <summary>
		/// Hue of the last random highlighter color, in degrees; starts at 0.
		/// </summary>
		private float _lastRandomHighlighterColorHue;

		#endregion


		#region Designation Scripts

		/// <summary>
		/// Splits a script's scenes into groups and writes each group as a new script with the next
		/// free ID and a formatted name, reporting progress in equal shares per group.
		/// </summary>
		public async Task<IReadOnlyArray<DesignationScript>> SplitScript(DesignationScript script, Settings.ScriptSplitMethod method, string startingId, string nameFormat, IRepositoryReadWriteContext repo, IExecutionStatus status)
		{
			if (!OblaRoContext.Case.TryHold(out ICaseContext caseContext))
				return ReadOnlyArray<DesignationScript>.Empty;

			using (caseContext)
			{
				await script.LoadChildren(repo);
				IReadOnlyArray<DesignationScene> oldScenes = script.Children.ReadOnly;
				// A script without scenes gives no new scripts.
				if (oldScenes.Count == 0)
					return ReadOnlyArray<DesignationScript>.Empty;

				var sceneList = new List<DesignationScene>();
				// The first group exists before the loop, so any method other than the two handled
				// below leaves every scene in this one group.
				var sceneLists = new List<List<DesignationScene>>{ sceneList };

				for (int i = 0; i < oldScenes.Count; i++)
				{
					DesignationScene scene = oldScenes[i];
					if (sceneList.Count > 0)
					{
						// A new group starts before the current scene when splitting every scene,
						// or when splitting on auto-advance and the previous scene does not
						// auto-advance; scenes A(auto), B(not), C give groups [A, B] and [C].
						bool autoAdvance = sceneList[sceneList.Count - 1].GetAttributes().IsAutoAdvance;
						if (method == ScriptSplitMethod.SplitAll || (method == ScriptSplitMethod.SplitOnAutoAdvance && !autoAdvance))
                        {
							sceneList = new List<DesignationScene>();
							sceneLists.Add(sceneList);
						}
					}

					sceneList.Add(scene);
				}

				var scripts = new List<DesignationScript>();
				// The starting ID is cleaned before use so lookups compare against stored IDs in
				// the same form.
				startingId = BarcodeHelper.CleanBarcode(startingId);

				// The first script takes the first ID not already used in the repository, starting
				// from the cleaned ID.
				string currentId = await BarcodeHelper.GetFirstAvailableId(startingId, repo);
				// There is always at least one group here, so the division is safe; three groups
				// give each one a third of the overall progress.
				float progressEach = 1f / sceneLists.Count;
				foreach (List<DesignationScene> block in sceneLists)
                {
					IReadOnlyArray<DesignationScene> blockScenes = block.AsReadOnlyArray();

					var scriptDbRecord = DataContext.CreateRecord<DesignationScript>();
					scriptDbRecord.Id = currentId;
					scriptDbRecord.Name = Format(blockScenes, nameFormat);
					scripts.Add(scriptDbRecord);

					// Each group reports into its own slice of the caller's status.
					IExecutionStatus blockStatus = status.ToRange(progressEach);
					await AddNewDesignationScript(blockScenes, scriptDbRecord, repo, blockStatus);

					// Determine the ID of the next script
					currentId = BarcodeHelper.GetFirstAvailableId(currentId, currentId.AsReadOnlyArrayOf());
					// First moves past the ID just used, then checks the repository so the next
					// script's ID is also free there.
					currentId = await BarcodeHelper.GetFirstAvailableId(currentId, repo);
				}

				return scripts.AsReadOnlyArray();
			}
		}

		/// <summary>
		/// Fills a name template from the deponent's name and the page-line span of the scenes'
		/// designations; returns null when there is no template or no usable designation.
		/// </summary>
		private static string Format(IReadOnlyList<DesignationScene> scenes, string format)
		{
			if (scenes == null || scenes.Count == 0 || string.IsNullOrWhiteSpace(format))
				return null;

			// Find the first scene that has a designation, then use the last scene that has a designation to find the depo info.
			Designation begin = scenes.FirstOrDefault(s => s.Attachment is Designation)?.Attachment as Designation;
			// The end designation falls back to the begin designation, so a single designation
			// gives a span of its own range.
			Designation end = (scenes.LastOrDefault(s => s.Attachment is Designation)?.Attachment as Designation) ?? begin;

			Limit beginLimit = begin?.Limit;
			Limit endLimit = end?.Limit;
			Deposition depo = begin?.Parent?.Parent;

			// The deposition comes from the first designation only, so names are built from that
			// deposition's deponent.
			if (beginLimit == null || endLimit == null || depo == null)
				return null;

			var trans = depo.Transcript;
			Guard.IsNotNull(trans, "transcript");

			string f = format;
			// The deponent name is split into first and last parts; a null deponent is treated as
			// empty, which gives empty initials below.
			string[] names = TranscriptHelper.SplitToFirstLastName(trans.Deponent ?? string.Empty, true);
			string fn = names[0];
			string ln = names[1];
			// Initials are the first character of each part, or empty when the part is empty.
			string fi = fn.Length > 0 ? fn.Substring(0, 1) : string.Empty;
			string li = ln.Length > 0 ? ln.Substring(0, 1) : string.Empty;
			// The span runs from the first designation's begin to the last designation's end.
			PageLine beginPage = beginLimit.PageLineRange.Begin;
			PageLine endPage = endLimit.PageLineRange.End;

			f = f.Replace("[FI]", fi);
			f = f.Replace("[LI]", li);
			f = f.Replace("[FN]", fn);
			f = f.Replace("[LN]", ln);
			f = f.Replace("[BPG]", beginPage.Page.ToString());
			// Lines are padded to two digits; with "[LN] [BPG]:[BLN]-[EPG]:[ELN]", a span from
			// 12:3 to 14:25 renders its page-lines as "12:03-14:25".
			f = f.Replace("[BLN]", beginPage.Line.ToString("00"));
			f = f.Replace("[EPG]", endPage.Page.ToString());
			f = f.Replace("[ELN]", endPage.Line.ToString("00"));

			return f;
		}

		/// <summary>
		/// Clones the given scenes into one new script whose ID is built from the deponent's
		/// initials and first line, after the user confirms the record in the edit dialog, and
		/// commits it.
		/// </summary>
		public async Task<DesignationScript> CreateNewDesignationScript(IReadOnlyList<ISceneRecord> scenesToClone, IExecutionStatus status)
		{
			if (!OblaRoContext.Case.TryHold(out ICaseContext caseContext))
				return null;

			using (caseContext)
			{
				Designation des = scenesToClone.Select(s => s.Attachment as Designation).WhereNotNull().FirstOrDefault();
				Limit limit = des?.Limit;
				Deposition deposition = des?.Parent?.Parent;
				if (deposition == null || limit == null)
					return null;

				// Determine a unique ID for the script based on the Deponent's initials and First Line of
				// the first designation.
				Transcript trans = deposition.Transcript;
				Guard.IsNotNull(trans, "transcript");
				// The ID is the initials and first page-line number of the first designation
				// joined by a hyphen; a taken ID is then adjusted by GetFirstAvailableId.
				string deponent = TranscriptHelper.GetLastFirstInitials(trans.Deponent ?? string.Empty, null, true);
				int line = limit.FirstPgLn;
				string id = $"{deponent}-{line}";

				using (var repo = await caseContext.Repository.OpenReadWrite())
				{
					// The ID is reserved only by this check; nothing is written in this context.
					id = await BarcodeHelper.GetFirstAvailableId(id, repo, true);
				}

				DesignationScript script = DataContext.CreateRecord<DesignationScript>();
				script.Id = id;

				status.Message = "Preparing...";
				// The edit dialog lets the user change the new script record before cloning;
				// cancelling it throws OperationCanceledException with the status token.
				IEditRecordsCommand editScriptCmd = CommandManager.Commands.EditRecords;
				var cmd = new EditRecordsCommandParameter { Records = script.AsReadOnlyArrayOf() };
				CommandResult result = await editScriptCmd.Execute(cmd);
				if (result.IsCancelled)
					throw new OperationCanceledException(status.CancellationToken);

				// Cloning runs in a fresh read-write context that is committed here, unlike
				// SplitScript, which leaves committing to its caller.
				using (var repo = await caseContext.Repository.OpenReadWrite())
                {
					var s = await AddNewDesignationScript(scenesToClone, script, repo, status);
					await repo.CommitChanges();
					return s;
				}
			}
		}

		#endregion


		#region Designations

		/// <summary>
		/// Plays the selected lines of a deposition in a preview window, creating and showing the
		/// window only when no preview is currently shown.
		/// </summary>
		public async Task PreviewDesignation(Deposition depo, IReadOnlyList<ITranscriptLineViewModel> lines)
		{
			DepositionSegment segment = null;

			if (!OblaRoContext.Case.TryHold(out ICaseContext caseContext))
				return;

			using (caseContext)
        {
				using (IRepositoryReadContext repo = await caseContext.Repository.OpenRead())
				{
					segment = (await GetFirstSegment(depo, lines.ToItems(), repo));
					if (segment == null)
						return;
				}

				// Lines not on the segment of the first line's video are dropped, so a selection
				// spanning videos previews only the first video.
				lines = lines.Where(l => l.Segment.IsEquivalent(segment)).ToReadOnly();
				var beginTime = lines.Min(s => s.Item.VideoStart);
				var endTime = lines.Max(s => s.Item.VideoStop);
				IDesignationPreviewViewModel preview = PreviewModel;
				// An existing preview that is still shown is reused; a closed or missing one is
				// replaced by a new dialog.
				if (preview?.IsShown != true)
                {
					preview = _previewModelFactory();
					PreviewModel = preview;
					await NavigationService.Show(preview);
				}

				await preview.PlayPreview(segment, lines, beginTime, endTime);
			}
		}

		/// <summary>
		/// Starts presenting and shows either the whole deposition or a hidden script built from
		/// the given lines, splitting them into one read-only designation per run of consecutive
		/// lines on one video.
		/// </summary>
		public async Task PublishImpeachment(Deposition depo, IReadOnlyList<ITranscriptLineViewModel> lines)
		{
			if (!OblaRoContext.Case.TryHold(out ICaseContext caseContext))
				return;

			using (caseContext)
			{
				// Presentation mode starts first so the presentation content exists before
				// anything is shown.
				await CommandManager.Commands.Presentation.StartPresenting.Execute();
				ICanvasList content = NavigationService.Presentation.PresentationContent;
			
				// If the given list does not contain any lines, then show the entire deposition in playing state
				if (lines.Count == 0)
				{
					CanvasChange undo = await content.ShowMedia(depo, false);
					NavigationService.Presentation.AddUndoAction(undo, new UserAction(UserActionType.MediaShown, depo.Id ?? "Transcript"));
					await content.Timeline.Play();
					return;
				}

				// Create one or more designations.  If the lines are all from the same source video, then a single
				// designation is okay.  But if the list contains lines from more than one video we need to split them
				// into a separate designation for each segment of video.
				DesignationScript script = DataContext.CreateRecord<DesignationScript>();
				// The script is hidden and never saved; it only carries the scenes shown on the
				// canvas.
				script.IsHidden = true;

				int i = 0;
				// Each pass finds the next run end, builds one designation for lines start..end,
				// and moves i past it; the loop stops after the last line is consumed.
				do
                {
					int start = i;
					for (int end = i; end < lines.Count; end++)
					{
						bool isLastLine = end == lines.Count - 1;
						// The last-line test comes first so lines[end + 1] is never read past the
						// end; with line indexes 5, 6, 7 on one video and 8 on another, runs 5–7
						// and 8 are produced.
						if (isLastLine || (lines[end].SyncInfo.SegmentBarcodeId != lines[end + 1].SyncInfo.SegmentBarcodeId || lines[end].LineIndex != lines[end + 1].LineIndex - 1))
                        {
							// Count covers both ends; a run from 3 to 6 holds 4 lines.
							int count = end - start + 1;
							IReadOnlyArray<ITranscriptLineViewModel> designationLines = lines.Skip(start).Take(count).ToReadOnly();
							TimeSpan startTime = designationLines[0].Item.VideoStartTime;
							TimeSpan stopTime = designationLines[designationLines.Count - 1].Item.VideoStopTime;
							// A stop before start can occur when the last line carries an earlier
							// stop time; earlier lines are tried from the end backwards.
							if (stopTime < startTime)
							{
								// Find stop time not equal to start time but in the range of designation.  If not found,
								// then just use the last stop time.
								foreach (ITranscriptLineViewModel line in designationLines.Reverse().Skip(1))
								{
									stopTime = line.Item.VideoStopTime;
									if (stopTime > startTime)
										break;
								}
							}

							// Find the DepositionSegment, which is the parent of the designation.
							DepositionSegment segment = null;
							using (IRepositoryReadContext repo = await caseContext.Repository.OpenRead())
							{
								// The segment is looked up from the run's first line's video, so
								// each run is parented to the segment for its own video.
								segment = await GetFirstSegment(depo, designationLines[0].Item.AsReadOnlyArrayOfWhereNotNull(), repo);
							}

							// Make the designation
							var des = DataContext.CreateRecord<Designation>();
							des.Parent = segment;
							// The designation shows exactly the selected lines as edited text and
							// is marked read-only.
							des.UseEditedLinesForAllText = true;
							des.GetAttributes().EditedLines = designationLines.ToItems().ToList();
							des.GetAttributes().IsReadOnly = true;

							// Start and stop times come from the run's first and last lines, after
							// the correction above.
							Limit limit = des.CreateLimit();
							limit.FirstPageLine = designationLines[0].Item.PageLine;
							limit.LastPageLine = designationLines[designationLines.Count - 1].Item.PageLine;
							limit.StartTime = startTime;
							limit.StopTime = stopTime;
							des.Limit = limit;

							// Make a scene
							var scene = DataContext.CreateRecord<DesignationScene>();
							scene.Attachment = des;

							// Add it to the script immediately. This way we don't have to make/use the CloneDesignationScripts() command.
							script.Children.Add(scene);

							// Update variables for next iteration
							i = end + 1;
							break;
						}
					}
				} while (i <= lines.Count - 1);

				// Playback pauses before the script is shown so it does not start mid-way.
				await content.Timeline.Pause();

				int itemIndex = 0;
				CanvasChange change = await content.ShowScript(script, itemIndex);
				string actionName = "Publish '" + depo.Id + "' from " + lines[0].PageLine;
				NavigationService.Presentation.AddUndoAction(change, new UserAction(actionName));

				if (OblaRoContext.AppSettings.DesignationSettings.BeginPlaybackWhenPresenting)
				{
					// Playback begins after a one-second delay when the setting is on.
					await Task.Delay(1000);
					await content.Timeline.Play();
				}
			}
		}

		/// <summary>
		/// Works out deponent name, date and lines per page for a transcript from the given values,
		/// the file name, and if needed a dialog; the result's last argument tells whether the
		/// transcript must be reformatted.
		/// </summary>
		public async Task<TranscriptInfo?> GetTranscriptInfo(string firstName, string lastName, DateTime? date, string depoId, bool? isNonDepoTranscript, string transcriptPath, int? linesPerPage, ShowUserPrompt prompt)
		{
			// DateTime.MinValue counts as no date.
			date = (date == DateTime.MinValue) ? null : date;
			// Whitespace and a single underscore both count as a missing name part.
			bool hasFirst = !string.IsNullOrWhiteSpace(firstName) && firstName != "_";
			bool hasLast = !string.IsNullOrWhiteSpace(lastName) && lastName != "_";
			bool hasName = hasFirst && hasLast;
			bool hasDate = date != null;
			// A non-deposition transcript only needs a last name; a deposition needs both first
			// and last.
			bool hasBoth = (isNonDepoTranscript == true && hasLast) || (hasFirst && hasLast);
			bool hasFormat = linesPerPage != null;

			// Without a given format, 25 lines per page is used and the format stays editable in
			// the dialog.
			if (linesPerPage == null)
				linesPerPage = 25;

			// Maximum line length is always 50; the dialog can change it.
			int maxLineLength = 50;

			// Determine priority
			if (prompt != ShowUserPrompt.Always && hasBoth)
			{
				// Unless prompting is forced, complete names are used as given and no reformat is
				// requested.
				return (isNonDepoTranscript == true) 
					? new TranscriptInfo(lastName, date, linesPerPage.Value, maxLineLength, false) 
					: new TranscriptInfo(firstName, lastName, date, linesPerPage.Value, maxLineLength, false);
			}

			// The extension is stripped and the rest of the file name is parsed for a name and
			// date.
			string fileName = Path.GetFileName(transcriptPath);
			string p = Path.GetFileNameWithoutExtension(fileName);
			TranscriptHelper.GetDeponentNameAndDate(p, out string tmpFirstName, out string tmpLastName, out string tmpNonDepoTranscriptName, out DateTime tmpDate);

			// With prompting off, missing parts are filled from the parsed file name and a
			// reformat is always requested.
			if (prompt == ShowUserPrompt.Never)
			{
				if (!hasFirst)
					firstName = tmpFirstName;

				if (!hasLast)
					lastName = tmpLastName;

				if (!hasDate)
					date = tmpDate;

				return new TranscriptInfo(firstName, lastName, date, linesPerPage.Value, maxLineLength, true);
			}

			// Ask the user for the info.
			IEditTranscriptInfoViewModel vm = CreateEditTranscriptInfoDialog();
			vm.Path = fileName;
			vm.IsNonDepoTranscript = isNonDepoTranscript == true;
			// The dialog prefers the name parsed from the file, falling back to the given depo ID.
			vm.NonDepoTranscriptName = tmpNonDepoTranscriptName ?? depoId;
			vm.DeponentFirstName = !hasName ? (tmpFirstName ?? firstName) : firstName;
			vm.DeponentLastName = !hasName ? (tmpLastName ?? lastName) : lastName;
			vm.Date = hasDate ? date.Value : tmpDate;
			// Format fields are editable only when lines per page was not given.
			vm.CanEditFormat = !hasFormat;
			vm.LinesPerPage = linesPerPage.Value;
			vm.MaxLineLength = maxLineLength;

			if (await vm.ShowDialog() != DialogResult.Yes)
				return null;

			// determine if the class must do the reflow.
			bool hasNameChanged = vm.IsNonDepoTranscript || vm.Date != date || vm.DeponentFirstName != firstName || vm.DeponentLastName != lastName;
			// The format counts as changed whenever it was not supplied, since the user could have
			// set it in the dialog.
			bool hasFormatChanged = !hasFormat;
			bool requiresReformat = hasNameChanged || hasFormatChanged;

			return (vm.IsNonDepoTranscript) 
				? new TranscriptInfo(vm.NonDepoTranscriptName, vm.Date, vm.LinesPerPage, vm.MaxLineLength, requiresReformat) 
				: new TranscriptInfo(vm.DeponentFirstName, vm.DeponentLastName, vm.Date, vm.LinesPerPage, vm.MaxLineLength, requiresReformat);
		}

		/// <summary>
		/// Moves a designation to exactly the given lines, which must lie inside its segment's
		/// page-line range, after warning about links that would fall outside; saves into the
		/// caller's context without committing.
		/// </summary>
		public async Task<bool> UpdateDesignation(Designation designation, IReadOnlyList<TranscriptLine> lines, bool doNotConfirmLinkRange, IRepositoryReadWriteContext repo)
		{
			Guard.IsTrue(lines.Count > 0, "hasLines");
			// The allowed range is the parent segment's limit, so a designation cannot be
			// stretched past the video it belongs to.
			PageLineRange range = designation.Parent.Limit.PageLineRange;
			TranscriptLine firstLine = lines[0];
			TranscriptLine lastLine = lines[lines.Count - 1];

			if (!range.Contains(firstLine.PageLine))
			{
				var e = $"The start page/line must fall between {range.Begin.PageLineText} and {range.End.PageLineText}.";
				await NavigationService.ShowWarningDialog(e, "Invalid Start Page/Line");
				return false;
			}

			if (!range.Contains(lastLine.PageLine))
			{
				var e = $"The stop page/line must fall between {range.Begin.PageLineText} and {range.End.PageLineText}.";
				await NavigationService.ShowWarningDialog(e, "Invalid Stop Page/Line");
				return false;
			}

			var links = designation.Children.ReadOnly;
			// Link confirmation can be skipped when the caller has already asked, as
			// SplitDesignation does.
			if (!doNotConfirmLinkRange && !await ConfirmLinksInRange(links, lines))
				return false;

			Limit limit = designation.Limit;
			if (limit == null)
				return false;

			// Remove any EditedLines that don't fit between new range
			List<TranscriptLine> editedLines = designation.Attributes?.EditedLines;
			// Edited lines outside the new range are dropped, so a range shrunk from 10:1–12:25 to
			// 11:1–12:25 loses any edited line on page 10.
			if (editedLines != null)
			{
				// Items to remove must be in a separate list or we will get enumeration modified exception.
				TranscriptLine[] deleted = editedLines.Where(l => l.PageLine < firstLine.PageLine || l.PageLine > lastLine.PageLine).ToArray();
				editedLines.RemoveEach(deleted, false);
			}

			// Check for changes to begin.
			if (limit.FirstPageLine != firstLine.PageLine)
			{
				// A moved end takes the line's video time and loses its tuning; an unchanged end
				// keeps a tuned time.
				limit.FirstPageLine = firstLine.PageLine;
				limit.Start = firstLine.VideoStart;
				limit.IsStartTuned = false;
			}

			// Check for changes to end.
			if (limit.LastPageLine != lastLine.PageLine)
			{
				limit.LastPageLine = lastLine.PageLine;
				limit.Stop = lastLine.VideoStop;
				limit.IsStopTuned = false;
			}

			// Run before the max line time and name are derived, so they reflect the corrected
			// times.
			CorrectTimeRangeIfInvalid(designation, lines);
			designation.SetMaxLineTime();
			designation.SetDefaultName();

			// Both the designation and its limit are saved; committing is left to the caller.
			await repo.Save(designation); 
			await repo.Save(limit);

			return true;
		}

		/// <summary>
		/// Fixes a limit whose start is after its stop, using the transcript lines when they load
		/// and otherwise setting stop to start; returns true only when a correction path ran.
		/// </summary>
		public bool CorrectTimeRangeIfInvalid(Designation designation)
		{
			Limit limit = designation?.Limit;
			if (limit == null || limit.Start <= limit.Stop)
				return false;

			if (!OblaRoContext.Case.TryHold(out ICaseContext caseContext))
				return false;

			using (caseContext)
			{
				// With lines available, the private overload decides the correction and its return
				// value.
				if (designation.TryGetTranscriptLines(out IReadOnlyArray<TranscriptLine> lines))
				{
					return CorrectTimeRangeIfInvalid(designation, lines);
				}
				else
				{
					// If the lines failed to load, then just match Stop to Start so the designation is valid.
					if (limit.Start > limit.Stop)
					{
						limit.Stop = limit.Start;
						limit.IsStopTuned = false;
					}

					designation.SetDefaultName();
					return true;
				}
			}
		}

		/// <summary>
		/// Sets a designation's page-line range, moving untuned ends to the transcript's video
		/// times; returns true when the range was applied, even if times could not be updated.
		/// Nothing is saved.
		/// </summary>
		public bool SetRange(Designation designation, PageLineRange pageLineRange, bool forceUpdateTimeIfUntuned)
		{
			Limit limit = designation?.Limit;
			if (limit == null)
				return false;

			// Keep the designation on the same video as its segment.
			Limit segmentLimit = designation?.Parent?.Limit;
			// Runs even when the range is unchanged, so a designation always ends up on its
			// segment's video.
			if (segmentLimit != null && segmentLimit.SegmentBarcodeId != limit.SegmentBarcodeId)
				limit.SegmentBarcodeId = segmentLimit.SegmentBarcodeId;

			PageLineRange oldRange = limit.PageLineRange;
			// An identical range with no forced time update changes nothing else.
			if (!forceUpdateTimeIfUntuned && oldRange == pageLineRange)
				return false;

			// Tuning flags are captured before the range changes, to decide whether any time needs
			// recalculating.
			bool wasStartTuned = limit.IsStartTuned;
			bool wasStopTuned = limit.IsStopTuned;
			limit.PageLineRange = pageLineRange;
			bool beginChanged = oldRange.Begin != pageLineRange.Begin;
			bool endChanged = oldRange.End != pageLineRange.End;

			// Nothing else to do when only tuned ends have moved.
			if (!forceUpdateTimeIfUntuned && (wasStartTuned || !beginChanged) && (wasStopTuned || !endChanged))
				return true;

			// Holding the case is needed to read the transcript lines; without it the range is
			// already set but false is returned.
			if (!OblaRoContext.Case.TryHold(out ICaseContext caseContext))
				return false;

			using (caseContext)
			{
				if (!designation.TryGetTranscriptLines(out IReadOnlyArray<TranscriptLine> lines))
					return false;

				int begin = lines.FindLineIndex(limit.PageLineRange.Begin);
				int end = lines.FindLineIndex(limit.PageLineRange.End);
				// If either end is not found in the transcript, the new range stays but the times
				// are left as they were.
				if (begin < 0 || end < 0)
					return true;

				TranscriptLine firstLine = lines[begin];
				TranscriptLine lastLine = lines[end];

				// Update the times of any untuned ends from the transcript.
				if (!limit.IsStartTuned)
					limit.Start = firstLine.VideoStart;

				if (!limit.IsStopTuned)
					limit.Stop = lastLine.VideoStop;

				designation.SetDefaultName();
				return true;
			}
		}

		/// <summary>
		/// Widens an inverted time range out to the transcript times of its first and last lines;
		/// only runs when Start is after Stop.
		/// </summary>
		private static bool CorrectTimeRangeIfInvalid(Designation designation, IReadOnlyList<TranscriptLine> lines)
		{
			Limit limit = designation?.Limit;
			if (limit == null || limit.Start <= limit.Stop)
				return false;

			// Example: Start 12s, Stop 10s, first line starting at 11s and last line stopping at
			// 15s give Start 11s and Stop 15s, both untuned.
			int begin = lines.FindLineIndex(limit.PageLineRange.Begin);
			int end = lines.FindLineIndex(limit.PageLineRange.End);

			// Returns without changes when the begin line is missing or the ends are out of order.
			if (begin > end || begin < 0)
				return false;

			TranscriptLine firstLine = lines[begin];
			TranscriptLine lastLine = lines[end];

			// Check for changes to begin.
			if (limit.Start > firstLine.VideoStart)
			{
				limit.Start = firstLine.VideoStart;
				limit.IsStartTuned = false;
			}

			// Check for changes to end.
			if (limit.Stop < lastLine.VideoStop)
			{
				limit.Stop = lastLine.VideoStop;
				limit.IsStopTuned = false;
			}

			// If the line times still leave start after stop, stop is pulled up to start so the
			// range is never inverted.
			if (limit.Start > limit.Stop)
			{
				limit.Stop = limit.Start;
				limit.IsStopTuned = false;
			}

			designation.SetDefaultName();
			return true;
		}

		/// <summary>
		/// Offsets of zero keep both ends exactly on the range's lines.
		/// </summary>
		public Task<bool> UpdateDesignation(Designation designation, PageLineRange range, IRepositoryReadWriteContext repo)
		{
			return UpdateDesignation(designation, range, 0, 0, repo);
		}

		/// <summary>
		/// Converts a page-line range, shifted by whole-line offsets, into a line list and applies
		/// it with link confirmation; RemoveLines uses offsets 1 and -1 to exclude the boundary
		/// line.
		/// </summary>
		public async Task<bool> UpdateDesignation(Designation designation, PageLineRange range, int offsetFromFirst, int offsetFromLast, IRepositoryReadWriteContext repo)
		{
			if (!designation.TryGetTranscriptLines(out IReadOnlyArray<TranscriptLine> allLines))
				throw new Exception("Failed to load transcript lines.");

			// Offsets count transcript lines, not page-lines, so an offset of 1 from 12:25 lands
			// on 13:1.
			int first = allLines.FindLineIndex(range.Begin) + offsetFromFirst;
			int last = allLines.FindLineIndex(range.End) + offsetFromLast;
			Guard.IsTrue(first >= 0 && last <= allLines.Count - 1 && first <= last, "isLinesValid");

			// Last minus first plus one keeps both ends; indexes 40 to 44 take 5 lines.
			IReadOnlyArray<TranscriptLine> lines = allLines.Skip(first).Take(last - first + 1).ToReadOnly();
			return await UpdateDesignation(designation, lines, false, repo);
		}

		/// <summary>
		/// Imports scripts that replace any existing scripts with the same IDs: existing ones are
		/// renamed to backup IDs, the new records are inserted, references are moved to the new
		/// scripts, and backups are deleted unless they should be kept. Nothing is committed here.
		/// </summary>
		public async Task InsertScripts(IReadOnlyList<DesignationScript> scripts, bool backupExistingBefore, IReadOnlyList<string> disallowedBackupIds, IRepositoryReadWriteContext repo)
		{
			// Scripts without an ID are left out of the search for existing ones.
			var ids = scripts.Select(d => d.Id).WhereNotNull().ToList();
			var replacementScripts = new List<DesignationScript>();
			var deletedScripts = ReadOnlyArray<DesignationScript>.Empty;

			if (!OblaRoContext.Case.TryHold(out ICaseContext caseContext))
				return;

			using (caseContext)
			{
				// Find the scripts we need to replace: any existing scripts with IDs matching the
				// designation scripts coming in.
				var idRange = new RecordRange(new L1BarcodeInFilter(ids.ToArray()));
				IReadOnlyArray<IL1Media> l1Recs = await repo.Select<IL1Media>(idRange);
				IReadOnlyArray<DesignationScript> scriptsToReplace = l1Recs.ToReadOnlyWhereOfType<DesignationScript>();
				foreach (DesignationScript script in scripts)
				{
					// IDs are compared with the barcode comparer, the same rule used to find
					// replacements later.
					var foundScript = scriptsToReplace.FirstOrDefault(r => BarcodeComparer.Default.Equals(r.Id, script.Id));
					if (foundScript != null)
					{
						replacementScripts.Add(script);
					}
				}

				// Backup the existing scripts before the upcoming scripts are imported.
				var originalIdByBackupId = await BackupScripts(scriptsToReplace, disallowedBackupIds, repo);

				// Actually import the designation scripts.
				IReadOnlyArray<DesignationScene> newScenes = scripts.SelectMany(r => r.Children).ToReadOnly();
				// Designations, limits and links are gathered from the incoming scripts so each
				// record type is inserted as one batch.
				IReadOnlyArray<Designation> newDesignations = newScenes.Select(r => r.Attachment as Designation).WhereNotNull().ToReadOnly();
				IReadOnlyArray<Limit> newLimits = newDesignations.Select(d => d.Limit).WhereNotNull().ToReadOnly();
				IReadOnlyArray<Link> newLinks = newDesignations.SelectMany(d => d.Children).ToReadOnly();

				// Every incoming designation must carry a limit, since both are inserted as
				// matching sets.
				Guard.IsTrue(newDesignations.Count == newLimits.Count, "countsAreEqual");

				await repo.Insert(scripts);
				await repo.Insert(newDesignations);
				await repo.Insert(newLimits);
				foreach (DesignationScene scene in newScenes)
				{
					// Scene source fields are taken from each designation's database ID after the
					// designations were inserted above.
					scene.SourceId = scene.Attachment?.DatabaseId.ToString();
					scene.SourceType = MediaType.Designation;
				}
				await repo.Insert(newScenes);
				await repo.Insert(newLinks);

				// Update any references (e.g. from Notebooks) to point to the new instances.
				if (scriptsToReplace.Count > 0)
				{
					await UpdateReferences(scriptsToReplace, scripts, originalIdByBackupId, repo);

					// Actually delete the backups if the use doesn't want to save them.
					if (!backupExistingBefore)
						deletedScripts = scriptsToReplace;
				}

				// Empty unless backups are being discarded; the backups have already been renamed,
				// so only the old copies are deleted.
				await repo.Delete(deletedScripts);
			}
		}

		/// <summary>
		/// Returns a free script ID, by default starting from DL1, checking the open case's
		/// repository unless told not to; throws CaseNotAvailableException when no case is open.
		/// </summary>
		public async Task<string> GetAvailableDesignationScriptId(string id = null, bool doNotCheckDatabaseIds = false)
		{
			if (!OblaRoContext.Case.TryHold(out ICaseContext caseContext))
				throw new CaseNotAvailableException();

			using (caseContext)
			using (var repo = await caseContext.Repository.OpenRead())
			{
				return await GetAvailableDesignationScriptId(id, doNotCheckDatabaseIds, null, repo);
			}
		}

		/// <summary>
		/// Combines IDs in the repository that share the prefix with IDs the caller forbids, and
		/// returns the first candidate not among them.
		/// </summary>
		private async static Task<string> GetAvailableDesignationScriptId(string id, bool doNotCheckDatabaseIds, IReadOnlyList<string> disallowedBackupIds, IRepositoryReadContext repo)
		{
			bool appendUnderscore = true;
			if (string.IsNullOrWhiteSpace(id))
			{
				// The default ID gets no underscore when numbered; a caller's ID is numbered with
				// one.
				id = "DL1";
				appendUnderscore = false;
			}

			disallowedBackupIds = disallowedBackupIds ?? Array.Empty<string>();

			var ids = new List<string>();
			if (!doNotCheckDatabaseIds)
				ids.AddRange(await BarcodeHelper.GetIdsWithMatchingPrefix(id, repo));

			ids.AddRange(disallowedBackupIds);
			// BarcodeHelper picks the first candidate free of every collected ID.
			id = BarcodeHelper.GetFirstAvailableId(id, ids, appendUnderscore);
			return id;
		}

		/// <summary>
		/// Renames each script to a free "&lt;id&gt;_backup" variant, updates them, and returns a
		/// map from backup ID to original ID.
		/// </summary>
		private async static Task<Dictionary<string, string>> BackupScripts(IReadOnlyList<DesignationScript> records, IReadOnlyList<string> disallowedBackupIds, IRepositoryReadWriteContext repo)
		{
			var originalIdByBackupId = new Dictionary<string, string>();

			// If there are any affected scripts, then back them first.
			if (records.Count > 0)
			{
				foreach (DesignationScript script in records)
				{
					string newId = await GetAvailableDesignationScriptId(script.Id + "_backup", false, disallowedBackupIds, repo);
					originalIdByBackupId.Add(newId, script.Id);
					// The script records are renamed in place, which is why UpdateReferences later
					// looks up the map by the record's current ID.
					script.Id = newId;
				}
				await repo.Update(records);
			}
			return originalIdByBackupId;
		}

		/// <summary>
		/// For each renamed script, finds the incoming script with its original ID and moves
		/// scenes, L4 records and notebooks that referenced the old record to the new one.
		/// </summary>
		private static async Task UpdateReferences(IReadOnlyArray<DesignationScript> recordsToReplace, IReadOnlyList<DesignationScript> allRecords, Dictionary<string, string> originalIdByBackupId, IRepositoryReadWriteContext repo)
		{
			if (recordsToReplace.Count == 0)
				return;

			foreach (var r in recordsToReplace)
			{
				// r.Id is already the backup ID here; the map turns it back into the original ID
				// to find the incoming replacement.
				string originalId = originalIdByBackupId.TryGetValue(r.Id, out string s) ? s : "";
				var replacementScript = allRecords.FirstOrDefault(d => BarcodeComparer.Default.Equals(d.Id, originalId));

				if (replacementScript != null)
				{
					var idRange = new RecordRange(new MediaAttachmentDatabaseIdInFilter(r.DatabaseId));
					// References are found by the old record's database ID, which the rename did
					// not change.
					var referencingL2 = (await repo.Select<IL2Media>(idRange)).ToReadOnly<IRecordWithAttachment>();
					var referencingL4 = (await repo.Select<IL4Media>(idRange)).ToReadOnly<IRecordWithAttachment>();
					var referencingNotebooks = await repo.Select<Notebook>(new RecordRange(new NotebookAttachmentDatabaseIdInFilter(r.DatabaseId)));

					if (referencingL2.Count > 0)
					{
						foreach (var l2 in referencingL2)
							l2.Attachment = replacementScript;

						await repo.Update(referencingL2);
					}

					if (referencingL4.Count > 0)
                    {
						foreach (var l4 in referencingL4)
							l4.Attachment = replacementScript;

						await repo.Update(referencingL4);
					}

					if (referencingNotebooks.Count > 0)
					{
						// Only notebooks that require an attachment are repointed, and their name
						// is set to the new script's database ID.
						foreach (var n in referencingNotebooks.Where(n => n.IsAttachmentRequired))
						{
							n.Attachment = replacementScript;
							n.Name = replacementScript.DatabaseId.ToString();
						}

						await repo.Update(referencingNotebooks);
					}
				}
			}
		}
		/// <summary>
		/// Clones each designation, its limit and links into new records under the same segments,
		/// adds a scene per clone to the given script, and inserts everything into the caller's
		/// context; cancellation rolls back the in-memory additions and rethrows.
		/// </summary>
		protected async Task<DesignationScript> AddNewDesignationScript(IReadOnlyList<ISceneRecord> scenesToClone, DesignationScript newScriptWithoutChildren, IRepositoryReadWriteContext repo, IExecutionStatus status)
		{
			Designation firstDesignation = scenesToClone.Select(s => s.Attachment as Designation).WhereNotNull().FirstOrDefault();
			if (firstDesignation == null)
				return null;

			Transcript transcript = firstDesignation.Parent?.Parent?.Transcript;
			Guard.IsNotNull(transcript, nameof(transcript));

			status.PercentComplete = 0f;
			status.Message = "Adding designations...";
			var designations = new List<Designation>(scenesToClone.Count);
			var limits = new List<Limit>(scenesToClone.Count);
			var links = new List<Link>();
			var scenes = new List<DesignationScene>(scenesToClone.Count);
			var segments = new List<DepositionSegment>();
			int order = 1;
			// Cloning takes the first 66 percent of progress; scenesToClone is non-empty here
			// because a designation was found above.
			float progressEach = 0.66f / scenesToClone.Count;
			float progress = 0f;

			status.ThrowIfCancellationRequested();

			// Clone the designations and create scenes for them.
			try
			{
				foreach (ISceneRecord scene in scenesToClone)
				{
					Designation des = scene.Attachment as Designation;
					Limit limit = des?.Limit;
					DepositionSegment segment = des?.Parent;
					if (limit != null && segment != null)
					{
						await segment.LoadChildren(repo);
						Designation newDes = des.Clone(true, true);
						// The clone's barcode and display order are reset so it does not copy the
						// source's values.
						newDes.BarcodeId = 0;
						newDes.DisplayOrder = 0;
						// The segment's children are loaded first, so the clone is added to the
						// full list.
						segment.Children.Add(newDes);

						// Keep track of all the Designations that will need to be saved later.
						designations.Add(newDes);

						// Keep track of all the Segments that need updated
						if (!segments.ContainsEquivalent(segment))
							segments.Add(segment);

						// Clone the limit and add it to the list needing to be saved
						Limit newLimit = limit.Clone(true, true);
						newDes.Limit = newLimit;
						limits.Add(newLimit);

						// Clone the links.  They need to be saved later.
						await des.LoadChildren(repo);
						// Links are cloned too and renumbered, so the copy does not share link
						// records with the source.
						IReadOnlyArray<Link> newLinks = des.Children.ReadOnly.SelectToReadOnly(l => l.Clone(true, true));
						newDes.Children.SetItems(newLinks);
						newDes.Children.ReassignDisplayOrder();
						links.AddRange(newLinks);

						// Keep track of all Scenes we need to save and update before saving later.  Also, add it to the script now.
						DesignationScene newScene = newScriptWithoutChildren.CreateChild();
						newScene.Attachment = newDes;
						// Scene barcodes are numbered from 1 in clone order.
						newScene.BarcodeId = order++;
						scene.Attributes?.CopyTo(newScene.GetAttributes(), true);
						newScriptWithoutChildren.Children.Add(newScene);
						scenes.Add(newScene);

						status.ThrowIfCancellationRequested();

						progress += progressEach;
						// Progress is published only when at least 2 percent behind, so long lists
						// do not flood the status.
						if (status.PercentComplete < progress - 0.02f)
							status.PercentComplete = progress;
					}
				}
			}
			catch (OperationCanceledException)
            {
				// Remove any scenes/designations that got added before cancel.  Also, tell their parents to stop notifying so no changes occur before the cancel completes.
				using (IDisposable _ = segments.BeginNotifySuspensionScopeOnEach(true))
				using (NotifySuspensionScope sus2 = newScriptWithoutChildren.BeginNotifySuspensionScope(true))
				{
					// Under notification suspension, the clones and new scenes are removed from
					// their parents so nothing half-built stays attached.
					foreach (Designation des in designations)
						des.Parent?.Children.Remove(des);

					foreach (DesignationScene scene in scenes)
						scene.Parent?.Children.Remove(scene);
				}

				Messenger.Notify($"Cancelled creating '{newScriptWithoutChildren.Id}'.");

				// The cancellation still reaches the caller after the cleanup and notice.
				throw;
			}

			status.Message = "Saving...";
			status.PercentComplete = 0.66f;
			// Display order is renumbered across all scenes before anything is saved.
			newScriptWithoutChildren.Children.ReassignDisplayOrder();

			await repo.Insert(designations.AsReadOnlyArray());
			foreach (DesignationScene scene in scenes)
			{
				Designation des = (Designation)scene?.Attachment;
				Limit limit = des?.Limit;
				if (scene != null && des != null && limit != null)
				{
					// Each scene points at its designation's database ID, read after the
					// designations are inserted.
					scene.SourceId = des.DatabaseId.ToString();
					scene.SourceType = MediaType.Designation;
					// The limit takes its L2 and L3 IDs from the inserted designation, before the
					// limits are inserted.
					limit.L2Id = des.L2Id;
					limit.L3Id = des.AutoId;
				}
			}
			status.PercentComplete = 0.6f;
			await repo.Insert(limits.AsReadOnlyArray());
			status.PercentComplete = 0.7f;
			await repo.Insert(links.AsReadOnlyArray());
			await repo.Update(segments.AsReadOnlyArray());
			status.PercentComplete = 0.8f;
			await repo.Save(newScriptWithoutChildren);
			status.PercentComplete = 0.9f;
			await repo.Insert(scenes.AsReadOnlyArray());
			status.Message = $"Saved '{newScriptWithoutChildren.GetLabel()}'";
			status.PercentComplete = 1f;

			Messenger.Notify($"Created '{newScriptWithoutChildren.Id}'.");
			return newScriptWithoutChildren;
		}
		#endregion


		#region Designations

		/// <summary>
		/// Gathers scripts and designation scenes from the records, including those reached through
		/// notebook attachments, and lets the overlap dialog remove overlaps; cancelling throws
		/// OperationCanceledException.
		/// </summary>
		public async Task<List<IScriptRecord>> RemoveDesignationOverlaps(IReadOnlyList<ICaseRecord> records, bool saveChanges, ICaseContext caseContext)
		{
			if (records.Count == 0)
				return new List<IScriptRecord>();

			var recordsWithPossibleOverlaps = new List<IMediaRecord>();
			foreach (ICaseRecord rec in records)
			{
				IMediaRecord media;
				switch (rec)
				{
					// Scripts count only if they have children; scenes only if attached to a
					// designation. Other record types are skipped.
					case IScriptRecord script when script.HasChildren:
					case ISceneRecord scene when (scene.Attachment is Designation):
						recordsWithPossibleOverlaps.Add((IMediaRecord)rec);
						break;
					
					case Notebook n:
						media = n.Attachment;
						// A notebook contributes its attachment when that is a script with
						// children or a scene attached to a designation.
						if (media is IScriptRecord mediaScript && mediaScript.HasChildren || (media as ISceneRecord)?.Attachment is Designation)
						{
							if (media != null)
								recordsWithPossibleOverlaps.Add(media);
						}
						break;
				}
			}

			IRemoveDesignationOverlapsViewModel dlg = _removeOverlappingDesignationsModelFactory(caseContext);
			dlg.DoNotSave = !saveChanges;
			dlg.Records = recordsWithPossibleOverlaps.ToReadOnly();
			// Which scripts changed is decided and reported by the dialog.
			if (await dlg.ShowDialog() != DialogResult.Yes)
				throw new OperationCanceledException();

			return dlg.ScriptsWithOverlapsRemoved.ToList();
		}

		/// <summary>
		/// Returns the deposition segment for the video of the first given line, with its children
		/// loaded; null when no lines or no segment matches.
		/// </summary>
		public async Task<DepositionSegment> GetFirstSegment(Deposition deposition, IReadOnlyList<TranscriptLine> transcriptLines, IRepositoryReadContext repo)
        {
			if (transcriptLines.Count == 0)
				return null;

			int firstTranscriptVideoId = transcriptLines[0].VideoId;
			await deposition.LoadChildren(repo);
			// Segments are matched by their limit's barcode ID against the line's video ID.
			DepositionSegment segment = deposition.Children.FirstOrDefault(c => c?.Limit?.SegmentBarcodeId == firstTranscriptVideoId);
			if (segment != null)
				await segment.LoadChildren(repo);

			return segment;
		}

		/// <summary>
		/// Loads the deposition's segments and picks the one serving the given page-line.
		/// </summary>
		public async Task<DepositionSegment> FindSegment(PageLine pageLine, Deposition deposition, IRepositoryReadContext repo)
		{
			IReadOnlyArray<DepositionSegment> segments = await deposition.GetChildren(repo, false);
			return FindSegment(pageLine, segments);
		}

		/// <summary>
		/// Finds the segment whose video serves the given page-line, trying each distinct parent
		/// deposition in turn.
		/// </summary>
		public DepositionSegment FindSegment(PageLine pageLine, IReadOnlyList<DepositionSegment> segments)
        {
			if (!OblaRoContext.Case.TryHold(out ICaseContext caseContext))
				return null;

			using (caseContext)
			{
				// Segments from several depositions are grouped by parent, each parent checked
				// once.
				Deposition[] parents = segments.SelectDistinctToArray(s => s.Parent);
				for (int i = 0; i < parents.Length; i++)
				{
					var parent = parents[i];
					if (parent == null || !parent.TryGetTranscriptLines(out IReadOnlyArray<TranscriptLine> allLines))
					{
						// A parent without loadable lines, or missing the page-line, ends the
						// search with null rather than trying further parents.
						return null;
					}

					int index = allLines.FindLineIndex(pageLine);
					if (index < 0)
					{
						return null;
					}

					// Find the segment serving the line's video.
					var line = allLines[index];
					var segment = segments.FirstOrDefault(s => s.Parent?.IsEquivalent(parent) == true && s.Limit?.SegmentBarcodeId == line.VideoId);
					if (segment != null)
						return segment;
				}

				return null;
			}
        }

		/// <summary>
		/// Gets the video time range and longest line duration for a page-line range; fails when
		/// either end is missing or the two ends resolve to different segments.
		/// </summary>
		public bool TryGetTimeRange(Deposition deposition, PageLineRange pageLineRange, out TimeRange timeRange, out TimeSpan maxLineTime)
		{
            maxLineTime = TimeSpan.Zero;
			timeRange = TimeRange.Empty;

			if (!OblaRoContext.Case.TryHold(out ICaseContext caseContext))
				return false;

			using (caseContext)
			{
				if (!deposition.TryGetTranscriptLines(out IReadOnlyArray<TranscriptLine> allLines))
					return false;

				int begin = allLines.FindLineIndex(pageLineRange.Begin);
				int end = allLines.FindLineIndex(pageLineRange.End);

				if (begin < 0 || end < 0)
					return false;

				TranscriptLine firstLine = allLines[begin];
				TranscriptLine lastLine = allLines[end];

				// Both ends are resolved separately, since a range spanning two videos has no
				// single time range.
				DepositionSegment start = FindSegment(pageLineRange.Begin, deposition.Children.ReadOnly);
				DepositionSegment stop = FindSegment(pageLineRange.End, deposition.Children.ReadOnly);
				if (start != stop)
					return false;

				// Lines from begin to end inclusive are scanned for the longest duration.
				for (int i = begin; i <= end; i++)
				{
					TimeSpan lineDuration = allLines[i].Duration;
					if (lineDuration > maxLineTime)
						maxLineTime = lineDuration;
				}

				// The range runs from the first line's video start to the last line's video stop.
				timeRange = new TimeRange(firstLine.VideoStartTime, lastLine.VideoStopTime);
				return true;
			}
		}

		/// <summary>
		/// Creates designations for the selected lines, one per run of consecutive lines and per
		/// video, and inserts a scene for each into the script at the given index; returns the new
		/// scenes.
		/// </summary>
		public async Task<List<ISceneRecord>> InsertDesignationScenes(int index, IScriptRecord script, Deposition deposition, Highlighter highlighter, IReadOnlyList<TranscriptLine> transcriptLines, IRepositoryReadWriteContext repo)
		{
			var trans = deposition.Transcript;
			if (highlighter == null || trans == null)
				return new List<ISceneRecord>();

			var newScenes = new List<ISceneRecord>();
			await script.LoadChildren(repo);

			// Split the selected lines into ranges of consecutive lines.
			var ranges = new List<RangeI>();
			// Consecutive transcript indexes form one range; indexes 10, 11, 12, 20, 21 give
			// positions 0–2 and 3–4.
			int rangeBegin = 0;
			for (int i = 0; i < transcriptLines.Count; i++)
			{
				int lineIndex = transcriptLines[i].Index;
				int nextLineIndex = i < transcriptLines.Count - 1 ? transcriptLines[i + 1].Index : -1;
				if (nextLineIndex != lineIndex + 1)
				{
					ranges.Add(new RangeI(rangeBegin, i));
					rangeBegin = i + 1;
				}
			}

			// Designations - create a designation for each VideoID in the selected range of lines.
			foreach (RangeI range in ranges)
			{
				// Find the range of lines associated with the current designation being created.
				IReadOnlyArray<TranscriptLine> designationLines = transcriptLines.Skip(range.Begin).Take(range.Length).ToReadOnly();
				// Within a range, each distinct video ID gets its own designation, in ascending
				// video ID order.
				foreach (int v in designationLines.Select(s => s.VideoId).Distinct().OrderBy(s => s))
				{
					// Find the lines for this particular video.
					IReadOnlyArray<TranscriptLine> videoLines = designationLines.Where(s => s.VideoId == v).ToReadOnly();

					// Find the segment (a.k.a DepositionSegment) that matches the VideoID, to assign as the designation's parent.
					DepositionSegment segment = await GetFirstSegment(deposition, videoLines, repo);
					Limit segmentLimit = segment?.Limit;
					// Lines whose video has no segment with a limit get no designation.
					if (segmentLimit == null)
						continue;

					// Figure out the exported time range
					TranscriptLine beginLine = videoLines[0];
					TranscriptLine endLine = videoLines.Last();

					// Figure out the maximum time a line is displayed.
					TimeSpan maxLineTime = videoLines.Max(l => l.Duration);

					// Create a limit range for the designation.
					Designation des = segment.CreateChild();
					var timeRange = new TimeRange(beginLine.VideoStartTime, endLine.VideoStopTime);

					if (MediaRecord.IsTranscriptSynched(segment))
					{
						// Offset the range to match the segment's limit.
						TimeRange localDepoTimeRange = segmentLimit.TimeRange;
						// For a synced transcript, times are held to a range starting at zero with
						// the segment's length.
						TimeRange toSegmentOffset = localDepoTimeRange.Offset(localDepoTimeRange.Begin.Negate());
						TimeSpan begin = timeRange.Begin.Constrain(toSegmentOffset);
						TimeSpan end = timeRange.End.Constrain(toSegmentOffset);
						timeRange = new TimeRange(begin, end);
					}

					// The highlighter, video and longest line time are stored with the range.
					Limit limit = new Limit(DataContext);
					limit.StartTime = timeRange.Begin;
					limit.StopTime = timeRange.End;
					limit.FirstPageLine = beginLine.PageLine;
					limit.LastPageLine = endLine.PageLine;
					limit.HighlighterId = highlighter.Id;
					limit.SegmentBarcodeId = v;
					limit.MaxLineTime = maxLineTime.TotalSeconds;
					des.Limit = limit;

					segment.Children.Add(des);
					des.SetDefaultName();

					await repo.Save(des);
					await repo.Save(limit);
					await repo.Save(segment);

					// Create the scene referencing the new Designation.
					ISceneRecord scene = (ISceneRecord)script.CreateChild();
					scene.SetDefaults(OblaRoContext.AppSettings);
					scene.Attachment = des;
					scene.SetParent(script);
					// Each scene goes in at the running index and the index moves on, so the new
					// scenes stay in creation order.
					scene.DisplayOrder = index + 1;
					script.Children.Insert(index, scene);

					// Need to update the index so the next insert will be before the next one.
					newScenes.Add(scene);
					index++;
				}
			}

			await repo.Save(script);
			// Display order of every child is renumbered; the changed children are updated.
			IReadOnlyArray<IChildRecord> updated = script.Children.ReassignDisplayOrder();
			await repo.Insert(newScenes.AsReadOnlyArray<IRecord>());
			await repo.Update(updated);

			return newScenes;
		}

		/// <summary>
		/// Splits with no offset and no removed lines, so the bottom part starts at the split
		/// page-line.
		/// </summary>
		public async Task<ISceneRecord> SplitDesignation(ISceneRecord scene, Designation designation, PageLine firstPageLineAtSplit, IRepositoryReadWriteContext repo)
		{
			return await SplitDesignation(scene, designation, firstPageLineAtSplit, 0, 0, repo);
		}

		/// <summary>
		/// Splits one designation at a transcript line into a top and a new bottom designation with
		/// its own scene after the original, optionally dropping lines before the split; returns
		/// the new scene, or null when the user declines.
		/// </summary>
		public async Task<ISceneRecord> SplitDesignation(ISceneRecord scene, Designation designation, PageLine firstPageLineAtSplit, int offset, int removeLineCountBeforeSplit, IRepositoryReadWriteContext repo)
		{
			Guard.IsNotNull(scene, nameof(scene));
			Guard.IsNotNull(designation, nameof(designation));

			if (!OblaRoContext.Case.TryHold(out ICaseContext caseContext))
				return null;

			using (caseContext)
			{
				if (!designation.Parent.Parent.TryGetTranscriptLines(out IReadOnlyArray<TranscriptLine> lines))
					throw new Exception("Failed to load transcript lines.");

				Limit limit = designation.Limit;
				DepositionSegment segment = designation.Parent;
				IScriptRecord script = scene.Parent;
				int splitIndex = script.Children.IndexOf(scene);
				Guard.IsNotNull(limit, nameof(limit));
				Guard.IsNotNull(segment, nameof(segment));
				Guard.IsNotNull(script, nameof(script));
				Guard.IsBetween(0, script.ChildCount - 1, splitIndex, nameof(splitIndex));

				// Find the indexes into the transcript lines of the new start/stop for the top/bottom designations.
				int topFirstPageLine = lines.FindLineIndex(designation.Limit.FirstPageLine);
				// The bottom starts at the split line's index plus the offset.
				int bottomNewStart = lines.FindLineIndex(firstPageLineAtSplit) + offset;
				int bottomLastPageLine = lines.FindLineIndex(designation.Limit.LastPageLine);
				Guard.IsBetween(1, lines.Count - 1, bottomNewStart, nameof(bottomNewStart));

				int topNewStop = bottomNewStart - removeLineCountBeforeSplit - 1;
				Guard.IsBetween(0, lines.Count - 2, topNewStop, nameof(topNewStop));

				// Split the designation's transcript lines into two.  Validate there will be no empty designations.
				IReadOnlyArray<TranscriptLine> topLines = lines.Skip(topFirstPageLine).Take(topNewStop - topFirstPageLine + 1).ToReadOnly();
				IReadOnlyArray<TranscriptLine> bottomLines = lines.Skip(bottomNewStart).Take(bottomLastPageLine - bottomNewStart + 1).ToReadOnly();
				// Both parts must hold at least one line.
				if (topLines.IsEmpty || bottomLines.IsEmpty)
					throw new ArgumentException("The split specified would create an empty list.");

				TranscriptLine bottomFirstLine = bottomLines[0];

				// Split designation's links into two (if any).
				// Note: links have a Parent so they can be referenced if any EditedLines should change.
				IReadOnlyArray<Link> topLinksBefore = designation.Children.Where(d => d.PageLine < bottomFirstLine.PageLine).ToReadOnly();
				// Links split at the bottom's first page-line.
				IReadOnlyArray<Link> bottomLinks = designation.Children.Where(d => d.PageLine >= bottomFirstLine.PageLine).ToReadOnly();

				// Links outside their part's lines are gathered and confirmed once for both parts.
				var topLinksToRemove = GetLinksOutOfRange(topLinksBefore, topLines);
				var bottomLinksToRemove = GetLinksOutOfRange(bottomLinks, bottomLines);
				var allLinksToRemove = topLinksToRemove.Concat(bottomLinksToRemove).ToList();

				// Ask the user before proceeding if any links are outside the new selection.
				if (!await ConfirmLinksOutOfRange(allLinksToRemove))
					return null;

				// Make a dummy list into which any changes can take place, and then be discarded.
				// This way, the changes can be applied to the original list, and then saved at the end of successful processing.
				List<TranscriptLine> editedLines = designation.Attributes?.EditedLines;
				// A copy for the bottom part, since UpdateDesignation trims the top's own edited
				// lines to the top range.
				if (editedLines != null && editedLines.Count > 0)
					editedLines = new List<TranscriptLine>(editedLines);

				using (NotifySuspensionScope sus1 = script.BeginNotifySuspensionScope(false))
				{
					await segment.LoadChildren(repo);
					// Update the limit and name of the old (top) designation and preserve it's existing transcript attributes.
					Designation top = designation;
					// The bottom gets a clone of the original limit, which UpdateDesignation then
					// fits to the bottom lines.
					Designation bottom = segment.CreateChild();
					bottom.Limit = limit.Clone(true, true);

					// Move the links of the bottom part off the top designation.
					top.Children.RemoveRange(bottomLinks);
					// Links were confirmed above, so confirmation is skipped.
					await UpdateDesignation(top, topLines, true, repo);

					// Update the new designation
					bottom.Children.AddRange(bottomLinks);

					// Copy transcript attributes to the new designation.
					bottom.Attributes = top.Attributes?.Clone(true);
					// The bottom keeps a copy of the top's attributes but uses the untrimmed copy
					// of edited lines.
					bottom.GetAttributes().EditedLines = editedLines;

					// Add the new designation to the same segment.  Don't update it's name yet because
					// UpdateDesignation needs to know the changes before the name is updated.  Then, add
					// the designation to the segment and save everything.
					segment.Children.Add(bottom);
					await UpdateDesignation(bottom, bottomLines, true, repo);
					await repo.Update(bottomLinks);
					await repo.Save(segment);

					// Create the scene AFTER the designation has been inserted as the attachment, so
					// the scene is in the correct filter.
					ISceneRecord bottomScene = script.CreateChild() as ISceneRecord;
					bottomScene.SetDefaults(OblaRoContext.AppSettings);
					bottomScene.Attachment = bottom;

					scene.Attributes?.CopyTo(bottomScene.GetAttributes(), true);
					bottomScene.WaitSeconds = scene.WaitSeconds;

					// The new scene is placed right after the original.
					script.Children.Insert(splitIndex + 1, bottomScene);
					IReadOnlyArray<IChildRecord> updated = script.Children.ReassignDisplayOrder();

					// Save the newly split designation, its transcript attributes, and update the script
					await repo.Save(bottomScene);
					await repo.Save(script);
					await repo.Update(updated);

					return bottomScene;
				}
			}
		}

		/// <summary>
		/// Returns links whose page-line lies outside the lines' lowest and highest page-lines.
		/// </summary>
		public List<Link> GetLinksOutOfRange(IReadOnlyList<Link> links, IReadOnlyList<TranscriptLine> lines)
		{
			Guard.IsNotNull(links, nameof(links));
			Guard.IsNotNull(lines, nameof(lines));

			if (links.Count == 0)
				return new List<Link>();

			// With no lines, every link counts as out of range.
			if (lines.Count == 0)
				return links.ToList();

			var minPageLine = lines.Min(l => l.PageLine);
			var maxPageLine = lines.Max(l => l.PageLine);
			return links.Where(l => l.PageLine < minPageLine || l.PageLine > maxPageLine).ToList();
		}

		/// <summary>
		/// Removes a page-line range from a designation: trims the start or end when the range
		/// touches them, otherwise splits around it.
		/// </summary>
		public async Task<ISceneRecord> RemoveLines(ISceneRecord scene, Designation designation, PageLineRange range, IRepositoryReadWriteContext repo)
		{
			if (!designation.TryGetTranscriptLines(out IReadOnlyArray<TranscriptLine> lines))
				throw new Exception("Failed to load transcript lines.");

			Limit limit = designation?.Limit;
			if (limit == null)
				return null;

			// Range reaching the start: the designation begins on the line after the range's end.
			if (range.Begin <= limit.FirstPageLine)
			{
				if (!await UpdateDesignation(designation, new PageLineRange(range.End, limit.LastPageLine), 1, 0, repo))
					return null;
				return scene;
			}

			// Range reaching the end: the designation ends on the line before the range's begin.
			if (range.End >= limit.LastPageLine)
			{
				if (!await UpdateDesignation(designation, new PageLineRange(limit.FirstPageLine, range.Begin), 0, -1, repo))
					return null;
				return scene;
			}

			// Otherwise the removed lines are counted, and the split drops them between the two
			// parts.
			int beginIndex = lines.FindLineIndex(range.Begin);
			int removeCount = lines.FindLineIndex(range.End) - beginIndex + 1;

			return await SplitDesignation(scene, designation, range.End, 1, removeCount, repo);
		}

		/// <summary>
		/// Sets or clears scrolling text only where it differs, and notifies once when anything
		/// changed.
		/// </summary>
		public async Task<bool> SetScrollingTextVisible(IReadOnlyList<Designation> designations, bool isVisible, IRepositoryReadWriteContext repo)
		{
			var updated = new List<Designation>();
			foreach (Designation des in designations)
			{
				// A missing attribute set counts as scrolling off.
				if (des.Attributes?.ScrollText == true && !isVisible)
				{
					des.GetAttributes().ScrollText = false;
					updated.Add(des);
				}
				else if (des.Attributes?.ScrollText != true && isVisible)
				{
					des.GetAttributes().ScrollText = true;
					updated.Add(des);
				}
			}

			if (updated.Count > 0)
			{
				await repo.Update(updated.AsReadOnlyArray());
				Messenger.Notify("Updated designations.");
				return true;
			}

			return false;
		}

		/// <summary>
		/// Shows or hides the video only where the hide flag differs.
		/// </summary>
		public async Task<bool> SetDesignationVideoVisible(IReadOnlyList<Designation> designations, bool isVisible, IRepositoryReadWriteContext repo)
		{
			bool hideVideoValue = !isVisible;
			var updated = new List<Designation>();

			foreach (Designation des in designations)
			{
				// A missing attribute set counts as video shown.
				if ((des.Attributes?.HideVideo ?? false) != hideVideoValue)
				{
					des.GetAttributes().HideVideo = hideVideoValue;
					updated.Add(des);
				}
			}

			if (updated.Count > 0)
			{
				await repo.Update(updated.AsReadOnlyArray());
				Messenger.Notify("Updated designations.");
				return true;
			}

			return false;
		}

		/// <summary>
		/// Assigns a highlighter to designations whose limit uses another one; updates both
		/// designation and limit.
		/// </summary>
		public async Task<bool> SetHighlighter(IReadOnlyList<Designation> designations, int highlighterId, IRepositoryReadWriteContext repo)
		{
			var updated = new List<IRecord>();
			foreach (Designation des in designations)
			{
				Limit limit = des?.Limit;
				if (limit != null && limit.HighlighterId != highlighterId)
				{
					limit.HighlighterId = highlighterId;
					// The designation is updated with the limit.
					updated.Add(des);
					updated.Add(limit);
				}
			}

			if (updated.Count > 0)
			{
				await repo.Update(updated.AsReadOnlyArray());

				Highlighter highlighter = Highlighters.FirstOrDefault(h => h.Id == highlighterId);
				if (highlighter != null)
				{
					var d = highlighter.Description;
					Messenger.Notify($"Assigned highlighter: '{highlighter.Id}. {d}'");
				}
				return true;
			}

			return false;
		}

		/// <summary>
		/// Inserts a link that only unlinks, at the line or given position.
		/// </summary>
		public Task<Link> InsertClearLink(Designation designation, TranscriptLine line, TimeSpan? position, IRepositoryReadWriteContext repo)
		{
			return InsertLink(designation, line, null, true, false, false, false, position, repo);
		}

		/// <summary>
		/// Adds a link to a designation at a line or position, kept inside the designation's time
		/// range with padding, and re-sorts the links by start time.
		/// </summary>
		public async Task<Link> InsertLink(Designation designation, TranscriptLine line, IMediaRecord record, bool hideLink, bool hideText, bool hideVideo, bool splitScreen, TimeSpan? position, IRepositoryReadWriteContext repo)
		{
			if (!OblaRoContext.Case.TryHold(out ICaseContext caseContext))
				return null;

			using (caseContext)
			{
				await designation.LoadChildren(repo);

				// Link a script through its first child.
				if (record is IL1Media l1Record)
					record = (await l1Record.GetChildren(repo, false)).FirstOrDefault();

				// A script record passed in links through its first child.
				Link link = designation.CreateChild();
				LinkAttributes attributes = link.GetAttributes();
				link.StartTime = position ?? line.VideoStartTime;
				link.PageLine = line.PageLine;

				// A hidden link sets Unlink and gets no attachment.
				if (hideLink)
					attributes.Unlink = true;
				else
					link.Attachment = record;

				attributes.HideText = hideText;
				attributes.HideVideo = hideVideo;
				attributes.IsSplitScreen = splitScreen;

				// Keep the link inside the designation's time range.
				TimeSpan padding = OblaRoContext.AppSettings.DesignationSettings.LinkPadding;
				// Example: a 10s–40s designation with 1s padding moves a 5s link to 11s and a 45s
				// link to 39s.
				if (link.StartTime < designation.TimeRange.Begin + padding)
					link.StartTime = designation.TimeRange.Begin + padding;
				else if (link.StartTime > designation.TimeRange.End - padding)
					link.StartTime = designation.TimeRange.End - padding;

				link.SetDefaultName();

				// Notifications are suspended while the link is added and children re-sorted.
				using (designation.BeginNotifySuspensionScope(true))
				{
					designation.Children.Add(link);
					IReadOnlyArray<Link> updated = MediaRecord.SortChildrenByStartTime(designation);
					await repo.Save(link);
					await repo.Save(designation);
					await repo.Update(updated);
				}

				return link;
			}
		}

		/// <summary>
		/// Confirms the links falling outside the given lines.
		/// </summary>
		protected Task<bool> ConfirmLinksInRange(IReadOnlyList<Link> links, IReadOnlyList<TranscriptLine> lines)
		{
			return ConfirmLinksOutOfRange(GetLinksOutOfRange(links, lines));
		}

		/// <summary>
		/// Returns true with no links out of range; otherwise asks, and only Yes continues.
		/// </summary>
		protected async Task<bool> ConfirmLinksOutOfRange(IReadOnlyList<Link> linksOutOfRange)
		{
			if (linksOutOfRange.Count == 0)
				return true;

			IMessageBoxViewModel dialog = NavigationService.CreateMessageDialog(null);
			// One link reads "A link is", three give "There are 3 links".
			string message = (linksOutOfRange.Count == 1 ? "A link is" : $"There are {linksOutOfRange.Count} links") + " outside of the new range." + Str.Nl2 + "Do you want to continue?";
			dialog.Configure(MessageBox.WarningWithCancel(message, "Warning", null, null, MessageBoxButtonOrder.YesNoCancel));
			// No and Cancel both return false.
			return await dialog.ShowDialog() == DialogResult.Yes;
		}

		#endregion

    }
}
