/*
 * Base types for imports that read a text file line by line. The non-generic TextImport holds the
 * import context, a display name and the delimiter from settings. TextImport<TLine> loads all
 * lines and lets OnLinesLoaded replace them, then passes each line to ImportLine, collecting
 * errors in the status and calling OnComplete at the end.
 */
using OblaRo.Collections;
using OblaRo.Settings;
using OblaRo.Threading;
using System;
using System.Threading.Tasks;

namespace OblaRo.IO.Import;

public abstract class TextImport<TLine>(string path, IImportContext importContext)
   : TextImport(path, importContext)
   where TLine : TextLine, new()
{
   /// <summary>
   /// Errors on a line are recorded and the loop goes on, and a cancellation caught in the loop
   /// ends it at the next check.
   /// </summary>
   public override async Task Import(IExecutionStatus status)
   {
      status.ThrowIfCancellationRequested();

      var lines = LoadLines(status);
      lines = await OnLinesLoaded(lines, status);

      foreach(var l in lines)
      {
         status.ThrowIfCancellationRequested();

         try
         {
            // Progress uses the line's own LineNumber against the number of loaded lines, not its
            // position in the list.
            status.SetPercentComplete(l.LineNumber, lines.Count);
            await ImportLine(l, status);
         }
         catch(OperationCanceledException)
         {
         }
         catch(Exception ex)
         {
            status.Exceptions.AddImportExceptions(ex, this);
         }
      }

      await OnComplete(status);
   }

   public virtual IReadOnlyArray<TLine> LoadLines(IExecutionStatus status) => TextLine.LoadLines<TLine>(this, status);

   protected abstract Task ImportLine(TLine line, IExecutionStatus status);

   protected virtual bool TryParse(string line, out TLine parsed) => TextLine.TryParse(line, this, out parsed);

   /// <summary>
   /// Returns the lines unchanged by default, and an override may filter or replace them before
   /// import.
   /// </summary>
   protected virtual Task<IReadOnlyArray<TLine>> OnLinesLoaded(IReadOnlyArray<TLine> lines, IExecutionStatus status) => Task.FromResult(lines);
}

public abstract class TextImport : TaggedTextFile, IFileImport
{
   protected TextImport(string path, IImportContext importContext)
      : base(path, importContext.FileManager)
   {
      ImportContext = importContext;
      // Filename may be null here, in which case the display name is empty.
      DisplayName = Filename ?? string.Empty;

      // The single delimiter from settings becomes a one-element delimiter list; a null one
      // means the custom delimiter is chosen.
      Delimiter = (importContext.Settings.Delimiter ?? importContext.Settings.CustomDelimiter).AsReadOnlyArrayOf();
   }

   public abstract Task Import(IExecutionStatus status);

   protected virtual Task OnComplete(IExecutionStatus status) => Task.CompletedTask;

   public IImportContext ImportContext { get; }

   public string DisplayName { get; }

   protected ImportSettings Settings => ImportContext.Settings;
}
