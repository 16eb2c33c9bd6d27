/*
 * Reference-counts an open PDF file: the first reference opens a RandomAccessFile and a shared
 * PdfReader, and the last one closes both under SyncLock. Callers hold a reference through
 * TryHoldReferenceIfFileExists and get their own PdfReader built from that shared reader.
 * GetPageCount caches the page count, and GetPage creates each page object once through the media
 * provider and then caches it by page number. GetRotationMatrix combines a requested rotation with
 * the page's /Rotate entry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;
using iTextSharp.text;
using iTextSharp.text.pdf;
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.Spatial;
using Size = OblaRo.Spatial.Size;

namespace OblaRo.Media
{
	[ServiceRegistration(ServiceInstanceScope.Dependency, typeof(IPdfDocument))]
	public class iTextPdfDocument : EditableFile, IPdfDocument
	{
		/// <summary>
		/// Calls OnFirstReferenceAdded and OnLastReferenceRemoved as the count moves away from and
		/// back to zero, so _file and _reader exist only while a reference is held.
		/// </summary>
		readonly ReferenceCounter _referenceCounter;
		RandomAccessFile _file;
		PdfReader _reader;
		readonly SortedDictionary<int, IPdfPage> _pages = new SortedDictionary<int, IPdfPage>();
		/// <summary>
		/// -1 before the first read and 0 while a refresh is under way; only a positive value is
		/// reused.
		/// </summary>
		int _pageCount = -1;

		public iTextPdfDocument(string path, IMediaContext mediaContext)
			: base(path, mediaContext.FileManager)
		{
			_referenceCounter = new ReferenceCounter(this, OnFirstReferenceAdded, OnLastReferenceRemoved);
			MediaContext = mediaContext;
		}

		public void Open(CancellationToken token)
		{
			AddReference(token);
		}

		public void Close()
		{
			RemoveReference();
		}

		public void AddReference(CancellationToken token)
		{
			_referenceCounter.AddReference(token);
		}

		public void RemoveReference()
		{
			_referenceCounter.RemoveReference();
		}

		public IDisposable HoldReference(CancellationToken token)
		{
			return _referenceCounter.HoldReference(token);
		}

		public bool TryHoldReferenceIfFileExists(out IDisposable held, out PdfReader reader, CancellationToken token = default)
		{
			if(!Exists)
			{
				held = null;
				reader = null;
				return false;
			}

			// The hold must come first, because the first reference runs EnsureReader and sets
			// _reader; building the per-call reader before it would read a null or closed _reader.
			held = _referenceCounter.HoldReference(token);
			reader = new PdfReader(_reader, token);
			return true;
		}

		public int GetPageCount(CancellationToken token = default)
		{
			// Get cached value.
			var pageCount = _pageCount;
			// A count of 0, such as one left by a failed read, is not reused, so every call
			// retries until a positive count is stored.
			if(pageCount > 0) return pageCount;

			// Needs to be refreshed.
			_pageCount = 0;

			// This throws an exception if the file can't be opened.
			// Changed public interface to flag that, since all the callers
			// need to deal with it anyway.
			if(! TryHoldReferenceIfFileExists(out var held, out var reader, token))
			{
				throw new FileNotFoundException("The document could not be found.", Path);
			}

			using(held)
			{
				try
				{
					pageCount = reader.NumberOfPages;
					_pageCount = pageCount;
				}
				catch(PdfException ex)
				{
					// A parse failure is only logged, and the method then returns 0.
					Log.Info("Failed to get PDF page count: " + ex, Feature.Pdf);
				}
			}

			return pageCount;
		}

		public bool TryHoldReferenceIfAny(out IDisposable held)
		{
			return _referenceCounter.TryHoldReferenceIfAny(out held);
		}

		public IPdfPage GetPage(int pageNumber, CancellationToken token = default)
		{
			// Rejects paths that are not PDF files and page numbers outside 1..page count before
			// any page object is cached.
			VerifyFile(pageNumber, token);

			// Checking and adding under SyncLock means two callers asking for the same page share
			// a single instance.
			using(var padlock = TimedLocker.Lock(SyncLock))
			{
				if(_pages.ContainsKey(pageNumber))
				{
					return _pages[pageNumber];
				}

				var page = CreatePage(pageNumber, token);
				_pages.Add(pageNumber, page);
				return page;
			}
		}

		protected void VerifyFile(int pageNumber, CancellationToken token)
		{
			if(!FileManager.IsFile(Path) || !FileManager.IsPdfPath(Path))
			{
				throw new ArgumentException("Invalid file path.");
			}

			if(pageNumber < 1 || pageNumber > GetPageCount(token))
			{
				throw new ArgumentException("Invalid page number.");
			}
		}

		protected IPdfPage CreatePage(int pageNumber, CancellationToken token)
		{
			Guard.IsTrue(pageNumber > 0);
			var pageCount = GetPageCount(token);
			Guard.IsTrue(pageNumber <= pageCount);

			// Get a PdfPage
			return MediaContext.MediaProvider.LoadPdfPage(this, pageNumber);
		}

		protected void OnFirstReferenceAdded(CancellationToken token)
		{
			if(!Exists) return;
			EnsureReader(token);
		}

		protected void OnLastReferenceRemoved()
		{
			// The fields are cleared under the same lock EnsureReader uses, so a reader is never
			// swapped in while the old one is being closed.
			using(var cs = TimedLocker.Lock(SyncLock))
			{
				var file = _file;
				var reader = _reader;
				_file = null;
				_reader = null;
				reader?.Close();
				file?.Close();
				file?.Dispose();
			}
		}

		
		/// <summary>
		/// For example, a 100×200 page with /Rotate 90 and 0 requested gives 90 degrees in total.
		/// The rotated corners span 200 in x and 100 in y, so w3 and h3 are both 0 and the
		/// translation is (-100, 0).
		/// </summary>
		Matrix GetRotationMatrix(float degreesClockwise, PdfDictionary page, Size size)
		{
			// Ref: https://stackoverflow.com/questions/3396221/how-to-determine-page-orientation-in-a-pdf-file-using-itextsharp
			var pageRot = page.GetAsNumber(PdfName.ROTATE);
			var w2 = size.Width / 2;
			var h2 = size.Height / 2;
			var matrix = new Matrix();

			// Done working in original coordinate system here.
			// Calculate/build rotation.

			var angle = pageRot?.Int32Value ?? 0;
			// From here on, degreesClockwise holds the total of the requested rotation and the
			// page's own rotation.
			degreesClockwise += angle;

			// The test looks only at the page's own rotation: at 0 or 180 the width and height
			// keep their places, so a rotation about the centre is enough.
			if((angle % 180) == 0)
			{
				// Let things flow naturally.
				matrix.RotateAt(-degreesClockwise, new PointF(w2, h2));
				return matrix;
			}

			var rect = new RectangleF(-size.Width / 2, -size.Height / 2, size.Width, size.Height);
			var matrix2 = new Matrix();
			matrix2.Rotate(-degreesClockwise);

			var points = new[]
			{
				new PointF(rect.Left, rect.Top),
				new PointF(rect.Right, rect.Top),
				new PointF(rect.Right, rect.Bottom),
				new PointF(rect.Left, rect.Bottom),
			};
			matrix2.TransformPoints(points);

			var x1 = points.Select((p) => p.X).Max();
			var x2 = points.Select((p) => p.X).Min();
			var y1 = points.Select((p) => p.Y).Max();
			var y2 = points.Select((p) => p.Y).Min();

			// This is half the difference between the rotated bounding box and the page size with
			// its sides swapped. The result is what the translation below must add back.
			var w3 = (y1 - y2 - size.Width) / 2;
			var h3 = (x1 - x2 - size.Height) / 2;

			matrix.Rotate(-degreesClockwise);
			// When the total turn is outside 90..270, the rotated box falls on the opposite side
			// of the origin, so the offsets change sign.
			if(degreesClockwise < 90 || degreesClockwise > 270)
			{
				w3 *= -1;
				h3 *= -1;
			}
			if(angle == 90)
			{
				matrix.Translate(
					-w3 - size.Width,
					-h3);
			}
			else
			{
				matrix.Translate(
					-w3,
					-h3 - size.Height);
			}

			// Now all done creating the clockwise rotation matrix...
			return matrix;
		}

		void EnsureReader(CancellationToken token)
		{
			using(var padlock = TimedLocker.Lock(SyncLock))
			{
				// Runs on every first reference. OnLastReferenceRemoved drops the previous file
				// and reader, so they are not overwritten while still open.
				var file = new RandomAccessFile(FileManager.PreparePath(Path));
				var reader = new PdfReader(file, null, token);
				_file = file;
				_reader = reader;
			}
		}

		public IMediaContext MediaContext { get; }
	}
}
