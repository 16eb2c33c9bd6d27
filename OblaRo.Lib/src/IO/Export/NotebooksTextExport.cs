using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Threading;
using System.IO;
using System.Threading.Tasks;

namespace OblaRo.IO.Export
{
    /// <summary>
    /// Writes notebooks as text, in the form the notebook text import reads: an [ID=name] tag for
    /// each notebook, followed by the media ID of each media entry, one to a line. Sub-notebooks
    /// follow their parent's entries when the export settings include them.
    /// </summary>
    public class NotebooksTextExport : TextExport<Notebook>
    {
        public NotebooksTextExport(IReadOnlyArray<Notebook> records, string outputPath, IExportContext exportContext)
            : base(records, outputPath, exportContext)
        {
        }

        public bool IncludeSubnotebooks => ExportContext.Settings.IncludeSubnotebooks;

        public override IExportToFile Clone(string newOutputPath, bool deepCopy = false)
        {
            return new NotebooksTextExport(Records, newOutputPath, ExportContext);
        }

        public override async Task Export(IExecutionStatus status)
        {
            FileManager.EnsureFolder(System.IO.Path.GetDirectoryName(Path));

            using (var repo = await ExportContext.Repository.OpenRead())
            using (var writer = new StreamWriter(Path))
            {
                for (var i = 0; i < Records.Count; i++)
                {
                    status.ThrowIfCancellationRequested();
                    await WriteNotebook(Records[i], repo, writer);
                    status.SetPercentComplete(i + 1, Records.Count);
                }
            }
        }

        private async Task WriteNotebook(Notebook notebook, Services.IRepositoryReadContext repo, TextWriter writer)
        {
            await notebook.LoadChildren(repo);

            writer.WriteLine($"[ID={notebook.Name}]");

            foreach (var entry in notebook.Children.ReadOnly)
            {
                if (entry.IsMedia && entry.Attachment != null)
                {
                    writer.WriteLine(entry.Attachment.Barcode);
                }
            }

            if (!IncludeSubnotebooks)
            {
                return;
            }

            foreach (var entry in notebook.Children.ReadOnly)
            {
                if (entry.IsContainer)
                {
                    await WriteNotebook(entry, repo, writer);
                }
            }
        }
    }
}
