using OblaRo.Data;
using OblaRo.Comparers;
using OblaRo.Dto;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using OblaRo.Collections;

namespace OblaRo.IO.Import
{
  /// <summary>
  /// An OblaRo XML notebook.
  /// </summary>
  public class NotebooksXmlImport : XmlImport<Notebook>
  {
    /// <summary>
    /// Initializes the instance.
    /// </summary>
    public NotebooksXmlImport(string path, IImportContext importContext) : base(path, importContext) {  }

    /// <summary>
    /// Initializes the instance with a parent.
    /// </summary>
    public NotebooksXmlImport(string path, Notebook parent, IImportContext importContext) : base(path, parent, importContext) { }

    /// <summary>
    /// Imports the notebook.
    /// </summary>
    public override sealed Task Import(IExecutionStatus status) => Import(ReadOnlyArray<MediaDatabaseKey>.Empty, status);

    /// <summary>
    /// Imports the notebook.
    /// </summary>
    public async Task Import(IReadOnlyArray<MediaDatabaseKey> importedMediaIds, IExecutionStatus status)
    {
      try
      {
        // When the file cannot be loaded, the method returns without recording an error here.
        if (TryLoad(out NotebookExportDto? e) == false)
          return;

        //Before we waste time creating the objects, preflight the documents
        //and see if any contain media keys to search for, and only include
        //notebooks that don't contain native notebook types (i.e embedded colors, etc).
        var notebooks = await CreateNotebooks(e!.Notebooks, importedMediaIds, status);
        // Returning before the repository is opened avoids an empty write when every notebook was
        // skipped.
        if (notebooks.Count == 0)
          return;

        IDisposable? suspension = null;
        try
        {
          // All saves, including nested children and the updated parent, go through this one
          // context and become permanent only at CommitChanges.
          using var repo = await ImportContext.Repository.OpenReadWrite();

          //Don't update update news events for a batch import.
          suspension = Parent?.BeginNotifySuspensionScope(false);

          // Parent is copied to a local so the same instance is used for saving, attaching and
          // reordering.
          var parent = Parent;
          var notebooksArray = notebooks;
          await ImportNotebooks(notebooksArray, parent, repo, status);

          if (parent != null)
          {
            // New notebooks are appended and display order is then reassigned across all children,
            // so each sibling, new or old, holds a unique position.
            parent.Children.AddRange(notebooksArray);
            var updated = parent.Children.ReassignDisplayOrder();
            await repo.Save(parent);
            await repo.Update(updated);
          }

          await repo.CommitChanges();

          return;
        }
        finally
        {
          // Notifications are resumed even on failure. Any exception is recorded in the status and
          // is not rethrown.
          suspension?.Dispose();
        }
      }
      catch (Exception ex)
      {
        status.Exceptions.AddImportExceptions(ex, this);
      }
    }

    private async Task ImportNotebooks(IReadOnlyArray<Notebook> notebooks, Notebook? parent, IRepositoryReadWriteContext repo, IExecutionStatus status)
    {
      if (notebooks.Count == 0)
        return;

      foreach (var notebook in notebooks)
      {
        // Top-level notebooks get a parent ID of 0 when no parent is given.
        notebook.ParentId = parent?.AutoId ?? 0;
      }

      // Children recurse after the save, because each child takes its ParentId from the saved
      // parent's AutoId.
      await repo.Save(notebooks);
      await repo.LoadAssociatedRecords(notebooks);

      //Now that the graph has been loaded, get the next set of notebooks
      //that need to be imported.
      var next = notebooks.Where(n => n.IsAttachmentRequired == false).ToReadOnly();
      foreach (var child in next)
      {
        await ImportNotebooks(child.Children.ReadOnly, child, repo, status);
      }
    }

    private async Task<Notebook?> CreateNotebook(NotebookDto dto, IReadOnlyArray<MediaDatabaseKey> mediaKeys, IExecutionStatus status)
    {
      // The synch-child flag is dropped from imported notebooks, and notebooks marked native are
      // skipped entirely.
      var flags = (NotebookFlags)dto.Flags & ~NotebookFlags.IsSynchChild;
      if (flags.HasFlag(NotebookFlags.IsNative))
        return null;

      var notebook = ImportContext.Repository.CreateRecord<Notebook>();
      notebook.DisplayOrder = dto.DisplayOrder;
      notebook.Flags = flags;

      var attr = dto.Attributes;
      attr?.CopyTo(notebook.GetAttributes(), true);

      //Try to find the media key for the media ID, and name the notebook after it.
      //If it cannot be found, the notebook is not imported.
      if (dto.MediaId != null)
      {
        // A media key found here names the notebook by its database ID and returns at once, so the
        // DTO's own name and child notebooks are ignored for that notebook.
        if (dto.MediaKey.IsEmpty && MediaId.TryParse(dto.MediaId, out MediaId mid))
        {
          var mdbKey = mediaKeys.Find(mid);
          if (mdbKey.IsEmpty == false)
          {
            dto.MediaKey = mdbKey;
            notebook.Name = mdbKey.DatabaseId.ToString();
            return notebook;
          }
          // An ID that parses but matches no key in the given keys drops the notebook and reports
          // it. An ID that does not parse falls through and the notebook is imported using its
          // name.
          Log.Warning("Media Id was unassigned for notebook: " + dto.MediaId, LogAspect.IO_Serializer, null);
          status.Exceptions.Add(new ImportException($"Media ID not found: '{dto.MediaId}'", this));

          return null;
        }
      }

      //Name takes precedence over media id, but only by design.
      if (dto.Name != null)
        notebook.Name = dto.Name;


      var children = notebook.Children;
      var items = await CreateNotebooks(dto.Notebooks, mediaKeys, status);
      children.SetItems(items);

      return notebook;
    }

    /// <summary>
    /// A failure partway through is recorded and the notebooks built so far are still returned.
    /// </summary>
    private async Task<IReadOnlyArray<Notebook>> CreateNotebooks(NotebookDto[]? dtos, IReadOnlyArray<MediaDatabaseKey> mediaKeys, IExecutionStatus status)
    {
      //If we don't have any notebooks to import, return an empty list, so that we don't try to save.
      if (dtos == null || dtos.Length == 0)
        return ReadOnlyArray<Notebook>.Empty;

      var notebooks = new List<Notebook>();
      try
      {
        //Before doing anything, need to search for any media id's to see if they actually exist, so we can embed the media key.
        var recsWithMissingMedia = new List<NotebookDto>();
        FindNotebooksWithMissingMedia(dtos, recsWithMissingMedia);

        // Media IDs that fail to parse are left out of the search, and each ID is looked up only
        // once.
        var keysToFind = recsWithMissingMedia.Select(d =>
        {
          if (MediaId.TryParse(d.MediaId, out MediaId mid))
            return mid;
          return (MediaId?)null;
        })
        .WhereHasValue()
        .Distinct(MediaIdComparer.Default)
        .ToReadOnly();

        // The repository is searched together with the keys passed in, so media imported in the
        // same batch can also be matched.
        var foundKeys = await ImportContext.Repository.Read(r =>
        {
          //We want to find what media Ids we can to make parent/children relationships and attach the media
          //during the save operation. Find any that match our save candidates thus far.
          return r.FindMediaKeys(keysToFind, mediaKeys);
        });

        //Now associate any media keys with the relevant dto objects.
        foreach (var dto in dtos)
        {
          if (MediaId.TryParse(dto.MediaId, out MediaId mid))
          {
            //If the model has the media key, don't stomp it.
            if (dto.MediaKey.IsEmpty)
              dto.MediaKey = foundKeys.Find(mid);
            //Because we have a media ID, we need to set the name from its key.
            //Otherwise we cannot save.
            if (dto.MediaKey.IsEmpty)
            {
              // When no key is found, the notebook is skipped and reported, and the loop moves on
              // to its siblings.
              status.Exceptions.Add(new ImportException($"No media found for notebook: '{mid}'", this));
              continue;
            }
            dto.Name = dto.MediaKey.DatabaseId.ToString();
          }
          var n = await CreateNotebook(dto, mediaKeys, status);
          if (n != null)
            notebooks.Add(n);
        }
      }
      catch (Exception ex)
      {
        status.Exceptions.AddImportExceptions(ex, this);
      }
      return notebooks.AsReadOnlyArray();
    }

    /// <summary>
    /// Only notebooks without a media ID are searched further, so children of a notebook that has
    /// one are never collected.
    /// </summary>
    private static void FindNotebooksWithMissingMedia(NotebookDto[] dtos, List<NotebookDto> results)
    {
      if (dtos != null)
      {
        foreach (var dto in dtos)
        {
          if (dto.MediaId != null)
          {
            if (dto.MediaKey.IsEmpty)
              results.Add(dto);
          }
          else
          {
            FindNotebooksWithMissingMedia(dto.Notebooks, results);
          }
        }
      }
    }
  }
}
