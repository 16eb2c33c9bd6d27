/*
 * Writes a comma-separated map of scene designations: one header row, then one row for each scene
 * whose attachment is a Designation. Each row gives the designation's grandparent Id, its begin
 * and end page and line, an empty notes column and the quoted description of its highlighter.
 * Records may be scenes or scripts, and GetScenes turns scripts into their loaded child scenes
 * before Export walks them. A per-column getter array keeps every row aligned with the headers.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Threading;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.IO.Export
{
    public class ScenesTextMapExport : TextExport<IMediaRecord>
    {
        /// <summary>
        /// Script and scene arrays are both upcast to media records so that one Records list serves
        /// both, and GetScenes later tells them apart by the first element.
        /// </summary>
        public ScenesTextMapExport(IReadOnlyArray<IScriptRecord> records, string outputPath, IExportContext exportContext)
            : this((IReadOnlyArray<IMediaRecord>)records, outputPath, exportContext) { }

        public ScenesTextMapExport(IReadOnlyArray<ISceneRecord> records, string outputPath, IExportContext exportContext)
            : this((IReadOnlyArray<IMediaRecord>)records, outputPath, exportContext) { }

        public ScenesTextMapExport(IReadOnlyArray<IMediaRecord> records, string outputPath, IExportContext exportContext)
            : base(records, outputPath, exportContext) { }

        public override IExportToFile Clone(string newOutputPath, bool deepCopy = false)
        {
            return new ScenesTextMapExport(Records, newOutputPath, ExportContext);
        }

        public override async Task Export(IExecutionStatus status)
        {
            /* Get the records to export */
            var scenes = await GetScenes();

            var highlighters = this.ExportContext.Highlighters;
            // Built once per export so each row's highlighter lookup is a dictionary hit;
            // ToDictionary throws if two highlighters share an Id.
            var highlightersById = highlighters.ToDictionary(h => h.Id);

            /* Headers */
            var headers = new string[]
            {
                "Deponent",
                "Page",
                "Line",
                "Page",
                "Line",
                "Notes",
                "Linked Issues"
            };

            // Each getter yields one column in header order, so adding a column means adding a
            // header and a getter at the same position.
            var getters = new Func<Designation, string>[]
            {
                d => "\"" + d.Parent.Parent.Id + "\"",
                d => d.Limit.PageLineRange.BeginPage.ToString(),
                d =>  d.Limit.PageLineRange.BeginLine.ToString(),
                d => d.Limit.PageLineRange.EndPage.ToString(),
                d => d.Limit.PageLineRange.EndLine.ToString(),
                d => string.Empty, // notes
                d => {
                    // A designation that points at an unknown highlighter aborts the whole export
                    // instead of writing a blank issue column.
                    if (!highlightersById.ContainsKey(d.Limit.HighlighterId))
                    {
                        throw new Exception("Highlighter not found: " + d.Limit.HighlighterId);
                    }

                    return "\"" + highlightersById[d.Limit.HighlighterId].Description + "\"";
                }
            };

            /* Export records */
            this.FileManager.EnsureFolder(System.IO.Path.GetDirectoryName(this.Path));
            // The file is opened in append mode, so writing to an existing file adds another
            // header row and the new rows after its old content.
            using (var sw = new System.IO.StreamWriter(this.Path, true))
            {
                sw.WriteLine(string.Join(",", headers));
               
                foreach (var scene in scenes)
                {
                    var designation = scene.Attachment as Designation;
                    var deposition = designation?.Parent?.Parent;
                    
                    // Scenes without a Designation attachment are skipped silently, while a
                    // Designation missing its Limit or its grandparent throws with its barcode.
                    if (designation?.Limit == null || deposition == null)
                    {
                        if (designation != null)
                        {
                            throw new Exception("Invalid designation: " + designation.Barcode);
                        }
                        continue;
                    }
                    var dataArr = getters.Select(f => f(designation));
                    sw.WriteLine(string.Join(",", dataArr));
                }
            }
        }

        protected async Task<IReadOnlyArray<ISceneRecord>> GetScenes()
        {

            // Only the first record is tested. If it is a scene, the whole list is treated as
            // scenes; otherwise every record must cast to IScriptRecord or Cast throws. An empty
            // list takes the script path and yields an empty composite.
            if (Records.FirstOrDefault() is ISceneRecord)
            {
                return Records.ToReadOnly<ISceneRecord>();
            }

            using (var repo = await ExportContext.Repository.OpenRead())
            {

                // There is one slot per script, so the composite keeps each script's scenes in
                // Records order.
                var scenes = new IReadOnlyArray<ISceneRecord>[Records.Count];

                var index = 0;
                foreach (var script in Records.Cast<IScriptRecord>())
                {
                    await script.LoadChildren(repo);
                    scenes[index] = script.Children.ToReadOnly<ISceneRecord>();
                    ++index;
                }

                return new CompositeReadOnlyArray<ISceneRecord>(scenes, true);
            }


        }
    }
}
