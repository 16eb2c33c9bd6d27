/*
 * Imports depositions from the program's XML export. TryLoad reads the file into a TranscriptDto,
 * and its depositions go through DepositionMediaImport. The resulting Deposition records are
 * optionally added to a notebook through a repository write. Exceptions during import are recorded
 * on the status instead of propagating.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Dto;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Utils;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.IO.Import
{
    /// <summary>
    /// An import handler for an OblaRo .xml export of transcripts.
    /// </summary>
    public class TranscriptsXmlImport : XmlImport
    {
        /// <summary>
        /// A null notebook means imported depositions are not added to any notebook.
        /// </summary>
        public TranscriptsXmlImport(string path, IImportContext importContext)
            : this(path, (Notebook)null, importContext) { }

        public TranscriptsXmlImport(string path, Notebook addToNotebook, IImportContext importContext)
            : base(path, importContext)
        {
            AddToNotebook = addToNotebook;
        }

        private Notebook AddToNotebook { get; }

        public override async Task Import(IExecutionStatus status)
        {
            try
            {
                TranscriptDto dto;
                if (!TryLoad(out dto))
                {
                    return;
                }

                // Every deposition in the export is imported. A missing or empty list imports
                // nothing and leaves the notebook untouched.
                var depositions = dto.Depositions;
                IReadOnlyArray<Deposition> imported = ReadOnlyArray<Deposition>.Empty;
                if (depositions != null && depositions.Length > 0)
                {
                    var mediaImport = new DepositionMediaImport(depositions.AsReadOnlyArray(), this);
                    await mediaImport.Import(status);

                    // Only results that are Deposition instances are kept for the notebook step.
                    imported = mediaImport.ImportedMedia.ToReadOnlyWhereOfType<Deposition>();
                }

                // The repository write is skipped when there is no target notebook or nothing was
                // imported.
                if (AddToNotebook != null && imported.Any())
                {
                    await this.ImportContext.Repository.Write((w) => w.InsertNotebooks(imported, AddToNotebook));
                }
            }
            catch (Exception ex)
            {
                status.Exceptions.AddImportExceptions(ex, this);
            }
        }

        /// <summary>
        /// Only InvalidOperationException is examined, and other load errors return without action.
        /// The file is reopened with its detected encoding, or the default when none is detected,
        /// and its second line is checked for the tag. If the tag is missing, including when the
        /// file has fewer than two lines, an ImportException replaces the original error; otherwise
        /// the original is rethrown.
        /// </summary>
        protected override void OnLoadError(Exception ex)
        {
            if (ex is InvalidOperationException)
            {
                string path = Path;
                string tag = "<oblaRo";

                var encoding = TextEncodingHelper.DetectTextFileEncoding(path) ?? Globals.DefaultEncoding;
                using (FileStream fileStream = new FileStream(path, FileMode.Open))
                {
                    StreamReader reader = new StreamReader(fileStream, encoding);
                    reader.ReadLine();
                    string secondLine = reader.ReadLine();
                    if (secondLine == null || !secondLine.Contains(tag))
                    {
                        throw new ImportException("This is not a valid OblaRo XML file.", this);
                    }
                    else
                    {
                        throw ex;
                    }
                }
            }
        }
    }
}
