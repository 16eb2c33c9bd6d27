using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace OblaRo.IO.Export
{
    /// <summary>
    /// Base for exports that write one video file: each clip the records give is encoded from its
    /// source video with the export's encoder settings, and the pieces are joined in order.
    /// </summary>
    public abstract class VideoExport<TRecord> : FileBase, IExportToFile
        where TRecord : class, IMediaRecord
    {
        protected VideoExport(TRecord record, string outputPath, AudiovisualEncoderSettings encoding, IExportContext exportContext, IMediaContext mediaContext)
            : this(ReadOnlyArray.AsReadOnlyArrayOf(record), outputPath, encoding, exportContext, mediaContext)
        {
        }

        protected VideoExport(IReadOnlyArray<TRecord> records, string outputPath, AudiovisualEncoderSettings encoding, IExportContext exportContext, IMediaContext mediaContext)
            : base(outputPath, exportContext.FileManager)
        {
            Records = records;
            EncoderSettings = encoding;
            ExportContext = exportContext;
            MediaContext = mediaContext;
            DisplayName = Filename ?? string.Empty;
        }

        public IReadOnlyArray<TRecord> Records { get; }

        public AudiovisualEncoderSettings EncoderSettings { get; }

        public IExportContext ExportContext { get; }

        public IMediaContext MediaContext { get; }

        public string DisplayName { get; }

        public abstract IExportToFile Clone(string newOutputPath, bool deepCopy = false);

        /// <summary>
        /// The pieces of the video, in the order they are played.
        /// </summary>
        protected abstract Task<IReadOnlyArray<VideoExportClip>> GetClips();

        /// <summary>
        /// Each clip is encoded into a temporary file and gets an equal share of the progress; the
        /// joining of the files takes the last share.
        /// </summary>
        public virtual async Task Export(IExecutionStatus status)
        {
            var clips = await GetClips();
            if (clips.Count == 0)
            {
                throw new ExportException("There is no video to export.", this);
            }

            FileManager.EnsureFolder(System.IO.Path.GetDirectoryName(Path));

            var encoder = MediaContext.MediaProvider.GetAudiovisualEncoder();
            var parameters = EncoderSettings.EncodingParameters;
            var each = 1f / (clips.Count + 1);
            var extension = System.IO.Path.GetExtension(Path);

            using var temp = new TempFolder("export", FileManager);
            var parts = new List<string>(clips.Count);

            for (var i = 0; i < clips.Count; i++)
            {
                status.ThrowIfCancellationRequested();

                var clip = clips[i];
                if (!clip.TryFindSourcePath(out var sourcePath))
                {
                    throw new ExportException($"Media file not found for {clip.Record.GetLabel()}.", this);
                }

                status.Message = $"Encoding {clip.Record.GetLabel()}...";
                var partPath = System.IO.Path.Combine(temp.Path, $"{i:D4}{extension}");
                await encoder.EncodeVideo(sourcePath!, clip.TimeRange, partPath, parameters, status.ToRange(i * each, (i + 1) * each));
                parts.Add(partPath);
            }

            status.ThrowIfCancellationRequested();
            status.Message = $"Joining {parts.Count} clips...";
            await encoder.Concatenate(parts, Path, status.ToRange(clips.Count * each, 1f));
        }
    }
}
