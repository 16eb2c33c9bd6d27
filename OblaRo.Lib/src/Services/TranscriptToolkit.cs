/*
 * Keeps an in-memory copy of the open case's highlighters and depositions, and runs the dialogs
 * used to edit highlighters and to order transcripts. App messenger messages drive the copy: a
 * case opening loads both lists, highlighter insert or delete messages and deposition inserts
 * reload one list, and a case closing empties them. Each reload reads from the case repository,
 * replaces the cached array and then raises HighlightersChanged or DepositionsChanged. Saving
 * highlighters first settles what happens to designations that use removed highlighters, either
 * from the caller or from a confirmation dialog. It then deletes or reassigns those designations
 * and replaces every stored highlighter with the edited list.
 */
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Models.Validation;
using OblaRo.PLUS;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.Wpf.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Services;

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

  /// <summary>
  /// Raised only after the matching cached list, and for highlighters also DefaultHighlighter, has
  /// been replaced, so handlers read the new data.
  /// </summary>
  public event AsyncEventHandler? HighlightersChanged;
  public event AsyncEventHandler? DepositionsChanged;

  public TranscriptToolkit(Func<IConfirmRemoveHighlightersViewModel> confirmRemoveHighlightersModelFactory,
                           Func<IConfirmAddHighlightersViewModel> confirmAddHighlightersModelFactory,
                           Func<IDesignationPreviewViewModel> previewModelFactory,
                           Func<IEditTranscriptInfoViewModel> editNameDateModelFactory,
                           Func<TuningMode, Change<TimeSpan>, IConfirmUpdateTunePositionViewModel> confirmUpdateModelFactory,
                           Func<ICaseContext, IRemoveDesignationOverlapsViewModel> removeOverlappingDesignationsModelFactory,
                           Func<Deposition, ITranscriptLineViewModel> lineFactory,
                           Func<DepositionSegment, ITranscriptSegmentViewModel> segmentFactory,
                           Func<ICaseContext, IEditDepositionOrderViewModel> depoOrderFactory,
                           Func<TranscriptSyncProblem, string, IReadOnlyList<ITranscriptLineViewModel>, PageLineRange, ITranscriptSyncProblemViewModel> syncProblemModelFactory,
                           IWorkList workList,
                           INavigationService navigationService,
                           IDataContext dataContext,
                           ICommandManager commandManager,
                           IOblaRoContext oblaRoContext)
      : base(oblaRoContext)
  {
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

    // Deposition inserts are received only on the Deposition media-type channel, so inserting
    // other root media does not reload the deposition list.
    OblaRoContext.AppMessenger.Register<CaseClosedMessage>(this, HandleCaseClosed);
    OblaRoContext.AppMessenger.Register<CaseOpeningMessage>(this, HandleCaseOpening);
    OblaRoContext.AppMessenger.Register<RootMediaInsertedMessage, MediaTypeChannel>(this, new(MediaType.Deposition), HandleDepositionsInserted);
    OblaRoContext.AppMessenger.Register<HighlightersInsertedMessage>(this, HandleHighlightersChanged);
    OblaRoContext.AppMessenger.Register<HighlightersDeletedMessage>(this, HandleHighlightersChanged);

    // Both lists start empty rather than null, so consumers can enumerate them before any case has
    // opened.
    Highlighters = ReadOnlyArray<Highlighter>.Empty;
    Depositions = ReadOnlyArray<Deposition>.Empty;
  }

  /// <summary>
  /// Sorts by DisplayOrder, with Id as tie-break, so the order is stable; for display orders 2, 1,
  /// 1 with ids B, C, A the result is A, C, B and A becomes the default. DefaultHighlighter is null
  /// when the case has no highlighters.
  /// </summary>
  private async Task RefreshHighlighters(IRepositoryReadContext repo)
  {
    Highlighters = (await repo.Select<Highlighter>()).OrderBy(h => h.DisplayOrder).ThenBy(h => h.Id).ToReadOnly();
    DefaultHighlighter = Highlighters.FirstOrDefault();
    await HighlightersChanged.InvokeAsync(this, EventArgs.Empty);
  }

  private async Task RefreshDepositions(IRepositoryReadContext repo)
  {
    Depositions = (await repo.Select<Deposition>()).OrderBy(h => h.Id, IdComparer.Default).ToReadOnly();
    await DepositionsChanged.InvokeAsync(this, EventArgs.Empty);
  }

  /// <summary>
  /// Runs on the thread pool so the messenger is not held up; if no case can be held, for example
  /// because it has closed, the list is left as it is.
  /// </summary>
  private Task HandleDepositionsInserted(object? sender, RootMediaInsertedMessage e, CancellationToken token)
  {
    return TaskHelper.InvokeOnThreadPool(async () =>
    {
      if (!OblaRoContext.Case.TryHold(out var caseContext))
        return;

      // The held case context is disposed after the read context, once the reload finishes.
      using (caseContext)
      using (var repo = await caseContext.Repository.OpenRead())
      {
        await RefreshDepositions(repo);
      }
    });
  }

  /// <summary>
  /// Handles both insert and delete messages by reloading the whole list instead of applying the
  /// single change.
  /// </summary>
  private Task HandleHighlightersChanged(object? sender, AsyncMessage e, CancellationToken t)
  {
    return TaskHelper.InvokeOnThreadPool(async () =>
    {
      if (!OblaRoContext.Case.TryHold(out var caseContext))
        return;

      using (caseContext)
      using (var repo = await caseContext.Repository.OpenRead())
      {
        await RefreshHighlighters(repo);
      }
    });
  }

  /// <summary>
  /// Resets to the same empty state the constructor sets, so nothing from the previous case stays
  /// visible; DefaultHighlighter becomes null despite its non-nullable declaration.
  /// </summary>
  private Task HandleCaseClosed(object? sender, CaseClosedMessage message, CancellationToken token)
  {
    DefaultHighlighter = null;
    Highlighters = ReadOnlyArray<Highlighter>.Empty;
    Depositions = ReadOnlyArray<Deposition>.Empty;
    return Task.CompletedTask;
  }

  /// <summary>
  /// Unlike the insert handlers this runs on the caller's thread, passes the cancellation token to
  /// OpenRead, and fills both lists from one read context, highlighters first.
  /// </summary>
  private async Task HandleCaseOpening(object? sender, CaseOpeningMessage message, CancellationToken token)
  {
    if (!OblaRoContext.Case.TryHold(out var caseContext))
      return;

    using (caseContext)
    using (var repo = await caseContext.Repository.OpenRead(token))
    {
      await RefreshHighlighters(repo);
      await RefreshDepositions(repo);
    }
  }

  /// <summary>
  /// Accepts text whose first letter is an ASCII capital and that holds a colon after position 0,
  /// followed by a space or by nothing. "MR. SMITH: Yes" gives "MR. SMITH:" and true, "Q:" gives
  /// true, and "mr. x: y" gives false. Text with no letter yields '\0', which is below 'A', so it
  /// fails.
  /// </summary>
  public static bool TryGetSpeakerCaption(string? text, out string speakerCaption)
  {
    speakerCaption = string.Empty;

    if (string.IsNullOrWhiteSpace(text))
      return false;

    var firstLetter = text.FirstOrDefault(char.IsLetter);
    if (firstLetter is < 'A' or > 'Z')
      return false;

    var colonPosition = text.IndexOf(':');
    if (colonPosition <= 0)
      return false;

    // The caption keeps the colon; on the final false path, as with "A:B", the out value is still
    // "A:" although the method returns false.
    speakerCaption = text[..(colonPosition + 1)];

    if (colonPosition == text.Length - 1)
      return true;

    if (text[colonPosition + 1] == ' ')
      return true;

    return false;
  }

  private IDesignationPreviewViewModel? PreviewModel { get; set; }

  protected IMessenger Messenger => OblaRoContext.AppMessenger;
  protected IDataContext DataContext { get; }
  protected ICommandManager CommandManager { get; }
  public INavigationService NavigationService { get; }
  public IFileManager FileManager => OblaRoContext.FileManager;
  public Highlighter DefaultHighlighter { get; private set; } = null!;
  public IReadOnlyArray<Highlighter> Highlighters { get; private set; } = null!;
  public IReadOnlyArray<Deposition> Depositions { get; private set; } = null!;
  /// <summary>
  /// Hue of the last generated colour, kept between calls so each new colour is 50 degrees further
  /// around the wheel.
  /// </summary>
  private float _lastRandomHighlighterColorHue;
  public CaseScopedOperation CreateDesignationListOp { get; }

  /// <summary>
  /// Hue steps by 50 and wraps at 360, so successive calls give 50, 100, …, 350, then 40 (400 %
  /// 360). Saturation is full, and lightness is random in the range 0.25 to 0.75.
  /// </summary>
  public OblaRo.Drawing.Color GetRandomHighlighterColor()
  {
    // Avoiding looking up existing colors and trying to pick unique colors for now.
    var hue = (_lastRandomHighlighterColorHue + 50).ToInt32() % 360;
    var random = new Random();
    var lightness = (float)random.NextDouble();

    // We don't want the colors to be too dark
    lightness = lightness / 2 + .25f;

    _lastRandomHighlighterColorHue = hue;
    return OblaRo.Drawing.Color.FromHsl(hue, 1.0f, lightness);
  }

  /// <summary>
  /// Takes an already decided behaviour, so no confirmation dialog is shown.
  /// </summary>
  public Task SaveHighlighters(IReadOnlyList<Highlighter> editedHighlighters,
                               RemovedHighlighterBehavior removedBehavior,
                               ICaseContext caseContext)
  {
    return SaveHighlighters(editedHighlighters, removedBehavior, null, caseContext);
  }

  /// <summary>
  /// Leaves the behaviour unset, so the confirmation dialog decides it, using the given button
  /// captions.
  /// </summary>
  public Task SaveHighlighters(IReadOnlyList<Highlighter> editedHighlighters,
                               IOkCancelCaptionConfig captions,
                               ICaseContext caseContext)
  {
    return SaveHighlighters(editedHighlighters, null, captions, caseContext);
  }

  protected async Task SaveHighlighters(IReadOnlyList<Highlighter> editedHighlighters,
                                        RemovedHighlighterBehavior? removedBehavior,
                                        IOkCancelCaptionConfig? captions,
                                        ICaseContext caseContext)
  {
    // Only asks through the dialog when the caller gave no behaviour; a cancel result returns
    // before anything is written.
    removedBehavior ??= await ConfirmHighlighterEdits(editedHighlighters, captions, caseContext);
    if (removedBehavior.Value.Cancel)
      return;

    if (removedBehavior.Value.DeleteAssociated)
    {
      // Deletes the affected scene records together with their files, without a second
      // confirmation prompt.
      var p = new DeleteRecordsCommandParameter
      {
        Records = removedBehavior.Value.Associated,
        DeleteFiles = true,
        SuppressConfirmationPrompt = true
      };

      await CommandManager.Commands.DeleteRecords.Execute(p);
    }
    else if (removedBehavior.Value.ReassignAssociatedToHighlighterId != null)
    {
      // The above deletion command already saves the data model changes
      // (because the deleted attachment is referenced in the undo stack),
      // so we only need to save changes when reassigning highlighters.
      var highlighterId = removedBehavior.Value.ReassignAssociatedToHighlighterId.Value;

      // Only scenes whose attachment is a Designation get the new highlighter id; the other scenes
      // are left unchanged.
      List<ILimit> limitsToUpdate = new();
      using (var r = await caseContext.Repository.OpenReadWrite())
      {
        foreach (var scene in removedBehavior.Value.Associated)
        {
          if (scene is { Attachment: Designation d })
          {
            d.Limit.HighlighterId = highlighterId;
            limitsToUpdate.Add(d.Limit);
          }
        }

        // The reassigned limits are committed in their own read-write context, before the
        // highlighters themselves are replaced.
        await r.Save(ReadOnlyArray.AsReadOnlyArray<ILimit>(limitsToUpdate));
        await r.CommitChanges();
      }
    }

    // Deletes every highlighter in the cached list and inserts the edited list, committed
    // together; this depends on the cache matching what is stored.
    using var repo = await caseContext.Repository.OpenReadWrite();
    var oldHighlighters = Highlighters;
    await repo.Delete(oldHighlighters);
    await repo.Insert(editedHighlighters);
    await repo.CommitChanges();
  }

  /// <summary>
  /// Removed highlighters are the cached ones whose Id is missing from the edited list: cached A,
  /// B, C edited to A, C removes B. The result is "none associated" when nothing is removed or no
  /// affected scenes are loaded, and otherwise comes from the dialog.
  /// </summary>
  public async Task<RemovedHighlighterBehavior> ConfirmHighlighterEdits(IReadOnlyList<Highlighter> editedHighlighters,
                                                                        IOkCancelCaptionConfig? captions,
                                                                        ICaseContext caseContext)
  {
    IReadOnlyArray<IScriptRecord> affectedScripts = ReadOnlyArray<IScriptRecord>.Empty;
    IReadOnlyArray<ISceneRecord> affectedScenes = ReadOnlyArray<ISceneRecord>.Empty;
    var editedHighlighterIds = editedHighlighters.OrderBy(h => h.DisplayOrder).Select(h => h.Id).ToReadOnly();
    var highlighters = Highlighters;
    var deletedHighlighters = highlighters.Where(h => !editedHighlighterIds.Contains(h.Id)).ToReadOnly();
    var deletedHighlighterIds = deletedHighlighters.Select(h => h.Id).ToReadOnly();

    if (deletedHighlighterIds.Count == 0)
      return RemovedHighlighterBehavior.FromNoneAssociated();

    using (var repo = await caseContext.Repository.OpenRead())
    {
      var affectedSceneIds = (await repo.FindSceneIdsByHighlighter(deletedHighlighterIds)).Keys.ToReadOnly();
      // Each affected scene's parent is its script; empty parents are dropped. Scenes are loaded
      // only when some script id remains, so scenes with no parent script lead to "none
      // associated".
      var affectedScriptIds = affectedSceneIds.Select(s => s.Parent).Where(s => !s.IsEmpty).Select(s => s.PrimaryKey).ToList();

      if (affectedScriptIds.Count > 0)
      {
        var filter = new RecordRange(new PrimaryKeyInFilter(affectedScriptIds));
        affectedScripts = (await repo.Select<IL1Media>(filter)).ToReadOnly<IScriptRecord>();

        var sceneFilter = new RecordRange(new PrimaryKeyInFilter(affectedSceneIds.Select(s => s.PrimaryKey).ToArray()));
        affectedScenes = (await repo.Select<IL2Media>(sceneFilter)).ToReadOnly<ISceneRecord>();
      }
    }

    if (affectedScenes.Count == 0)
    {
      return RemovedHighlighterBehavior.FromNoneAssociated();
    }

    var vm = _confirmRemoveHighlightersModelFactory();

    var items = editedHighlighters.Select(h => vm.ViewModelContext.CreateItem(h)).ToReadOnly();
    vm.Highlighters.SetItems(items);

    vm.DeletedHighlightersCaption = deletedHighlighters.Select(h => h.Id.ToString()).Join(", ");

    // Chooses "is" or "are" from the affected scene count, so the sentence agrees with the
    // pluralized designation count.
    var verbToBe = affectedScenes.Count == 1 ? "is" : "are";
    var description = $"There {verbToBe} {"designation".ToQuantity(affectedScenes.Count)} within the following lists/scripts that {verbToBe} " +
                      $"assigned one of the{Str.Space}removed highlighter IDs";

    vm.AffectedDesignationsCaption = description;
    var ids = affectedScripts.Select(d => d.Id).ToReadOnly();
    vm.AssociatedScriptsCaption = ids.Join(Str.Nl, 5);
    // Reassigning is offered only when at least one edited highlighter remains, and the first of
    // them is preselected.
    vm.AssignHighlighter = items.Count > 0;
    if (items.Count > 0)
      vm.SelectedHighlighter = items[0];

    if (captions != null)
    {
      vm.CancelCaption = captions.CancelCaption;
      vm.YesOkCaption = captions.YesOkCaption;
    }

    var result = await vm.ShowDialog();
    // Any result other than Yes cancels the save; after Yes, choosing deletion takes precedence
    // over reassigning.
    if (result != DialogResult.Yes)
      return RemovedHighlighterBehavior.FromCancel();

    if (vm.DeleteDesignations)
      return RemovedHighlighterBehavior.FromDeleteAssociated(affectedScenes);

    // With no highlighter left to reassign to, nothing is chosen and the save is cancelled.
    if (vm.SelectedHighlighter == null)
      return RemovedHighlighterBehavior.FromCancel();

    return RemovedHighlighterBehavior.FromReassignAssociated(vm.SelectedHighlighter.Item.Id, affectedScenes);
  }

  /// <summary>
  /// Loads the children of all scripts in one read, then for each script collects the distinct
  /// depositions reached from its designation scenes through Parent.Parent.
  /// </summary>
  public async Task<Dictionary<IScriptRecord, List<Deposition>>> GetDepositionOrder(IReadOnlyList<IScriptRecord> scripts,
                                                                                    ICaseContext caseContext)
  {
    var deposByScript = new Dictionary<IScriptRecord, List<Deposition>>();
    await caseContext.Repository.Read(async r => { await r.LoadChildren(scripts); });
    foreach (var s in scripts)
    {
      var depos = s.Children
          .ReadOnly
          .OfType<ISceneRecord>()
          .Select(c => (c.Attachment as Designation)?.Parent?.Parent)
          .WhereNotNull()
          .DistinctByEquivalence()
          .ToReadOnly();

      // The ordering dialog appears only when a script references two or more depositions; zero or
      // one is stored as it is, possibly as an empty list.
      if (depos.Count > 1)
      {
        var vm = _depoOrderFactory(caseContext);
        vm.Caption = $"The list '{s.Id}' references these transcripts. Move them up or down to set the sort order.";
        vm.AddDepositions(depos);
        var result = await vm.ShowDialog();
        // Cancelling throws, so the orders already chosen for earlier scripts are discarded along
        // with the rest.
        if (result != DialogResult.Yes)
          throw new OperationCanceledException();

        // A script listed twice in the input would make Add throw, because the dictionary is keyed
        // by script.
        deposByScript.Add(s, vm.Depositions.ToList());
      }
      else
      {
        deposByScript.Add(s, depos.ToList());
      }
    }

    return deposByScript;
  }

  public IConfirmAddHighlightersViewModel CreateConfirmAddHighlightersDialog() => _confirmAddHighlightersModelFactory();

  /// <summary>
  /// Change.Create receives the current position first and the previous position second.
  /// </summary>
  public IConfirmUpdateTunePositionViewModel CreateConfirmUpdateDialog(
      TuningMode mode,
      TimeSpan previousPosition,
      TimeSpan currentPosition) => _confirmUpdateModelFactory(mode, Change.Create(currentPosition, previousPosition));
}
