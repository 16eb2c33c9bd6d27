/*
 * Export opens a read context on the case repository and gathers candidate media, either from the
 * whole repository or by walking the given notebooks. It then filters them by type and admission,
 * sorts them, and writes a header and one block of rows for each exhibit. The header and every row
 * are built from the same five column settings, in the same order. The read context stays open
 * while rows are written, because page and annotation children are loaded from it for each
 * exhibit.
 */
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IRepositoryReadContext = OblaRo.Services.IRepositoryReadContext;

namespace OblaRo.IO.Export
{
    /// <summary>
    /// Writes the case's exhibit list as tab-separated text: one row for each top-level media of
    /// the kinds the export settings include (transcripts, audiovisuals, documents, designation
    /// and media scripts), in media ID order, with the columns the settings ask for (media ID,
    /// name, Bates numbers, page count, admitted date); documents may be followed by rows for
    /// their pages and the pages' annotations. With "only notebook contents" set, the exhibits
    /// are the media filed in the given notebooks.
    /// </summary>
    public class ExhibitListTextExport : TextExport<Notebook>
    {
        /// <summary>
        /// Takes the path before the notebooks, the reverse of the base constructor's order, which
        /// the call below swaps back.
        /// </summary>
        public ExhibitListTextExport(string outputPath, IReadOnlyArray<Notebook> notebooks, IExportContext exportContext)
            : base(notebooks, outputPath, exportContext)
        {
        }

        private ExportSettings Settings => ExportContext.Settings;

        public override IExportToFile Clone(string newOutputPath, bool deepCopy = false)
        {
            return new ExhibitListTextExport(newOutputPath, Records, ExportContext);
        }

        public override async Task Export(IExecutionStatus status)
        {
            FileManager.EnsureFolder(System.IO.Path.GetDirectoryName(Path));

            using (var repo = await ExportContext.Repository.OpenRead())
            {
                // The type filter runs first, then the admitted-only filter, then the sort; with
                // the notebook setting on, media outside the notebooks never reach these steps.
                var exhibits = (await GetExhibits(repo))
                    .Where(IsIncluded)
                    .Where(m => !Settings.IncludeOnlyAdmittedMediaInExhibitList || m.IsAdmitted)
                    .OrderBy(m => m.Barcode, BarcodeComparer.Default)
                    .ToList();

                using (var writer = new StreamWriter(Path))
                {
                    // Written even when no exhibit passes the filters, so an empty result is a
                    // file with only the header line.
                    writer.WriteLine(string.Join("\t", GetHeader()));

                    for (var i = 0; i < exhibits.Count; i++)
                    {
                        status.ThrowIfCancellationRequested();
                        await WriteExhibit(exhibits[i], repo, writer);
                        // Progress counts finished exhibits: with four exhibits, after the second
                        // it reports 2 of 4.
                        status.SetPercentComplete(i + 1, exhibits.Count);
                    }
                }
            }
        }

        private async Task<IReadOnlyList<IL1Media>> GetExhibits(IRepositoryReadContext repo)
        {
            // Without the notebook setting, the given notebooks are ignored and every top-level
            // media in the repository is a candidate.
            if (!Settings.IncludeOnlyNotebookContentsInExhibitList)
            {
                return await repo.Select<IL1Media>();
            }

            var found = new List<IL1Media>();
            foreach (var notebook in Records)
            {
                await AddNotebookMedia(notebook, repo, found);
            }

            // Media reached through more than one notebook entry are reduced with
            // DistinctByEquivalence.
            return found.DistinctByEquivalence().ToList();
        }

        /// <summary>
        /// Depth-first walk: an entry that leads to top-level media is added and not descended
        /// into; otherwise a container entry is walked in turn.
        /// </summary>
        private static async Task AddNotebookMedia(Notebook notebook, IRepositoryReadContext repo, List<IL1Media> found)
        {
            await notebook.LoadChildren(repo);
            foreach (var entry in notebook.Children.ReadOnly)
            {
                if (entry.Attachment?.FindL1Media() is IL1Media media)
                {
                    found.Add(media);
                }
                else if (entry.IsContainer)
                {
                    await AddNotebookMedia(entry, repo, found);
                }
            }
        }

        private bool IsIncluded(IL1Media media) => media.MediaType switch
        {
            MediaType.Deposition => Settings.IncludeTranscriptsInExhibitList,
            MediaType.Audiovisual => Settings.IncludeAudiovisualsInExhibitList,
            MediaType.Document => Settings.IncludeDocumentsInExhibitList,
            MediaType.DesignationScript => Settings.IncludeDesignationListsInExhibitList,
            MediaType.MediaScript => Settings.IncludeMediaScriptsInExhibitList,
            _ => false,
        };

        /// <summary>
        /// Must list the columns in the same order and under the same settings as WriteRow, or the
        /// header and the cells fall out of line.
        /// </summary>
        private IEnumerable<string> GetHeader()
        {
            if (Settings.IncludeMediaIdsInExhibitList) yield return "Media ID";
            if (Settings.IncludeNamesInExhibitList) yield return "Name";
            if (Settings.IncludeBatesNumbersInExhibitList) yield return "Bates Numbers";
            if (Settings.IncludePageCountsInExhibitList) yield return "Pages";
            if (Settings.IncludeAdmittedDateInExhibitList) yield return "Admitted";
        }

        private async Task WriteExhibit(IL1Media exhibit, IRepositoryReadContext repo, TextWriter writer)
        {
            // Only documents have pages; other media get an empty list, so their Bates cell is
            // empty and their page count is 0.
            var pages = exhibit.MediaType == MediaType.Document
                ? await exhibit.GetChildren(repo)
                : ReadOnlyArray<IL2Media>.Empty;

            // Example: pages with Bates numbers A1, A2 and A3 give "A1 - A3"; a single page gives
            // "A1".
            var bates = pages.Count == 0
                ? string.Empty
                : pages.Count == 1 ? pages[0].BatesNumber : $"{pages[0].BatesNumber} - {pages[pages.Count - 1].BatesNumber}";

            WriteRow(writer, exhibit.Barcode, exhibit.Name, bates, pages.Count, exhibit.AdmittedOn, string.Empty);

            // Annotation rows are nested under page rows, so they are written only when page rows
            // are too.
            if (!Settings.IncludePagesInExhibitList)
            {
                return;
            }

            foreach (var page in pages)
            {
                // Page rows have no page count, so that cell is empty; the one-tab indent marks
                // them as pages.
                WriteRow(writer, page.Barcode, page.Name, page.BatesNumber, null, page.AdmittedOn, "\t");

                if (Settings.IncludeAnnotationsInExhibitList)
                {
                    // Annotations are loaded for each page, and only children that are media
                    // records are written.
                    foreach (var annotation in (await page.GetChildren(repo)).OfType<IMediaRecord>())
                    {
                        WriteRow(writer, annotation.Barcode, annotation.GetLabel(), string.Empty, null, annotation.AdmittedOn, "\t\t");
                    }
                }
            }
        }

        /// <summary>
        /// The indent goes in front of the media ID, so it is lost when that column is off; null
        /// values become empty cells, and dates are written as four-digit year, month and day.
        /// </summary>
        private void WriteRow(TextWriter writer, string mediaId, string name, string bates, int? pageCount, System.DateTime? admittedOn, string indent)
        {
            var columns = new List<string>();
            if (Settings.IncludeMediaIdsInExhibitList) columns.Add(indent + mediaId);
            if (Settings.IncludeNamesInExhibitList) columns.Add(name ?? string.Empty);
            if (Settings.IncludeBatesNumbersInExhibitList) columns.Add(bates ?? string.Empty);
            if (Settings.IncludePageCountsInExhibitList) columns.Add(pageCount?.ToString() ?? string.Empty);
            if (Settings.IncludeAdmittedDateInExhibitList) columns.Add(admittedOn?.ToString("yyyy-MM-dd") ?? string.Empty);
            writer.WriteLine(string.Join("\t", columns));
        }
    }
}
