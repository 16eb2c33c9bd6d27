using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using RTF;

using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Data.Sql;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Workspace;

namespace OblaRo.Services
{
    public partial class TranscriptToolkit
    {
        /// <summary>Creates a new designation script named after the designation's limits.</summary>
        /// <param name="scenesToClone">A list of scenes designated by a Limit.</param>
        /// <param name="status">The status interface to use while this occurs.</param>
        /// <returns>The new designation script, or <see langword="null"/></returns>
        public async Task<DesignationScript?> CreateNewDesignationScript(IReadOnlyList<ISceneRecord> scenesToClone, IExecutionStatus status)
        {
            // If the case context cannot be held, no script is created and null is returned. The
            // using block releases the hold on every path.
            if (!OblaRoContext.Case.TryHold(out ICaseContext ctx))
                return null;

            using (ctx)
            {
                // Only the first scene carrying a Designation supplies the name. Its grandparent
                // must be the deposition, or null is returned.
                var designation = scenesToClone.FirstOrDefault(s => s.Attachment is Designation)?.Attachment as Designation;
                var limit = designation?.Limit;
                var dep = designation?.Parent?.Parent;
                if (dep is null || limit is null)
                    return null;

                var transcript = dep.Transcript;
                Guard.IsNotNull(transcript, nameof(transcript));

                var init = GetLastFirstInitials(transcript.Deponent ?? string.Empty);
                int lineFirst = limit.FirstPgLn;
                // The id is the deponent's initials, a hyphen, then the first page-line number. It
                // is made unique against the repository below.
                string newId = $"{init}-{lineFirst}";

                // Get a unique code name
                IRepositoryReadWriteContext repository = await ctx.Repository.OpenReadWrite();
                try
                {
                    // This repository is used only for the id lookup. It is disposed before the
                    // edit command runs, and a new one is opened afterwards.
                    newId = await BarcodeHelper.GetFirstAvailableId(newId, repository);
                }
                finally
                {
                    repository?.Dispose();
                    repository = null!;
                }

                var list = DataContext.CreateRecord<DesignationScript>();
                list.Id = newId;
                status.Message = "Preparing...";

                var cmd = CommandManager.Commands.EditRecords;
                var parameter = new EditRecordsCommandParameter() { Records = (list as IRecord).AsReadOnlyArrayOf() };
                var result = await cmd.Execute(parameter);
                // Cancelling the edit throws, so nothing is added or committed.
                if (result.IsCancelled)
                    throw new OperationCanceledException(status.CancellationToken);

                repository = await ctx.Repository.OpenReadWrite();
                try
                {
                    var newScript = await AddNewDesignationScript(scenesToClone, list, repository, status);
                    // Changes are committed only if every scene was added. On an exception the
                    // context is disposed without committing.
                    await repository.CommitChanges();
                    return newScript;
                }
                finally
                {
                    repository?.Dispose();
                    repository = null!;
                }
            }
        }

        /// <summary>Creates designations for the given transcript lines and attaches scene records for them to a script.</summary>
        /// <param name="deposition">The deposition the designations will be added to.</param>
        /// <param name="highlighter">The highlighter used to designate the lines.</param>
        /// <param name="script">The script to add the new scene records to.</param>
        /// <param name="repo">The repository context to use.</param>
        /// <param name="transcriptLines">The designated transcript lines.</param>
        /// <param name="index">The position to insert the new scenes into the children of the script.</param>
        /// <returns>A collections of the generated scene records.</returns>
        private async Task<List<ISceneRecord>> AttachScenesToExistingScriptsAsync(Deposition deposition, Highlighter highlighter,
                IScriptRecord script, IRepositoryReadWriteContext repo, IReadOnlyList<TranscriptLine> transcriptLines, int index)
        {
            // With no transcript or no highlighter, an empty list is returned and the script is
            // not touched.
            if (deposition.Transcript is not Transcript transcript || highlighter is null)
                return new List<ISceneRecord>();

            var list = new List<ISceneRecord>();
            await script.LoadChildren(repo);
            var transcriptRanges = new List<RangeI>();
            int lastTranscriptId = 0;
            // Splits the lines into runs of consecutive Index values, so lines must arrive in
            // index order. For indexes 10, 11, 12, 20 the runs cover positions 0 to 2 and 3 to 3.
            // The -1 sentinel closes the last run.
            for (int i = 0; i < transcriptLines.Count; i++)
            {
                int id = transcriptLines[i].Index;
                int idNext = i < transcriptLines.Count - 1 ? transcriptLines[i + 1].Index : -1;
                if (idNext != id + 1)
                {
                    transcriptRanges.Add(new RangeI(lastTranscriptId, i));
                    lastTranscriptId = i + 1;
                }
            }

            foreach (var r in transcriptRanges)
            {
                var lines = transcriptLines.Skip(r.Begin).Take(r.Length).ToReadOnly();

                // break a scene up if it is associated with multiple video files
                var videoIds = lines.Select(s => s.VideoId).Distinct().OrderBy(s => s);
                foreach (int videoId in videoIds)
                {
                    var linesByVideoId = lines.Where(l => l.VideoId == videoId).ToReadOnly();
                    var firstSegment = await GetFirstSegment(deposition, linesByVideoId, repo);
                    var limit = firstSegment?.Limit;
                    // A video group whose first segment has no limit produces no designation.
                    if (limit is null)
                        continue;

                    var line1 = linesByVideoId[0];
                    var line2 = linesByVideoId[linesByVideoId.Count - 1];
                    var maxSeconds = linesByVideoId.Max(l => l.Duration);

                    // Create a designation for the scene
                    var designation = firstSegment.CreateChild();

                    // Set the limit of the designation, calculate a time range from the lines
                    var timeRange = new TimeRange(line1.VideoStartTime, line2.VideoStopTime);
                    if (firstSegment.IsTranscriptSynched())
                    {
                        // Shifts the segment's time range to start at zero, then constrains the
                        // clip times to it. For a limit of 100s to 160s, the range becomes 0 to
                        // 60s.
                        var videoOffset = limit.TimeRange.Offset(limit.TimeRange.Begin.Negate());
                        var begin = timeRange.Begin.Constrain(videoOffset);
                        var end = timeRange.End.Constrain(videoOffset);
                        timeRange = new TimeRange(begin, end);
                    }

                    var actualLimit = new Limit(DataContext);
                    actualLimit.StartTime = timeRange.Begin;
                    actualLimit.StopTime = timeRange.End;
                    actualLimit.FirstPageLine = line1.PageLine;
                    actualLimit.LastPageLine = line2.PageLine;
                    actualLimit.HighlighterId = highlighter.Id;
                    actualLimit.SegmentBarcodeId = videoId;
                    // This is the longest single line in the group, not the total.
                    actualLimit.MaxLineTime = maxSeconds.TotalSeconds;

                    designation.Limit = actualLimit;
                    firstSegment.Children.Add(designation);
                    designation.SetDefaultName();

                    // Save these records first so they have database Ids that we can use to construct relationships
                    await repo.Save(designation);
                    await repo.Save(actualLimit);
                    await repo.Save(firstSegment);

                    // Handle the scene record for designation point to
                    var actualScene = (ISceneRecord)script.CreateChild();
                    actualScene.SetDefaults(OblaRoContext.AppSettings);
                    actualScene.Attachment = designation;
                    actualScene.SetParent(script);
                    // Index advances after each insert, so new scenes keep their input order.
                    // DisplayOrder is provisional until it is reassigned below.
                    actualScene.DisplayOrder = index + 1;

                    script.Children.Insert(index, actualScene);
                    list.Add(actualScene);
                    index++;
                }
            }

            await repo.Save(script);
            // Renumbers all children after the insertions. New scenes are inserted, and the
            // renumbered children are written by the update.
            var children = script.Children.ReassignDisplayOrder();
            await repo.Insert(list.AsReadOnlyArray());
            await repo.Update(children);
            return list;
        }
    }
}
