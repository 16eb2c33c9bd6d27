/*
 * Writes the notebooks to one XML file in the native format by creating the output folder, loading
 * a NotebookExportDto from the notebooks and the subnotebook setting, then saving it through
 * XmlUtil and the FileManager. Any failure is rethrown wrapped in an AggregateException.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Dto;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Utils;

namespace OblaRo.IO.Export
{
    /// <summary>
    /// Exports the given notebooks using the native xml format.
    /// </summary>
    public class NotebooksXmlExport : XmlExport<Notebook>
    {
        /// <summary>
        /// Read from the shared settings on each access, so it follows later changes to them.
        /// </summary>
        public Boolean IncludeSubnotebooks => ExportContext.Settings.IncludeSubnotebooks;


        public NotebooksXmlExport(IReadOnlyArray<Notebook> records, String outputPath, IExportContext exportContext) : base(records, outputPath, exportContext) { }


        public override IExportToFile Clone(string newOutputPath, bool deepCopy = false)
        {
            // The copy reuses the same records and context; only the output path differs.
            return new NotebooksXmlExport(Records, newOutputPath, ExportContext);
        }


        public override async Task Export(IExecutionStatus status)
        {
            List<Exception> errors = new List<Exception>();

            try
            {
                FileManager.EnsureFolder(System.IO.Path.GetDirectoryName(Path));

                IReadOnlyArray<Notebook> allNotebooks = Records;
                IReadOnlyArray<ICaseRecord> allRecords = allNotebooks.ToReadOnly<ICaseRecord>();

                if (!IncludeSubnotebooks)
                    allNotebooks.SelectToReadOnlyWhereNotNull(n => n.Attachment);

                NotebookExportDto notebooksDto = new NotebookExportDto();
                await notebooksDto.Load(allNotebooks, IncludeSubnotebooks);
                XmlUtil.Save(notebooksDto, Path, FileManager);
            }
            catch (Exception e)
            {
                // At most one exception is ever collected, because the first failure ends the try
                // block.
                errors.Add(e);
            }
            finally
            {
                if (errors.Count > 0)
                    throw new AggregateException(errors);
            }
        }
    }
}
