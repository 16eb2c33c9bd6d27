using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Printing;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Data;

namespace OblaRo.Services
{
	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, new[] { typeof(IImageStamper) })]
	public class ImageStamper : ServiceBase, IImageStamper
	{
		public ImageStamper(IMediaContext mediaContext, Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
		{
			MediaContext = mediaContext;
		}

		public async Task AddExhibitStickers(IReadOnlyList<ExhibitStickerPlacement> placements, ImageStamperSettings settings, IExecutionStatus status)
		{
			// The case must be held for the whole batch; without it nothing can be read or saved,
			// so the call fails before any file is touched.
			if (!OblaRoContext.Case.TryHold(out ICaseContext caseContext))
				throw new CaseNotAvailableException();

			using (caseContext)
			using (var tempFolder = new TempFolder(MediaContext.FileManager))
			{
				var updated = new List<ICaseRecord>();
				var beforeCommit = new List<Action>();
				var onRollback = new List<Action>();
				// With an empty list this divides by zero and gives infinity, but the loop then
				// never runs and progress is set to 1 at the end.
				float progressEach = 1f / placements.Count;

				foreach (var placement in placements)
				{
					status.ThrowIfCancellationRequested();
					status.Message = "Adding sticker to '" + placement.Document.Id + "'...";

					try
					{
						// The lists are reused for each placement, so they are cleared first to
						// keep one document's deferred edits or rollbacks from running for
						// another.
						updated.Clear();
						beforeCommit.Clear();
						onRollback.Clear();

						//For simplicity we will derive the page image from page 1 of the doc, rather than from the corresponding child page.
						var doc = placement.Document;
						string originalDocPath = doc.GetAbsoluteFilePath();
						var page = await GetPage(doc, caseContext.Repository);
						var file = MediaContext.MediaProvider.GetImageableFile(page);
						string originalPagePath = page.GetAbsoluteFilePath();
						// The page media is unloaded before the backup and raster steps so its
						// file is not held open while it is copied or replaced.
						await MediaContext.UnloadMedia(originalPagePath);

						//Backup
						bool isPdf = page.IsPdf;
						// Only .png images count as images for the backup, because the stamped
						// result is always written as .png.
						bool isImage = OblaRoContext.FileManager.IsImagePath(file.Path) && file.Path.EndsWith(".png", StringComparison.OrdinalIgnoreCase);

						if ((isPdf || isImage) && settings.CreateBackupBeforeStamping)
							await SaveBackup(file);

						//Create raster
						// GetImage takes the raster's height in pixels: the DPI over a page 11 inches high.
						int dpi = MediaContext.AppSettings.ImageStamper.RasterizeDpi * 11;
						// When annotations are being removed, every stamp is left out of the
						// raster; otherwise only an earlier exhibit sticker is left out, so
						// restamping does not burn in the old one.
						string ignoreName = settings.RemovePdfAnnotations ? StampName_All : StampName_OblaRoExhibitSticker;
						var param = new ImageParameters(file, dpi) { SuppressStampsWithName = ignoreName };
						string pngPath = tempFolder.GetFirstAvailableFilePath("page.png");

						using (var stream = file.GetImage(param, dpi, status.CancellationToken))
						{
							// The stream is rewound because GetImage may return it positioned at
							// its end after writing.
							stream.Position = 0;

							using (var fs = new System.IO.FileStream(pngPath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
							{
								stream.CopyTo(fs);
							}
						}

						//Fetch image file of newly created png
						var newPageImageFile = MediaContext.MediaProvider.GetImageFile(pngPath);

						//Rotate (visually)
						var rotation = new Angle(page.Attributes?.RotationDegrees ?? 0, AngleUnits.Degrees);

						if (rotation.IsRotated)
						{
							await newPageImageFile.Rotate(rotation, status.CancellationToken);

							//Clear visual rotation after complete
							beforeCommit.Add(() => page.GetAttributes().RotationDegrees = 0);
							updated.Add(page);
						}

						//Update file paths for PDF or image
						if (page.IsPdf)
						{
							//Construct a new document with the stamped page in place of the original

							//Start off with a copy of the existing doc pages
							var docPages = new List<IPdfPage>();
							var pdfStatus = new ExecutionStatus(status.CancellationToken);

							//...minus this page(!)
							int pageIndex = page.GetPageNumberInFile() - 1;
							var pdfDocument = MediaContext.MediaProvider.GetPdfDocument(file.Path, true);
							int pageCount = pdfDocument.GetPageCount(default);

							for (int i = 1; i <= pageCount; i++)
							{
								if (i != pageIndex + 1)
									docPages.Add(pdfDocument.GetPage(i, default));
							}

							//Create new single pdf of this page and insert it in its place
							string newPdfPath = tempFolder.GetFirstAvailableFilePath("page.pdf");
							MediaContext.PdfToolkit.CreatePdf(ReadOnlyArray.AsReadOnlyArrayOf(pngPath), newPdfPath, pdfStatus);
							// The rasterized page goes back in at its old position, so the page
							// order of the document is kept.
							docPages.Insert(pageIndex, MediaContext.MediaProvider.GetPdfPage(newPdfPath, 1));

							//Unload the page without sticker, since we're going to overwrite it
							await MediaContext.UnloadMedia(originalPagePath);

							//Create new temp path and create new doc
							string newDocPath = tempFolder.GetFirstAvailableFilePath("doc.pdf");
							MediaContext.PdfToolkit.CreatePdf(docPages, newDocPath, pdfStatus);

							//Overwrite
							await MediaContext.FileManager.ReplaceWithRetries(newDocPath, originalDocPath);
						}
						else
						{
							//For image files (i.e. .png), both the source and the backup will be .png
							string destinationPath = System.IO.Path.ChangeExtension(originalPagePath, ".png");

							// A file that is already .png is overwritten in place; any other
							// extension gets a new file, and the records must then point to it.
							if (destinationPath == originalPagePath)
							{
								//Overwrite existing file
								await MediaContext.FileManager.ReplaceWithRetries(pngPath, originalPagePath);
							}
							else
							{
								//Create a new file and update references
								destinationPath = MediaContext.FileManager.GetFirstAvailableFilePath(destinationPath);
								await MediaContext.FileManager.CopyFile(pngPath, destinationPath);
								string filename = System.IO.Path.GetFileName(destinationPath);
								string originalDocFilename = doc.Filename;
								string originalPageFilename = page.Filename;
								doc.Filename = filename;
								page.Filename = filename;
								// If a later step fails, the records go back to their old names so
								// they do not point to a file that was never stamped.
								onRollback.Add(() => { doc.Filename = originalDocFilename; page.Filename = originalPageFilename; });
								updated.Add(doc);
								updated.Add(page);
							}
						}

						//Fetch the file again, since the page may now point to a different file
						file = MediaContext.MediaProvider.GetImageableFile(page);

						//Create sticker
						var dims = file.GetDimensions();
						var aspect = dims.Aspect;
						// Pages are laid out at a height of 792 with width from the aspect ratio;
						// a 0.75 ratio gives 594 x 792.
						const float targetPageHeight = 792;
						var pageSize = new Size(aspect.Ratio * targetPageHeight, targetPageHeight);
						var pageBounds = new Extent(pageSize);
						var globalOffset = placement.Settings.Offset;

						// To keep the sticker's location absolute, we have to adjust the
						// sticker and placement dimensions if the page is rotated.  Also,
						// we only have to do this if the rotation is 90 or 270; else,
						// the sticker placement will be positioned properly on a rotated
						// page already
						if (rotation.IsTransposed)
						{
							// On a 90 or 270 degree page width and height swap, so all sticker
							// measures are scaled by the ratio to keep the same physical size; a
							// 0.75 ratio shrinks a 10 pt font to 7.5.
							float additionalScaleFactor = aspect.Ratio;
							globalOffset *= additionalScaleFactor;
							placement.Sticker.Shape.Scale(aspect.Ratio);
							placement.Settings.Scale *= aspect.Ratio;
							placement.Settings.Size = placement.Sticker.Shape.Size;
							placement.Settings.RoundedCornerRadius *= additionalScaleFactor;
							placement.Settings.StrokeThickness *= additionalScaleFactor;

							foreach (var f in placement.Settings.Fields)
								f.TextStyle.Format.FontSize *= additionalScaleFactor;

							// Labels are filled again after the scaling so their text is laid out
							// at the new font sizes.
							placement.Sticker.FillLabels(placement.DocumentIndex, placement.Document, placement.CaseName, 1, placement.Settings.Fields, MediaContext.MediaProvider);
							placement.Sticker.UpdateSettings(placement.Settings, additionalScaleFactor, MediaContext.MediaProvider);
						}

						placement.Sticker.SetPosition(globalOffset, placement.Settings.ReferencePoint, pageBounds);
						placement.Sticker.UpdateLabelPositions(MediaContext.MediaProvider);

						//Apply stamp
						await file.AddStamp(placement.Sticker, StampName_OblaRoExhibitSticker, settings.RemovePdfAnnotations, placement.Settings);

						//Run deferred operations immediately before commit
						foreach (var a in beforeCommit)
						{
							// A failing deferred action is logged but does not stop the save of
							// the other changes.
							try { a(); }
							catch (Exception ex) { status.Exceptions.Add(ex); }
						}

						//Save changes
						if (updated.Count > 0)
							await caseContext.Repository.Write(w => w.Save(updated));
					}
					catch (Exception ex)
					{
						// A failure is logged per document and the loop goes on, so one bad
						// document does not stop the rest of the batch.
						status.Exceptions.Add(ex);

						foreach (var a in onRollback)
						{
							try { a(); }
							catch (Exception ex2) { status.Exceptions.Add(ex2); }
						}
					}

					// Progress moves forward even for a failed document, so the total still
					// reaches 1.
					status.PercentComplete += progressEach;
				}

				status.PercentComplete = 1;
			}
		}

		public async Task RemoveExhibitSticker(Document doc, ImageStamperSettings settings, CancellationToken token = default)
		{
			if (!OblaRoContext.Case.TryHold(out ICaseContext caseContext))
				throw new CaseNotAvailableException();

			using (caseContext)
			{
				//Treat this as a document and use its first page here.
				var page = await GetPage(doc, caseContext.Repository);

				// The stamp is not removed unless the page's media file exists on disk.
				if (!page.TryFindExistingMediaPath(out string path))
					throw new System.IO.FileNotFoundException();

				var file = MediaContext.MediaProvider.GetImageableFile(page);

				if (settings.CreateBackupBeforeStamping)
					await SaveBackup(file);

				await file.RemoveStamps(StampName_OblaRoExhibitSticker, settings.RemovePdfAnnotations);
			}
		}

		public async Task<bool> HasExhibitSticker(Document doc)
		{
			if (!OblaRoContext.Case.TryHold(out ICaseContext caseContext))
				throw new CaseNotAvailableException();

			using (caseContext)
			{
				var page = await GetPage(doc, caseContext.Repository);

				if (!page.TryFindExistingMediaPath(out string path))
					throw new System.IO.FileNotFoundException();

				var file = MediaContext.MediaProvider.GetImageableFile(page);
				return file.HasStamp(StampName_OblaRoExhibitSticker);
			}
		}

		public async Task<ExhibitStickerSettings> GetExhibitStickerSettings(Document doc)
		{
			if (!OblaRoContext.Case.TryHold(out ICaseContext caseContext))
				throw new CaseNotAvailableException();

			using (caseContext)
			{
				var page = await GetPage(doc, caseContext.Repository);

				if (!page.TryFindExistingMediaPath(out string path))
					throw new System.IO.FileNotFoundException();

				var file = MediaContext.MediaProvider.GetImageableFile(page);
				return file.GetStampSettings(StampName_OblaRoExhibitSticker);
			}
		}

		public IMediaContext MediaContext { get; }

		private static readonly string StampName_OblaRoExhibitSticker = "OblaRoSticker";
		private static readonly string StampName_All = "*";

		private async Task SaveBackup(IImageableFile file)
		{
			string path = file.Path;
			// The backup sits next to the source with ".backup" before its extension: "a.pdf"
			// becomes "a.backup.pdf". Any older backup is deleted first, so only the latest is
			// kept.
			string backupPath = System.IO.Path.ChangeExtension(path, ".backup" + System.IO.Path.GetExtension(path));

			if (System.IO.File.Exists(backupPath))
				await MediaContext.FileManager.DeleteWithRetries(backupPath);

			await MediaContext.FileManager.CopyFile(path, backupPath);
		}

		// Only the first child page is used; a document with no pages fails the guard instead of
		// throwing an index error.
		private static async Task<Page> GetPage(Document doc, IRepository repository)
		{
			var pages = await doc.GetChildren(repository);
			Guard.IsTrue(pages.Count > 0, "hasPages");
			return pages[0];
		}
	}
}
