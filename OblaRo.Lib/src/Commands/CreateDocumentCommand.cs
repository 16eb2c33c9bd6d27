/*
 * Builds a new PDF document from the selected pages, documents and treatments, then registers it
 * in the case as media. The flow loads descendants, asks the user for an ID and options, and
 * flattens the selection into an ordered list of pages. It turns each entry into a PDF page and
 * writes one file, then registers that file. When treatments are to be new records, the treatments
 * are copied onto the matching pages of the registered document. The dialog's two flags,
 * AreTreatmentsNewPages and AreTreatmentsNewRecords, decide whether treatments become rendered
 * pages or copied annotation records.
 */
using OblaRo.Graphics;
	using OblaRo.Collections;
	using OblaRo.Commands;
	using OblaRo.Data;
	using OblaRo.Drawing;
	using OblaRo.Extensions;
	using OblaRo.IO;
	using OblaRo.Media;
	using OblaRo.Models;
	using OblaRo.Properties;
	using OblaRo.Services;
	using OblaRo.Settings;
	using OblaRo.Spatial;
	using OblaRo.Threading;
	using OblaRo.ViewModels;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Threading.Tasks;

namespace OblaRo.Commands;

	public interface ICreateDocumentCommand : ICommand<ICreateDocumentCommandParameter> { }

	/// <summary>
	///  A command used to create a DCard/Document by grouping records together in a new PDF.
	/// </summary>
	[ServiceRegistration(ServiceInstanceScope.SingleInstance, new[] { typeof(ICreateDocumentCommand) })]
	public class CreateDocumentCommand
		: RecordCommandBase<ICreateDocumentCommandParameter>, ICreateDocumentCommand {

		// Called once per execution, so each run gets a fresh dialog view model.
		private readonly Func<ICreateDocumentViewModel> _createDocumentModelFactory;
		// Invoked once per execution; the writer is disposed asynchronously when the temp-folder
		// block ends.
		private readonly Func<IImageWriter> _imageWriterFactory;
		protected IPdfToolkit PdfToolkit { get; set; }
		protected IMediaProvider MediaProvider { get; }

		public CreateDocumentCommand(Func<ICreateDocumentViewModel> createDocumentModelFactory, IMediaProvider mediaProvider, IPdfToolkit pdfToolkit, Func<IImageWriter> imageWriter, ICommandContext commandContext)
			: base(commandContext) {
			MediaProvider = mediaProvider;
			DisplayName = "Create Document";
			_createDocumentModelFactory = createDocumentModelFactory;
			_imageWriterFactory = imageWriter;
			IsLongRunning = true;
			PdfToolkit = pdfToolkit;
		}

		/// <inheritdoc />
		protected override bool CanExecuteOverride(ICreateDocumentCommandParameter? parameter, ICaseContext? caseContext) {
			// The media bar selection is used only when the parameter carries no record list (or
			// the parameter is null); Execute always passes true for this argument.
			var fallbackToMediaBarSelection = parameter?.Records is null;

			var records = GetRecords(parameter, true, fallbackToMediaBarSelection);
			if (records.Count == 0)
				return false;

			return base.CanExecuteOverride(parameter, caseContext);
		}

		/// <inheritdoc />
		protected override async Task<CommandResult> ExecuteOverride(ICreateDocumentCommandParameter? parameter, ICaseContext caseContext, IExecutionStatus status) {
			var records = GetRecords<IMediaRecord>(parameter, true, true);
			if (records.Count == 0)
				return CommandResult.Cancelled;

			// First, grab all the Pages that still need downloading (happens automatically as part of LoadDescendant).
			// Next, ask the user to name the new document.
			var defaultId = records[0].MediaId.Id;
			// Only Documents and Pages have their descendants loaded, because Treatments are
			// rendered or copied from what is already loaded.
			var pdfOnly = records.Where(r => r.IsOfAnyType<Document, Page>()).OfType<IParentRecord>().ToReadOnly();
			using (var repo = await caseContext.Repository.OpenRead()) {
				await repo.LoadDescendants(pdfOnly, false, status.CancellationToken);

				// Try to find first available unique id.
				defaultId = await BarcodeHelper.GetFirstAvailableId(defaultId, repo);
			}

			var vm = _createDocumentModelFactory();
			vm.Records = records.ToReadOnly();
			vm.NewDocumentID = defaultId;

			var result = await vm.ShowDialog();
			// Any dialog result other than Yes cancels, and nothing has been written at that
			// point.
			if (result != DialogResult.Yes)
				return CommandResult.Cancelled;

			var verifiedId = vm.NewDocumentID; // validation updates this

			var newPdfPages = new List<IPdfPage>();
			var documentsFolder = caseContext.CasePaths.DocumentsFolder;
			var newPdfPath = Path.Combine(documentsFolder, verifiedId + ".pdf");
			// The path comes from GetFirstAvailableFilePath, so the file name may differ from
			// verifiedId.
			newPdfPath = CommandContext.FileManager.GetFirstAvailableFilePath(newPdfPath);

			// Keys are positions in recordsForPages, and values are the treatments to copy onto
			// that position. The map is filled only when treatments are not new pages. Then
			// recordsForPages holds only pages, so a key is also the index of that page in the new
			// PDF.
			var treatmentByAddedByPageIndex = new Dictionary<int, List<Treatment>>();
			var recordsForPages = new List<IMediaRecord>();
			foreach (var r in records) {
				// A Document adds all of its pages in order. A lone Treatment either becomes a
				// page of its own or is filed under its parent page. For example, take records
				// [Page A with t1 and t2, Treatment t3 on Page B] with new records only. This
				// gives recordsForPages = [A, B] and the map {0: [t1, t2], 1: [t3]}.
				if (r is Document d) {
					foreach (var page in d.Children) {
						recordsForPages.Add(page);
						AddPage(page, vm.AreTreatmentsNewPages, vm.AreTreatmentsNewRecords, recordsForPages, treatmentByAddedByPageIndex);
					}
				} else if (r is Page p) {
					recordsForPages.Add(p);
					AddPage(p, vm.AreTreatmentsNewPages, vm.AreTreatmentsNewRecords, recordsForPages, treatmentByAddedByPageIndex);
				} else if (r is Treatment t) {
					if (vm.AreTreatmentsNewPages) {
						recordsForPages.Add(t);
					} else if (vm.AreTreatmentsNewRecords) {
						AddTreatment(t, recordsForPages, treatmentByAddedByPageIndex);
					}
				}
			}

			// CreatePdf runs inside this block, before the temp folder and the image writer are
			// disposed, because image and treatment pages are read from temporary PDFs created
			// here.
			using (var temp = new TempFolder(CommandContext.FileManager)) {
				await using var iw = (_imageWriterFactory.Invoke());

				foreach (var r in recordsForPages) {
					if (r is Page p) {
						newPdfPages.Add(GetPdfPage(p, temp, status));
					} else if (r is Treatment t) {
						// Treatments are present in the list only when they are new pages, so this
						// check matches how the list was built.
						if (vm.AreTreatmentsNewPages)
							newPdfPages.Add(await GetPdfPage(t, temp, iw, status));
					}
				}

				// An empty page list returns Cancelled, and no file is written or registered.
				if (newPdfPages.Count == 0)
					return CommandResult.Cancelled;
				else
					PdfToolkit.CreatePdf(newPdfPages, newPdfPath, status.ToRange(0.33f));
			}

			// The three progress fractions for creating, preparing and registering add up to 1
			// (0.33 + 0.33 + 0.34).
			var regs = caseContext.MediaRegistrar.CreateRegistrations(
				ReadOnlyArray.AsReadOnlyArrayOf(newPdfPath),
				null, status.CancellationToken
			);
			// One path was passed in, so exactly one registration is expected, and later exactly
			// one Document.
			Guard.IsTrue(regs.Count == 1, "hasReg");
			caseContext.MediaRegistrar.PrepareRegistration(regs[0], status.ToRange(0.33f));
			var createdMedia = await caseContext.MediaRegistrar.RegisterMedia(regs, status.ToRange(0.34f));
			// Get the new one
			var docs = createdMedia.ToReadOnly<Document>();
			Guard.IsTrue(docs.Count == 1, "hasDoc");

			// Then copy the records into the new document.
			if (vm.AreTreatmentsNewRecords) {
				// The treatment could be for a file that was deleted...
				// ...So we won't always want or use LoadDescendants
				using (var repo = await caseContext.Repository.OpenReadWrite()) {
					// The children are loaded so that the map's page indexes can address
					// docs[0].Children.
					await docs[0].LoadChildren(repo);

					foreach (var kv in treatmentByAddedByPageIndex) {
						var pageIndex = kv.Key;
						var destinationPage = docs[0].Children[pageIndex];

						var treatments = kv.Value;
						foreach (var t in treatments) {
							// The position argument is the destination page's current ChildCount,
							// read again for each treatment.
							await caseContext.MediaRegistrar.CopyAnnotationRecord(t, destinationPage, destinationPage.ChildCount, repo);
						}
					}

					// All copies are committed together, once the loop has finished.
					await repo.CommitChanges();
				}
			}

			status.PercentComplete = 1;
			return CommandResult.Completed;
		}

		// With new pages, a page's treatments follow it directly in the list, so their rendered
		// pages come right after it in the PDF. With new records, each treatment is filed under
		// its page. With neither flag set, treatments are dropped.
		protected static void AddPage(Page p, bool areTreatmentsNewPages, bool areTreatmentsNewRecords, List<IMediaRecord> recordsForPages, Dictionary<int, List<Treatment>> treatmentByAddedByPageIndex) {
			if (areTreatmentsNewPages) {
				recordsForPages.AddRange(p.Children);
			} else {
				if (areTreatmentsNewRecords) {
					foreach (var t in p.Children) {
						AddTreatment(t, recordsForPages, treatmentByAddedByPageIndex);
					}
				}
			}
		}

		protected static void AddTreatment(Treatment t, List<IMediaRecord> recordsForPages, Dictionary<int, List<Treatment>> treatmentByAddedByPageIndex) {
			// IndexOf finds the first entry for the parent. A parent not yet in the list is
			// appended, and its new last index becomes the key.
			var index = recordsForPages.IndexOf(t.Parent!);
			if (index == -1) {
				recordsForPages.Add(t.Parent!);
				index = recordsForPages.Count - 1;
			}

			if (!treatmentByAddedByPageIndex.TryGetValue(index, out var treatments)) {
				treatments = new();
				treatmentByAddedByPageIndex.Add(index, treatments);
			}

			treatments.Add(t);
		}

		// PDF page numbers here start at 1, so this returns the first page. The path must have a
		// PDF file extension, or the guard fails.
		protected IPdfPage? ExtractFirstPageFromPDF(string pdfPath) {
			Guard.IsTrue(CommandContext.FileManager.IsPdfPath(pdfPath), "isPdf");
			var pdfDoc = MediaProvider.GetPdfDocument(pdfPath, false);
			return pdfDoc.GetPage(1);
		}

		protected IPdfPage GetPdfPage(Page p, TempFolder temp, IExecutionStatus status) {
			var d = p.Parent;
			// A page with no parent document cannot be resolved, so it throws.
			if (d == null)
				throw new InvalidOperationException();

			// A PDF-backed page is taken straight from its source file by page number. An image
			// page is first wrapped in a one-page PDF inside the temp folder.
			if (d.IsPdf) {
				var pdfPath = d.GetAbsoluteFilePath();
				return MediaProvider.GetPdfPage(pdfPath, p.GetPageNumberInFile());
			} else {
				var imagePath = p.GetAbsoluteFilePath();

				var pdfPath = temp.GetFirstAvailableFilePath("xpage.PDF");
				PdfToolkit.CreatePdf([imagePath], pdfPath, status);
				return ExtractFirstPageFromPDF(pdfPath)!;
			}
		}

		protected async Task<IPdfPage> GetPdfPage(Treatment t, TempFolder temp, IImageWriter imageWriter, IExecutionStatus status) {
			var imagePath = temp.GetFirstAvailableFilePath("xtreat.PNG");
			var pdfPath = temp.GetFirstAvailableFilePath("xtreat.PDF");

			// Treatments are rendered at 2.5 times scale on black, with no labels and an empty
			// Aspect. The PNG is then wrapped in a one-page PDF.
			var imageSettings = new ImageWriterSettings();
			imageSettings.SetDefaults();
			imageSettings.Labels = ReadOnlyArray<LabelField>.Empty;
			imageSettings.BackgroundColor = Colors.Black;
			imageSettings.Aspect = Aspect.Empty;
			imageSettings.Scale = 2.5f;

			await imageWriter.Write(t, imagePath, imageSettings, status);

			var pdfParts = new List<string>() { imagePath };
			PdfToolkit.CreatePdf(pdfParts, pdfPath, status);

			return ExtractFirstPageFromPDF(pdfPath)!;
		}
	}
