/*
 * Provides the base for text-file exports. The generic layer holds the records to export. The
 * non-generic layer holds the export context, a display name taken from the file name, and mutable
 * current-item state that CopyTo carries between instances. Export checks for cancellation and
 * then runs the OnComplete hook, which does nothing unless a subclass overrides it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using OblaRo.Models;
using OblaRo.Data;
using OblaRo.Collections;
using OblaRo.Threading;

namespace OblaRo.IO.Export
{
    public abstract class TextExport<TRecord> : TextExport
        where TRecord : class, IRecord
    {
        public TextExport(IReadOnlyArray<TRecord> records, string outputPath, IExportContext exportContext)
            : base(outputPath, exportContext)
        {
            Records = records;
        }

        public IReadOnlyArray<TRecord> Records { get; }
    }

    public abstract class TextExport : TaggedTextFile, IExportToFile
    {   
        protected TextExport(string path, IExportContext exportContext)
            : base(path, exportContext.FileManager)
        {
            this.ExportContext = exportContext;

            // Filename may be null, so DisplayName falls back to an empty string.
            this.DisplayName = this.Filename ?? string.Empty;
        }

        public Highlighter CurrentHighlighter { get; set; }

        public Designation CurrentDesignation { get; set; }

        public string CurrentMediaId { get; set; }

        public IndexedList<IMediaRecordWithFile> PendingMedia { get; } = new IndexedList<IMediaRecordWithFile>();

        public bool IsDesignation { get; set; }

        public IExportContext ExportContext { get; }

        public string DisplayName { get; }

        public event EventHandler<ProgressEventArgs> Progress;

        public abstract IExportToFile Clone(string newOutputPath, bool deepCopy = false);

        /// <summary>
        /// Carries in-progress state into another TextExport. The highlighter, designation and
        /// media id are assigned, while pending media is added through AddRange.
        /// </summary>
        public virtual void CopyTo(TextExport destination)
        {
            destination.CurrentHighlighter = this.CurrentHighlighter;
            destination.CurrentDesignation = this.CurrentDesignation;
            destination.CurrentMediaId = this.CurrentMediaId;
            destination.PendingMedia.AddRange(this.PendingMedia.ReadOnly);
        }

        public virtual async Task Export(IExecutionStatus status)
        {
            var errors = new List<Exception>();
            
            try
            {
                // A cancelled status throws here, before OnComplete runs.
                status.ThrowIfCancellationRequested();
                await OnComplete(status);
            }
            finally
            {
                if (errors.Count > 0)
                {
                    throw new AggregateException(errors);
                }
            }
        }

        protected virtual Task OnComplete(IExecutionStatus status)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Handlers run synchronously on the caller's thread, and nothing happens when no handler
        /// is attached.
        /// </summary>
        protected void OnProgress(float percent, string status) {
            Progress?.Invoke(this, new ProgressEventArgs(percent, status)); 
        }
    }
}
