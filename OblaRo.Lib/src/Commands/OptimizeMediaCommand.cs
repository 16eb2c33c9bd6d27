/*
 * Lets the user re-encode the files behind selected media records and put each result in place of
 * its source. Execution picks one group of records: documents with shared files first, then
 * audiovisual parents, then segments. It expands audiovisual parents into their child segments and
 * settles on one media kind from the distinct file paths, dropping records of other kinds when the
 * selection is mixed. A dialog view model, seeded with default parameters for that kind, gathers
 * settings, and the parameter type the dialog returns chooses the PDF loop or the audiovisual
 * loop. Both loops write to a temporary file, unload the source, optionally keep a backup, replace
 * the source and collect per-record errors in the shared execution status, which decides the
 * closing notification.
 */
using OblaRo.Media.Transcripts;
using System.Diagnostics;
using Autofac;
using CommunityToolkit.Mvvm.Messaging;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.ViewModels;
using OblaRo.Threading;

namespace OblaRo.Commands
{
    public interface IOptimizeMediaCommand : ICommand<IRecordCommandParameter> { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IOptimizeMediaCommand))]
    public class OptimizeMediaCommand : RecordCommandBase, IOptimizeMediaCommand
    {
        /// <summary>
        /// Called once per execution, so each run gets its own dialog view model even though the
        /// command itself is registered as a single instance.
        /// </summary>
        private readonly Func<IOptimizeMediaViewModel> _optimizeModelFactory;
        /// <summary>
        /// Called once per PDF run, and that one optimizer then handles every record in the run.
        /// </summary>
        private readonly Func<IPdfOptimizer> _pdfOptimizerFactory;

        public OptimizeMediaCommand(Func<IOptimizeMediaViewModel> optimizeModelFactory, Func<IPdfOptimizer> pdfOptimizerFactory, IMediaContext mediaContext,
            ICommandContext commandContext) : base(commandContext)
        {
            _pdfOptimizerFactory = pdfOptimizerFactory;
            _optimizeModelFactory = optimizeModelFactory;
            MediaContext = mediaContext;

            DisplayName = "Optimize Media";
            IsLongRunning = true;
        }

        /// <summary>
        /// Used to unload files before they are replaced, and to reach the encoder and the probe
        /// for audiovisual work.
        /// </summary>
        private IMediaContext MediaContext { get; }

        protected override bool CanExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext)
        {
            // Replaces the base count-range check: the command is enabled whenever the selection
            // yields at least one record to optimize.
            return GetRecordsToOptimize(param).Any();
        }

        protected override async Task<CommandResult> ExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext, IExecutionStatus status)
        {
            var records = GetRecordsToOptimize(param);
            // Execution reads the records again instead of reusing the enable check's result, so
            // an empty result is guarded here too.
            if (records.None())
            {
                return CommandResult.Cancelled;
            }


            //Flatten records
            if (records.OfType<IAudiovisualRecord>().Any())
            {
                // Audiovisual parents are replaced by their child segments, because the
                // audiovisual loop skips anything that is not a segment. Other records pass
                // through in their original order.
                var newRecords = new List<IMediaRecordWithFile>();
                // One read session serves every child lookup and is disposed before the gathered
                // list replaces records.
                using (var repo = await caseContext.Repository.OpenRead())
                {
                    foreach (var mediaRecord in records)
                    {
                        if (mediaRecord is IAudiovisualRecord av)
                        {
                            var segments = await av.GetChildren(repo, false);
                            newRecords.AddRange(segments.ToReadOnly<ISegmentRecord>());
                        }
                        else
                        {
                            newRecords.Add(mediaRecord);
                        }
                    }
                }

                records = newRecords.AsReadOnlyArray();
            }

            //Validate file types and decide optimizer
            var paths = records.SelectDistinctToArray(r => r.GetAbsoluteFilePath()).ToReadOnly();
            // Distinct paths are tested, so records sharing one file are classified once. A kind
            // is chosen only if every path matches it, tested in the order PDF, video, audio. For
            // example, paths a.pdf and b.mp4 match no kind, so the fallback below keeps only the
            // PDF record.
            var isPdf = paths.All(p => CommandContext.FileManager.IsPdfPath(p));
            var isVideo = !isPdf && paths.All(p => CommandContext.FileManager.IsVideoPath(p));
            var isAudio = !isPdf && !isVideo && paths.All(p => CommandContext.FileManager.IsAudioPath(p));
            if (!isPdf && !isVideo && !isAudio)
            {
                // A mixed selection falls back to one kind: PDF if any path is a PDF, otherwise
                // video if any path is a video. Audio is never chosen here, so audio mixed with
                // video keeps only the video, and audio mixed with neither PDF nor video cancels.
                if (paths.Any(p => CommandContext.FileManager.IsPdfPath(p)))
                {
                    // Records are filtered rather than paths, so each kept record still resolves
                    // its own file in the loops below.
                    records = records.Where(r => CommandContext.FileManager.IsPdfPath(r.GetAbsoluteFilePath())).ToReadOnly();
                    isPdf = true;
                }
                else if (paths.Any(p => CommandContext.FileManager.IsVideoPath(p)))
                {
                    records = records.Where(r => CommandContext.FileManager.IsVideoPath(r.GetAbsoluteFilePath())).ToReadOnly();
                    isVideo = true;
                }
                else
                {
                    return CommandResult.Cancelled;
                }
            }

            //Get parameters from user
            var vm = _optimizeModelFactory();
            // The runtime type of the parameter object, not these flags, later decides which loop
            // runs, so each branch must assign the matching type.
            if (isPdf)
            {
                vm.OptimizerParameters = new PdfOptimizerParameters();
            }
            else if (isVideo)
            {
                var defaultParams = new AudiovisualOptimizerParameters();
                // Starts from the MPEG-4 H.264 encoder preset, then applies AAC audio defaults and
                // AVC video defaults for 1080 lines.
                FFmpegEncoderSettings.Mpeg4Video_H264.CopyTo(defaultParams, true);
                defaultParams.SetDefaultAudioQuality(AudioCodec.Aac);
                defaultParams.SetDefaultVideoQuality(VideoCodec.Avc, AudiovisualEncodingParameters.VideoLines_1080p, true);
                vm.OptimizerParameters = defaultParams;
            }
            else if (isAudio)
            {
                var defaultParams = new AudiovisualOptimizerParameters();
                // Audio-only files start from the MPEG-4 AAC preset and receive no video defaults.
                FFmpegEncoderSettings.Mpeg4Audio_Aac.CopyTo(defaultParams, true);
                defaultParams.SetDefaultAudioQuality(AudioCodec.Aac);
                vm.OptimizerParameters = defaultParams;
            }
            else
            {
                return CommandResult.Cancelled;
            }

            // Any result other than Yes, including closing the dialog, cancels before any file is
            // touched.
            if (await vm.ShowDialog() != DialogResult.Yes)
            {
                return CommandResult.Cancelled;
            }


            //Run
            switch (vm.OptimizerParameters)
            {
                // Dispatch depends on the type the dialog leaves in OptimizerParameters. Any other
                // type cancels with no work done.
                case PdfOptimizerParameters p:
                    await OptimizePdfMedia(records, p, status);
                    break;
                case AudiovisualOptimizerParameters p:
                    await OptimizeAudiovisualMedia(records, p, caseContext, status);
                    break;
                default:
                    return CommandResult.Cancelled;
            }

            // When errors were collected and the run was not cancelled, they are marked handled,
            // so this log entry and notice are how they are reported. The command returns
            // Completed in both branches.
            if (status.HasErrors && !status.CancellationToken.IsCancellationRequested)
            {
                status.AreExceptionsHandled = true;
                // The log gets the unwrapped exception's message plus a hint about common causes,
                // and the full exception text goes in as detail.
                var ex = status.Exception?.Unwrap();
                Log.Error($"An error occurred while optimizing.{Str.Nl2}{ex?.Message}{Str.Nl2}Errors may be caused by corrupted or unsupported files, or if a file is open in another app.",
                    LogAspect.Media_Editing, ex?.ToString());
                this.CommandContext.Messenger.Notify("Optimizing finished with errors.");
            }
            else
            {
                this.CommandContext.Messenger.Notify("Optimizing complete.");
            }

            return CommandResult.Completed;
        }

        /// <summary>
        /// Runs each PDF through the optimizer and puts the result at the original path. Records
        /// whose file can't be found are skipped. Cancellation and IO errors end the whole run; any
        /// other failure is added to status and the loop moves on.
        /// </summary>
        private async Task OptimizePdfMedia(IReadOnlyArray<IMediaRecordWithFile> records, PdfOptimizerParameters param, IExecutionStatus status)
        {
            var optimizer = _pdfOptimizerFactory();
            var i = 0;
            foreach (var record in records)
            {
                status.ThrowIfCancellationRequested();
                try
                {
                    if (!record.TryFindExistingMediaPath(out var inPath))
                    {
                        continue;
                    }

                    // The output is written beside the input under the first free name, so no
                    // existing file is overwritten; for example, report.pdf yields
                    // report.optimizing.pdf.
                    var outPath = CommandContext.FileManager.GetFirstAvailableFilePath(Path.ChangeExtension(inPath, ".optimizing.pdf"));
                    // Releases any loaded copy of the input before the optimizer reads it.
                    await MediaContext.UnloadMedia(inPath);

                    //Optimize
                    status.Message = $"Optimizing '{Path.GetFileName(inPath)}'";
                    // Each record works on its own clone, so the dialog's shared parameters never
                    // carry per-file paths.
                    var cloneParams = param.Clone(false);
                    cloneParams.InputFilePath = inPath;
                    cloneParams.OutputFilePath = outPath;
                    await optimizer.Optimize(cloneParams, status.ToRange(0.5f));

                    // Unloads again and runs a collection on each side of the pending finalizers.
                    // Objects that release the file only when finalized then let go of it before
                    // the moves and delete below.
                    await MediaContext.UnloadMedia(inPath);
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();

                    //Make a backup file
                    var backupPath = CommandContext.FileManager.GetFirstAvailableFilePath(Path.ChangeExtension(inPath, ".backup.pdf"));
                    if (param.KeepOriginal)
                    {
                        File.Move(inPath, backupPath);
                    }

                    //Replace
                    await CommandContext.FileManager.DeleteWithRetries(inPath, 1000, 10000);
                    File.Move(outPath, inPath);
                    File.SetCreationTime(inPath, DateTime.Now);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (IOException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    status.Exceptions.Add(e);
                }

                i++;
                // Failed records that were added to status still advance progress here; for
                // example, 3 of 4 records handled reports three quarters.
                status.SetPercentComplete(i, records.Count);
            }
        }

        /// <summary>
        /// Encodes each segment's file with the chosen settings and replaces it. When the container
        /// extension changes, the file is renamed and the segment record, and possibly its parent,
        /// is updated.
        /// </summary>
        private async Task OptimizeAudiovisualMedia(IReadOnlyArray<IMediaRecordWithFile> records, AudiovisualOptimizerParameters param, ICaseContext caseContext, IExecutionStatus status)
        {
            var encoder = MediaContext.MediaProvider.GetAudiovisualEncoder();
            // Each record gets an equal share of progress; for example, four records get a quarter
            // each.
            var progressEach = 1f / records.Count;

            foreach (var record in records)
            {
                status.ThrowIfCancellationRequested();

                try
                {
                    //Only segments are optimized
                    if (record is not ISegmentRecord segment)
                    {
                        continue;
                    }

                    //We're operating on the media inside a segment
                    if (!record.TryFindExistingMediaPath(out var originalPath))
                    {
                        continue;
                    }

                    await MediaContext.UnloadMedia(originalPath);

                    // The probed duration sets the encode range, so the whole file from zero to
                    // its end is processed.
                    var originalInfo = MediaContext.AudiovisualProbe.GetMediaInfo(originalPath, status.CancellationToken);
                    var optimizedParam = param.Clone(false);
                    var range = new TimeRange(TimeSpan.Zero, originalInfo.Duration);
                    var oldExt = Path.GetExtension(originalPath)?.ToLower();
                    var newExt = optimizedParam.Format.ToFileExtension()?.ToLower();
                    // A matching extension lets the output keep the original name. Otherwise it
                    // gets a new name and the records must be updated; for example, clip.avi
                    // encoded to a format whose extension is .mp4 gives isSamePath false.
                    var isSamePath = oldExt == newExt;
                    var optimizedTmpPath = CommandContext.FileManager.GetFirstAvailableFilePath(Path.ChangeExtension(originalPath, ".optimizing" + newExt));

                    //Optimize
                    var timer = Stopwatch.StartNew();
                    var mediaCaption = originalInfo.HasMotionVideo() ? "Video" : "Audio";
                    status.Message = $"Optimizing {mediaCaption.ToLower()}: '{Path.GetFileName(originalPath)}'";
                    // Files without motion video always get audio encoding. Video is re-encoded
                    // only when Reencode is set; otherwise, MPEG-4 files may only have negative
                    // timestamps offset. If no branch runs, no output exists and the check below
                    // throws for this record.
                    if (!originalInfo.HasMotionVideo())
                    {
                        await encoder.EncodeAudio(originalPath, range, optimizedTmpPath, optimizedParam, status.ToRange(progressEach));
                    }
                    else if (param.Reencode)
                    {
                        await encoder.EncodeVideo(originalPath, range, optimizedTmpPath, optimizedParam, status.ToRange(progressEach));
                    }
                    else if (param.OffsetEditLists && CommandContext.FileManager.IsMpeg4Path(originalPath))
                    {
                        await encoder.OffsetNegativeVideoTimestamps(originalPath, optimizedTmpPath, status);
                    }

                    // A missing or empty output counts as a failure for this record. An empty file
                    // is deleted first, so it is not left beside the original.
                    if (!CommandContext.FileManager.IsFile(optimizedTmpPath))
                    {
                        throw new Exception("Failed to create output file.");
                    }

                    var optimizedFileInfo = new FileInfo(optimizedTmpPath);
                    if (optimizedFileInfo.Length == 0)
                    {
                        File.Delete(optimizedTmpPath);
                        throw new Exception("Failed to create output file.");
                    }

                    timer.Stop();
                    var duration = (float)timer.ElapsedMilliseconds / 1000;
                    // The duration is logged in whole seconds.
                    Log.Info($"{mediaCaption} optimization completed in {duration:N0} seconds.", LogAspect.Media_AvEncoding);

                    // The same unload-and-collect step as in the PDF loop, here after encoding, so
                    // the original can be moved or deleted.
                    await MediaContext.UnloadMedia(originalPath);
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();

                    //Make a backup file
                    var backupPath = CommandContext.FileManager.GetFirstAvailableFilePath(Path.ChangeExtension(originalPath, ".backup" + oldExt));
                    if (param.KeepOriginal)
                    {
                        File.Move(originalPath, backupPath);
                    }

                    //Replace
                    var newPath = originalPath;
                    if (!isSamePath)
                    {
                        newPath = CommandContext.FileManager.GetFirstAvailableFilePath(Path.ChangeExtension(originalPath, newExt));
                    }

                    await CommandContext.FileManager.DeleteWithRetries(originalPath, 1000, 10000);
                    File.Move(optimizedTmpPath, newPath);
                    File.SetCreationTime(newPath, DateTime.Now);
                    originalInfo = MediaContext.AudiovisualProbe.GetMediaInfo(newPath, true, status.CancellationToken);

                    // A same-name output needs no record changes.
                    if (isSamePath)
                    {
                        continue;
                    }

                    //Update the media record.
                    segment.Filename = Path.GetFileName(newPath);

                    // The segment's position under its parent is read in a separate read session.
                    var childIndex = await caseContext.Repository.Read(r => segment.GetChildIndex(r));

                    var l1 = segment.Parent;
                    // The parent takes the new file name only when this segment is its first
                    // child, at index 0; later segments leave the parent unchanged.
                    var updateL1 = childIndex == 0 && l1 != null;

                    if (updateL1)
                    {
                        l1.Filename = segment.Filename;
                    }

                    // The parent and the segment are saved in one read-write session and committed
                    // together.
                    using (var repo = await caseContext.Repository.OpenReadWrite())
                    {
                        if (updateL1)
                        {
                            await repo.Save(l1);
                        }
                        await repo.Save(segment);
                        await repo.CommitChanges();
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (IOException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    status.Exceptions.Add(e);
                }
            }

            // Progress is set to complete after the loop, regardless of any records that were
            // skipped.
            status.PercentComplete = 1;
        }


        /// <summary>
        /// Returns one group of records, by priority. The first group is the first-level media
        /// found by FindL1Media that are Documents with IsFileShared set. Next come the selected
        /// audiovisual records, and last the distinct segments found by FindL2Media from selected
        /// clips or segments. The first non-empty group wins, so the result never mixes groups.
        /// </summary>
        private IReadOnlyArray<IMediaRecordWithFile> GetRecordsToOptimize(IRecordCommandParameter param)
        {
            //Prefer documents
            var docs = GetRecords<IMediaRecord>(param).Select(r => r.FindL1Media()).Select(d => d as Document).WhereNotNull().Where(r => r?.IsFileShared ?? false).ToReadOnly();
            if (docs.Count > 0)
            {
                return docs;
            }

            //Prefer parent audiovisual files
            var av = GetRecords<IAudiovisualRecord>(param).ToReadOnly();
            if (av.Count > 0)
            {
                return av;
            }

            //Segments, last as last option in case the user selects a single Document Page or similar shared file
            return GetRecords<IMediaRecord>(param)
                .Where(r => r is IClipRecord || r is ISegmentRecord).Select(r => r.FindL2Media()).WhereNotNull().Select(r => r as ISegmentRecord).WhereNotNull().DistinctByEquivalence()
                .ToReadOnly();
        }
    }
}
