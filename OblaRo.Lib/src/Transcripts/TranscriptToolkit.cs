using Humanizer;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Comparers;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Data;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using IRepositoryReadContext = OblaRo.Services.IRepositoryReadContext;
using ICaseContext = OblaRo.Services.ICaseContext;
using ICommandManager = OblaRo.Services.ICommandManager;
using OblaRo.Extensions;

namespace OblaRo.Transcripts;

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ITranscriptToolkit))]
public partial class TranscriptToolkit : ContextBase, ITranscriptToolkit
{
	private readonly Func<IConfirmRemoveHighlightersViewModel> _confirmRemoveHighlightersModelFactory;
	private readonly Func<IConfirmAddHighlightersViewModel> _confirmAddHighlightersModelFactory;
	private readonly Func<TuningMode, Change<TimeSpan>, IConfirmUpdateTunePositionViewModel> _confirmUpdateModelFactory;
	private readonly Func<IDesignationPreviewViewModel> _previewModelFactory;
	private readonly Func<IEditTranscriptInfoViewModel> _editTranscriptInfoModelFactory;
	private readonly Func<ICaseContext, IRemoveDesignationOverlapsViewModel> _removeOverlappingDesignationsModelFactory;
	private readonly Func<Deposition, ITranscriptLineViewModel> _lineFactory;
	private readonly Func<DepositionSegment, ITranscriptSegmentViewModel> _segmentFactory;
	private readonly Func<ICaseContext, IEditDepositionOrderViewModel> _depoOrderFactory;
	private readonly Func<TranscriptSyncProblem, string, IReadOnlyList<ITranscriptLineViewModel>, PageLineRange, ITranscriptSyncProblemViewModel> _syncProblemModelFactory;
	private readonly IFeatureActivationService _featureActivationService;
	/// <summary>
	/// Starts at 0, so the first suggested colour has hue 50.
	/// </summary>
	private float _lastRandomHighlighterColorHue;
	public event AsyncEventHandler? HighlightersChanged;
	public event AsyncEventHandler? DepositionsChanged;

	public TranscriptToolkit(
		Func<IConfirmRemoveHighlightersViewModel> confirmRemoveHighlightersModelFactory,
		Func<IConfirmAddHighlightersViewModel> confirmAddHighlightersModelFactory,
		Func<IDesignationPreviewViewModel> previewModelFactory,
		Func<IEditTranscriptInfoViewModel> editNameDateModelFactory,
		Func<TuningMode, Change<TimeSpan>, IConfirmUpdateTunePositionViewModel> confirmUpdateModelFactory,
		Func<ICaseContext, IRemoveDesignationOverlapsViewModel> removeOverlappingDesignationsModelFactory,
		Func<Deposition, ITranscriptLineViewModel> lineFactory,
		Func<DepositionSegment, ITranscriptSegmentViewModel> segmentFactory,
		Func<ICaseContext, IEditDepositionOrderViewModel> depoOrderFactory,
		Func<TranscriptSyncProblem, string, IReadOnlyList<ITranscriptLineViewModel>, PageLineRange, ITranscriptSyncProblemViewModel> syncProblemModelFactory,
		IFeatureActivationService featureActivationService,
		IWorkList workList,
		INavigationService navigationService,
		IDataContext dataContext,
		ICommandManager commandManager,
		IOblaRoContext oblaRoContext
		)
		: base(oblaRoContext)
	{
		_featureActivationService = featureActivationService;
		_depoOrderFactory = depoOrderFactory;
		_previewModelFactory = previewModelFactory;
		_editTranscriptInfoModelFactory = editNameDateModelFactory;
		_confirmUpdateModelFactory = confirmUpdateModelFactory;
		_removeOverlappingDesignationsModelFactory = removeOverlappingDesignationsModelFactory;
		_lineFactory = lineFactory;
		_segmentFactory = segmentFactory;
		_confirmRemoveHighlightersModelFactory = confirmRemoveHighlightersModelFactory;
		_confirmAddHighlightersModelFactory = confirmAddHighlightersModelFactory;
		_syncProblemModelFactory = syncProblemModelFactory;
		CreateDesignationListOp = new CaseScopedOperation("Create designation list", TaskDispatcher.LongRunning, workList);
		CommandManager = commandManager;
		DataContext = dataContext;
		NavigationService = navigationService;

		OblaRoContext.AppMessenger.Register<CaseClosedMessage>(this, HandleCaseClosed);
		OblaRoContext.AppMessenger.Register<CaseOpeningMessage>(this, HandleCaseOpening);
		// Only inserts on the deposition media channel refresh the deposition list.
		OblaRoContext.AppMessenger.Register<RootMediaInsertedMessage, MediaTypeChannel>(this, new MediaTypeChannel(MediaType.Deposition), HandleDepositionsInserted);
		OblaRoContext.AppMessenger.Register<RootMediaDeletedMessage>(this, HandleDepositionsDeleted);

		// Both inserts and deletes trigger a full reload of highlighters from the repository.
		OblaRoContext.AppMessenger.Register<HighlightersInsertedMessage>(this, HandleHighlightersChanged);
		OblaRoContext.AppMessenger.Register<HighlightersDeletedMessage>(this, HandleHighlightersChanged);
		Highlighters = ReadOnlyArray<Highlighter>.Empty;
		Depositions = ReadOnlyArray<Deposition>.Empty;
	}

	private async Task RefreshHighlighters(IRepositoryReadContext repo)
	{
		var highlighters = await repo.Select<Highlighter>();
		Highlighters = highlighters
			.OrderBy(h => h.DisplayOrder)
			.ThenBy(h => h.Id)
			.ToReadOnly();

		// The default is the highlighter with the lowest DisplayOrder, with ties broken by Id. It
		// is null when the case has none.
		DefaultHighlighter = Highlighters.FirstOrDefault();
		await HighlightersChanged.InvokeAsync(this);
	}

	private async Task RefreshDepositions(IRepositoryReadContext repo)
	{
		var depo = await repo.Select<Deposition>();
		Depositions = depo.OrderBy(h => h.Id, IdComparer.Default).ToReadOnly();
		await DepositionsChanged.InvokeAsync(this);
	}

	private Task HandleDepositionsInserted(object a, RootMediaInsertedMessage e, CancellationToken t)
	{
		return TaskHelper.InvokeOnThreadPool(async () =>
		{
			// If no case can be held, nothing is refreshed. The held context is released when the
			// scope ends.
			if (OblaRoContext.Case.TryHold(out var caseContext))
			{
				using var _ = caseContext;
				using var repo = await caseContext.Repository.OpenRead();
				await RefreshDepositions(repo);
			}
		});
	}

	private Task HandleDepositionsDeleted(object a, RootMediaDeletedMessage e, CancellationToken t)
	{
		return TaskHelper.InvokeOnThreadPool(async () =>
		{
			if (OblaRoContext.Case.TryHold(out var caseContext))
			{
				using var _ = caseContext;
				var old = Depositions;
				var ids = e.PrimaryKeys;
				var viewModelIds = old.Select(d => d.PrimaryKey).ToList();
				var idsToRemove = viewModelIds.Intersect(ids).ToList();
				// When none of the deleted keys are held, the list is kept and no
				// DepositionsChanged is raised.
				if (idsToRemove.Count == 0)
				{
					return;
				}

				// Removes the deleted depositions from the cached list without re-reading the
				// repository. PrimaryKey must be unique among Depositions, or ToDictionary throws.
				var recordsById = old.ToDictionary(d => d.PrimaryKey);
				foreach (var id in idsToRemove)
				{
					recordsById.Remove(id);
				}

				Depositions = recordsById.Values.ToReadOnly();
				await DepositionsChanged.InvokeAsync(this);
			}
		});
	}

	public Color GetRandomHighlighterColor()
	{
		// Each call steps the hue 50 degrees and wraps at 360. Starting from 0 this gives 50, 100,
		// …, 350, then 40.
		var hue = (_lastRandomHighlighterColorHue + 50).ToInt32() % 360;
		var lum = (float)new Random().NextDouble();
		// Maps NextDouble's [0, 1) onto lightness [0.25, 0.75), so colours are never near black or
		// white.
		lum = (lum / 2) + 0.25f;

		_lastRandomHighlighterColorHue = hue;
		return Color.FromHsl(hue, 1, lum);
	}

	private Task HandleHighlightersChanged(object a, AsyncMessage e, CancellationToken t)
	{
		return TaskHelper.InvokeOnThreadPool(async () =>
		{
			if (OblaRoContext.Case.TryHold(out var caseContext))
			{
				using var _ = caseContext;
				using var repo = await caseContext.Repository.OpenRead();
				await RefreshHighlighters(repo);
			}
		});
	}

	/// <summary>
	/// Only clears cached state; neither change event is raised here.
	/// </summary>
	private Task HandleCaseClosed(object sender, CaseClosedMessage message, CancellationToken token)
	{
		DefaultHighlighter = null;
		Highlighters = ReadOnlyArray<Highlighter>.Empty;
		Depositions = ReadOnlyArray<Deposition>.Empty;
		return Task.CompletedTask;
	}

	private async Task HandleCaseOpening(object sender, CaseOpeningMessage message, CancellationToken token)
	{
		if (!OblaRoContext.Case.TryHold(out var caseContext))
		{
			return;
		}

		using var _ = caseContext;
		using var repo = await caseContext.Repository.OpenRead(token);

		// Both lists are read through one read repository, and each raises its own change event.
		await RefreshHighlighters(repo);
		await RefreshDepositions(repo);
	}

	/// <summary>
	/// Accepts a speaker label such as "THE WITNESS: Yes." and yields "THE WITNESS:" with the colon
	/// kept. The first letter in the text must be an uppercase A-Z; a lowercase or non-ASCII first
	/// letter fails. The first colon must not be at index 0, and it must end the text or be
	/// followed by a space.
	/// </summary>
	public static bool TryGetSpeakerCaption(string text, out string speakerCaption)
	{
		speakerCaption = string.Empty;
		if (string.IsNullOrWhiteSpace(text))
		{
			return false;
		}

		var firstText = text.FirstOrDefault(char.IsLetter);
		// default(char) means the text contains no letter at all.
		if (firstText == default(char) || firstText < 'A' || firstText > 'Z')
		{
			return false;
		}

		var colonIdx = text.IndexOf(':');
		if (colonIdx <= 0)
		{
			return false;
		}

		// The caption is assigned before the final check, so "A:B" returns false but still outputs
		// "A:".
		speakerCaption = text[..(colonIdx + 1)];
		if (colonIdx == (text.Length - 1))
		{
			return true;
		}

		if (text[colonIdx + 1] == ' ')
		{
			return true;
		}

		return false;
	}

	private IDesignationPreviewViewModel? PreviewModel { get; set; }
	protected IMessenger Messenger => OblaRoContext.AppMessenger;
	protected IDataContext DataContext { get; }
	protected ICommandManager CommandManager { get; }
	public INavigationService NavigationService { get; }
	public IFileManager FileManager => OblaRoContext.FileManager;

	public Highlighter? DefaultHighlighter { get; private set; }
	public IReadOnlyArray<Highlighter> Highlighters { get; private set; }
	public IReadOnlyArray<Deposition> Depositions { get; private set; }
	public CaseScopedOperation CreateDesignationListOp { get; }

	/// <summary>
	/// Persists a modified set of highlighter records
	/// </summary>
	/// <param name="editedHighlighters">The collection of highlighters to be saved</param>
	/// <param name="removedBehavior">
	/// The behavior to be employed when highlighters that have been previously applied to designations/scenes are being deleted or altered.<br />
	/// <br />
	/// If there are removed highlighters that have been associated with designations/scenes, this will be the value that the calling
	///   code uses to determine what to do with the changes.<br />
	/// </param>
	/// <param name="caseContext">A case context </param>
	/// <returns>A task that represents the asynchronous save operation</returns>
	public Task SaveHighlighters(IReadOnlyList<Highlighter> editedHighlighters, RemovedHighlighterBehavior removedBehavior, ICaseContext caseContext)
		=> SaveHighlighters(editedHighlighters, removedBehavior, null, caseContext);

	/// <summary>
	/// Persists a modified set of highlighter records
	/// </summary>
	/// <param name="editedHighlighters">The collection of highlighters to be saved</param>
	/// <param name="captions">Optional captions to set for the reconciliation dialog</param>
	/// <param name="caseContext">A case context </param>
	/// <returns>A task that represents the asynchronous save operation</returns>
	public Task SaveHighlighters(IReadOnlyList<Highlighter> editedHighlighters, IOkCancelCaptionConfig captions, ICaseContext caseContext)
		=> SaveHighlighters(editedHighlighters, null, captions, caseContext);

	protected async Task SaveHighlighters(
		IReadOnlyList<Highlighter> editedHighlighters,
		RemovedHighlighterBehavior? removedBehavior,
		IOkCancelCaptionConfig? captions,
		ICaseContext caseContext
	)
	{
		// When the caller gives no behaviour, the user is asked through ConfirmHighlighterEdits. A
		// cancel from either source returns before anything is written.
		removedBehavior ??= await ConfirmHighlighterEdits(editedHighlighters, captions, caseContext);

		if (removedBehavior.Value.Cancel)
		{
			return;
		}

		if (removedBehavior.Value.DeleteAssociated)
		{
			// The confirmation dialog has already asked the user, so the delete command's own
			// prompt is suppressed. Associated files are deleted too.
			DeleteRecordsCommandParameter? cp = new()
			{
				Records = removedBehavior.Value.Associated,
				DeleteFiles = true,
				SuppressConfirmationPrompt = true
			};
			await CommandManager.Commands.DeleteRecords.Execute(cp);
		}
		else if (removedBehavior.Value.ReassignAssociatedToHighlighterId.HasValue)
		{
			var id = removedBehavior.Value.ReassignAssociatedToHighlighterId.Value;
			var limitsToUpdate = new List<ILimit>();
			// Reassigned limits are committed in their own read-write scope, before the
			// highlighters are replaced.
			using (var limitRepo = await caseContext.Repository.OpenReadWrite())
			{
				foreach (var rec in removedBehavior.Value.Associated)
				{
					// Only scene records whose attachment is a Designation get the new
					// highlighter. Other associated records are left unchanged.
					if (rec is ISceneRecord scene && scene.Attachment is Designation designation)
					{
						designation.Limit.HighlighterId = id;
						limitsToUpdate.Add(designation.Limit);
					}
				}

				await limitRepo.Save(limitsToUpdate.AsReadOnlyArray());
				await limitRepo.CommitChanges();
			}
		}

		// Replaces the whole stored set: every highlighter in the cached list is deleted and the
		// edited list is inserted in its place. This happens only after the designations have been
		// deleted or reassigned above.
		using var repo = await caseContext.Repository.OpenReadWrite();
		var ids = Highlighters;
		await repo.Delete(ids);
		await repo.Insert(editedHighlighters);
		await repo.CommitChanges();
	}

	/// <summary>
	/// Checks to see if the user has chosen to remove any existing highlighters via the provided <paramref name="editedHighlighters"/>
	/// collection, handling the logic necessary to determine whether or not that information needs
	/// to be persisted by requiring a user decision in the case where existing media is
	/// being unassociated from the removed highlighter.
	/// </summary>
	/// <param name="editedHighlighters">The highlighters slated for saving</param>
	/// <param name="captions">Optional captions to set for the reconciliation dialog</param>
	/// <param name="caseContext">A case context</param>
	/// <returns>
	/// The behavior that the calling code should employ with regard to the provided <paramref name="editedHighlighters"/>
	/// </returns>
	public async Task<RemovedHighlighterBehavior> ConfirmHighlighterEdits(
		IReadOnlyList<Highlighter> editedHighlighters,
		IOkCancelCaptionConfig? captions,
		ICaseContext caseContext
	)
	{
		var affectedScripts = ReadOnlyArray<IScriptRecord>.Empty;
		var affectedScenes = ReadOnlyArray<ISceneRecord>.Empty;
		var editedHighlighterIds = editedHighlighters
			.OrderBy(h => h.DisplayOrder)
			.Select(h => h.Id)
			.ToReadOnly();

		var savedHighlighters = Highlighters;

		// A highlighter counts as deleted only when its Id is absent from the edited list.
		// Changing other fields under the same Id is not a deletion.
		var deletedHighlighters = savedHighlighters
			.Where(h => !editedHighlighterIds.Contains(h.Id))
			.ToReadOnly();

		var deletedHighlighterIds = deletedHighlighters
			.Select(h => h.Id)
			.ToReadOnly();

		// With nothing deleted, no designation can be affected, so no dialog is shown.
		if (deletedHighlighterIds.Count == 0)
		{
			// No highlighters are being deleted so no designations would be affected. Just save the highlighters.
			return RemovedHighlighterBehavior.FromNoneAssociated();
		}

		var repository = caseContext.Repository;

		// Find any designations/scenes associated to the highlighters that would be deleted
		using (var repo = await repository.OpenRead())
		{
			var map = await repo.FindSceneIdsByHighlighter(deletedHighlighterIds);
			var affectedSceneIds = map.Keys.ToReadOnly();

			var parentIds = affectedSceneIds
				.Select(s => s.Parent)
				.Where(s => !s.IsEmpty)
				.Select(s => s.PrimaryKey)
				.ToList();

			var scriptRange = new RecordRange(new PrimaryKeyInFilter(parentIds));
			// Scenes are loaded only when at least one affected scene has a non-empty parent.
			// Otherwise affectedScenes stays empty and no dialog is shown.
			if (parentIds.Count > 0)
			{
				var scripts = await repo.Select<IL1Media>(scriptRange);
				affectedScripts = ((IReadOnlyArray)scripts).ToReadOnly<IScriptRecord>();

				var sceneRange = new RecordRange(new PrimaryKeyInFilter(affectedSceneIds.Select(s => s.PrimaryKey).ToArray()));
				var scenes = await repo.Select<IL2Media>(sceneRange);
				affectedScenes = ((IReadOnlyArray)scenes).ToReadOnly<ISceneRecord>();
			}
		}

		// Warn the user that there are some affected scenes using the deleted highlighters, so
		// they must determine what to do with them.
		if (affectedScenes.Count == 0)
		{
			return RemovedHighlighterBehavior.FromNoneAssociated();
		}

		var vm = _confirmRemoveHighlightersModelFactory();
		var models = editedHighlighters
			.Select(h => vm.ViewModelContext.CreateItem(h))
			.ToReadOnly();

		vm.Highlighters.SetItems(models);
		vm.DeletedHighlightersCaption = deletedHighlighters
			.Select(h => h.Id.ToString())
			.Join(", ");

		var verb = affectedScenes.Count == 1 ? "is" : "are";
		// Humanizer's ToQuantity gives, e.g., "There are 3 designations …" or "There is 1
		// designation …".
		var caption = $"There {verb} {"designation".ToQuantity(affectedScenes.Count)} within the following lists/scripts that {verb} assigned one of the" +
			$" removed highlighter IDs";
		vm.AffectedDesignationsCaption = caption;

		var scriptIds = affectedScripts.Select(d => d.Id).ToReadOnly();
		vm.AssociatedScriptsCaption = scriptIds.Join(Str.Nl, 5);

		vm.AssignHighlighter = models.Count > 0;
		// Preselects the first edited highlighter as the reassignment target. With no edited
		// highlighters there is nothing to reassign to, so none is preselected.
		if (models.Count > 0)
		{
			vm.SelectedHighlighter = models[0];
		}

		if (captions is not null)
		{
			vm.CancelCaption = captions.CancelCaption;
			vm.YesOkCaption = captions.YesOkCaption;
		}

		var result = await vm.ShowDialog();
		// Any result other than Yes, including closing the dialog, is treated as a cancel.
		if (result != DialogResult.Yes)
		{
			return RemovedHighlighterBehavior.FromCancel();
		}

		if (vm.DeleteDesignations)
		{
			return RemovedHighlighterBehavior.FromDeleteAssociated(affectedScenes);
		}

		// With no highlighter left to reassign to, nothing is chosen and the save is cancelled.
		if (vm.SelectedHighlighter is null)
		{
			return RemovedHighlighterBehavior.FromCancel();
		}

		return RemovedHighlighterBehavior.FromReassignAssociated(vm.SelectedHighlighter.Item.Id, affectedScenes);
	}
}
