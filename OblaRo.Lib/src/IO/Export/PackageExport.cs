/*
 * Builds a package file from a set of case records by filling an empty package extract created in
 * a temp folder and then saving it over the output path. Notebooks among the records go through an
 * XML export, optionally after their descendants are loaded; depending on the export settings,
 * annotations, documents and scripts reached through notebook attachments are then written into
 * the extract's own folders. Top-level annotation records are written after the notebooks.
 * Document files are copied keeping their path relative to the case documents folder, and a
 * tab-separated list pairs each barcode with that relative path.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Dto;
using OblaRo.Services;
using OblaRo.Utils;
using OblaRo.Extensions;

namespace OblaRo.IO.Export
{
	public class PackageExport : PackageFile, IExportToFile
	{
		#region Constructors

		public PackageExport(IReadOnlyArray<ICaseRecord> records, string outputPath, IExportContext exportContext)
			: base(outputPath, exportContext.FileManager)
		{
			ExportContext = exportContext;
			// A null record list becomes empty, so Export then returns without writing anything.
			Records = records ?? ReadOnlyArray<ICaseRecord>.Empty;
			DisplayName = Filename ?? string.Empty;
		}

		/// <summary>
		/// Leaves Records empty, so the base Export returns at once unless a derived class
		/// overrides it.
		/// </summary>
		protected PackageExport(string outputPath, IExportContext exportContext)
			: this((IReadOnlyArray<ICaseRecord>)null, outputPath, exportContext) { }

		#endregion

		#region Export

		public IExportToFile Clone(string newOutputPath, bool deepCopy = false)
		{
			// The copy shares the same record array and context; deepCopy has no effect here.
			return new PackageExport(Records, newOutputPath, ExportContext);
		}

		public virtual async Task Export(IExecutionStatus status)
		{
			// With no records no package is written and an existing file at Path is left as it is.
			if (Records.Count == 0)
				return;

			using (var extract = CreateEmptyInTempFolder())
			{
				var notebooks = Records.ToReadOnlyWhereOfType<Notebook>();
				await ExportNotebooks(notebooks, extract, status);

				var treatments = Records.ToReadOnlyWhereOfType<IAnnotationRecord>();
				// These go to the same treatments folder that ExportNotebooks may already have
				// filled, so a treatment with the same Filename replaces the earlier file.
				ExportTreatments(treatments, extract, status);

				// Any existing package is removed before the extract is saved to Path.
				if (Exists)
					File.Delete(Path);
				extract.Save(Path);

				// Saving is checked by looking for the file afterwards, and a missing file ends
				// the export with an exception.
				if (!Exists)
					throw new Exception("Failed to save package.");
			}
		}

		protected async Task ExportNotebooks(IReadOnlyArray<Notebook> notebooks, PackageFileExtract extract, IExecutionStatus status)
		{
			var notebookFile = System.IO.Path.Combine(extract.NotebooksPath, "Notebooks.xml");

			if (IncludeSubnotebooks)
			{
				// Descendants are loaded before the XML export and the searches below so that
				// subnotebooks and, when annotations are included, attachment descendants are in
				// memory for FindRelations.
				var includeAttachmentDescendants = IncludeTreatmentsInNotebooks;

				using (var repo = await ExportContext.Repository.OpenRead())
				{
					foreach (var notebook in notebooks)
						await repo.LoadDescendants(notebooks, includeAttachmentDescendants);
				}
			}

			var exportNotebooksProc = new NotebooksXmlExport(notebooks, notebookFile, ExportContext);
			await exportNotebooksProc.Export(status);

			if (IncludeTreatmentsInNotebooks)
			{
				// Walks from each notebook and its descendants to records with an attachment,
				// finds annotation records under each attachment, expands them to their shared
				// annotations and drops equivalent duplicates.
				var treatments = notebooks
					.SelectMany(n => n.FindRelations<IRecordWithAttachment>(RelationScope.CurrentAndDescendants, d => d.Attachment != null))
					.SelectMany(a => (a.Attachment?.FindRelations<IAnnotationRecord>(
					RelationScope.CurrentAndDescendants) ?? ReadOnlyArray<IAnnotationRecord>.Empty))
					.SelectMany(a => a.SharedAnnotations)
					.DistinctByEquivalence()
					.ToReadOnly();

				ExportTreatments(treatments, extract, status);
			}

			if (IncludeDocumentsInNotebooks)
			{
				// Keeps only media records whose level-one media is a Document, maps each to that
				// Document and removes equivalent duplicates so a document reached from several
				// notebook items is copied once.
				var documents = notebooks
					.SelectMany(n => n.FindRelations<IRecordWithAttachment>(RelationScope.CurrentAndDescendants, d => d.Attachment != null))
					.SelectMany(a => a.Attachment?.FindRelations<IMediaRecord>(
					RelationScope.CurrentAndDescendants, d =>
					{
						var attachment = Record.GetAttachmentOrSelf(d, true);
						var media = attachment?.FindL1Media() as Document;
						return media is Document;
					})
					?? ReadOnlyArray<IMediaRecord>.Empty)
					.Select(m => m.FindL1Media() as Document)
					.WhereNotNull()
					.DistinctByEquivalence()
					.ToReadOnly();

				await ExportDocuments(documents, extract, status);
			}

			if (IncludeScriptsInNotebooks)
			{
				// Same walk as for documents, but keeps records whose level-one media is a script
				// record.
				var scripts = notebooks
					.SelectMany(n => n.FindRelations<IRecordWithAttachment>(RelationScope.CurrentAndDescendants, d => d != null))
					.SelectMany(a => a.Attachment?.FindRelations<IMediaRecord>(
					RelationScope.CurrentAndDescendants, d =>
					{
						var attachment = Record.GetAttachmentOrSelf(d, true);
						var media = attachment?.FindL1Media();
						return media is IScriptRecord;
					})
					?? ReadOnlyArray<IMediaRecord>.Empty)
					.Select(r => r.FindL1Media() as IScriptRecord)
					.WhereNotNull()
					.DistinctByEquivalence()
					.ToReadOnly();

				await ExportScripts(scripts, extract, status);
			}
		}

		protected async Task ExportScripts(IReadOnlyArray<IScriptRecord> scripts, PackageFileExtract extract, IExecutionStatus status)
		{
			var folderPath = extract.ScriptsPath;

			foreach (var script in scripts)
			{
				// Each script goes to its own file named by its AutoId, written through a
				// one-element scenes XML export.
				var filename = script.AutoId + ".xml";
				var targetPath = System.IO.Path.Combine(folderPath, filename);
				var exportProc = new ScenesXmlExport(script.AsReadOnlyArrayOf(), targetPath, ExportContext);
				await exportProc.Export(status);
			}
		}

		protected async Task ExportDocuments(IReadOnlyArray<Document> documents, PackageFileExtract extract, IExecutionStatus status)
		{
			var folderPath = extract.DocumentsPath;
			// These two lists are filled in step, so entry i of each describes the same file.
			var docIDs = new List<string>();
			var docPaths = new List<string>();

			using (var repo = await this.ExportContext.Repository.OpenRead())
			{

				foreach (var doc in documents)
				{
					status.ThrowIfCancellationRequested();
					// A shared file is copied once under the document's barcode; otherwise the
					// document's page children are loaded and each page file is copied under the
					// page's barcode.
					if (doc.IsFileShared)
					{
						var absPath = doc.GetAbsoluteFilePath();
						var exPath = CopyToExport(absPath, CaseFolder.Documents, folderPath);
						docPaths.Add(exPath);
						docIDs.Add(doc.Barcode);
					}
					else
					{
						await doc.LoadChildren(repo);
						foreach (var page in doc.Children)
						{
							var absPath = page.GetAbsoluteFilePath();
							var exPath = CopyToExport(absPath, CaseFolder.Documents, folderPath);
							docIDs.Add(page.Barcode);
							docPaths.Add(exPath);
						}

					}

				}

			}

			var datArr = docIDs.ToArray();
			var pathArr = docPaths.ToArray();
			// Builds one line per file as barcode, tab, relative path, newline; with no documents
			// an empty list is still written.
			string docList = "";
			for (int i = 0; i < datArr.Length; i++)
			{
				docList += (datArr[i] + "\t" + pathArr[i]);
				docList += "\n";
			}
			System.IO.File.WriteAllText(folderPath + "\\documents.txt", docList);
		}

		/// <summary>
		/// Mirrors a file from a case folder into the destination folder under its path relative to
		/// that case folder, overwriting any file already there. A file that cannot be expressed
		/// relative to the case folder raises ExportException. The returned value is that relative
		/// path, not the full export path.
		/// </summary>
		private string CopyToExport(string path, CaseFolder sourceFolder, string destinationFolder)
		{
			var sourceRoot = ExportContext.CasePaths.GetAbsoluteFolderPath(sourceFolder);
			if (!ExportContext.FileManager.TryGetRelativePath(sourceRoot, path, out var targetFilename))
				throw new ExportException("Could not acquire the relative path.");
			var exportPath = System.IO.Path.Combine(destinationFolder, targetFilename);
			ExportContext.FileManager.EnsureFolder(System.IO.Path.GetDirectoryName(exportPath));
			System.IO.File.Copy(path, exportPath, true);
			return targetFilename;
		}

		/// <summary>
		/// Saves each annotation record as XML built from its DTO, under the record's own Filename,
		/// checking for cancellation before each one.
		/// </summary>
		protected void ExportTreatments(IReadOnlyArray<IAnnotationRecord> treatments, PackageFileExtract extract, IExecutionStatus status)
		{
			var folderPath = extract.TreatmentsPath;

			foreach (var treatment in treatments)
			{
				status.ThrowIfCancellationRequested();

				//carry over filename and relative path
				var dto = DtoHelper.CreateTreatmentDto(treatment);
				var filename = treatment.Filename;
				var targetPath = System.IO.Path.Combine(folderPath, filename);
				XmlUtil.Save(dto, targetPath, ExportContext.FileManager);
			}
		}

		#endregion

		#region Properties

		public IReadOnlyArray<ICaseRecord> Records { get; }
		public IExportContext ExportContext { get; }

		public string DisplayName { get; }

		/// <summary>
		/// These switches are read from the export context's settings on every access, not captured
		/// at construction.
		/// </summary>
		public bool IncludeSubnotebooks => ExportContext.Settings.IncludeSubnotebooks;

		public bool IncludeTreatmentsInNotebooks => ExportContext.Settings.IncludeAnnotationsInNotebooks;

		public bool IncludeScriptsInNotebooks => ExportContext.Settings.IncludeScriptsInNotebooks;

		public bool IncludeDocumentsInNotebooks => ExportContext.Settings.IncludeDocumentsInNotebooks;

		#endregion
	}
}
