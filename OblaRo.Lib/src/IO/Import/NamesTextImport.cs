using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.IO.Import
{
  /// <summary>
  /// Imports media names from a delimited text file wit the layout:
  /// MEDIAID,NAME
  /// </summary>
  public class NamesTextImport : TextImport<DelimitedTextLine>
  {
    /// <summary>
    /// Initializes the instance.
    /// </summary>
    public NamesTextImport(string path, IImportContext importContext) : base(path, importContext) { }

    /// <summary>
    /// List of media that has been renamed.
    /// </summary>
    private List<IMediaRecord> RenamedMedia { get; } = new List<IMediaRecord>();

    /// <summary>
    /// Called when the import process has completed.
    /// </summary>
    protected override async Task OnComplete(IExecutionStatus status)
    {
      // The pending list is cleared in the finally block, even when the write fails, so a reused
      // importer never saves renames left over from an earlier run.
      try
      {
        // When nothing was renamed, no repository write is opened.
        if (RenamedMedia.Count == 0)
          return;

        // All renames are saved together in one write at the end instead of once per line.
        await ImportContext.Repository.Write(w => w.Update(RenamedMedia.AsReadOnlyArray()));
      }
      finally
      {
        RenamedMedia.Clear();
      }
    }

    protected override async Task ImportLine(DelimitedTextLine line, IExecutionStatus status)
    {
      if (line.IsEmpty)
        return;

      // The first token is the media ID. Lines whose cleaned ID is blank are skipped without
      // raising an error.
      var barcode = BarcodeHelper.CleanBarcode(line.Tokens.FirstOrDefault(), true, false);
      if (string.IsNullOrWhiteSpace(barcode))
        return;

      // A missing second token sets the name to an empty string, which clears the existing name.
      var name = line.Tokens.Skip(1).Take(1).FirstOrDefault() ?? "";

      // One ID can match several media records, and every match is renamed.
      var r = (await ImportContext.Repository.Read(c => c.FindByMediaId(barcode, null, status.CancellationToken))).ToReadOnlyWhereOfType<IMediaRecord>();
      if (r.Count == 0)
      {
        // An unknown ID throws with the line number. Records renamed from earlier lines stay
        // queued for saving.
        throw new TextImportException($"No media found with ID = '{barcode}'", line.LineNumber, this);
      }

      //Update the names and add to collection to save at the end.
      foreach (var m in r)
      {
        m.Name = name;
        RenamedMedia.Add(m);
      }
    }
  }
}
