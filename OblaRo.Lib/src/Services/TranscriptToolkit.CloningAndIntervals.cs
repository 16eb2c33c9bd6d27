using System.Collections;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.IO;
using System.Xml.Serialization;
using MvvmCross.Plugin.Messenger;
using OblaRo.Co1;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Utils;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Services
{
    public partial class TranscriptToolkit : ContextBase, ITranscriptToolkit
    {
        /// <summary>
        /// Creates its own read-write context from the case and delegates cloning and saving to it.
        /// The context's remaining unsaved changes are then passed to the case's action executor as
        /// an Add command.
        /// </summary>
        public async Task<DesignationScript> AddNewDesignationScript(ICaseContext caseContext, DesignationScript newScriptWithoutChildren, IReadOnlyList<ISceneRecord> scenesToClone, IExecutionStatus status)
        {
            var repo = await caseContext.CreateExecuteReadWriteContext();
            var newScript = await AddNewDesignationScript(repo, newScriptWithoutChildren, scenesToClone, status);
            await (caseContext as IRepositoryContext).Actions.Execute(CommandType.Add, repo.UnsavedChanges.ToReadOnlyArray());
            return newScript;
        }

        /// <summary>
        /// The transcript comes from the first scene whose attachment is a Designation. Scenes
        /// lacking a limit or a parent segment are skipped and get no cloned scene.
        /// </summary>
        public async Task<DesignationScript> AddNewDesignationScript(IRepositoryReadWriteContext repo, DesignationScript newScriptWithoutChildren, IReadOnlyList<ISceneRecord> scenesToClone, IExecutionStatus status)
        {
            var firstDesignation = scenesToClone.Select(s => s.Attachment as Designation).WhereNotNull().FirstOrDefault();
            // Callers receive null here despite the non-nullable return type when no scene carries
            // a Designation.
            if (firstDesignation == null) return null!;
            var transcript = firstDesignation.Parent?.Parent?.Transcript;
            var newScript = newScriptWithoutChildren;
            Guard.IsNotNull(transcript, nameof(transcript));
            var clonedDesignations = new List<Designation>(scenesToClone.Count);
            var clonedLimits = new List<Limit>(scenesToClone.Count);
            var clonedLinks = new List<Link>();
            status.PercentComplete = 0f;
            status.Message = "Adding designations...";
            var i = 1;
            var clonedScenes = new List<DesignationScene>(scenesToClone.Count);
            var updatedDepoSegments = new List<DepositionSegment>();
            // Cloning fills the first 66% of the bar; for example, 33 scenes give 0.02 each. Count
            // is at least 1 here because a list with no Designation already returned above.
            var incrementPerDesignation = 0.66f / scenesToClone.Count;
            var designationPercentComplete = 0f;
            // Checked before anything is attached, so a cancellation here leaves nothing to undo.
            status.ThrowIfCancellationRequested();
            try
            {
                foreach (var scene in scenesToClone)
                {
                    var designation = scene.Attachment as Designation;
                    var designationLimit = designation?.Limit;
                    if (designationLimit == null) continue;

                    var parentSegment = designation?.Parent;
                    if (parentSegment == null) continue;

                    // The segment's children are loaded before the clone is added, so the clone
                    // joins the full child list.
                    await parentSegment.LoadChildren(repo);
                    var clonedDesignation = designation.Clone(true, true);
                    clonedDesignation.BarcodeId = 0; // clone with new ID
                    clonedDesignation.DisplayOrder = 0;
                    parentSegment.Children.Add(clonedDesignation);
                    clonedDesignations.Add(clonedDesignation);
                    // Each segment is queued for update once, even when several cloned
                    // designations share it.
                    if (!updatedDepoSegments.ContainsEquivalent(parentSegment))
                        updatedDepoSegments.Add(parentSegment);
                    // add a cloned limit
                    var clonedLimit = (Limit)designationLimit.Clone(true, true);
                    clonedDesignation.Limit = clonedLimit;
                    clonedLimits.Add(clonedLimit);

                    // add the clones child links
                    await designation.LoadChildren(repo);
                    // The same cloned links become the clone's children and are also queued for
                    // insert, so the inserted rows are the attached children.
                    var childLinks = designation.Children.ReadOnly.SelectToReadOnly(l => l.Clone(true, true));
                    clonedDesignation.Children.SetItems(childLinks);
                    clonedDesignation.Children.ReassignDisplayOrder();
                    clonedLinks.AddRange(childLinks);

                    // create a new scene to reference the cloned designation
                    var clonedScene = newScript.CreateChild();
                    clonedScene.Attachment = clonedDesignation;
                    // Numbering starts at 1 and advances only for scenes actually cloned, so
                    // barcode ids stay consecutive.
                    clonedScene.BarcodeId = i++;
                    scene.Attributes?.CopyTo(clonedScene.GetAttributes());
                    newScript.Children.Add(clonedScene);
                    clonedScenes.Add(clonedScene);
                    // Cancellation is checked only after a scene is fully attached, so every clone
                    // attached so far is already in clonedDesignations and clonedScenes for the
                    // rollback to find.
                    status.ThrowIfCancellationRequested();
                    designationPercentComplete += incrementPerDesignation;
                    // Progress is reported only once it is more than 0.02 behind. With an
                    // increment of 0.01, the bar moves on every third scene.
                    if (status.PercentComplete < designationPercentComplete - 0.02f) // report progress about every 2%
                        status.PercentComplete = designationPercentComplete;
                }
            }
            catch (OperationCanceledException)
            {                
                // Rollback runs while notifications are suspended, so listeners see one change per
                // parent instead of one per removal. Nothing has been written to the repository
                // yet, because every insert comes after the loop. The exception is rethrown, so
                // the caller still observes the cancellation.
                using (updatedDepoSegments.BeginNotifySuspensionScopeOnEach())
                using (newScript.BeginNotifySuspensionScope())
                {
                    foreach (var designation in clonedDesignations)
                        designation.Parent?.Children.Remove(designation);
                    foreach (var scene in clonedScenes)
                        scene.Parent?.Children.Remove(scene);
                }
                Messenger.Notify($"Cancelled creating '{newScript.Id}'.");
                throw;
            }
            status.Message = "Saving...";
            status.PercentComplete = 0.66f;
            // Display order is assigned once the scene list is final.
            newScript.Children.ReassignDisplayOrder();
            // add designations to database
            await repo.Insert(clonedDesignations.AsReadOnlyArray());
            foreach (var scene in clonedScenes)
            {
                var designation = (Designation?)scene?.Attachment;
                var designationLimit = designation?.Limit;
                if (scene == null || designation == null || designationLimit == null) continue;
                // The scene refers back to its designation by the designation's database id as
                // text.
                scene.SourceId = designation.DatabaseId.ToString();
                scene.SourceType = MediaType.Designation;
                designationLimit.L2Id = designation.L2Id;
                designationLimit.L3Id = designation.AutoId;
            }
            status.PercentComplete = 0.6f;
            // Limits are inserted only after they have received L2Id and L3Id from their
            // designation in the loop above.
            await repo.Insert(clonedLimits.AsReadOnlyArray());
            status.PercentComplete = 0.7f;
            await repo.Insert(clonedLinks.AsReadOnlyArray());
            // update the deposition segments with the new child
            await repo.Update(updatedDepoSegments.AsReadOnlyArray());
            // save the new script to the database
            status.PercentComplete = 0.8f;
            await repo.Save(newScript);
            // create new designation scene for cloned designation in script
            status.PercentComplete = 0.9f;
            await repo.Insert(clonedScenes.AsReadOnlyArray());
            status.Message = $"Saved '{newScript.GetLabel()}'";
            status.PercentComplete = 1f;
            Messenger.Notify($"Created '{newScript.Id}'.");
            return newScript;
        }

        /// <summary>
        /// Clones the script under a new Guid, together with each designation, limit and child
        /// link, into new scenes. Scenes whose attachment is not a Designation are reported as
        /// errors and skipped. newId replaces the Id only when it is non-empty.
        /// </summary>
        public async Task<DesignationScript> DuplicateDesignationScript(ICaseContext caseContext, DesignationScript script, string? newId, IExecutionStatus status)
        {
            Guard.IsNotNull(script, nameof(script));
            var transcript = script.Parent;
            Guard.IsNotNull(transcript, nameof(transcript));
            var dupScript = (DesignationScript)script.Clone();
            dupScript.DatabaseId = Guid.NewGuid();
            dupScript.ContentChangedEvent += dupScript.OnContentChanged;
            var designations = new List<Designation>(128);
            var clonedChildLinks = new List<Link>();
            var clonedLimits = new List<Limit>(128);
            var dupRecords = new List<EditableNotifyDataRecord>(196) { dupScript };
            status.PercentComplete = 0;
            status.Message = "Loading designations...";
            var repo = await caseContext.CreateExecuteReadWriteContext();
            var scenes = new ReadOnlyArray<ISceneRecord>(script.Children.Count);
            for (var i = 0; i < script.Children.Count; i++)
            {
                // detach from parent (which removes from children)
                var originalScene = (ISceneRecord)script.Children[i];
                var designation = originalScene.Attachment as Designation;
                if (designation == null)
                {
                    var errorMsg = $"{originalScene.SourceId} was not found.";
                    Debug.WriteLine($"{nameof(TranscriptToolkit)}.{nameof(DuplicateDesignationScript)}:\n{errorMsg}");
                    status.ReportError(Severity.Error, errorMsg);
                    continue;
                }
                Guard.IsNotNull(designation?.Limit, nameof(designation.Limit));
                Guard.IsNotNull(designation?.Parent, nameof(designation.Parent));
                // Links are loaded only when none are present, so children already in memory are
                // not reloaded.
                if (designation.Children.Count == 0)
                    await designation.LoadChildren(repo);
                dupScript.Children.Remove(originalScene);
                var dupDesignation = designation?.Clone(trackChanges: true);
                if (dupDesignation == null) continue;
                dupDesignation.BarcodeId = 0;
                dupDesignation.DisplayOrder = 0;
                // The duplicate hangs under the same deposition segment as its source.
                dupDesignation.Parent = designation.Parent;
                designations.Add(dupDesignation);
                dupRecords.Add(dupDesignation);

                var dupLimit = (Limit)designation.Limit.Clone(true);
                dupDesignation.Limit = dupLimit;
                clonedLimits.Add(dupLimit);

                // clone child links
                foreach (var child in designation!.Children.ReadOnly)
                {
                    var clonedChild = (Link)child.Clone(trackChanges: true);
                    dupDesignation.Children.Add(clonedChild);
                    clonedChildLinks.Add(clonedChild);
                }
                dupRecords.AddRange(dupDesignation.Children.ReadOnly);
                // create a copy of the scene node and add it to the script
                var dupScene = dupScript.CreateChild();
                dupScene.Attachment = dupDesignation;
                // The barcode follows the source position, so a skipped scene leaves its number
                // unused.
                dupScene.BarcodeId = i + 1;
                scenes[i] = dupScene;
                designation.CopyTo(((ICanCopyTo<Designation>)dupScene).BaseItem);
                if (originalScene.Attributes is not null)
                    originalScene.Attributes.CopyTo(dupScene.Attributes!);
                dupRecords.Add(dupScene);
                dupRecords.AddRange(dupScene.Attributes!);
            }
            scenes = scenes.WhereNotNull().ToReadOnlyArray();
            dupScript.Children.SetItems(scenes);
            if (!string.IsNullOrEmpty(newId)) dupScript.Id = newId;

            // save cloned designation AND those it's parented to
            var parents = designations
                .Select(d => d?.Parent?.Parent)
                .WhereNotNull()
                .Distinct()
                .ToArray();
            status.Message = "Saving items...";
            status.PercentComplete = 0;
            // The save order is designations, then their distinct grandparents, then links, then
            // scenes, and finally the script.
            foreach (var designation in designations)
                await repo.Save(designation);
            status.PercentComplete = 0.5f;
            foreach (var parent in parents)
                await repo.Save(parent);
            status.PercentComplete = 0.65f;
            // save cloned child links
            foreach (var clonedChildLink in clonedChildLinks)
                await repo.Save(clonedChildLink);
            status.PercentComplete = 0.8f;
            status.PercentComplete = 0.85f;
            // save cloned script, which saves child scenes
            foreach (var scene in scenes)
                await repo.Save(scene);
            status.PercentComplete = 0.95f;
            await repo.Save(dupScript);
            status.Message = $"Saved '{dupScript.GetLabel()}'";
            status.PercentComplete = 1f;
            Notify($"Designation script '{script.Id}' was duplicated as '{dupScript.Id}'.");
            return dupScript;
        }

        private class SyncProblemResult : ITranscriptSyncProblemViewModel
        {
            public required TranscriptSyncProblem.Types ProblemType { get; init; }
            public required IReadOnlyList<ITranscriptLineViewModel> TranscriptLines { get; init; }
            public required IReadOnlyList<ITranscriptSegmentViewModel> DepositionSegments { get; init; }


            /// <summary>
            /// The result serves as its own view-model item.
            /// </summary>
            ITranscriptSyncProblemViewModel IViewModelBase<ITranscriptSyncProblemViewModel>.Item => this;
        }

        /// <summary>
        /// The interval collections and the invalid-line list are built on first read and cached. A
        /// RawTranscriptLines value set after InvalidLines was first read is not picked up.
        /// </summary>
        private class TranscriptIntervals : INotifyPropertyChanged
        {
            private IReadOnlyList<ITranscriptLineViewModel>? _invalidLines;
            private IndexedOrderedOverlapsCollection<PageLine>? _uncheckedIntervals;
            private IndexedOrderedOverlapsCollection<PageLine>? _checkedIntervals;
            private IndexedOrderedOverlapsCollection<PageLine>? _artificialIntervals;
            private Color background;
            private Color foreground;

            public TranscriptIntervals(PropertyChangedEventHandler onTranscriptIntervalPropertyChanged)
            {
                PropertyChanged += onTranscriptIntervalPropertyChanged;
            }


            public SegmentRangeSequence CheckedIdsSequence { get; init; }
            public SegmentRangeSequence UncheckedIdsSequence { get; init; }
            public SegmentRangeSequence ArtificialLineIdsSequence { get; init; }
            /// <summary>
            /// Total number of page lines covered by all artificial intervals.
            /// </summary>
            public int ArtificialLinesCount => ArtificialIntervals.Sum(e => e.Value.PageLineCount);
            public bool HasInvalidLines => InvalidLines.Any();

            public IReadOnlyList<ITranscriptLineViewModel> InvalidLines
            {
                get
                {
                    if (_invalidLines == null)
                        _invalidLines = RawTranscriptLines.Where(l => l != null && IsModifiedLine(l)).ToList();
                    return _invalidLines;
                }
            }

            public IndexedOrderedOverlapsCollection<PageLine> UncheckedIntervals
            {
                get
                {
                    if (_uncheckedIntervals == null)
                    {
                        var pl = UncheckedIdsSequence?.ToPageLine();
                        // A missing sequence, or one yielding no page lines, gives an empty
                        // collection, so the getter never returns null.
                        _uncheckedIntervals = pl?.Any() ?? false 
                            ? [.. pl] 
                            : [];
                    }
                    return _uncheckedIntervals;
                }
            }

            public IndexedOrderedOverlapsCollection<PageLine> CheckedIntervals
            {
                get
                {
                    if (_checkedIntervals == null)
                    {
                        var pl = CheckedIdsSequence?.ToPageLine();
                        _checkedIntervals = pl?.Any() ?? false 
                            ? [.. pl]
                            : [];
                    }
                    return _checkedIntervals;
                }
            }

            public IndexedOrderedOverlapsCollection<PageLine> ArtificialIntervals
            {
                get
                {
                    if (_artificialIntervals == null)
                    {
                        var pl = ArtificialLineIdsSequence?.ToPageLine();
                        _artificialIntervals = pl?.Any() ?? false
                            ? [.. pl]
                            : [];
                    }
                    return _artificialIntervals;
                }
            }

            public Color Foreground
            {
                get => background;
                private set => this.SetValueIfDifferent(ref background, value, PropertyChanged, GetType());
            }

            public Color Background
            {
                get => foreground;
                private set => this.SetValueIfDifferent(ref foreground, value, PropertyChanged, GetType());
            }

            public INotifiableCollection<ITranscriptLineViewModel>? RawTranscriptLines { get; set; }
            public INotifiableCollection<ITranscriptSegmentViewModel>? DepositionSegments { get; set; }
            INotifiableCollection<object>? INotifyPropertyChanged.Children => null;


            public event PropertyChangedEventHandler? PropertyChanged;

            public bool IsModifiedLine(ITranscriptLineViewModel line)
            {
                // An indeterminate (trilateral) state counts as modified whatever the intervals
                // say.
                if (line.IsCheckedState.IsTrilateral) return true;
                var isChecked = line.IsCheckedState.IsTrue;
                // Checked intervals take precedence: a line overlapping both kinds of interval is
                // judged only against the checked ones. A line overlapping neither is never
                // counted as modified.
                if (CheckedIntervals.OverlapsWithAny(line.PageLine)) return !isChecked;
                if (UncheckedIntervals.OverlapsWithAny(line.PageLine)) return isChecked;
                return false;
            }
        }



        /// <summary>
        /// Returns a <see cref="PageLineRange"/> of all consecutive IDs.
        /// When a gap is found in the ID sequence, a new <see cref="PageLineRange"/> is created.
        /// The list is sorted by the start ID of each <see cref="PageLineRange"/>.
        /// Each line ID is expected to be unique among all line ID arrays.
        /// </summary>
        /// <param name="idsSource"></param>
        /// <returns></returns>
        [SuppressMessage("Style", "IDE0059:Unnecessary assignment of a value", Justification = "<Pending>")]
        private SegmentRangeSequence GetConsecutiveLineIdRanges(IEnumerable<int>? idsSource)
        {
            SegmentRange initializer = default;
            // A result equal to default counts as no range, so the method returns Empty for a null
            // or empty source.
            if (tryGetConsecutiveLineIdRangesRecursive(idsSource, ref initializer, out var result) && result != default)
                return SegmentRangeSequence.Create(result);
            return SegmentRangeSequence.Empty;
        }

        /// <summary>
        /// Attempts to enumerate and compress ids into a SegmentRange.
        /// A false result is due to interruption of this enumeration and can be queued for recursion.
        /// </summary>
        /// <param name="idsSource">The source to enumerate.</param>
        /// <param name="current">
        /// 
        /// </param>
        /// <param name="result">The <see cref="SegmentRange"/> that was output before enumeration finished or was suspended due to interruption.</param>
        /// <param name="minInitial">The minimum initial id that is bound before it can be considered to initialize a new <see cref="SegmentRange"/>.</param>
        /// <param name="maxFinal">The maximum initial id that is bound before a new <see cref="SegmentRange"/> should be initialized.</param>
        /// <param name="minFinal">
        /// The minimum id that a new  <see cref="SegmentRange"/> should be randomly initialized with and is free to expand or contract.
        /// Randomly initialized id must be no more than <c>minFinal</c> from the end of the enumerable (which would always be equal to the count) in order for compression into a <c>SegmentRange</c> to succeed without collecting all items.
        /// The value of <c>minInitial</c> unless initialized randomly.
        /// </param>
        /// <returns></returns>
        [SuppressMessage("Style", "IDE0059:Unnecessary assignment of a value", Justification = "<Pending>")]
        private bool tryGetConsecutiveLineIdRangesRecursive(IEnumerable<int>? idsSource, ref SegmentRange current, out SegmentRange result, int minInitial = default, int maxFinal = default, int minFinal = default)
        {
            var idsEnum = idsSource?.GetEnumerator();
            result = default;
            if (idsEnum == null) return true;
            while (idsEnum.MoveNext())
            {
                var id = idsEnum.Current;
                // A default range means no range has started yet; the first id opens it as a
                // one-line range.
                if (current == default) // initialize random id - true only the first time
                    current.InitialId = current.FinalId = id;
                // Repeated ids extend nothing and are passed over.
                if (id == current.FinalId) continue;
                // Ids below the current FinalId fall through and are ignored, so the source is
                // expected in ascending order.
                if (id > current.FinalId)
                {
                    // as process of elimination, the remaining items will always fall into this conditional
                    if (id - current.FinalId == 1) // next consecutive line id
                        current.FinalId = id;
                    else if (id - current.FinalId > 1)
                    {
                        // gap in line ids adding second range
                        var temp = default(SegmentRange);
                        if (tryGetConsecutiveLineIdRangesRecursive(idsSource?.SkipWhile(i => i < id), ref temp, out var next, maxFinal: current.FinalId)) // end of enumerator
                        {
                            result = current;
                            return true;
                        }
                        else
                        {
                            // this current range cannot continue compressing into a SegmentRange, return the current range
                            // and queue the remainder of the enumerable to compress into its own segment range
                            result = current; // return the current partial range before queueing the next
                            tryGetConsecutiveLineIdRangesRecursive(idsSource?.SkipWhile(i => i < id), ref temp, out var partialCurrent); // to run later
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Every range after the first must not end before it starts and must begin exactly one
        /// past the end of the prior range.
        /// </summary>
        private void ValidateSegmentRangeSequence(IReadOnlyIndexedList<SegmentRange> sequence)
        {
            for (var i = 0; i < sequence.Count; i++)
            {
                var current = sequence[i];
                if (i > 0)
                {
                    var prior = sequence[i - 1];
                    Guard.IsGreaterThanOrEqualTo(current.FinalId, current.InitialId, $"Segment range sequence must be sorted");
                    // For example, 5–9 followed by 10–14 passes, while 5–9 followed by 11–14 fails
                    // with a gap.
                    Guard.IsEqualTo(current.InitialId, prior.FinalId + 1, $"Gap detected between segment ranges: {prior.GetElementId()}, {current.GetElementId()}");
                }
            }
        }
    }
}
