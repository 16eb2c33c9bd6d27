/*
 * Turns selected transcript lines into new scenes in a script. The lines are split into runs of
 * consecutive line indexes; each run is split again by video, and each part becomes a child of
 * that video's first segment. That child carries a Limit with the part's time and page-line range
 * and is wrapped in a new scene inserted into the script. Nothing is created when the highlighter
 * or the deposition's transcript is missing. Segments are saved as they are built, while new
 * scenes are inserted only after every run is processed.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.Transcripts;

public partial class TranscriptToolkit : ContextBase, ITranscriptToolkit
{

    public async Task<List<ISceneRecord>> ImportTranscriptLines(Deposition deposition, Highlighter? highlighter, IScriptRecord script,
        IRepositoryReadWriteContext repo, IReadOnlyList<TranscriptLine> transcriptLines, int index)
    {
        var transcript = deposition.Transcript;
        if (highlighter is null || transcript is null)
            return [];

        var newScenes = new List<ISceneRecord>();
        await script.LoadChildren(repo);

        //Loop through for consecutive blocks of transcript lines.
        var rangeBlocks = new List<RangeI>();
        // Ranges store positions in the list rather than line indexes: indexes 4,5,6,9 give ranges
        // (0,2) and (3,3), because 9 is not 6 + 1.
        var prevIndex = 0;
        for (var i = 0; i < transcriptLines.Count; i++)
        {
            var currentIndex = transcriptLines[i].Index;
            // The -1 for the last line makes it close the final run.
            var nextIndex = i < transcriptLines.Count - 1 ? transcriptLines[i + 1].Index : -1;
            if (nextIndex == currentIndex + 1) continue;

            rangeBlocks.Add(new RangeI(prevIndex, i));
            prevIndex = i + 1;
        }

        foreach (var range in rangeBlocks)
        {
            var block = transcriptLines
                .Skip(range.Begin)
                .Take(range.Length)
                .ToReadOnly();

            // Sorting makes the scenes of one run follow ascending video ID order.
            var videoIds = block.Select(s => s.VideoId).Distinct().OrderBy(s => s);

            foreach (var videoId in videoIds)
            {
                var videoBlock = block.Where(s => s.VideoId == videoId).ToReadOnly();
                var segment = await GetFirstSegment(deposition, videoBlock, repo);
                // A video with no segment or no segment limit gets no scene.
                if (segment?.Limit is null)
                    continue;

                var firstLine = videoBlock[0];
                var lastLine = videoBlock.Last();
                var maxTime = videoBlock.Max(l => l.Duration);

                var attachment = segment.CreateChild();

                var time = new TimeRange(firstLine.VideoStartTime, lastLine.VideoStopTime);

                //Adjust time based on line timings, so it doesn't end up with brief single lines as the whole scene
                if (segment.IsTranscriptSynced())
                {
                    // The segment's limit range is shifted to start at zero, so a limit of 100 to
                    // 160 becomes 0 to 60 before the line times are constrained to it.
                    var offsetRange = segment.Limit.TimeRange.Offset(segment.Limit.TimeRange.Begin.Negate());
                    var newBegin = time.Begin.Constrain(offsetRange);
                    var newEnd = time.End.Constrain(offsetRange);
                    time = new TimeRange(newBegin, newEnd);
                }

                var attachmentLimit = new Limit(DataContext)
                {
                    StartTime = time.Begin,
                    StopTime = time.End,
                    FirstPageLine = firstLine.PageLine,
                    LastPageLine = lastLine.PageLine,
                    HighlighterId = highlighter.Id,
                    SegmentBarcodeId = videoId,
                    MaxLineTime = maxTime.TotalSeconds
                };

                attachment.Limit = attachmentLimit;

                segment.Children.Add(attachment);
                attachment.SetDefaultName();

                await repo.Save(attachment);
                await repo.Save(attachmentLimit);
                await repo.Save(segment);

                //Add new Scene with transcript for each video
                var newScene = (ISceneRecord)script.CreateChild();
                newScene.SetDefaults(OblaRoContext.AppSettings);
                newScene.Attachment = attachment;
                newScene.SetParent(script);
                // The index is incremented after each insert, so scenes from index 3 land at 3, 4
                // and so on.
                newScene.DisplayOrder = index + 1;
                script.Children.Insert(index, newScene);
                newScenes.Add(newScene);
                index++;
            }
        }

        await repo.Save(script);
        // The script's children are reordered after the script is saved, and the returned items
        // are passed to Update once the new scenes have been inserted.
        var changed = script.Children.ReassignDisplayOrder();
        await repo.Insert(newScenes.AsReadOnlyArray());
        await repo.Update(changed);

        return newScenes;
    }

}
