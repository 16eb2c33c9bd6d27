/*
 * Imports deposition DTOs into the case repository in three stages. First it builds deposition
 * records, then inserts them together with their transcripts, segments and limits, and finally
 * copies media found beside the imported file into the case. Import runs GetDepositions,
 * InsertDepositions and then CopyFiles, with 35%, 40% and 25% of the progress range. A dictionary
 * of records to insert, keyed by media ID, and a list of media keys are passed between the first
 * two stages, and both stages add to the key list. A failure in one source is recorded as an
 * import exception and that source is skipped, while cancellation always propagates to the caller.
 */
using System.Text.RegularExpressions;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Dto;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Utils;
using OblaRo.ViewModels;
namespace OblaRo.IO.Import;
public partial class DepositionMediaImport : MediaImportBase<DepositionDto>
{    
    public DepositionMediaImport(IReadOnlyArray<DepositionDto> sources, IFileImport file) : base(sources, file) {
        DisplayName = "Depositions";
    }

    public override async Task Import(IExecutionStatus status) {
        // Shared by both stages: GetDepositions fills the dictionary and adds keys for sources
        // that matched existing records, and InsertDepositions adds keys for the records it
        // inserts.
        Dictionary<MediaId, Deposition> toInsertByMediaId = [];       
        List<MediaDatabaseKey> mediaKeys = [];
        try {
            IReadOnlyArray<Deposition> depos = await GetDepositions(toInsertByMediaId, mediaKeys, status.ToRange(0.35f));

            List<Deposition> unsynched =
            [.. depos.Where(d => !d.IsTranscriptSynced())];

            IReadOnlyArray<PathChange> mediaToCopy = await InsertDepositions(toInsertByMediaId, mediaKeys, status.ToRange(0.40f));

            // ignore any files already in the synch folder; they should already be in order if there were missing files, but might
            // have been replaced if something changed.
            string synchFolder = ImportContext.CasePaths.SynchedVideosFolder;
            // A source already under the synched-videos folder is dropped so a file is not copied
            // onto itself; a copy still happens when the target path differs from the source.
            mediaToCopy = mediaToCopy.Where(p => { return !ImportContext.FileManager.IsRelativePath(synchFolder, p.From); }).ToReadOnly();

            await ImportContext.FileManager.CopyFiles(mediaToCopy, status.ToRange(0.25f));

            // These are set only when every stage succeeds, and they hold both existing matched
            // records and newly inserted ones.
            ImportedMedia = depos;
            ImportedMediaKeys = mediaKeys.AsReadOnlyArray();

            status.PercentComplete = 1f;
        }
        catch (OperationCanceledException) {
            throw;
        }
        catch (Exception e) {
            status.Exceptions.AddImportExceptions(e, File);
        }
    }

    private async Task<IReadOnlyArray<Deposition>> GetDepositions(Dictionary<MediaId, Deposition> toInsertByMediaId, List<MediaDatabaseKey> mediaKeys, IExecutionStatus status) {
        List<Deposition> depositions = [];

        RecordList<Deposition> existing = [];
        existing.AddRange(await ImportContext.Repository.Read(r => r.Select<Deposition>()));

        // Sources are sorted by media ID with the barcode comparer so records are processed in a
        // stable order. Each source adds an equal share of progress, for example 0.25 each for
        // four sources.
        IReadOnlyArray<DepositionDto> sources = Sources.OrderBy(s => s.MediaId, BarcodeComparer.Default).ToReadOnly();        
        float progressEach = 1f / sources.Count;

        foreach (DepositionDto source in sources) {
            try {
                MediaId depoMediaId;
                status.ThrowIfCancellationRequested();
                // This early skip applies only when the given ID parses and an earlier source in
                // this loop has already added a key for it.
                if (MediaId.TryParse(source.MediaId, MediaIdParseOption.ForceL1Media, out depoMediaId)) {
                    bool mediaKeyAlreadyInDatabase = mediaKeys.Any(k => MediaIdComparer.Default.Equals(k.MediaId, depoMediaId));
                    if (mediaKeyAlreadyInDatabase) {
                        // for deposition super imports, this detects that each file ID is already in the db
                        continue;
                    }
                }
                if(string.IsNullOrWhiteSpace(source.MediaId)) {
                    // This used to add the deposition's media ID; but since it is derived from
                    // the name/date/time, let it re-create it.
                    source.MediaId = Deposition.FormatId(source.DepoFirstName!, source.DepoLastName!, source.Date!, source.Time!);
                }

                // Prepare normalizes lines per page, segment times and line text on the DTO before
                // its values are copied into the record.
                Prepare(source);

                var deposition = ImportContext.Repository.CreateRecord<Deposition>();
                source.CopyTo(deposition, true);
                deposition.RegisteredFrom = File.Path;
                if (File is TranscriptsXmlImport) {
                    if (deposition.Transcript is not null) deposition.Transcript.Filename = File.Filename;
                }

                // A false result is treated as a cancellation by the user, which stops the whole
                // import.
                if (!await source.TryEnsureNameDateAndId(deposition, ImportContext.TranscriptToolkit)) {
                    throw new OperationCanceledException("Import cancelled.");
                }

                // The ID may have changed during the steps above, so it is parsed again. If it no
                // longer parses, the value from the first parse is kept.
                if (MediaId.TryParse(source.MediaId, MediaIdParseOption.ForceL1Media, out var localImportId)) {
                    depoMediaId = localImportId;
                }

                IdImportStatus importStatus = await ImportContext.ConfirmId(deposition);

                if (importStatus == IdImportStatus.DoNotImport_UserCancelled)
                    throw new OperationCanceledException("Import cancelled.");

                // When the ID matches an existing record, that record is reused together with its
                // database ID, and nothing is queued for insertion.
                if (importStatus == IdImportStatus.DoNotImport_MatchesExisting) {
                    Deposition? existingDeposition = (await existing.FindByMediaId(deposition.Id, new FindMediaOptions(RecordRange.First), status.CancellationToken))
                        .FirstOrDefault() as Deposition;
                    if (existingDeposition is null) {
                        throw new ImportException($"Unable to find matching transcript with ID '{deposition.Id}'.", File);
                    }
                    else {
                        mediaKeys.Add(new MediaDatabaseKey(existingDeposition.DatabaseId, depoMediaId));
                        depositions.Add(existingDeposition);
                    }
                    continue;
                }

                // Any status that reaches this point must carry the import flag.
                Guard.IsTrue(importStatus.HasFlag(IdImportStatus.Flag_Import), "isImportStatus");

                // A second source with the same media ID raises an exception that the catch below
                // records, so only the first of the two is imported.
                if (toInsertByMediaId.ContainsKey(depoMediaId)) {
                    throw new ImportException($"Transcript with ID '{depoMediaId}' was already added for import. There may have been conflicting IDs in the imported files.", File);
                }
                else {
                    toInsertByMediaId.Add(depoMediaId, deposition);
                    depositions.Add(deposition);
                    continue;
                }
            }
            catch (OperationCanceledException) {
                throw;
            }
            catch (Exception e) {
                status.Exceptions.AddImportExceptions(e, File);
            }
            finally {
                // Progress advances for every source, including sources that are skipped, matched
                // or failed.
                status.PercentComplete += progressEach;
            }
        }
        return depositions.AsReadOnlyArray();
    }

    /// <summary>
    /// Lines per page is changed only when page breaks are detected. Each segment with lines is
    /// rebased to start at zero, and its stop time is raised to at least the span of its lines. For
    /// example, if the first line starts at 120.0 and the last stops at 185.5, the span is 65.5.
    /// </summary>
    static void Prepare(DepositionDto d) {
        if(TryFindLinesPerPage(d, out int linesPerPage))
            d.LinesPerPage = linesPerPage;
        if (d.Segments is not null) foreach (var s in d.Segments) {
            var lines = s.TranscriptLines;
            if (lines is null || lines.Length == 0) continue;
            double s1 = lines[0].VideoStart;
            double s2 = lines[lines.Length - 1].VideoStop - s1;
            s.StartTime = 0;
            if(s.StopTime < s2) s.StopTime = s2;
            for (int i = 0; i < lines.Length-1; i++) {
                Prepare(lines[i], lines[i + 1]);
            }
        }
    }

    static void Prepare(TranscriptLineDto line, TranscriptLineDto? nextLine = null) {
        // Trim trailer white space (and any line #s) in TranscriptLine.Text
        Regex re = GetTrailingLineNumberRegex();
        string? text = line.Text;
        if (text is not null) {
            if (re.Match(text).Success) {
                line.Text = re.Replace(text, "");
            }
        }
    }

    /// <summary>
    /// A page break is inferred each time a line number drops below the previous one, and the
    /// previous number is counted as that page's length. For example, three pages numbered 1 to 25
    /// give two drops, so counts[25] is 2. The last page in a segment is never counted because no
    /// drop follows it.
    /// </summary>
    static bool TryFindLinesPerPage(DepositionDto d, out int linesPerPage) {
        Dictionary<int, int> counts = [];
        if (d.Segments is not null) foreach (var s in d.Segments) {
            var lines = s.TranscriptLines;
            if (lines is null) continue;
            int lastLine = 1;
            foreach (var l in lines) {
                int line = l.Line;
                if (line < lastLine) { // ie., new page
                    if (counts.TryGetValue(lastLine, out int count)) {
                        counts[lastLine] = ++count;
                    }
                    else {
                        counts.Add(lastLine, 1);
                    }
                }
                lastLine = line;
            }
        }
        // With no detected page break, false is returned and the DTO keeps its own LinesPerPage
        // value.
        if (counts.Count == 0) {
            linesPerPage = 0;
            return false;
        }
        // The most frequent page length wins. On a tie, the entry that comes later in enumeration
        // order is kept.
        int linesOnMostCommonPage = counts.Aggregate((x, y) => x.Value > y.Value ? x : y).Key;
        linesPerPage = linesOnMostCommonPage;
        return true;
    }

    private static Regex GetTrailingLineNumberRegex() => new("""\s\s\s\s+\d?\s*$""");

    async Task<IReadOnlyArray<PathChange>> InsertDepositions(Dictionary<MediaId, Deposition> toInsertByMediaId, List<MediaDatabaseKey> mediaKeys, IExecutionStatus status) {
        status.ThrowIfCancellationRequested();
        if (toInsertByMediaId.Count == 0)
            return ReadOnlyArray<PathChange>.Empty;

        float progressEach = 1f / toInsertByMediaId.Count;
        IReadOnlyArray<DepositionDto> sources = Sources.OrderBy(s => s.MediaId, BarcodeComparer.Default).ToReadOnly();
        // All inserts share one read-write context and are committed once at the end. Depositions
        // are inserted first, and the keys are built afterwards from each record's DatabaseId.
        using (IRepositoryReadWriteContext repo = await ImportContext.Repository.OpenReadWrite()) {
            await repo.Insert(toInsertByMediaId.Values.ToReadOnly());
            foreach (var kv in toInsertByMediaId) {
                mediaKeys.Add(new MediaDatabaseKey(kv.Value.DatabaseId, kv.Key));
            }
            // Insert all toInsert.Transcripts, Segments, and Limits
            IReadOnlyArray<Deposition> toInsert = toInsertByMediaId.Values.ToReadOnly();
            IReadOnlyArray<Transcript> transcripts = toInsert.SelectToReadOnly(d => d.Transcript!);
            await repo.Insert(transcripts);
            IReadOnlyArray<DepositionSegment> segments = toInsert.SelectMany(d => d.Children.ReadOnly).ToReadOnly();
            await repo.Insert(segments);
            // Every segment is expected to have a Limit, and every deposition a Transcript.
            IReadOnlyArray<ILimit> limits = segments.SelectToReadOnly(s => s.Limit!);
            await repo.Insert(limits);
            
            await repo.CommitChanges();
        }

        List<PathChange> mediaToCopy = [];
        // Media lookup may prompt the user and may update segment filenames, so it runs before the
        // XML files are written. That way the filenames it sets on the DTOs appear in the saved
        // XML.
        foreach (Deposition? deposition in toInsertByMediaId.Values.WhereNotNull()) {
            IReadOnlyArray<PathChange> result = await FindUnmatchedFileCandidates(deposition);
            mediaToCopy.AddRange(result);
        }

        foreach (var kv in toInsertByMediaId) {
            TranscriptDto transcriptDto = new();
            // The source DTO is found by media ID. If none matches, the code falls back to a DTO
            // whose Date equals the key text.
            DepositionDto depoDto = sources.FirstOrDefault(s => IdComparer.Default.Equals(s.MediaId, kv.Key.ToString()))
                ?? sources.FirstOrDefault(s => s.Date == kv.Key.ToString())!;
            // The DTO receives the record's final ID and is saved alone, inside a transcript
            // wrapper, to the path of the deposition's transcript file.
            depoDto.MediaId = kv.Value.Id;
            transcriptDto.Depositions = [depoDto];
            string path = kv.Value.Transcript!.GetAbsoluteFilePath() ?? throw new Exception("Transcript has missing or invalid path.");
            XmlUtil.Save(transcriptDto, path, ImportContext.FileManager);
            status.PercentComplete += progressEach;
        }
        return mediaToCopy.AsReadOnlyArray();
    }

    /// <summary>
    /// This returns copy pairs for segments whose media file cannot be found. It returns nothing
    /// when every segment already has media or when the import folder cannot be determined.
    /// </summary>
    private async Task<IReadOnlyArray<PathChange>> FindUnmatchedFileCandidates(Deposition deposition) {
        string? newSourcePath = File?.Path;
        string? newSourceFolder = Path.GetDirectoryName(newSourcePath ?? string.Empty);
        string originalSourceFile = Path.GetFileName(newSourcePath ?? string.Empty);
        string casePath = ImportContext.CasePaths.GetAbsoluteFolderPath(CaseFolder.SynchedVideos);

        var segments = deposition.Children.ReadOnly;

        var unmatchedSegments = segments.Where(s => !s.TryFindExistingMediaPath(out _)).ToReadOnly();
        if (unmatchedSegments.Count == 0 || newSourceFolder is null) {
            return ReadOnlyArray<PathChange>.Empty;
        }

        Dictionary<DepositionSegment, string> found = [];
        IReadOnlyArray<string> extensions = ImportContext.AppSettings.MediaRegistration.AudiovisualFileExtensions;

        // A single unsynced segment is matched by the imported file's name with a media extension.
        // The synched-videos folder is searched first, and a hit there is accepted only when it
        // lies directly in that folder. Otherwise the import folder is searched.
        if (segments.Count == 1 && !segments[0].IsTranscriptSynced()) {
            if(ImportContext.FoundMediaRemapping == ImportedMediaRemapping.IgnoreMediaFoundInImportFolder) {
                return ReadOnlyArray<PathChange>.Empty;
            }
            string newFilename = Path.ChangeExtension(originalSourceFile, ".mpg");
            if (PathHelper.TryFindExistingPath(newFilename, casePath, out var foundMedia, extensions)) {
                string folder = Path.GetDirectoryName(foundMedia)!;
                if (ImportContext.FileManager.Paths.Comparer.Equals(casePath, folder)) {
                    found.Add(segments[0], foundMedia);
                }
            }
            else if (PathHelper.TryFindExistingPath(newFilename, newSourceFolder, out var onceRemappedMedia, extensions)) {
                found.Add(segments[0], onceRemappedMedia);
            }
        }

        // If the user has chosen to ignore media and nothing was found above, the search stops
        // here.
        if (found.Count == 0 && ImportContext.FoundMediaRemapping == ImportedMediaRemapping.IgnoreMediaFoundInImportFolder) {
            return ReadOnlyArray<PathChange>.Empty;
        }
        
        // Synced segments are matched by the file name of their expected path, searched in the
        // import folder. This cannot repeat the single-segment case above, because that case
        // applies only to an unsynced segment.
        foreach (var kv in unmatchedSegments.Where(s => s.IsTranscriptSynced()).ToDictionary(k => k, v => v.GetAbsoluteFilePath()!)) {
            if (PathHelper.TryFindExistingPath(Path.GetFileName(kv.Value), newSourceFolder, out var newSourcePathString, extensions)) {
                found.Add(kv.Key, newSourcePathString);
            }
        }

        if (found.Count == 0) {
            return ReadOnlyArray<PathChange>.Empty;
        }

        // DTO does not contain file names until now; but now we know the full paths, just get the names
        // were the source paths are.
        // NOTE that if the matched files are already in the synced folder, no copying is done.
        if (ImportContext.FoundMediaRemapping != ImportedMediaRemapping.CopyMediaFoundInImportFolder) {
            // The user is asked unless they have already chosen to copy all files. "No" returns
            // nothing, and with apply-to-all it ignores media for the rest of the import. "Cancel"
            // aborts the whole import, and "Copy Files" with apply-to-all skips this prompt from
            // then on.
            IMessageBoxViewModel message = ImportContext.NavigationService.CreateMessageDialog();

            string these = found.Count == 1 ? "file was" : "files were";
            string[] foundFilenames = [.. found.Values.Select(f => Path.GetFileName(f))];
            string messageText = $"The following media {these} found in the folder with the imported transcript:"
                    + Str.Nl2 + foundFilenames.Join(Str.Nl, 5) + Str.Nl2 + "Do you want to copy these files into the case folder now?";
            message.Configure(messageText, "Found Associated Media", "Copy Files", "Do Not Copy", "Cancel");
            message.Icon = MessageBoxIcon.Question;
            message.IsApplyToAllVisible = true;
            message.ButtonOrder = MessageBoxButtonOrder.CancelNoYes;
            DialogResult answer = await message.ShowDialog();
            if (answer == DialogResult.No) {
                if (message.ApplyToAll)
                    ImportContext.FoundMediaRemapping = ImportedMediaRemapping.IgnoreMediaFoundInImportFolder;
                return ReadOnlyArray<PathChange>.Empty;
            }
            else if (answer == DialogResult.Cancel) {
                throw new OperationCanceledException();
            }
            if (message.ApplyToAll)
                ImportContext.FoundMediaRemapping = ImportedMediaRemapping.CopyMediaFoundInImportFolder;
        }

        // store the paths of media to copy for later
        List<PathChange> mediaToCopy = [];

        List<IRecord> toUpdate = [];
        // Each matched segment takes the found file's name, and the matching DTO segment is
        // updated when it can be found. The first segment's name is also given to the deposition.
        // The copy target is the segment's absolute path, which is built after the new name is
        // set.
        foreach (var kv in found) {
            var segment = kv.Key;
            var foundFilePath = kv.Value;
            var newFilename = Path.GetFileName(foundFilePath);

            segment.Filename = newFilename;
            toUpdate.Add(segment);
            var segmentDto = Sources.FirstOrDefault(s => s.MediaId == deposition.Id)?.Segments?.FirstOrDefault(s => s.Id == segment.BarcodeId);
            if (segmentDto is not null)
                segmentDto.Filename = newFilename;

            if (segment == deposition.Children.FirstOrDefault()) {
                deposition.Filename = segment.Filename;
                toUpdate.Add(deposition);
            }

            string? newPath = segment.GetAbsoluteFilePath();
            mediaToCopy.Add(new PathChange(foundFilePath, newPath!));
        }

        // The filename changes are saved in a separate read-write context, because the insert
        // context has already been closed.
        using (IRepositoryReadWriteContext repo = await ImportContext.Repository.OpenReadWrite()) {
            await repo.Update(toUpdate.AsReadOnlyArray());
            await repo.CommitChanges();
        }

        return mediaToCopy.AsReadOnlyArray();
    }
}
