/*
 * Edits designation records: it assigns highlighters to designation limits, builds script names
 * from a format template and splits a designation script into several new scripts. It also inserts
 * links into a designation, asks the user to confirm links that fall outside a range, and finds an
 * adjacent scene that a scene can merge with. Methods that change data load children and write
 * through the repository context they are given. SplitScript and InsertLink first take a hold on
 * the current case and return empty results when it can't be held.
 */
using OblaRo.ViewModels;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.Transcripts;

public partial class TranscriptToolkit
{
    // Highlighters.........................................................................................................

    public async Task<bool> SetHighlighter(IReadOnlyList<Designation> designations, int highlighterId, IRepositoryReadWriteContext repo)
    {
        // The designation and its limit are both collected for each changed item, so the single
        // Update call writes the pair together. Designations that are null, have no limit or
        // already carry the highlighter add nothing.
        var records = new List<IRecord>();
        foreach (var designation in designations)
        {
            if (designation?.Limit is ILimit limit && limit.HighlighterId != highlighterId)
            {
                limit.HighlighterId = highlighterId;
                records.Add(designation);
                records.Add(limit);
            }
        }

        // Returns true only when at least one limit changed; otherwise nothing is written and no
        // message is sent.
        if (records.Count > 0)
        {
            await repo.Update(records.AsReadOnlyArray());
            // When no entry in Highlighters has the id, the notification is skipped, but the
            // records are still updated and true is returned.
            var highlighter = Highlighters.FirstOrDefault(h => h.Id == highlighterId);
            if (highlighter is not null)
                Messenger.Notify($"Assigned highlighter: '{highlighter.Id}. {highlighter.Description}'");

            return true;
        }

        return false;
    }

    // Formatting/deposition scripts........................................................................................

    /// <summary>
    /// Formats the given scenes by incorporating the witness name and the page/line range of the designations.
    /// </summary>
    /// <param name="scenes">The scenes to format, preferably all belonging to the same <see cref="DesignationScript"/>.</param>
    /// <param name="format">The format to apply.</param>
    static string? Format(IReadOnlyList<DesignationScene> scenes, string format)
    {
        // A null or empty scene list or a blank format yields null rather than the unformatted
        // text.
        if (scenes == null || scenes.Count == 0 || string.IsNullOrWhiteSpace(format))
            return null;

        // The page range runs from the first scene attached to a designation to the last such
        // scene. With only one such designation, both ends come from it, and scenes with other
        // attachments are ignored.
        var designation0 = scenes.FirstOrDefault(s => s.Attachment is Designation)?.Attachment as Designation;
        var designation1 = scenes.LastOrDefault(s => s.Attachment is Designation)?.Attachment as Designation ?? designation0;
        var limit0 = designation0?.Limit;
        var limit1 = designation1?.Limit;
        // The deposition is reached through the first designation's grandparent; a missing limit
        // or deposition yields null.
        var deposition = designation0?.Parent?.Parent;
        if (limit0 is null || limit1 is null || deposition is null)
            return null;

        var transcript = deposition.Transcript;
        Guard.IsNotNull(transcript, nameof(transcript));

        var formatted = format;
        // An empty string stands in when no deponent is set, and an empty name part gives an empty
        // initial.
        var names = SplitToFirstLastName(transcript.Deponent ?? String.Empty, true);
        var firstName = names[0];
        var lastName = names[1];
        var firstInitial = firstName.Length > 0 ? firstName.Substring(0, 1) : String.Empty;
        var lastInitial = lastName.Length > 0 ? lastName.Substring(0, 1) : String.Empty;
        var firstPageLine = limit0.PageLineRange.Begin;
        var lastPageLine = limit1.PageLineRange.End;
        formatted = formatted.Replace("[FI]", firstInitial);
        formatted = formatted.Replace("[LI]", lastInitial);
        formatted = formatted.Replace("[FN]", firstName);
        formatted = formatted.Replace("[LN]", lastName);
        formatted = formatted.Replace("[BPG]", firstPageLine.Page.ToString());
        formatted = formatted.Replace("[BLN]", firstPageLine.Line.ToString("00"));
        formatted = formatted.Replace("[EPG]", lastPageLine.Page.ToString());
        formatted = formatted.Replace("[ELN]", lastPageLine.Line.ToString("00"));
        return formatted;
    }


    /// <summary>
    /// Splits the given script into multiple scripts using the specified method.
    /// </summary>
    public async Task<IReadOnlyArray<DesignationScript>> SplitScript(DesignationScript script, ScriptSplitMethod method, string startingId, string nameFormat, IRepositoryReadWriteContext repo, IExecutionStatus status)
    {
        // Without a hold on the current case nothing is split and an empty array is returned; the
        // hold is released when the using block ends.
        if (!OblaRoContext.Case.TryHold(out var caseContext))
            return ReadOnlyArray<DesignationScript>.Empty;

        using (caseContext)
        {
            // load the children of the passed-in script
            await script.LoadChildren(repo);
            var scenes = script.Children.ReadOnly;
            if (scenes.Count == 0)
                return ReadOnlyArray<DesignationScript>.Empty;

            // create scene lists
            List<DesignationScene> sceneList = new();
            // The first list is registered before the loop, so the scenes fill at least one list,
            // and a new list is added only when a split is decided.
            var sceneLists = new List<List<DesignationScene>>() { sceneList };
            for (var i = 0; i < scenes.Count; i++)
            {
                var scene = scenes[i];
                if (sceneList.Count > 0)
                {
                    // SplitAll starts a new list before every scene after the first.
                    // SplitOnAutoAdvance starts one only after a scene that isn't auto-advance, so
                    // a run of auto-advance scenes stays grouped with the scene that follows it.
                    // For scenes A (auto), B (auto), C (not), D this gives [A, B, C] and [D]. Any
                    // other method keeps all scenes in one list.
                    var lastSceneIsAutoAdvance = sceneList[sceneList.Count - 1].GetAttributes().IsAutoAdvance;
                    var splitAll = method == ScriptSplitMethod.SplitAll;
                    var splitOnAutoAdvance = method == ScriptSplitMethod.SplitOnAutoAdvance && !lastSceneIsAutoAdvance;
                    if (splitAll || splitOnAutoAdvance)
                    {
                        sceneList = new List<DesignationScene>();
                        sceneLists.Add(sceneList);
                    }
                }
                sceneList.Add(scene);
            }

            var scripts = new List<DesignationScript>();

            // cleanup the incoming starting desig id
            startingId = BarcodeHelper.CleanBarcode(startingId);

            // find starting ID
            var currentId = await BarcodeHelper.GetFirstAvailableId(startingId, repo);

            // Each new script receives an equal share of the progress range; with three scene
            // lists, each gets a third.
            var progressEach = 1f / sceneLists.Count;
            foreach (var sceneList2 in sceneLists)
            {
                var scenes2 = sceneList2.AsReadOnlyArray();

                // create the script
                var newScript = DataContext.CreateRecord<DesignationScript>();
                newScript.Id = currentId;
                // The name comes from Format over this script's own scenes, so it is null when the
                // format is blank or those scenes carry no usable designation.
                newScript.Name = Format(scenes2, nameFormat);
                scripts.Add(newScript);

                // create each new script
                var progressF = status.ToRange(progressEach);
                await AddNewDesignationScript(scenes2, newScript, repo, progressF);

                // assign next id
                currentId = BarcodeHelper.GetFirstAvailableId(currentId, ReadOnlyArray.AsReadOnlyArrayOf(currentId), false);
                // The next id is first looked up with the id just used listed as taken, and then
                // checked against the repository, so consecutive scripts don't reuse an id.
                currentId = await BarcodeHelper.GetFirstAvailableId(currentId, repo);
            }
            return scripts.AsReadOnlyArray();
        }
    }

    // Links................................................................................................................

    public Task<Link?> InsertClearLink(Designation designation, TranscriptLine line, TimeSpan? position, IRepositoryReadWriteContext repo)
        => this.InsertLink(designation, line, null, hideLink: true, hideText: false, hideVideo: false, splitScreen: false, position, repo);

    /// <summary>
    /// Adds a link child to the designation at the given position, or at the line's video start
    /// time when position is null. It saves the link together with the designation and the
    /// re-sorted siblings, and returns null without changes when the case can't be held.
    /// </summary>
    public async Task<Link?> InsertLink(Designation designation, TranscriptLine line, IMediaRecord? record, bool hideLink, bool hideText, bool hideVideo, bool splitScreen, TimeSpan? position, IRepositoryReadWriteContext repo)
    {
        if (!OblaRoContext.Case.TryHold(out var caseContext))
            return null;

        using (caseContext)
        {
            await designation.LoadChildren(repo);
            // A media file record is replaced by its first child record, which is null when the
            // file has none. The link then refers to that child instead of the file.
            if (record is IL1Media file)
                record = (await file.GetChildren(repo)).FirstOrDefault();

            var link = designation.CreateChild();
            var linkAttributes = link.GetAttributes();
            link.StartTime = position ?? line.VideoStartTime;
            link.PageLine = line.PageLine;
            // A hidden link sets the Unlink flag and leaves Attachment unset, so the record passed
            // in is not attached.
            if (hideLink)
                linkAttributes.Unlink = true;
            else
                link.Attachment = record;
            linkAttributes.HideText = hideText;
            linkAttributes.HideVideo = hideVideo;
            linkAttributes.IsSplitScreen = splitScreen;

            // if the link is before the designation start, move it to the origin
            var linkPadding = OblaRoContext.AppSettings.Designations.LinkPadding;
            // The start time is clamped into the designation range shrunk by the link padding.
            // With a range of 10s to 60s and 1s padding, a 5s position becomes 11s and a 70s
            // position becomes 59s.
            if (link.StartTime < designation.TimeRange.Begin + linkPadding)
                link.StartTime = designation.TimeRange.Begin + linkPadding;

            // if the link is past the designation end, move it to the end
            else if (link.StartTime > designation.TimeRange.End - linkPadding)
                link.StartTime = designation.TimeRange.End - linkPadding;

            // apply default name
            link.SetDefaultName();

            // Change notifications on the designation are suspended while the link is added and
            // the children are re-sorted.
            using (designation.BeginNotifySuspensionScope(true))
            {
                // children also define the duration
                designation.Children.Add(link);

                // get the list of links to update
                var updated = MediaRecord.SortChildrenByStartTime(designation);

                // save to db
                await repo.Save(link);
                // After the new link, the designation is saved, and then the children whose order
                // the start-time sort changed are updated.
                await repo.Save(designation);
                await repo.Update(updated);
            }

            return link;
        }
    }

    /// <summary>
    /// Returns true when no link falls outside the given lines; otherwise it returns the user's
    /// answer to the warning dialog.
    /// </summary>
    protected async Task<bool> ConfirmLinksInRange(IReadOnlyList<Link> links, IReadOnlyList<TranscriptLine> lines)
    {
        var linksOutOfRange = GetLinksOutOfRange(links, lines);
        return await ConfirmLinksOutOfRange(linksOutOfRange);
    }

    protected async Task<bool> ConfirmLinksOutOfRange(IReadOnlyList<Link> linksOutOfRange)
    {
        // An empty list needs no confirmation and shows no dialog.
        if (linksOutOfRange.Count == 0)
            return true;

        // One link reads "A link is outside of the new range."; three read "There are 3 links
        // outside of the new range."
        var message = (linksOutOfRange.Count == 1 ? "A link is" : $"There are {linksOutOfRange.Count} links") + " outside of the new range." + Str.Nl2 + "Do you want to continue?";
        var dialog = NavigationService.CreateMessageDialog();
        dialog.Configure(MessageBox.WarningWithCancel(message, "Warning", buttonOrder: MessageBoxButtonOrder.YesNoCancel));
        var result = await dialog.ShowDialog();
        // Only Yes continues; No, Cancel or any other result returns false.
        return result == DialogResult.Yes;
    }

    // Utility functions....................................................................................................

    /// <summary>
    /// Determines whether the given scene can merge with an adjacent scene and returns the scene that can.
    /// </summary>
    static bool TryFindMergeable(ISceneRecord scene, List<ISceneRecord> mergeCandidates, out ISceneRecord? mergeable, out bool isMergeableBefore)
    {
        // The outputs are reset first, so every false return leaves mergeable null and
        // isMergeableBefore false.
        mergeable = null;
        isMergeableBefore = false;

        // scene and transcript constraints
        if (scene.Attachment is not Designation designation || designation.Limit is not Limit limit || designation.Parent?.Parent?.Transcript is not Transcript transcript || designation.TryGetTranscriptLines(out var lines) != true)
            return false;

        // begin page/line mode: if there's a scene before, and this is the first line of a page, look before at the last line of the previous page
        var isFirstLine = limit.FirstPageLine.Line == 1;
        if (limit.FirstPageLine.Page > transcript.PageLineRange.BeginPage && isFirstLine)
        {
            foreach (var scene2 in mergeCandidates)
            {
                if (scene2 == scene)
                    continue;

                if (scene2.Attachment is not Designation designation2)
                    continue;

                // highlighter constraint
                if (limit.HighlighterId != designation2.Limit?.HighlighterId)
                    continue;

                // transcript/source constraint
                if (!designation.Parent.IsEquivalent(designation2.Parent))
                    continue;

                // check if the two designations' lines are 'adjacent'
                var lastLineOfDesignation2 = designation2.GetDesignationLines(false).LastOrDefault();
                var indexOfDesignation2 = lastLineOfDesignation2?.Index ?? int.MinValue;
                var firstLineOfDesignation = designation.GetDesignationLines(false).FirstOrDefault();
                var indexOfDesignation = firstLineOfDesignation?.Index ?? int.MinValue;
                if (indexOfDesignation2 + 1 == indexOfDesignation)
                {
                    mergeable = scene2;
                    isMergeableBefore = true;
                    // An earlier neighbour wins, because the later-scene search is never reached
                    // once one is found.
                    return true;
                }
            }
        }

        // end page/line constraint: if there's a scene after, and this is the last line of the page, look after at the first line of the next page
        var indexOfLine = lines.FindLineIndex(limit.LastPageLine);
        // The later-scene search runs only when the designation's last page/line is found among
        // its transcript lines and is not the final line. The next line must start the following
        // page, and the designation's last page must come before the transcript's last page. A
        // candidate's first line index must then directly follow this designation's last one.
        if (indexOfLine >= 0 && indexOfLine < lines.Count - 1 && limit.LastPageLine.Page + 1 == lines[indexOfLine + 1].Page && limit.LastPageLine.Page < transcript.PageLineRange.EndPage)
        {
            foreach (var scene2 in mergeCandidates)
            {
                if (scene2 == scene)
                    continue;

                if (scene2.Attachment is not Designation designation2)
                    continue;

                // highlighter constraint
                if (limit.HighlighterId != designation2.Limit?.HighlighterId)
                    continue;

                // transcript/source constraint
                if (!designation.Parent.IsEquivalent(designation2.Parent))
                    continue;

                // check if the two designations' lines are 'adjacent'
                var lastLineOfDesignation = designation.GetDesignationLines(false).LastOrDefault();
                var indexOfDesignation = lastLineOfDesignation?.Index ?? int.MinValue;
                var firstLineOfDesignation2 = designation2.GetDesignationLines(false).FirstOrDefault();
                var indexOfDesignation2 = firstLineOfDesignation2?.Index ?? int.MinValue;
                if (indexOfDesignation + 1 == indexOfDesignation2)
                {
                    mergeable = scene2;
                    isMergeableBefore = false;
                    return true;
                }
            }
        }

        // No adjacent candidate was found in either direction.
        return false;
    }

}
