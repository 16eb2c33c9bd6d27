/*
 * Loads one page of an iTextPdfDocument, reading its size and rendering it to an image stream.
 * Each read holds a reference on the document and uses a fresh reader taken from it. For
 * rendering, the page is written out as a standalone one-page PDF and passed to the context's
 * rasterizer at a resolution snapped to a supported media size. Errors during rendering release
 * the output stream, may show a dialog, and are always rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using iTextSharp.text;
using iTextSharp.text.pdf;
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.Spatial;

namespace OblaRo.Media
{
	[ServiceRegistration(ServiceInstanceScope.Dependency, typeof(IPdfPage))]
	public class iTextPdfPage : MediaFile<IImageMedia>, IPdfPage
	{
		Size? _size;

		public iTextPdfPage(IPdfDocument document, int pageNumber, IMediaContext mediaContext)
			: base(document.Path, mediaContext)
		{
			Guard.IsTrue(pageNumber > 0);

			Document = document;
			PageNumber = pageNumber;
		}

		public override string ToString()
		{
			var tail = FileManager.GetPartialPath(Path, -3, out var _);
			return this.ToDiagnostic(tail, PageNumber);
		}

		public int PageNumber { get; }

		public Size Size
		{
			get
			{
				// A failed read returns default without caching, so the next access tries again.
				if(!_size.HasValue)
				{
					var doc = Document as iTextPdfDocument;
					// The reader is only reachable through the concrete document type, so any
					// other IPdfDocument fails here.
					Guard.IsNotNull(doc);

					// This should have been checked already by this point.
					// But, do one last thing here to fail gracefully.
					if(! doc.TryHoldReferenceIfFileExists(out var held, out var reader))
					{
						Log.Info($"Failed to get page size. File not found: '{Path}'", Feature.Pdf);
						return default;
					}

					using(held)
					{
						try
						{
							var size = reader.GetPageSize(PageNumber);
							_size = new Size(size.Width, size.Height);
						}
						catch(PdfException ex)
						{
							Log.Info("Failed to get page size: " + ex, Feature.Pdf);
							return default;
						}
					}
				}

				return _size.Value;
			}
		}

		public IPdfDocument Document { get; }

		public async Task<Stream> GetImageStream(
			int maxVerticalResolution = 4096,
			CancellationToken token = default)
		{
			var perf = PerformanceTimer.StartNew();
			try
			{
				VerifyFile(token);
				token.ThrowIfCancellationRequested();
				
				var doc = Document as iTextPdfDocument;
				Guard.IsNotNull(doc);
				if(! doc.TryHoldReferenceIfFileExists(out var held, out var reader, token))
				{
					return null;
				}

				token.ThrowIfCancellationRequested();

				using(held)
				{
					// The catch disposes this stream on any failure, so only a fully rasterized
					// stream reaches the caller.
					var stream = new MemoryStream();
					try
					{
						using(var desktopStream = new MemoryStream())
						{
							WritePageInternal(reader, desktopStream, out var size, token);
							token.ThrowIfCancellationRequested();

							// we're trying to rasterize ONE page.
							var height = maxVerticalResolution;
							// The height is fixed to maxVerticalResolution and the width follows
							// the aspect ratio: for example, 4096 × 0.75 gives 3072, and the
							// result is then snapped to the nearest supported resolution.
							var width = (height * size.Aspect.Ratio).ToInt32();
							var rasterSize = new SizeI(width, height);
							rasterSize = MediaContext.GetNearestMediaResolution(rasterSize);

							// The write left the position at the end, so the stream is rewound
							// before the rasterizer reads it.
							desktopStream.Seek(0, SeekOrigin.Begin);
							MediaContext.PdfRasterizer.RasterizePdf(
								desktopStream,
								stream,
								rasterSize,
								1);
						}

						return stream;
					}
					catch(Exception ex)
					{
						stream.Dispose();
						// Cancellation is rethrown without the error handling.
						if(!(ex is OperationCanceledException))
						{
							await OnLoadError(ex);
						}
						throw; // Always rethrow!
					}
				}
			}
			finally
			{
				perf.Stop();
			}
		}
		
		#region Helpers

		protected void WritePageInternal(
			PdfReader reader,
			Stream destination,
			out Size size,
			CancellationToken token)
		{
			size = GetSizeInternal(reader);

			// Special case. If the source document only contains this page,
			// we can do a simple file copy.
			if(Document.GetPageCount(token) == 1)
			{
				// The whole file is already the single page, so its bytes are copied as they are.
				using(var stream = File.OpenRead(Document.Path))
				{
					stream.CopyTo(destination);
				}

				return;
			}

			var doc = new Document();
			var copy = new PdfCopy(doc, destination);
			var page = copy.GetImportedPage(reader, PageNumber);
			doc.Open();
			copy.AddPage(page);
			// Keeps destination open after Close, so the caller can rewind it and rasterize from
			// it.
			copy.CloseStream = false;
			copy.Close();
			doc.Close();
		}

		protected Size GetSizeInternal(PdfReader reader)
		{
			var size = reader.GetPageSize(PageNumber);
			// The returned size is the media size in points matched to the page's aspect, not the
			// page's own size.
			var result = MediaContext.GetMediaSizeInPoints(new Aspect(size.Width, size.Height));
			Guard.IsNotNullOrEmpty(result);
			if(!_size.HasValue)
			{
				// The page size that Size reads, not the media-sized result.
				_size = new Size(size.Width, size.Height);
			}

			return result;
		}

		protected override void VerifyFile(CancellationToken token)
		{
			base.VerifyFile(token);

			var doc = Document as iTextPdfDocument;
			Guard.IsNotNull(doc);
			if(! doc.TryHoldReferenceIfFileExists(out var held, out var reader, token))
			{
				throw new FileFormatException("Invalid PDF format.");
			}

			using(held)
			{
				// The page number is checked against the live file contents, not the document's
				// cached count.
				if(reader.NumberOfPages < PageNumber)
				{
					throw new Exception("PDF does not contain a page " + PageNumber);
				}
			}
		}

		protected async Task OnLoadError(Exception ex)
		{
			// Only rasterizer errors that carry a URI get a dialog and logging; other errors are
			// left to the caller, which rethrows them.
			if(!(ex is PdfRasterizerException ex1) || !ex1.HasUri) return;

			await MediaContext.NavigationService.ShowErrorDialog(
				ex1.Message,
				"Error",
				ex1.InnerException.ToString()
			);

			Log.Handle(ex, Feature.Document);
		}

		#endregion
	}
}
