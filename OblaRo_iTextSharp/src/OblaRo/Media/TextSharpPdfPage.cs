/*
 * Represents one page of a PDF read through iTextSharp as a media file, and provides its size, a
 * raster image of it, and stamp annotations on it. Every operation first takes a reference on the
 * shared TextSharpPdfDocument through TryHoldReferenceIfFileExists and disposes it when done.
 * Rendering copies the single page into an in-memory one-page PDF, optionally strips named stamps
 * from that copy, and hands it to the media context's PDF toolkit. Adding or removing stamps
 * writes a modified copy next to the source, unloads the media, and then replaces the source with
 * it. Sticker settings live in a dictionary in the document catalog, and PdfResources supplies the
 * fonts used while stamping.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using OblaRo.Diagnostics;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Settings;
using OblaRo.Spatial;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Media
{
    /// <summary>
    /// Registered per media context as the IPdfPage service.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.MediaContext, typeof(IPdfPage))]
    public class TextSharpPdfPage : MediaFile<IImageMedia>, IPdfPage
    {
        /// <summary>
        /// Caches the unrotated page size in points. It stays null until the Size getter or
        /// GetSizeInternal reads it, so a failed or skipped read is tried again on the next access.
        /// </summary>
        private Size? _size = null;
        /// <summary>
        /// Key, inside the metadata dictionary, of the string that holds the serialized
        /// ExhibitStickerSettings.
        /// </summary>
        readonly string OBLARO_STICKER_SETTINGS_NAME = "ExhibitStickerSettings";
        /// <summary>
        /// Catalog key of the metadata dictionary. It lives in the document catalog and not on a
        /// page, so it is shared by every page of the file.
        /// </summary>
        readonly string OBLARO_METADATA_DICTIONARY_NAME = "OblaRoMetadata";

        /// <summary>
        /// Creates a new <see cref="TextSharpPdfPage"/> based on an existing <see cref="TextSharpPdfDocument"/>.
        /// </summary>
        /// <param name="document">The source document, which must be a <see cref="TextSharpPdfDocument"/>.</param>
        /// <param name="pageNumber">The one-based page number within the document.</param>
        /// <param name="mediaContext">The media context that owns the page.</param>
        public TextSharpPdfPage(IPdfDocument document, int pageNumber, IMediaContext mediaContext) : base(document.Path, mediaContext)
        {
            // Zero or negative page numbers fail here. The upper bound is only checked later, in
            // VerifyFile, against the reader's page count.
            Guard.IsTrue((pageNumber > 0), "pageNumber > 0");
            // Other IPdfDocument implementations are rejected, because every member needs the
            // iTextSharp reader that this type hands out.
            if (document is not TextSharpPdfDocument d) 
            {
                throw new ArgumentException("Document must be TextSharpPdfDocument");
            }

            Document = d;
            PageNumber = pageNumber;
        }

        //#########################################################################
        //##### PROPERTIES #####
        //#########################################################################

        /// <summary>
        /// The page number of this page in the source document. 
        /// This is a one-based number.
        /// </summary>
        public int PageNumber { get; }

        /// <summary>
        /// The size of the page, in media points. If the source file cannot be found,
        /// this property returns a default <see cref="Size"/>.
        /// </summary>
        public Size Size
        {
            get
            {
                if (!_size.HasValue)
                {
                    // A missing file gives a default Size and caches nothing, so a later call
                    // reads the file again.
                    if (!Document.TryHoldReferenceIfFileExists(out var h, out var reader))
                    {
                        Log.Info("Failed to get page size. File not found: '" + Path + "'");
                        return default;
                    }
                    using (h)
                    {
                        try
                        {
                            iTextSharp.text.Rectangle pageSize = reader.GetPageSize(PageNumber);
                            _size = new Size(pageSize.Width, pageSize.Height);
                        }
                        catch (Exception e)
                        {
                            // When the read fails, _size is left null.
                            PdfExceptionHelper.HandleException(e);
                        }
                    }
                }
                return _size.Value;
            }
        }

        /// <summary>
        /// The source document for the page.
        /// </summary>
        public TextSharpPdfDocument Document { get; }
        /// <summary>
        /// Explicit interface implementation that exposes the concrete document as IPdfDocument.
        /// </summary>
        IPdfDocument IPdfPage.Document => Document;

        //#########################################################################

        public override string ToString()
        {
            // Pairs a shortened form of the path with the page number for diagnostic output.
            string path = FileManager.GetPartialPath(Path, 2, out _);
            return this.ToDiagnostic(path, PageNumber);
        }

        /// <summary>
        /// Unlike Size, this throws when the file is missing. It returns the rotated,
        /// media-adjusted size from GetSizeInternal instead of the raw page size.
        /// </summary>
        public Size GetDimensions()
        {
            if (!Document.TryHoldReferenceIfFileExists(out var h, out var reader)) throw new FileNotFoundException();
            using (h)
            {
                return GetSizeInternal(reader);
            }
        }

        /// <summary>
        /// Rasterizes the current page to an image with the aspect ratio of the current page,
        /// using <paramref name="maxVerticalResolution"/> as the height, adjusted to the nearest
        /// supported media resolution.
        /// </summary>
        /// <param name="parameters">
        /// A <see cref="IImageParameters"/> object that specifies the desired output format.
        /// </param>
        /// <param name="maxVerticalResolution">
        /// The vertical resolution (height in pixels) to output.
        /// </param>
        /// <param name="token">
        /// A <see cref="CancellationToken"/> to watch for cancellation of this task.
        /// </param>
        /// <returns>A stream containing image data, or null.</returns>
        public Stream GetImage(IImageParameters parameters, int maxVerticalResolution = 4096, CancellationToken token = default)
        {
            // Timer with a 1000 ms threshold. The finally block stops it on every exit path.
            var timer = PerformanceTimer.StartNew(thresholdMilliseconds: 1000);
            try
            {
                // Throws through PdfExceptionHelper if the page number is beyond the document's
                // page count.
                VerifyFile(token);
                token.ThrowIfCancellationRequested();

                // A file that has disappeared gives null instead of an exception.
                if (!Document.TryHoldReferenceIfFileExists(out var h, out var reader, token)) return null;

                using (h)
                {
                    token.ThrowIfCancellationRequested();

                    // Created outside the inner try so the catch can dispose it. On success the
                    // caller owns the returned stream.
                    MemoryStream stream = new MemoryStream();
                    try
                    {
                        using var pageStream = new MemoryStream();

                        // Leaves a standalone one-page PDF in pageStream, which is why later steps
                        // address page 1 and not PageNumber.
                        WritePageInternal(reader, pageStream, out var size, token);

                        // Need to allow zero-length values to be set if null path is desired. 
                        if (parameters?.SuppressStampsWithName is string suppressedStamps)
                        {
                            // Stamps are going to be removed so create a copy of the PDF for 
                            // applying the suppressions.
                            pageStream.Seek(0, SeekOrigin.Begin);
                            var suppressReader = new PdfReader(pageStream, true);

                            // Page 1 of the in-memory copy; the source file is never changed.
                            RemoveStampsInternal(suppressReader, suppressedStamps, pageNumber: 1);

                            var suppressStamper = new PdfStamper(suppressReader, pageStream);
                            // Keeps pageStream open after Close, so it can still be rewound and
                            // rasterized below.
                            suppressStamper.Writer.CloseStream = false;
                            suppressStamper.Close();
                            suppressReader.Close();
                        }

                        token.ThrowIfCancellationRequested();

                        var vpixels = maxVerticalResolution;
                        // Keeps the page's aspect ratio: a ratio of 0.75 with 4096 rows gives 3072
                        // columns.
                        var hpixels = (vpixels * size.Aspect.Ratio).ToInt32();


                        SizeI outputResolution = new SizeI(hpixels, vpixels);
                        // Snaps the request to a supported resolution, so the output can differ
                        // from maxVerticalResolution.
                        outputResolution = MediaContext.GetNearestMediaResolution(outputResolution);

                        pageStream.Seek(0, SeekOrigin.Begin);
                        // Rasterizes page 1 of the in-memory copy into the returned stream.
                        MediaContext.PdfToolkit.RasterizePdf(pageStream, stream, outputResolution, pageNumber: 1);

                        stream.Position = 0; // Make sure the caller receives the stream ready for decoding

                        return stream;
                    }
                    catch (Exception e)
                    {
                        // No partially written image reaches the caller. The bare throw rethrows
                        // the original exception even if HandleException returns.
                        stream.Dispose();
                        PdfExceptionHelper.HandleException(e);
                        throw;
                    }
                }
            }
            finally
            {
                timer.Stop();
            }
        }

        /// <summary>
        /// Rebuilds the page's Annots array, dropping only Stamp annotations whose /Name equals
        /// name. A name of "*" skips the loop and leaves the array empty, removing every annotation
        /// of any kind. It also deletes the document-wide metadata dictionary. Changes are made
        /// only on the reader's objects; a PdfStamper must write them out.
        /// </summary>
        protected void RemoveStampsInternal(PdfReader reader, string name, int pageNumber)
        {
            var page = reader.GetPageN(pageNumber);

            var annots = page.GetAsArray(PdfName.Annots);
            // A page without annotations returns here, before the metadata dictionary is removed.
            if (annots == null) return;

            var destarr = new PdfArray();
            if (!name.Equals("*"))
            {
                foreach (PdfObject annotationObject in annots.ArrayList)
                {
                    // Indirect references are resolved first. Entries that are not dictionaries
                    // fall through and are kept.
                    var annot = PdfReader.GetPdfObject(annotationObject) as PdfDictionary;
                    if (annot != null)
                    {
                        var subtype = annot.GetAsName(PdfName.Subtype);
                        if (subtype != null && subtype.Equals(PdfName.Stamp))
                        {
                            var sname = annot.GetAsName(PdfName.Name);
                            // Comparison is against a PdfName built from name, so only an exact
                            // match is removed.
                            if (sname != null && sname.Equals(new PdfName(name))) continue;
                        }
                    }
                    destarr.Add(annotationObject);
                }
            }
            // The metadata dictionary is removed whichever page is being edited, because it is
            // stored in the catalog.
            var metadataKey = new PdfName(OBLARO_METADATA_DICTIONARY_NAME);
            var existing = reader.Catalog.GetAsDict(metadataKey);
            if (existing != null) reader.Catalog.Remove(metadataKey);

            // With "*" the page ends up with an empty Annots array.
            page.Put(PdfName.Annots, destarr);
        }

        /// <summary>
        /// Writes a copy of the document without the matching stamps, then swaps it in for the
        /// source file.
        /// </summary>
        public async Task RemoveStamps(string name, bool removePdfAnnotations = false)
        {
            VerifyFile();
            if (!Document.TryHoldReferenceIfFileExists(out var h, out var reader)) return;

            // removePdfAnnotations overrides name with the wildcard that clears all annotations on
            // the page.
            if (removePdfAnnotations) name = "*";

            // The temporary file sits beside the source with its extension changed to
            // ".stamping.pdf". GetFirstAvailableFilePath picks an unused name, and
            // FileMode.CreateNew throws if that name already exists.
            string sourceFilename = System.IO.Path.ChangeExtension(Filename, ".stamping.pdf");
            string sourceFolder = System.IO.Path.GetDirectoryName(Path);
            string tempPath = FileManager.GetFirstAvailableFilePath(System.IO.Path.Combine(sourceFolder, sourceFilename));

            using (h)
            using (var destination = new FileStream(tempPath, FileMode.CreateNew))
            {
                var size = reader.GetPageSize(PageNumber);

                // The edits made on the reader after the stamper is created are still written,
                // because Close serializes the reader's current objects.
                var stamper = new PdfStamper(reader, destination);
                RemoveStampsInternal(reader, name, PageNumber);
                stamper.Close();
            }

            // Copy the file to the destination path only after the file has been
            // closed, otherwise the file may not be available for moving.
            await MediaContext.UnloadMedia(Path);
            await FileManager.ReplaceWithRetries(tempPath, Path);
        }

        /// <summary>
        /// Returns the settings from the catalog's metadata dictionary, or null when the file, the
        /// dictionary, the string or a matching deserialized type is missing. Because the
        /// dictionary is document-wide, the result is whatever AddStamp last stored for any page.
        /// </summary>
        public ExhibitStickerSettings GetStampSettings(string name)
        {
            VerifyFile();
            if (!Document.TryHoldReferenceIfFileExists(out var h, out var reader)) return null;

            using (h)
            {
                var page = reader.GetPageN(PageNumber);

                var catalog = reader.Catalog;
                var additionalDictionary = catalog.GetAsDict(new PdfName(OBLARO_METADATA_DICTIONARY_NAME));
                if (additionalDictionary != null)
                {
                    var metadata = additionalDictionary;
                    var stampSettings = metadata.GetAsString(new PdfName(OBLARO_STICKER_SETTINGS_NAME));
                    if (stampSettings != null)
                    {
                        // Decodes the PDF string to text for the content serializer.
                        string data = stampSettings.ToUnicodeString();
                        var dataValue = MediaContext.PdfContentSerializer.Deserialize(data);
                        // A deserialized value of any other type falls through to null.
                        if (dataValue.TryCreateInstanceAs(typeof(ExhibitStickerSettings), out object instance))
                        {
                            if (instance is ExhibitStickerSettings settings) return settings;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the same match as RemoveStampsInternal: a Stamp subtype with exactly this /Name.
        /// Here "*" is not a wildcard.
        /// </summary>
        public bool HasStamp(string name)
        {
            VerifyFile();
            if (!Document.TryHoldReferenceIfFileExists(out var h, out var reader)) return false;
            using (h)
            {
                var page = reader.GetPageN(PageNumber);
                var annots = page.GetAsArray(PdfName.Annots);
                if (annots != null)
                {
                    foreach (PdfObject annotationObject in annots.ArrayList)
                    {
                        var annot = PdfReader.GetPdfObject(annotationObject) as PdfDictionary;
                        if (annot != null)
                        {
                            var subtype = annot.GetAsName(PdfName.Subtype);
                            if (subtype != null && subtype.Equals(PdfName.Stamp))
                            {
                                var sname = annot.GetAsName(PdfName.Name);
                                if (sname != null && sname.Equals(new PdfName(name))) return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Replaces any stamp with the same name (or all annotations when removePdfAnnotations is
        /// set). It then adds the drawing as a named annotation, stores the serialized settings in
        /// the catalog, and swaps the rewritten file in for the source.
        /// </summary>
        public async Task AddStamp(CanvasDrawing cd, string name, bool removePdfAnnotations = false, ExhibitStickerSettings settings = null)
        {
            VerifyFile();
            if (!Document.TryHoldReferenceIfFileExists(out var h, out var reader)) return;

            string filename = System.IO.Path.ChangeExtension(Filename, ".stamping.pdf");
            string sourceFolder = System.IO.Path.GetDirectoryName(Path);
            string destinationPath = FileManager.GetFirstAvailableFilePath(System.IO.Path.Combine(sourceFolder, filename));

            using (h)
            {
                // Removal runs before the stamp is added, so the page never holds two stamps with
                // this name.
                RemoveStampsInternal(reader, removePdfAnnotations ? "*" : name, PageNumber);

                using (var destination = new FileStream(destinationPath, FileMode.CreateNew))
                {
                    var stamper = new PdfStamper(reader, destination);

                    // Builds the font table for the annotation: the embedded default and condensed
                    // families in four variants each, plus Arial, Courier New and Times New Roman
                    // mapped onto built-in PDF fonts.
                    PdfResources fonts = new PdfResources();
                    fonts.AddEmbeddedFont(FileManager.Paths.GetDefaultFont(FontVariant.Regular));
                    fonts.AddEmbeddedFont(FileManager.Paths.GetDefaultFont(FontVariant.Bold));
                    fonts.AddEmbeddedFont(FileManager.Paths.GetDefaultFont(FontVariant.BoldItalic));
                    fonts.AddEmbeddedFont(FileManager.Paths.GetDefaultFont(FontVariant.Italic));
                    fonts.AddEmbeddedFont(FileManager.Paths.GetSansCondensedFont(FontVariant.Regular));
                    fonts.AddEmbeddedFont(FileManager.Paths.GetSansCondensedFont(FontVariant.Bold));
                    fonts.AddEmbeddedFont(FileManager.Paths.GetSansCondensedFont(FontVariant.BoldItalic));
                    fonts.AddEmbeddedFont(FileManager.Paths.GetSansCondensedFont(FontVariant.Italic));
                    // Arial is served by the non-embedded Helvetica standard font.
                    fonts.AddStandardFont("Arial", FontVariant.Regular, "Helvetica");
                    fonts.AddStandardFont("Arial", FontVariant.Bold, "Helvetica-Bold");
                    fonts.AddStandardFont("Arial", FontVariant.Italic, "Helvetica-Oblique");
                    fonts.AddStandardFont("Arial", FontVariant.BoldItalic, "Helvetica-BoldOblique");

                    fonts.AddStandardFont("Courier New", FontVariant.Regular, "Courier");
                    fonts.AddStandardFont("Courier New", FontVariant.Bold, "Courier-Bold");
                    fonts.AddStandardFont("Courier New", FontVariant.Italic, "Courier-Oblique");
                    fonts.AddStandardFont("Courier New", FontVariant.BoldItalic, "Courier-BoldOblique");

                    fonts.AddStandardFont("Times New Roman", FontVariant.Regular, "Times-Roman");
                    fonts.AddStandardFont("Times New Roman", FontVariant.Bold, "Times-Bold");
                    fonts.AddStandardFont("Times New Roman", FontVariant.Italic, "Times-Italic");
                    fonts.AddStandardFont("Times New Roman", FontVariant.BoldItalic, "Times-BoldItalic");


                    stamper.AddAnnotation(cd, name, PageNumber, fonts);

                    var dictionaryContent = MediaContext.PdfContentSerializer.Serialize(settings);
                    var rootCatalog = reader.Catalog;
                    var dictionary = new PdfDictionary();
                    dictionary.Put(new PdfName(OBLARO_STICKER_SETTINGS_NAME), new PdfString(dictionaryContent));
                    // Put overwrites any metadata dictionary already in the catalog, including one
                    // stored for another page.
                    rootCatalog.Put(new PdfName(OBLARO_METADATA_DICTIONARY_NAME), dictionary);

                    // Close writes the reader, with its removals, annotation and catalog entry, to
                    // the temporary file.
                    stamper.Close();
                }
            }

            // Copy the file to the destination path only after the file has been
            // closed, otherwise the file may not be available for moving.
            await MediaContext.UnloadMedia(Path);
            await FileManager.ReplaceWithRetries(destinationPath, Path);
        }



        /// <summary>
        /// Computes the page size, then uses PdfCopy to write only this page into destination as a
        /// one-page PDF.
        /// </summary>
        protected void WritePageInternal(PdfReader reader, Stream destination, out Size size, CancellationToken token)
        {
            size = GetSizeInternal(reader);
            token.ThrowIfCancellationRequested();

            Document document = new();
            PdfCopy copy = new(document, destination);
            var page = copy.GetImportedPage(reader, PageNumber);
            document.Open();
            copy.AddPage(page);
            // Set before Close so destination stays open for the caller to rewind and read.
            copy.CloseStream = false;
            copy.Close();
            document.Close();
        }

        protected Size GetSizeInternal(PdfReader reader)
        {
            // Width and height come back swapped for pages rotated 90 or 270 degrees: 612x792
            // becomes 792x612.
            var pageRect = reader.GetPageSizeWithRotation(PageNumber);
            var size = MediaContext.GetMediaSizeInPoints(new Aspect(pageRect.Width, pageRect.Height));
            // Throws if the media context gives back a null or empty size.
            Guard.IsNotNullOrEmpty(size, "size");

            // Size's cache takes the unrotated page size that Size itself reads, not this rotated,
            // media-sized value. Later calls still return the freshly computed value.
            var pageSize = reader.GetPageSize(PageNumber);
            // ??= fills the cache only when it is empty and never overwrites an earlier value.
            _size ??= new Size(pageSize.Width, pageSize.Height);

            return size;
        }

        /// <summary>
        /// On top of the base checks, requires that the file opens as a PDF and that PageNumber
        /// exists in it.
        /// </summary>
        protected override void VerifyFile(CancellationToken token = default)
        {
            base.VerifyFile(token);

            if (!Document.TryHoldReferenceIfFileExists(out var h, out var reader, token))
            {
                // A file that cannot be held is reported as a format error, not as a missing file.
                throw new FileFormatException("Invalid PDF format.");
            }

            using (h)
            {
                try
                {
                    // With 3 pages, PageNumber 4 fails while 3 passes.
                    if (reader.NumberOfPages < PageNumber)
                    {
                        throw new Exception("PDF does not contain a page " + PageNumber);
                    }
                }
                catch (Exception e)
                {
                    PdfExceptionHelper.HandleException(e);
                }
            }
        }

    }

    /// <summary>
    /// Maintains a collection of page resources required by the 
    /// stamping process.
    /// </summary>
    public class PdfResources
    {
        /// <summary>
        /// Tuple keys compare by value, so a lookup with a newly built tuple finds a stored entry.
        /// </summary>
        Dictionary<Tuple<string, FontVariant>, BaseFont> Fonts { get; } = new();

        public PdfResources()
        {
        }

        public void AddFont(string name, FontVariant variant, BaseFont font)
        {
            // Dictionary.Add throws on a duplicate name and variant pair, so each pair can be
            // registered only once per instance.
            Fonts.Add(System.Tuple.Create(name, variant), font);
        }

        public void AddEmbeddedFont(IFontInfo font)
        {
            // Identity-H encoding with embedding puts the font's glyphs into the output file.
            AddFont(font.Name, font.Variant, BaseFont.CreateFont(font.Path, BaseFont.IDENTITY_H, true));
        }

        public void AddStandardFont(string name, FontVariant variant, string pdfStandardFontName)
        {
            // Uses a built-in PDF font by its standard name, with CP1252 encoding and without
            // embedding.
            AddFont(name, variant, BaseFont.CreateFont(pdfStandardFontName, BaseFont.CP1252, false));
        }

        public BaseFont GetFont(string name, FontVariant variant)
        {
            var key = System.Tuple.Create(name, variant);
            if (Fonts.TryGetValue(key, out var font))
            {
                return font;
            }
            // Any name and variant pair that is not registered falls back to a new Helvetica
            // instance instead of failing.
            return BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, false);
        }
    }
}
