/*
 * A singleton service that passes PDF creation and rasterization to an injected builder and
 * rasterizer, and reconciles a case document's stored pages with the PDF file on disk.
 * CheckPageCount holds the case and goes on only when the file is a shared PDF that exists and
 * whose size has changed. It then compares page counts and asks the user whether to add the extra
 * pages or delete the pages that are gone. New pages go through a read-write repository, and
 * removed ones through the delete-records command. The new size and page count are saved
 * afterwards, and a field guarded by a lock keeps two checks of the same document from running at
 * once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Services
{
	[ServiceRegistrationAttribute(ServiceInstanceScope.SingleInstance, typeof(IPdfToolkit))]
	public class PdfToolkit : ServiceBase, IPdfToolkit
	{
		#region Fields
		/// <summary>
		/// The document that CheckPageCount is reconciling right now. It is read and written only
		/// under SyncLock and cleared in a finally block, so later checks can run.
		/// </summary>
		private Document _checkingPageCount = null;
		#endregion
		
		#region Constructors
		public PdfToolkit(IPdfRasterizer pdfRasterizer, 
			IPdfBuilder pdfBuilder, 
			ICommandManager commandManager,
			INavigationService navService,
			IMediaProvider mediaProvider, 
			Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
		{
			this.PdfRasterizer = pdfRasterizer;
			this.PdfBuilder = pdfBuilder;
			this.MediaProvider = mediaProvider;
			this.CommandManager = commandManager;
			this.NavigationService = navService;
        }
		#endregion
		
		
		#region Methods

		#region PDF Methods
		public void WarmUp()
		{
			// The discard only reads the rasterizer property early; no method is called on it.
			_ = this.PdfRasterizer;
        }
		public void CreatePdf(IEnumerable<string> inputImagePaths, string outputPdfPath, IExecutionStatus status)
		{
			this.PdfBuilder.Generate(inputImagePaths, outputPdfPath, status);
		}
		public void CreatePdf(IEnumerable<IPdfPage> inputPdfPages, string outputPdfPath, IExecutionStatus status)
		{
			this.PdfBuilder.Generate(ReadOnlyArray.ToReadOnly(inputPdfPages), outputPdfPath, status);
        }
		public void RasterizePdf(Stream inStream, Stream outStream, SizeI resolution, int pageNumber)
		{
			this.PdfRasterizer.RasterizePdf(inStream, outStream, resolution, pageNumber);
		}
		public void RasterizePdf(String pdfPath, Stream outStream, SizeI resolution, int pageNumber)
		{
			this.PdfRasterizer.RasterizePdf(pdfPath, outStream, resolution, pageNumber);
		}

		public async Task CheckPageCount(Document document, CancellationToken token)
		{
			// Returns silently when the case cannot be held; the held context is disposed when the
			// using block ends.
			if (!this.OblaRoContext.Case.TryHold(out ICaseContext caseContext))
				return;

			using (caseContext)
			{
				string? absolutePath = document.GetAbsoluteFilePath();
				absolutePath = this.OblaRoContext.FileManager.PreparePath(absolutePath, PathPrepareFlags.None);
				// If any of these checks fails, there is no shared PDF file on disk with stored
				// attributes to reconcile, so the method returns.
				if (absolutePath == null ||
					document?.IsFileShared != true ||
					this.OblaRoContext.FileManager.IsPdfPath(absolutePath) == false ||
					this.OblaRoContext.FileManager.IsFile(absolutePath) == false ||
					document.Attributes == null)
					return;

				// File size serves as a cheap change test: when it matches the stored size, the
				// PDF is never opened. A missing stored size counts as 0.
				long storedFileSize = document.Attributes?.FileSize ?? 0;
				long modifiedFileSize = new FileInfo(absolutePath).Length;
				if (modifiedFileSize == storedFileSize)
					return;

				int storedPageCount = document.Attributes?.FilePageCount ?? 0;
				int actualPageCount = 0;

				IPdfDocument pdfDocument = this.MediaProvider.GetPdfDocument(absolutePath, false);
				// The held reference keeps the PDF document alive while its pages are counted.
				using (pdfDocument.HoldReference(token))
				{
					actualPageCount = pdfDocument.GetPageCount(token);
				}

				if (actualPageCount == storedPageCount)
	               return;
				
				// Children must be loaded so their page numbers can be compared with the range
				// 1..actualPageCount.
				await document.LoadChildren(caseContext.Repository);
				
				IEnumerable<int> allPageNumbers = document.Children.Select(p => p.GetPageNumberInFile());
	            IEnumerable<int> pdfPageRange = Enumerable.Range(1, actualPageCount);
				
				// Only one check per document at a time: if an equivalent document is already
				// being checked, this call returns without a prompt. The lock is taken only after
				// the file has been read.
				using (TimedLocker.Lock(this.SyncLock))
				{
					if (this._checkingPageCount?.IsEquivalent(document) == true)
						return;
					this._checkingPageCount = document;
				}

				try
				{
	               string documentId = document.Id;

	               // Example: stored count 10, actual count 12, children on pages 1 to 10; the new
	               // pages are 11 and 12, sorted in ascending order.
	               if (actualPageCount > storedPageCount)
	               {
	                   IEnumerable<int> newPageNumbers = pdfPageRange.Except(allPageNumbers);
	                   var addPageNumbers = ReadOnlyArray.ToReadOnly(newPageNumbers.OrderBy(p => p));

	                   IMessageBoxViewModel vm = this.NavigationService.CreateMessageDialog();
	                   String message = $"Pages have been added to the PDF file for '{documentId}' since the last time it was used.{Str.Nl2}Do you want to add the additional pages to the the case? This will add the pages at the end of document.";
	                   vm.Configure(message, "Add Pages", "Add Pages", "Cancel");
	                   vm.ButtonOrder = MessageBoxButtonOrder.CancelNoYes;
	                   vm.Icon = MessageBoxIcon.Question;

	                   // Pages are added only on Yes. In either case the new size and count are
	                   // saved below, so the same change does not prompt again.
	                   if (await vm.ShowDialog() == DialogResult.Yes)
	                       await AddNewPages(document, addPageNumbers, caseContext);
	               }
	               else
	               {
						// This branch handles a smaller page count. Example: actual count 8,
						// children on pages 1 to 10; pages 9 and 10 are removed. The list must be
						// sorted for the BinarySearch below.
						List<int> removePageNumbers = allPageNumbers.Except(pdfPageRange).ToList();
						removePageNumbers.Sort();

						var affected = ReadOnlyArray.ToReadOnly(document.Children.Where(c => removePageNumbers.BinarySearch(c.GetPageNumberInFile()) >= 0));
						bool hasChildren = affected.Any(a => a.HasChildren);

						// Finds records that use any affected page as an attachment; any match
						// changes the warning text.
						bool hasLinkedRecords = (await caseContext.Repository.Read(r => r.FindRecordsHavingAttachment(affected.ToDatabaseIds(), false), token)).Count > 0;

						var vm = NavigationService.CreateMessageDialog();
						String message = $"Pages have been removed from the PDF file for '{documentId}' since the last time it was used.{Str.Nl2}";
						// The extra sentence depends on which of the two risks applies; with
						// neither, only the closing question is shown.
						if (hasChildren && !hasLinkedRecords)
							message += $"Some of these pages contain saved annotations.{Str.Nl2}";
						else if (!hasChildren && hasLinkedRecords)
							message += $"Some of these pages are used in notebooks, presentations, or linked to designations.{Str.Nl2}";
						else if (hasChildren && hasLinkedRecords)
							message += $"Some of these pages contain saved annotations or are used in notebooks, presentations, or linked to designations.{Str.Nl2}";
						message += $"Do you want to delete the affected pages from the the case? This will remove the pages from the end of the document.";
						vm.Configure(message, "Remove Pages", "Remove Pages", "Cancel");
						vm.ButtonOrder = MessageBoxButtonOrder.CancelNoYes;
						vm.Icon = MessageBoxIcon.Question;

						if (await vm.ShowDialog() == DialogResult.Yes)
							await RemovePages(document, affected, caseContext);
					}

					DocumentAttributes attrib = document.GetAttributes();
					attrib.FileSize = modifiedFileSize;
					attrib.FilePageCount = actualPageCount;

					await caseContext.Repository.Write(w => w.Save(document), token);
				}
				finally
				{
					// Clears the marker only while it still refers to this document, so the marker
					// is also released after an exception.
					using (TimedLocker.Lock(this.SyncLock))
					{
						if (this._checkingPageCount?.IsEquivalent(document) == true)
							this._checkingPageCount = null;
					}
				}
			}
		}

		private static async Task AddNewPages(Document document, IReadOnlyArray<int> pageNumbers, ICaseContext caseContext)
		{
			// Children are loaded again through the read-write session, and the inserts, the
			// document save and the commit all happen in that same session.
			using (var repo = await caseContext.Repository.OpenReadWrite())
			{
                await document.LoadChildren(repo);
			
                var newPages = new List<Page>();
				foreach (int newNumber in pageNumbers)
				{
					var newPage = document.CreateChild();
					// Example: page number 11 gives the filename ":11".
					newPage.Filename = $":{newNumber}";
					newPage.Parent = document;
					newPage.AdmittedOn = document.AdmittedOn;
					newPages.Add(newPage);
				}

				IReadOnlyArray<Page> final = newPages.AsReadOnlyArray();
				document.Children.AddRange(final);

				await repo.Insert(final);
				await repo.Save(document);
				await repo.CommitChanges();
			}
		}

		private async Task RemovePages(Document document, IReadOnlyArray<Page> pagesToRemove, ICaseContext caseContext)
		{
			// With nothing to remove, no command runs and the document is not saved.
			if (pagesToRemove.Count == 0)
				return;

			// The new count is taken from the count the document reports before its children are
			// removed.
			int newChildCount = document.ChildCount - pagesToRemove.Count;

			var deleteCommand = new DeleteRecordsCommandParameter()
			{ 
				Records = pagesToRemove, 
				SuppressConfirmationPrompt = true
			};

			// The confirmation prompt is suppressed because the user has already agreed in the
			// dialog shown by CheckPageCount.
			await CommandManager.Commands.DeleteRecords.Execute(deleteCommand);

			// The in-memory child list and count are brought into line with the deletion before
			// the document is saved.
			document.Children.RemoveEach(pagesToRemove);
			document.ChildCount = newChildCount;

			await caseContext.Repository.Write(w =>
			{
				return w.Save(document);
			});
		}

		#endregion

		#endregion

		#region Properties
		protected IMediaProvider MediaProvider { get; }
		protected IPdfRasterizer PdfRasterizer { get; }
		protected IPdfBuilder PdfBuilder { get; }
		protected ICommandManager CommandManager { get; }
		protected INavigationService NavigationService { get; }
		#endregion
	}
}
