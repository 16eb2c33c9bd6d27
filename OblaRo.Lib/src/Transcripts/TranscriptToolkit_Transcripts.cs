/*
 * Builds transcript line, segment, info-edit and sync-problem view models through factories, and
 * saves an edited transcript. Saving runs in a fixed order: sync times in the line models are
 * corrected, and the transcript XML is loaded and refilled. The XML is then written with a capped
 * number of sync backups, and only after that are the segments, limits, deposition and transcript
 * stored in the repository. Whether any segments were passed decides between the synced and
 * unsynced paths, for both the XML and the database.
 */
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Dto;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using IRepository = OblaRo.Services.IRepository;

namespace OblaRo.Transcripts;
using static PageLine;

public partial class TranscriptToolkit
{
    /// <summary>
    /// The settings are read from the app settings on every access.
    /// </summary>
    public DesignationSettings Settings => OblaRoContext.AppSettings.Designations;

    // Transcript UI........................................................................................................

    public List<ITranscriptLineViewModel> CreateLineModels(IReadOnlyList<TranscriptLine> lines, Deposition deposition)
    {
        return lines
            .GroupBy(l => l.PgLn)
            .Select(g => g.First())
            .Select((l, i) => CreateLineModel(l, deposition, i))
            .ToList();
    }

    public ITranscriptLineViewModel CreateLineModel(TranscriptLine line, Deposition deposition, int lineIndex)
    {
        var vm = _lineFactory(deposition);
        vm.Item = line;
        vm.LineIndex = lineIndex;
        return vm;
    }

    public ITranscriptSegmentViewModel CreateSegmentModel(DepositionSegment segment)
    {
        return _segmentFactory(segment);
    }

    public IEditTranscriptInfoViewModel CreateEditTranscriptInfoDialog()
    {
        return _editTranscriptInfoModelFactory();
    }

    public ITranscriptSyncProblemViewModel CreateSyncProblemModel(TranscriptSyncProblem problem, string details, IReadOnlyList<ITranscriptLineViewModel> lines, PageLineRange range)
    {
        return _syncProblemModelFactory(problem, details, lines, range);
    }

    // Save operation.......................................................................................................

    public async Task SaveTranscript(Deposition depo, IReadOnlyList<ITranscriptSegmentViewModel> segments, IReadOnlyList<ITranscriptLineViewModel> lines, IRepository repository)
    {
        var transcript = depo.Transcript;
        if (transcript is null)
            throw new Exception("No transcript content was found.");

        // Any segment view model marks the transcript as synchronized; an empty list takes the
        // unsynced path.
        var isSynchronized = segments.Count > 0;

        // correct any uncontinuous sync times 
        lines.ToItems().CorrectSyncTimes();

        // load the corresponding xml transcript dto
        if (!TryLoadTranscriptDto(depo, out var transcriptDto, doNotCopyToRecords: true))
            throw new FileNotFoundException("The transcript XML file could not be loaded from the path: '" + transcript.GetAbsoluteFilePath() + "'");

        // The XML must hold exactly one deposition; none or several throw as not valid.
        var firstRealDepo = transcriptDto.Depositions?.Length == 1 ? transcriptDto.Depositions[0] : null;
        if (firstRealDepo is null)
            throw new FileNotFoundException("The transcript XML file is not valid: '" + transcript.GetAbsoluteFilePath() + "'");

        var firstDepo = firstRealDepo;

        if (!isSynchronized)
            FillTranscriptDtoUnsynced(firstDepo, transcript, lines);
        else
            FillTranscriptDtoSynced(firstDepo, transcript, segments, lines);

        // The XML file is written before any of the database saves below run.
        SaveTranscriptDto(transcriptDto, transcript, OblaRoContext.AppSettings.Designations.MaxSyncBackupCount);

        if (!isSynchronized)
            await SaveDepositionUnsynced(depo, transcript, repository);
        else
        {
            // typecast view models to segments
            var segments2 = segments.SelectToReadOnlyWhereNotNull(static s => s.Item);
            await SaveDepositionSynced(depo, transcript, segments2, repository);
        }
    }

    async Task SaveDepositionSynced(Deposition depo, Transcript transcript, IReadOnlyList<DepositionSegment> segments, IRepository repository)
    {
        var limits = segments.SelectToReadOnlyWhereNotNull(s => s.Limit);

        // check condition
        Guard.IsTrue(segments.Count > 0, "hasSegments");

        // setup the top-level deposition
        var firstSegment = segments[0];

        // read the segments currently stored for the deposition
        var allOldSegments = await repository.Read(r => depo.GetChildren(r));
        // Old segments whose AutoId is missing from the new list are deleted. Old ids 1, 2, 3 and
        // new ids 2, 3, 4 delete segment 1 only.
        var newSegmentIds = segments.SelectToReadOnly(s => s.AutoId);
        var oldSegmentIds = allOldSegments.SelectToReadOnly(s => s.AutoId);

        // delete any segments that are in the database but not in the new segments
        var deletedSegmentIds = oldSegmentIds.Except(newSegmentIds).ToReadOnly();

        var deletedSegments = allOldSegments.Where(s => deletedSegmentIds.Contains(s.AutoId)).ToReadOnly();
        if (deletedSegments.Count > 0)
        {
            Log.Info($"Updated segment collection: [{oldSegmentIds}] -> [{newSegmentIds}]; deleted [{deletedSegmentIds}]", LogAspect.Transcript_Synching);

            var deleteParam = new DeleteRecordsCommandParameter
            {
                Records = deletedSegments,
                SuppressConfirmationPrompt = true,
                SuppressNotifications = true,
            };
            // Deletion runs through the shared command with its confirmation prompt and
            // notifications switched off.
            await CommandManager.Commands.DeleteRecords.Execute(deleteParam);

            // add some padding allowing the save to catch up
            await Task.Delay(500);
        }

        // set the deposition path info from the first segment
        depo.Filename = firstSegment.Filename;
        // The deposition takes its file name and relative path from the first segment.
        depo.RelativePath = firstSegment.RelativePath;

        // overwrite the link between segments and depo
        depo.Children.SetItems(segments.ToReadOnly(), default);
        // The children are replaced by the new segments in their given order and then renumbered.
        depo.Children.ReassignDisplayOrder();

        // save new data
        using var repo = await repository.OpenReadWrite();
        // Every record is saved through one read-write context and committed together at the end.
        await repo.Save(segments);
        await repo.Save(limits);
        await repo.Save(depo);
        await repo.Save(transcript);
        await repo.CommitChanges();
    }

    async Task SaveDepositionUnsynced(Deposition depo, Transcript transcript, IRepository repository)
    {
        // the unsynced deposition should only have one segment
        var segments = depo.Children.ReadOnly;
        // The unsynced path requires exactly one segment that isn't transcript-synced and fails
        // the guard otherwise.
        Guard.IsTrue(segments.Count == 1 && !segments[0].IsTranscriptSynced(), "hasSingleUnsynchedSegment");

        var limits = segments.SelectToReadOnlyWhereNotNull(s => s.Limit);

        // save new data
        using var repo = await repository.OpenReadWrite();
        await repo.Save(segments);
        await repo.Save(limits);
        await repo.Save(depo);
        await repo.Save(transcript);
        await repo.CommitChanges();
    }

    static void FillTranscriptDtoSynced(DepositionDto depoDto, Transcript transcript, IReadOnlyList<ITranscriptSegmentViewModel> segments, IReadOnlyList<ITranscriptLineViewModel> lines)
    {
        Guard.IsTrue(segments.Count > 0, "hasSegments");

        // Sync...............................................................................................................

        // fill the xml transcript dto with new pgln/sync times
        var segmentDtos = CreateSegmentDtos(segments, lines);
        depoDto.Segments = segmentDtos.ToArray();
        depoDto.SyncInfo = Dto.Dto.Create(transcript.SyncInfo);
        // The XML segments are rebuilt from the view models, and sync info and history are copied
        // from the transcript. The check that follows requires the segment DTOs' transcript lines
        // to add up to the number of line view models.
        depoDto.SyncHistory = Dto.Dto.CreateEach(transcript.SyncHistory);

        // integrity check
        Guard.IsTrue((depoDto.Segments?.Sum(s => s.TranscriptLines?.Length ?? 0) ?? 0) == lines.Count, "allLinesAccountedFor");
    }
}
