/*
 * Produces SRT closed captions for a single script by giving the caption base class the
 * Designation attachments found on the script's scenes; Clone rebuilds the export around the same
 * script for a new path.
 */
using System.Collections.Generic;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Settings;
using System.Threading.Tasks;
using OblaRo.Data;
using IRepositoryReadContext = OblaRo.Services.IRepositoryReadContext;

namespace OblaRo.IO.Export
{
    public class ScriptClosedCaptionSrtExport : ClosedCaptionSrtExport<IScriptRecord>
    {
        public ScriptClosedCaptionSrtExport(IScriptRecord record, string outputPath, IExportContext exportContext)
            : base(record, outputPath, exportContext) { }

        public override IExportToFile Clone(string newOutputPath, bool deepCopy = false)
        {
            return new ScriptClosedCaptionSrtExport(Records[0], newOutputPath, ExportContext);
        }

        /// <summary>
        /// Called by the base exporter with its open repository context, and only Records[0] is
        /// searched.
        /// </summary>
        protected override Task<List<Designation>> GetDesignations(IRepositoryReadContext repo) => Records[0].FindSceneAttachments<Designation>(repo);
    }
}
