/*
 * Imports a delimited text file whose lines may carry tag fields naming a media ID, a deposition
 * and a highlighter, and keeps each of these as current state while each line's data fields go to
 * ImportLine. The non-generic base loads and parses the lines and skips empty ones. It switches
 * the current highlighter or deposition when a line names one, and wraps a media ID switch in the
 * OnMediaIdChanging/OnMediaIdChanged hooks. The generic subclass uses those hooks and OnComplete
 * to commit the records returned by GetImportedRecords, placing them as children under a newly
 * created parent record. TaggedImportLine turns key=value tag fields into the three IDs.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IRepositoryReadContext = OblaRo.Services.IRepositoryReadContext;

namespace OblaRo.IO.Import;

/// <summary>
/// Commits happen once per media ID change and once at the end, so each media ID's records go under
/// their own new parent.
/// </summary>
public abstract class TaggedTextImport<TParent, TChild> : TaggedTextImport
   where TParent : class, IParentRecord
   where TChild : class, IChildRecord, IRecordWithAttachment
{
   public TParent Parent { get; }

   protected TaggedTextImport(string path, IImportContext importContext)
      : this(path, null, importContext)
   {
   }

   protected TaggedTextImport(string path, TParent parent, IImportContext importContext)
      : base(path, importContext)
   {
      Parent = parent;
   }

   protected abstract TParent CreateParent();

   /// <summary>
   /// CreateParent is called on every commit, so a new parent record is made and saved each time
   /// rather than reused. When Parent is set and CanHaveChild accepts the new record, the new
   /// record is nested under Parent, the display order of Parent's children is renumbered, and
   /// Parent and the renumbered siblings are saved before the new record itself.
   /// </summary>
   protected virtual async Task<TParent> GetCurrentParent(IRepositoryReadWriteContext repo, CancellationToken token)
   {
      TParent parent = Parent;

      var childParent = CreateParent();

      if(parent?.CanHaveChild(childParent) == true)
      {
         var childParentAsChild = childParent as IChildRecord;
         // Nesting needs the new parent to also be an IChildRecord; a TParent that is not one
         // fails this guard.
         Guard.IsNotNull(childParentAsChild, nameof(childParentAsChild));

         childParentAsChild.Parent = parent;
         parent.Children.Add(childParent);

         // The new record is left out here because it is saved on its own below, after Parent.
         var updatedSiblings = parent.Children
            .ReassignDisplayOrder()
            .Except<IRecord>([childParent])
            .ToReadOnly();

         await repo.Save(parent);
         await repo.Update(updatedSiblings);
      }

      await repo.Save(childParent);

      return childParent;
   }

   /// <summary>
   /// The parent's own CreateChild decides the record type; anything that is not a TChild fails the
   /// guard.
   /// </summary>
   protected virtual TChild CreateChild(IMediaRecord attachment, TParent parent)
   {
      TChild child = parent.CreateChild() as TChild;
      Guard.IsNotNull(child, nameof(child));

      child.Attachment = attachment;
      child.Parent = parent;

      return child;
   }

   protected virtual Task OnChangesCommitted() => Task.CompletedTask;

   protected virtual Task OnChangesCommitting() => Task.CompletedTask;

   protected virtual Task SaveRecords(IRepositoryReadWriteContext repo, IExecutionStatus status) => Task.CompletedTask;

   protected abstract Task<IReadOnlyArray<IMediaRecord>> GetImportedRecords(IRepositoryReadContext txn, IExecutionStatus status);

   /// <summary>
   /// A read-only lookup runs first, and if it finds no records the method returns before any hook
   /// runs or the status is touched. The committing hook, the save and the committed hook each have
   /// their own try, so a failure in one is recorded in status.Exceptions and the next phase still
   /// runs. Cancellation is rethrown and stops the whole commit.
   /// </summary>
   protected async Task CommitChanges(IExecutionStatus status)
   {
      using(var txn = await ImportContext.Repository.OpenRead())
      {
         var records = await GetImportedRecords(txn, status.ToRange(0.34f));

         if(records.Count == 0)
            return;
      }

      try
      {
         await OnChangesCommitting();
      }
      catch(OperationCanceledException)
      {
         throw;
      }
      catch(Exception ex)
      {
         status.Exceptions.AddImportExceptions(ex, this);
      }

      try
      {
         status.Message = "Saving changes...";

         using(var repo = await ImportContext.Repository.OpenReadWrite())
         {
            await SaveChanges(repo, status.ToRange(0.66f));
            // Reached only when SaveChanges returns normally; if SaveChanges throws, no commit is
            // made and the error is recorded below.
            await repo.CommitChanges();
         }
      }
      catch(OperationCanceledException)
      {
         throw;
      }
      catch(Exception ex)
      {
         status.Exceptions.AddImportExceptions(ex, this);
      }

      try
      {
         await OnChangesCommitted();
      }
      catch(OperationCanceledException)
      {
         throw;
      }
      catch(Exception ex)
      {
         status.Exceptions.AddImportExceptions(ex, this);
      }

      status.Message = string.Empty;
      status.PercentComplete = 1;
   }

   /// <summary>
   /// The records are fetched again inside the read-write context. SaveRecords runs first, then
   /// GetCurrentParent makes the parent. Each media record gets one child, and the children are
   /// appended to the parent, renumbered, inserted, and then updated with the parent's other
   /// children.
   /// </summary>
   protected virtual async Task SaveChanges(IRepositoryReadWriteContext repo, IExecutionStatus status)
   {
      try
      {
         var transcripts = await GetImportedRecords(repo, status.ToRange(0.34f));

         if(transcripts.Count > 0)
         {
            await SaveRecords(repo, status);

            var parent = await GetCurrentParent(repo, status.CancellationToken);

            var children = new List<TChild>();

            foreach(var attachment in transcripts)
            {
               var child = CreateChild(attachment, parent);
               children.Add(child);
            }

            var castChildren = children.AsReadOnlyArray();

            parent.Children.AddRange(castChildren);

            // The renumbered list includes the newly inserted children, so they are updated again
            // right after their insert.
            var parentChildren = parent.Children.ReassignDisplayOrder();

            await repo.Insert(castChildren);
            await repo.Save(parent);
            await repo.Update(parentChildren);

            status.PercentComplete = 1;
         }
      }
      catch(OperationCanceledException)
      {
         throw;
      }
      catch(Exception)
      {
         throw;
      }
   }

   /// <summary>
   /// Import sets CurrentMediaId to the new value before calling this, so by the time this commit
   /// runs, CurrentMediaId already holds the new ID.
   /// </summary>
   protected override Task OnMediaIdChanged(IExecutionStatus status)
   {
      return CommitChanges(status);
   }

   protected override Task OnComplete(IExecutionStatus status)
   {
      return CommitChanges(status);
   }
}

/// <summary>
/// Holds the tag state (media ID, highlighter, deposition) that carries from line to line, so a tag
/// on one line applies to every following line until another line changes it.
/// </summary>
public abstract class TaggedTextImport
   : TextImport<TaggedImportLine>, IImport
{
   public Highlighter CurrentHighlighter { get; set; }
   
   public Deposition CurrentDeposition { get; set; }

   /// <summary>
   /// Starts as the file name without extension, so for "clip07.txt" a line tagged ID=clip07 does
   /// not count as a change.
   /// </summary>
   public string CurrentMediaId { get; set; }
   #region Constructors

   protected TaggedTextImport(string path, IImportContext importContext)
      : base(path, importContext)
   {
      CurrentMediaId = System.IO.Path.GetFileNameWithoutExtension(Filename);
   }

   #endregion Constructors

   #region Methods

   #region IImport

   /// <summary>
   /// Unlike TextImport&lt;TLine&gt;.Import, this loop reports no per-line progress. Any error on a
   /// line, including an unknown highlighter or deposition, is added to status.Exceptions, and the
   /// rest of that line is skipped. A cancellation caught inside the loop is swallowed here, but
   /// the check at the top of the next pass throws it.
   /// </summary>
   public override async Task Import(IExecutionStatus status)
   {
      status.ThrowIfCancellationRequested();
      
      var lines = LoadLines(status);
      
      lines = await OnLinesLoaded(lines, status);

      var highlighters = ImportContext.TranscriptToolkit.Highlighters;
      // The highlighter with Id 1 is the starting choice, with the toolkit default as fallback,
      // until a line names another.
      CurrentHighlighter = highlighters.FirstOrDefault(h => h.Id == 1) ?? ImportContext.TranscriptToolkit.DefaultHighlighter;
      
      foreach(var line in lines)
      {
         status.ThrowIfCancellationRequested();

         try
         {
            if(line.IsEmpty)
               continue;

            //Check for a new media ID on the line...
            if(line.HasMediaId && line.MediaId != CurrentMediaId)
            {
               await OnMediaIdChanging(status);
               CurrentMediaId = line.MediaId;
               // Clearing the ID makes the line stop reporting a media ID once the switch has been
               // handled.
               line.MediaId = null;
               await OnMediaIdChanged(status);
            }

            if(line.HasHighlighterId)
            {
               CurrentHighlighter = LoadHighlighter(line, out var hasChanged, highlighters);

               if(CurrentHighlighter == null)
                  throw new TextImportException($"Unknown highlighter ID: {line.HighlighterId}", line.LineNumber, this);
            }

            if(line.HasDepositionId)
            {
               var transcripts = ImportContext.TranscriptToolkit.Depositions;

               CurrentDeposition = LoadDeposition(line, out var hasChanged, transcripts);

               if(CurrentDeposition == null)
                  throw new TextImportException($"Unknown transcript ID: {line.DepositionId}", line.LineNumber, this);

               // Children are loaded through a read context every time a line names a deposition,
               // even when it is the current one.
               await ImportContext.Repository.Read(r => CurrentDeposition.LoadChildren(r));
            }

            //Process the line only if there's still data in the line...
            if(line.HasDataFields)
               await ImportLine(line, status);
         }
         catch(OperationCanceledException)
         {
         }
         catch(Exception ex)
         {
            status.Exceptions.Add(ex);
         }
      }

      await OnComplete(status);
   }
   #endregion
   protected virtual Task OnMediaIdChanging(IExecutionStatus status) => Task.CompletedTask;

   protected virtual Task OnMediaIdChanged(IExecutionStatus status) => Task.CompletedTask;

   protected virtual Task OnHighlighterChanged(CancellationToken token) => Task.CompletedTask;

   protected virtual Task OnDepositionChanged(CancellationToken token) => Task.CompletedTask;

   /// <summary>
   /// Tries in order: a blank key gives null, then an integer key matched by Id (current first,
   /// then the list), then the key matched case-insensitively against Description (current first,
   /// then the list). For example, "3" with a current Id of 3 returns the current one with
   /// didChange false. "7" with no Id 7 goes on to the Description match, so "yellow" can match
   /// "Yellow". didChange is true when the result differs from the current highlighter or a current
   /// one is lost.
   /// </summary>
   protected Highlighter LoadHighlighter(TaggedImportLine line, out bool didChange, IReadOnlyArray<Highlighter> highlighters)
   {
      Highlighter result;

      var key = line.HighlighterId;

      if(string.IsNullOrWhiteSpace(key))
      {
         didChange = CurrentHighlighter is not null;
         return null;
      }
      
      if(int.TryParse(key, out var highlighterId))
      {
         if(CurrentHighlighter?.Id == highlighterId)
         {
            didChange = false;
            return CurrentHighlighter;
         }

         result = highlighters.FirstOrDefault(h => h.Id == highlighterId);

         if(result is not null)
         {
            didChange = true;
            return result;
         }
      }

      if(string.Equals(CurrentHighlighter?.Description, key, StringComparison.OrdinalIgnoreCase))
      {
         didChange = false;
         return CurrentHighlighter;
      }

      result = highlighters.FirstOrDefault(h => string.Equals(h.Description, key, StringComparison.OrdinalIgnoreCase));

      if(result is not null)
      {
         didChange = true;
         return result;
      }

      //If we get this far, none found and current highlighter not specified
      didChange = CurrentHighlighter is not null;
      return null;
   }

   /// <summary>
   /// Same scheme as LoadHighlighter, but only on Id, compared case-insensitively. Import calls it
   /// only when DepositionId is non-blank.
   /// </summary>
   protected Deposition LoadDeposition(TaggedImportLine line, out bool didChange, IReadOnlyArray<Deposition> depositions)
   {
      var id = line.DepositionId;

      if(string.IsNullOrWhiteSpace(id))
      {
         didChange = CurrentDeposition is not null;
         return null;
      }      
      
      if(string.Equals(CurrentDeposition?.Id, id, StringComparison.OrdinalIgnoreCase))
      {
         didChange = false;
         return CurrentDeposition;
      }

      var result = depositions.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase));

      if(result is not null)
      {
         didChange = true;
         return result;
      }

      //If we get this far, none found and current transcript not specified
      didChange = CurrentDeposition is not null;
      return null;
   }
   #endregion Methods
}

public class TaggedImportLine : TaggedTextLine
{
   #region Properties

   /// <summary>
   /// True when any of the three known tags was parsed on this line.
   /// </summary>
   public override bool HasTaggedData => HasMediaId || HasDepositionId || HasHighlighterId;

   public bool HasMediaId => !string.IsNullOrWhiteSpace(MediaId);

   public bool HasDepositionId => !string.IsNullOrWhiteSpace(DepositionId);

   public bool HasHighlighterId => !string.IsNullOrWhiteSpace(HighlighterId);

   public string MediaId { get; set; }

   public string DepositionId { get; set; }

   public string HighlighterId { get; set; }

   #endregion Properties

   #region Constructors

   public TaggedImportLine() : base()
   { }

   #endregion Constructors

   #region Methods

   /// <summary>
   /// Empty strings make all three Has properties false after a reset.
   /// </summary>
   public override void Clear()
   {
      base.Clear();

      MediaId = "";
      DepositionId = "";
      HighlighterId = "";
   }

   /// <summary>
   /// Splits at the first '=' and trims both sides, so " HL = 2 " gives key "HL" and value "2", and
   /// "DEPO=A=B" gives value "A=B". A field with no key before '=', or with an empty value, is
   /// ignored. Keys are matched without regard to case. An unknown key, or any exception, returns
   /// false, and no ID is changed.
   /// </summary>
   protected override bool ProcessTagField(string strTagField)
   {
      bool result = false;

      try
      {
         var idxEqualSign = strTagField.IndexOf('=');
         var Key = "";
         var strValue = "";

         if(idxEqualSign > 0)
         {
            Key = strTagField[..idxEqualSign];
            Key = Key.Trim();

            if(idxEqualSign + 1 < strTagField.Length)
            {
               strValue = strTagField[(idxEqualSign + 1)..];
               strValue = strValue.Trim();
            }
         }

         if(Key.Length > 0 && strValue.Length > 0)
         {
            switch(Key.ToUpper())
            {
               case ("ID"):
               case ("MEDIAID"):
                  MediaId = strValue;
                  result = true;
                  break;

               case ("DEPO"):
               case ("DEPOID"):
               case ("DEPOSITION"):
               case ("TRANSCRIPT"):
               case ("DEPOSITIONID"):
               case ("TRANSCRIPTID"):
                  DepositionId = strValue;
                  result = true;
                  break;

               case ("HL"):
               case ("HILITER"):
               case ("HIGHLIGHTER"):
               case ("HIGHLIGHTERID"):
               case ("HILITERID"):
                  try
                  {
                     HighlighterId = strValue;
                     result = true;
                  }
                  catch
                  {
                  }
                  break;
            }
         }
      }
      catch
      {
      }
      return result;
   }
   #endregion Methods
}
