using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Data;

partial class SqliteCaseDatabase
{
    /// <summary>
    /// Selects the child notebooks of the parent, or the top-level notebooks when there is no
    /// parent, in display order. Notebook entries that stand for media come with their media
    /// attached; an entry whose media no longer exists is left out.
    /// </summary>
    public IReadOnlyArray<Notebook> SelectNotebooksWithAttachments(ITransaction txn, Notebook? parent = null, CancellationToken token = default)
    {
        try
        {
            var source = DataContext.RecordSources.Notebooks;
            var range = new RecordRange(new ParentKeyFilter(source, parent?.AutoId ?? 0), RecordOrder.ByDisplayOrder());
            var notebooks = Select(txn, source, range, token).OfType<Notebook>().ToList();

            var entries = notebooks.Where(n => n.IsAttachmentRequired).ToList();
            if (entries.Count > 0)
            {
                var keys = SelectNotebookAttachmentIds(txn, entries.SelectToReadOnly(n => n.AutoId), token);
                var attachments = Select(txn, keys.SelectToReadOnly(k => k.DatabaseId), token)
                    .OfType<IMediaRecord>()
                    .ToDictionary(r => r.DatabaseId.ToString());

                foreach (var entry in entries)
                {
                    if (attachments.TryGetValue(entry.Name, out var attachment))
                    {
                        entry.Attachment = attachment;
                        entry.ClearDirty();
                    }
                }
            }

            foreach (var notebook in notebooks)
                notebook.Parent = parent;

            return notebooks.Where(n => !n.IsAttachmentRequired || n.Attachment != null).ToReadOnly();
        }
        catch (Exception ex)
        {
            HandleError(ex, null, txn.IsRetryAllowed);
            throw;
        }
    }

    /// <summary>
    /// Selects the scenes of the script in display order, each with the media it shows attached.
    /// </summary>
    public IReadOnlyArray<ISceneRecord> SelectScenesWithAttachments(ITransaction txn, IScriptRecord parent, CancellationToken token = default)
    {
        try
        {
            var source = DataContext.RecordSources.L2Media;
            var sceneType = parent.MediaType.GetChildMediaType();
            var range = new RecordRange(new RecordFilterList(new L1IdFilter(parent.AutoId), new MediaTypeInFilter(sceneType)));
            var sceneKeys = SelectFieldByPrimaryKey<int>(txn, source, "L1Id", range, token).Keys
                .SelectToReadOnly(k => parent.DatabaseId.Append(k));

            var scenes = Select(txn, sceneKeys, token)
                .OfType<ISceneRecord>()
                .OrderBy(s => s.DisplayOrder)
                .ToList();

            foreach (var scene in scenes)
                ((IChildRecord)scene).Parent = parent;

            return scenes.ToReadOnly();
        }
        catch (Exception ex)
        {
            HandleError(ex, null, txn.IsRetryAllowed);
            throw;
        }
    }
}
