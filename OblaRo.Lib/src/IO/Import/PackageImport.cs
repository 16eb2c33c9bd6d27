/*
 * Imports a package file by extracting it to a temporary folder and then bringing in its
 * documents, saved treatment (annotation) files and notebooks, as chosen by the include flags.
 * Import runs these in a fixed order. The media keys returned by the document and treatment steps
 * are gathered and handed to the notebook step. Failures are added to the status's Exceptions
 * rather than thrown, both for the whole run and for each item. Notebook imports that succeed are
 * kept in a private list.
 */
using OblaRo.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Dto;
using OblaRo.ViewModels;
using OblaRo.Threading;
using OblaRo.Data;

namespace OblaRo.IO.Import;

public class PackageImport : PackageFile, IFileImport
{
    /// <summary>
    /// Chains to the main constructor with no parent record.
    /// </summary>
    public PackageImport(string path, bool includeNotebooks, bool includeTreatments,
        bool includeScripts, bool includeDocuments,
        IImportContext importContext)
        : this(path, includeNotebooks, includeTreatments, includeScripts, includeDocuments, null, importContext) {

    }
    public IImportContext ImportContext { get; }

    public string DisplayName { get; }

    public bool IncludeNotebooks { get; }
    public bool IncludeTreatments { get; }
    public bool IncludeScripts { get; }
    public bool IncludeDocuments { get; }
    public IParentRecord Parent { get; }
    private List<NotebooksXmlImport> Notebooks { get; } = new List<NotebooksXmlImport>();

    public PackageImport(string path, bool includeNotebooks, bool includeTreatments,
        bool includeScripts, bool includeDocuments, IParentRecord parent,
        IImportContext importContext)
        : base(path, importContext.FileManager) {
        ImportContext = importContext;
        // Filename comes from the base class after it parses the path; a null value fails
        // construction with ArgumentException.
        DisplayName = Filename ?? throw new ArgumentException("No filename found in path.");
        Parent = parent;
        IncludeScripts = includeScripts;
        IncludeDocuments = includeDocuments;
        IncludeNotebooks = includeNotebooks;
        IncludeTreatments = includeTreatments;
    }
    /// <summary>
    /// Any exception, including one from extraction, ends up in status.Exceptions instead of
    /// escaping to the caller.
    /// </summary>
    public async Task Import(IExecutionStatus status) {
        try {
            using PackageFileExtract extract = ExtractToTempFolder();
            List<MediaDatabaseKey> importedMediaKeys = new List<MediaDatabaseKey>();
            
            // The count starts at one and adds one per enabled flag, and each section gets 1/steps
            // of the progress range. For example, with documents and notebooks enabled, steps is 3
            // and each section gets a third.
            int steps = 1;
            if (IncludeScripts) steps++;
            if (IncludeDocuments) steps++;
            if (IncludeTreatments) steps++;
            if (IncludeNotebooks) steps++;

            if (IncludeDocuments) {
                IMediaImportResult result = await ImportDocuments(extract.DocumentsPath, status.ToRange(1.0f / steps));
                importedMediaKeys.AddRange(result.ImportedMediaKeys);
            }
            // Treatments are imported only when the extract reports treatment paths; otherwise
            // this section is skipped.
            if (IncludeTreatments && extract.TryGetTreatmentPaths(out IReadOnlyArray<string> treatmentPaths)) {
                IMediaImportResult result = await ImportTreatments(treatmentPaths, status.ToRange(1.0f / steps));
                importedMediaKeys.AddRange(result.ImportedMediaKeys);
            }
            if (IncludeNotebooks && extract.TryGetNotebookPaths(out IReadOnlyArray<string> notebookPaths)) {
                // Notebooks run last so they receive the media keys collected from documents and
                // treatments.
                var nbs = await ImportNotebooks(notebookPaths, importedMediaKeys.AsReadOnlyArray(), status.ToRange(1.0f / steps));
                Notebooks.AddRange(nbs);
            }
        } catch (AggregateException e) {
            status.Exceptions.AddRange(e.InnerExceptions.ToReadOnly());
        } catch (Exception e) {
            status.Exceptions.Add(e);
        }
    }
    /// <summary>
    /// Reads the tab-separated index documents.txt from the extracted documents folder. If the
    /// index is missing, Empty is returned without any prompts.
    /// </summary>
    protected async Task<IMediaImportResult> ImportDocuments(string docsPath, IExecutionStatus status) {
        string docsFile = System.IO.Path.Combine(docsPath, "documents.txt");
        if (!ImportContext.FileManager.IsFile(docsFile)) {
            return MediaImportResult.Empty;
        }
        // Each line becomes a DocImport, and a line with fewer than two tab-separated fields
        // throws while parsing. That exception leaves this method and is caught by Import.
        IReadOnlyArray<DocImport> docTsvs = File.ReadAllLines(docsFile)
            .Select(d => new DocImport(d)).ToReadOnly();
        // Holds the user's Apply To All answer so that later conflicts reuse it without showing
        // another dialog.
        bool applyToAllResponse = false;
        bool hasAppliedToAll = false;
        status.Message = "Checking for file conflicts...";
        foreach (DocImport docTsv in docTsvs) {
            string absPath = System.IO.Path.Combine(docsPath, docTsv.ImportedFilename);
            // A missing document file is recorded as an ImportException and skipped, and the loop
            // goes on with the next entry.
            if (!File.Exists(absPath)) {
                status.Exceptions.Add(new ImportException("Document file not found: '" + docTsv.ImportedFilename + "'", this));
                continue;
            }
            // A document conflicts when any record with the same media ID already exists in the
            // repository.
            IReadOnlyArray<IMediaRecord> existingDocs = await ImportContext.Repository.Read(r => r.FindByMediaId(docTsv.MediaId, null, status.CancellationToken));
            if (existingDocs.Count > 0) {
                bool response = applyToAllResponse;
                if (!hasAppliedToAll) {
                    IMessageBoxViewModel vm = ImportContext.NavigationService.CreateMessageDialog();
                    vm.IsApplyToAllVisible = true;
                    vm.YesOkCaption = "Use Imported Document";
                    vm.NoCaption = "Keep Existing Document";
                    vm.IsNoOptionVisible = true;
                    vm.CancelCaption = "Cancel";
                    vm.IsCancelOptionVisible = true;
                    vm.Message = "The following ID of an imported document already exists within the database: " + docTsv.MediaId;
                    DialogResult result = await vm.ShowDialog();
                    // Only Yes selects the imported document; No and Cancel both give false, which
                    // keeps the existing document.
                    response = result == DialogResult.Yes;
                    if (vm.ApplyToAll) {
                        applyToAllResponse = response;
                        hasAppliedToAll = true;
                    }
                }
                // Entries with no conflict keep the default UseImported value of true.
                docTsv.UseImported = response;
            }
        }
        return MediaImportResult.Empty;
    }
    /// <summary>
    /// Creates notebook imports through the context and keeps only those of type
    /// NotebooksXmlImport. Each one gets 1/count of the range, so with 4 sources each gets 0.25. A
    /// failed notebook is recorded and skipped, and the counter rises only on success.
    /// </summary>
    protected async Task<IReadOnlyArray<NotebooksXmlImport>> ImportNotebooks(IReadOnlyArray<string> notebookPaths, IReadOnlyArray<MediaDatabaseKey> importedMediaIds, IExecutionStatus status) {
        var sources = ImportContext.CreateImports(ImportFormat.NotebooksAsXml, notebookPaths, Parent).ToReadOnlyWhereOfType<NotebooksXmlImport>();
        List<NotebooksXmlImport> imported = new List<NotebooksXmlImport>();
        int count = 0;
        foreach (var sourceImport in sources) {
            try {
                await sourceImport.Import(importedMediaIds, status.ToRange(1.0f / sources.Count));
                imported.Add(sourceImport);
                status.SetPercentComplete(++count, sources.Count);
            } catch (AggregateException e) {
                status.Exceptions.AddRange(e.InnerExceptions.ToReadOnly());
            } catch (Exception e) {
                status.Exceptions.Add(e);
            }
        }
        return imported.AsReadOnlyArray();
    }
    /// <summary>
    /// Loads each treatment file as XML, recording missing, unreadable or throwing files and
    /// skipping them. All loaded treatments are then imported together.
    /// </summary>
    protected async Task<IMediaImportResult> ImportTreatments(IReadOnlyArray<string> treatmentPaths, IExecutionStatus status) {
        if (treatmentPaths == null || treatmentPaths.Count == 0)
            return MediaImportResult.Empty;
        List<TreatmentDto> treatments = new List<TreatmentDto>();
        foreach (string treatmentPath in treatmentPaths) {
            if (!File.Exists(treatmentPath)) {
                status.Exceptions.Add(new ImportException("Saved annotation file not found: '" + treatmentPath + "'", this));
                continue;
            }
            try {
                TreatmentDto? treatment = XmlUtil.Load<TreatmentDto>(treatmentPath);
                // A null result from XmlUtil.Load is reported as a read failure rather than added.
                if (treatment == null) {
                    status.Exceptions.Add(new ImportException("Failed to read saved annotation file: '" + treatmentPath + "'", this));
                    continue;
                }
                treatments.Add(treatment);
            } catch (Exception e) {
                status.Exceptions.Add(e);
            }
        }
        if (treatments.Count > 0) {
            try {
                // The TreatmentMediaImport is returned as the result itself, so its imported media
                // keys flow back to Import.
                var import = new TreatmentMediaImport(treatments.AsReadOnlyArray(), this);
                await import.Import(status);
                return import;
            } catch (AggregateException e) {
                status.Exceptions.AddRange(e.InnerExceptions.ToReadOnly());
            } catch (Exception e) {
                status.Exceptions.Add(e);
            }
        }
        return MediaImportResult.Empty;
    }
    /// <summary>
    /// One line of documents.txt: the media ID, the file name inside the documents folder, and
    /// whether the imported copy should replace an existing one.
    /// </summary>
    private class DocImport
    {
        public string ImportedFilename;
        public string MediaId;
        public bool HasConflict = false;
        public bool UseImported = true;
        /// <summary>
        /// Splits on tabs and takes the first field as MediaId and the second as ImportedFilename,
        /// ignoring any further fields.
        /// </summary>
        public DocImport(string tsv) {
            string[] tokens = tsv.Split('\t');
            MediaId = tokens[0];
            ImportedFilename = tokens[1]; 
        }
    }
}
