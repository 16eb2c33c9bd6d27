/*
 * Renders PDF pages to image files: page records are paired in order with output paths, grouped by
 * their parent document, and each document's PDF is opened once while its pages are rendered in
 * parallel. Export runs the synchronous work and returns it as a task.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Threading;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.IO.Export
{
	public class ParallelizedImageExport : IExport
	{
		#region Constructors

		public ParallelizedImageExport(IMediaRecord[] records, string[] outputPaths, IExportContext exportContext, IMediaContext mediaContext)
		{
			ExportContext = exportContext;
			MediaContext = mediaContext;
			Records = records;
			OutputPaths = outputPaths;
		}

		#endregion

		#region Export

		public Task Export(IExecutionStatus status) => TaskHelper.InvokeAndReturnAsTask(() => ExportInternal(status));

		private void ExportInternal(IExecutionStatus status)
		{
			// The output height is the settings scale times 1080, so a scale of 2 gives 2160
			// pixels.
			var verticalRez = ExportContext.Settings.ImageWriterSettings.Scale * 1080f;
			var recordCount = Records.Length;

			var records = Records;
			var outputPaths = OutputPaths;


			// Non-page records are dropped before pairing, so paths pair with pages by position
			// among the pages, and Zip stops at the shorter sequence.
			var pagesWithNewPaths = records
				.OfType<Page>()
				.Zip(outputPaths, (a, b) => Tuple.Create(a, b));

			var pagesGroupedByDocument = pagesWithNewPaths.GroupBy(r => r.Item1.Parent)
				.ToReadOnlyDictionary();

			// Progress share per page is based on the count of all records, including non-page
			// ones.
			var pageEach = 1f / recordCount;
			var pageProgress = 0;

			foreach (var document_ in pagesGroupedByDocument)
			{
				var document = document_.Key;
				var tuples = document_.Value;

				var pdf = MediaContext.MediaProvider.GetPdfDocument(document.GetAbsoluteFilePath(), true);
				// The PDF reference is held for the whole parallel loop so its pages can be
				// rendered.
				using (pdf.HoldReference())
				{
					status.ThrowIfCancellationRequested();

					Parallel.For(0, tuples.Count, i =>
					{
						status.Message = $@"Exporting '{document.Id}' ({
							++pageProgress:N0} of {tuples.Count:N0})...";

						var outputPath = tuples[i].Item2;
						var pageNumber = tuples[i].Item1.GetPageNumberInFile();
						pdf.GetPage(pageNumber, status.CancellationToken)
							.Save(outputPath, (int)verticalRez);

						status.PercentComplete = pageEach * pageProgress;
					});
				}
			}
		}

		#endregion

		#region Properties

		public IExportContext ExportContext { get; }
		public IMediaContext MediaContext { get; }

		public IMediaRecord[] Records { get; }
		public string[] OutputPaths { get; }

		public string DisplayName => "Export Images";

		#endregion
	}
}
