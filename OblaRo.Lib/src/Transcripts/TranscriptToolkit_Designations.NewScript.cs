/*
 * Creates a new designation script from a list of scenes by cloning each scene's designation,
 * along with its limit and lines, and then storing everything. CreateNewDesignationScript holds
 * the case and builds an id from the deponent's initials and the first page-line. It lets the new
 * script record be edited, then opens a read-write repository, calls AddNewDesignationScript and
 * commits. AddNewDesignationScript does all cloning and parenting in memory first, reporting
 * progress up to 0.66. If cancelled, it detaches what it attached. Otherwise it inserts
 * designations, limits, lines, segment updates, the script and its scenes, in that order.
 */
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Utils;

namespace OblaRo.Transcripts;

public partial class TranscriptToolkit
{

    /// <summary>
    /// Clones the given <see cref="Designation"/> scenes and appends the results to a new <see cref="DesignationScript"/>.
    /// </summary>
    /// <param name="scenesToClone">The <see cref="Designation"/> scenes to clone.</param>
    /// <param name="newScriptWithoutChildren">The <see cref="DesignationScript"/> that will contain the cloned scenes.</param>
    public async Task<DesignationScript?> AddNewDesignationScript(IReadOnlyList<ISceneRecord> scenesToClone, DesignationScript newScriptWithoutChildren, IRepositoryReadWriteContext repo, IExecutionStatus status)
    {
        // The first scene whose attachment is a Designation supplies the transcript. If no scene
        // has one, null is returned and nothing is created, which also rules out a zero count in
        // the division below.
        var firstDsg = scenesToClone.Select(s => s.Attachment as Designation).WhereNotNull().FirstOrDefault();
        var transcript = firstDsg?.Parent?.Parent?.Transcript;
        if (firstDsg == null)
            return null;

        Guard.IsNotNull(transcript, nameof(transcript));

        status.PercentComplete = 0;
        status.Message = "Adding designations...";

        var index = 1;
        var designationsToAdd = new List<Designation>(scenesToClone.Count);
        var limitsToAdd = new List<Limit>(scenesToClone.Count);
        var linksToAdd = new List<Link>();
        var scenesToAdd = new List<DesignationScene>(scenesToClone.Count);
        var depositionSegmentsToUpdate = new List<DepositionSegment>();
        // Cloning takes 66% of the progress range, split evenly per scene. For example, with 33
        // scenes each clone adds 0.02.
        var percentPerClone = 0.66f / scenesToClone.Count;
        var progress = 0f;
        
        // A cancellation here happens before anything has been attached, so it needs no cleanup.
        status.ThrowIfCancellationRequested();
        
        try
        {
            foreach (var scene in scenesToClone)
            {
                // ======================================== Clone + Add Designation ========================================
                var designation = scene.Attachment as Designation;
                var limit = designation?.Limit;
                var parentDepositionSeg = designation?.Parent;

                // Scenes lacking a limit or a parent segment are skipped. The new script can
                // therefore hold fewer scenes than were passed in.
                if (limit == null || parentDepositionSeg == null)
                    continue;

                await parentDepositionSeg.LoadChildren(repo);

                var cloneDsg = designation.Clone(true, true);
                // The clone's barcode and display order are reset to 0 rather than kept from the
                // source designation.
                cloneDsg.BarcodeId = 0;
                cloneDsg.DisplayOrder = 0;

                parentDepositionSeg.Children.Add(cloneDsg);
                designationsToAdd.Add(cloneDsg);
                // One segment can receive several clones. The equivalence check keeps it to a
                // single entry for the later Update.
                if (!depositionSegmentsToUpdate.ContainsEquivalent(parentDepositionSeg))
                    depositionSegmentsToUpdate.Add(parentDepositionSeg);

                // Clone Limit
                var limitClone = (Limit)((IRecord)limit).Clone(true, true);
                cloneDsg.Limit = limitClone;
                limitsToAdd.Add(limitClone);

                // ======================================== Clone + Add Lines ========================================
                await designation.LoadChildren(repo);

                // Clone all the Lines in the Designation
                var lineClones = designation.Children.ReadOnly.SelectToReadOnly(l => l.Clone(true, true));
                ((IIndexedList<Link>)cloneDsg.Children).SetItems(lineClones);
                // The cloned lines get a fresh display order within the cloned designation.
                cloneDsg.Children.ReassignDisplayOrder();

                // Lines are not parented to other DB objects, so just bucket the clones to be saved
                linksToAdd.AddRange(lineClones);

                // ======================================== Clone Scene + Create New Scene for Card File ========================================
                var newSceneWithAttachment = newScriptWithoutChildren.CreateChild();
                newSceneWithAttachment.Attachment = cloneDsg;
                // Barcodes run 1, 2, 3 in the order scenes are added. Skipped scenes do not use up
                // a number.
                newSceneWithAttachment.BarcodeId = index++;

                // Copy the scene attributes of the cloned low level scene to the new scene.
                ((ICanCopyTo<ISceneAttributes>)scene.Attributes)?.CopyTo(newSceneWithAttachment.GetAttributes(), true);
                
                newScriptWithoutChildren.Children.Add(newSceneWithAttachment);
                scenesToAdd.Add(newSceneWithAttachment);

                // ======================================== End Current Iteration ========================================
                status.ThrowIfCancellationRequested();
                
                progress += percentPerClone;
                // Progress is only pushed once it runs more than 0.02 past the reported value. For
                // example, reported 0 and progress 0.015 gives no update, while 0.03 does.
                if (status.PercentComplete < progress - 0.02f)
                {
                    status.PercentComplete = progress;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // For each deposition segment that had a designation added, notify that the segment has changed in the Case.
            using var _ = depositionSegmentsToUpdate.BeginNotifySuspensionScopeOnEach(propagate: true);
            // Change notifications are suspended on the touched segments and on the script while
            // the clones are removed, and the scopes end when the catch block exits.
            using var __ = newScriptWithoutChildren.BeginNotifySuspensionScope(propagate: true);

            // Ensure no designations nor scenes get added to their parents
            foreach (var designation in designationsToAdd)
                designation.Parent?.Children.Remove(designation);

            foreach (var scene in scenesToAdd)
                scene.Parent?.Children.Remove(scene);
            
            this.Messenger.Notify($"Cancelled creating '{newScriptWithoutChildren.Id}'.");

            // The rethrow lets the caller skip its commit. No repository writes have happened by
            // this point.
            throw;
        }

        // ======================================== Save Everything ========================================
        status.Message = "Saving...";

        status.PercentComplete = 0.66f;
        newScriptWithoutChildren.Children.ReassignDisplayOrder();
        // Designations must be inserted before the loop below, because that loop reads each one's
        // DatabaseId, L2Id and AutoId.
        await repo.Insert(designationsToAdd.AsReadOnlyArray());

        // Set the LocalDbIds so tables can refer to each other immediately
        foreach (var scene in scenesToAdd)
        {
            var designation = (Designation?)scene?.Attachment;
            var limit = designation?.Limit;
            if (scene == null || designation == null || limit == null)
                continue;

            // The scene points back to its designation through the database id as a string, tagged
            // with the Designation media type.
            scene.SourceId = designation.DatabaseId.ToString();
            scene.SourceType = MediaType.Designation;

            limit.L2Id = designation.L2Id;
            limit.L3Id = designation.AutoId;
        }

        status.PercentComplete = 0.6f;
        // Limits are inserted only after the loop above has set their L2Id and L3Id from their
        // designations.
        await repo.Insert(limitsToAdd.AsReadOnlyArray());

        status.PercentComplete = 0.7f;
        await repo.Insert(linksToAdd.AsReadOnlyArray());

        // The segments that gained a cloned child are updated once each.
        await repo.Update(depositionSegmentsToUpdate.AsReadOnlyArray());

        status.PercentComplete = 0.8f;
        // The script is saved before its scenes are inserted.
        await repo.Save(newScriptWithoutChildren);

        status.PercentComplete = 0.9f;
        await repo.Insert(scenesToAdd.AsReadOnlyArray());

        status.Message = $"Saved '{newScriptWithoutChildren.GetLabel()}'";
        status.PercentComplete = 1f;
        this.Messenger.Notify($"Created '{newScriptWithoutChildren.Id}'.");

        return newScriptWithoutChildren;
    }

    public async Task<DesignationScript?> CreateNewDesignationScript(IReadOnlyList<ISceneRecord> scenesToClone, IExecutionStatus status)
    {
        // If the case cannot be held, null is returned. Otherwise the hold is released in the
        // finally block, even on error or cancellation.
        if (this.OblaRoContext.Case.TryHold(out var cse) == false)
            return null;

        try
        {
            var baseDsg = scenesToClone.FirstOrDefault(s => s.Attachment is Designation)?.Attachment as Designation;
            var limit = baseDsg?.Limit;
            // The deposition is the designation's grandparent, and its transcript supplies the
            // deponent for the id.
            var deposition = baseDsg?.Parent?.Parent;
            if (deposition == null || limit == null)
                return null;

            var transcript = deposition.Transcript;
            Guard.IsNotNull(transcript, nameof(transcript));

            var lastFirstInitials = GetLastFirstInitials(transcript.Deponent ?? "");
            string firstAvailableId;
            {
                var firstPg = limit.FirstPgLn;
                // The candidate id is the initials, a dash and the limit's first page-line.
                // GetFirstAvailableId is handed it along with a repository that is disposed when
                // this block ends.
                firstAvailableId = $"{lastFirstInitials}-{firstPg}";

                using var repo = await cse.Repository.OpenReadWrite();
                firstAvailableId = await BarcodeHelper.GetFirstAvailableId(firstAvailableId, repo);
            }

            var newScript = this.DataContext.CreateRecord<DesignationScript>();
            newScript.Id = firstAvailableId;

            status.Message = "Preparing...";
            
            // The new script record is passed to EditRecords before any cloning. If that edit is
            // cancelled, it becomes an OperationCanceledException carrying the status token.
            var result = await this.CommandManager.Commands.EditRecords.Execute(new EditRecordsCommandParameter() { Records = newScript.AsReadOnlyArrayOf<DesignationScript>() });

            if (result.IsCancelled)
                throw new OperationCanceledException(status.CancellationToken);
            
            using var repo2 = await cse.Repository.OpenReadWrite();
            var newDesignationScriptWithFin = await this.AddNewDesignationScript(scenesToClone, newScript, repo2, status);
            // Changes are committed only after AddNewDesignationScript returns normally. A
            // cancellation thrown from it leaves this step out.
            await repo2.CommitChanges();

            return newDesignationScriptWithFin;
        }
        finally
        {
            cse.Dispose();
        }
    }
}
