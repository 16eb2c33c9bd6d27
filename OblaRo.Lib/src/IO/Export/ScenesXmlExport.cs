/*
 * Exports one script and its related records into an XML file. Export requires exactly one record,
 * fills a ScriptExportDto through DtoHelper inside a read-only repository session, and then saves
 * the DTO to Path. The export settings decide whether annotations and transcripts are loaded.
 */
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Dto;
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using OblaRo.Data;
using OblaRo.Utils;
using Path = System.IO.Path;

namespace OblaRo.IO.Export
{
    /* A helper class for writing collections of records into OblaRo XML Exports! */
    public class ScenesXmlExport : XmlExport<IScriptRecord>
    {
        public ScenesXmlExport(IReadOnlyArray<IScriptRecord> records, string outputPath, IExportContext exportContext)
            : base(records, outputPath, exportContext)
        {
        }

        public override IExportToFile Clone(string newOutputPath, bool deepCopy = false)
        {
            return new ScenesXmlExport(Records, newOutputPath, ExportContext);
        }

        /// <summary>
        /// These are read from the export settings on each access, so changing the settings after
        /// construction still affects a later Export.
        /// </summary>
        public bool IncludeAnnotations => ExportContext.Settings.IncludeAnnotationsInScenes;
        public bool IncludeTranscripts => ExportContext.Settings.IncludeTranscriptsInScenes;

        public override async Task Export(IExecutionStatus status)
        {
            /* Exception collection */
            var errors = new List<Exception>();

            // Any failure, including the record count check, is rethrown as an AggregateException
            // that wraps the single caught exception.
            try
            {
                this.FileManager.EnsureFolder(System.IO.Path.GetDirectoryName(Path));

                // The count must lie between 1 and 1, because only Records[0] is loaded into the
                // DTO.
                Guard.IsCountBetween(1, 1, Records, nameof(Records));

                /* Create export dto */
                var exportDto = new ScriptExportDto();

                /* Load all relationships in the export */
                using (var repo = await ExportContext.Repository.OpenRead())
                {
                    await Dto.DtoHelper.Load(exportDto, Records[0], IncludeAnnotations, IncludeTranscripts, repo, ExportContext.Highlighters, FileManager);
                }

                XmlUtil.Save(exportDto, Path, FileManager);
            }
            catch (Exception e)
            {
                errors.Add(e);
            }
            finally
            {
                if (errors.Count > 0)
                {
                    throw new AggregateException(errors);
                }
            }
        }
    }
}
