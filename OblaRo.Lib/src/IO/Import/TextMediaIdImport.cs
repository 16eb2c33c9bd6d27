using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;
using IRepositoryReadContext = OblaRo.Services.IRepositoryReadContext;

namespace OblaRo.IO.Import
{
    /// <summary>
    /// Imports text files that list media IDs, one to a line, into parent records: each [ID=...]
    /// tag starts a new parent (named after the tag by <see cref="TaggedTextImport{TParent,TChild}.CreateParent"/>),
    /// and the media named by the lines under it become its children.
    /// </summary>
    public abstract class TextMediaIdImport<TParent, TChild> : TaggedTextImport<TParent, TChild>
        where TParent : class, IParentRecord
        where TChild : class, IChildRecord, IRecordWithAttachment
    {
        protected TextMediaIdImport(string path, IImportContext importContext)
            : base(path, importContext)
        {
        }

        protected TextMediaIdImport(string path, TParent parent, IImportContext importContext)
            : base(path, parent, importContext)
        {
        }

        /// <summary>
        /// The media found for the lines of the current media ID, not yet committed.
        /// </summary>
        private List<IMediaRecord> Media { get; } = new();

        /// <summary>
        /// The media listed under the previous ID are committed before the ID changes.
        /// </summary>
        protected override async Task OnMediaIdChanging(IExecutionStatus status)
        {
            await base.OnMediaIdChanging(status);
            await CommitChanges(status);
        }

        protected override Task OnChangesCommitted()
        {
            Media.Clear();
            return base.OnChangesCommitted();
        }

        /// <summary>
        /// The first field of the line is the media ID; a line naming no media in the case fails.
        /// </summary>
        protected override async Task ImportLine(TaggedImportLine line, IExecutionStatus status)
        {
            var mediaId = line.DataFields.Count > 0 ? line.DataFields[0]?.Trim() : line.Text?.Trim();
            if (string.IsNullOrEmpty(mediaId))
            {
                return;
            }

            var found = await ImportContext.Repository.Read(r => r.FindByMediaId(mediaId, null, status.CancellationToken));
            if (found.Count == 0)
            {
                throw new TextImportException($"Media not found: {mediaId}", line.LineNumber, this);
            }

            Media.AddRange(found);
        }

        protected override Task<IReadOnlyArray<IMediaRecord>> GetImportedRecords(IRepositoryReadContext txn, IExecutionStatus status)
            => Task.FromResult(Media.AsReadOnlyArray());
    }
}
