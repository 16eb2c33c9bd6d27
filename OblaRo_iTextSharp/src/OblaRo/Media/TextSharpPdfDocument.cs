/*
 * Represents one PDF file whose iTextSharp reader is opened when a ReferenceCounter sees its first
 * reference and closed, with every per-caller reader copy, when the last reference goes. Open,
 * Close and the Hold methods all go through that counter. GetPageCount holds a reference, reads
 * the page count and caches it; GetPage checks the path and page range, then builds pages through
 * the media provider and caches them by number under SyncLock. Errors raised by iTextSharp are
 * rethrown through PdfExceptionHelper.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.Spatial;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using Size = OblaRo.Spatial.Size;
using RandomAccessFile = iTextSharp.text.pdf.RandomAccessFileOrArray;

namespace OblaRo.Media;

using Matrix = System.Drawing.Drawing2D.Matrix;

[ServiceRegistration(instanceScope: ServiceInstanceScope.Context, aliases: typeof(IPdfDocument))]
public class TextSharpPdfDocument: FileBase, IPdfDocument
{
    /// <summary>
    /// Its callbacks are the only shown code that sets or clears _file and _reader.
    /// </summary>
    private readonly ReferenceCounter _referenceCounter;
    /// <summary>
    /// Created pages keyed by 1-based page number; read and written only under SyncLock.
    /// </summary>
    private readonly SortedDictionary<int, IPdfPage> _pages = new();
    private RandomAccessFile? _file;
    private PdfReader? _reader;
    /// <summary>
    /// Separate PdfReader copies handed out by TryHoldReferenceIfFileExists; they are closed and
    /// the bag replaced when the last reference is removed.
    /// </summary>
    private ConcurrentBag<PdfReader> _heldReaders = new();
    /// <summary>
    /// -1 means never read; GetPageCount rereads the file whenever the value is 0 or below and
    /// returns any positive value directly.
    /// </summary>
    private int _pageCount = -1;

    public TextSharpPdfDocument(string path, IMediaContext mediaContext) : 
        base(path, mediaContext.FileManager)
    {
        _referenceCounter = new
        (
            firstReferenceAddedCallback: OnFirstReferenceAdded,
            lastReferenceRemovedCallback: OnLastReferenceRemoved
        );
        MediaContext = mediaContext;
    }

    public IMediaContext MediaContext { get; } 

    /// <summary>
    /// Open and Close only add and remove a reference, so each Open needs one matching Close before
    /// the reader can be released.
    /// </summary>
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
    
    /// <summary>
    /// Returns false with both outputs null when the file is missing; otherwise holds a reference,
    /// which opens the shared reader on the first one, and returns a new PdfReader built from it.
    /// The copy is tracked so it is closed with the document, and the caller must dispose held.
    /// </summary>
    public bool TryHoldReferenceIfFileExists(out IDisposable? held, 
        out PdfReader? reader, CancellationToken token = default)
    {
        if(!Exists)
        { 
            held = null;
            reader = null;
            return false;
        }
        held = _referenceCounter.HoldReference(token);
        reader = new PdfReader(_reader!);
        _heldReaders.Add(reader);
        return true;
    }

    /// <summary>
    /// A positive cached count is returned at once; otherwise the cache is set to 0, a reference is
    /// held for the read and NumberOfPages is stored. A missing file throws FileNotFoundException,
    /// and since HandleException always throws, the return below is reached only after a successful
    /// read.
    /// </summary>
    public int GetPageCount(CancellationToken token = default)
    {
        int count = _pageCount;
        if(count > 0) 
        { 
            return count; 
        }
        _pageCount = 0;
         
        if(!TryHoldReferenceIfFileExists(out IDisposable? held, 
            out PdfReader? reader, token))
        {
            throw new FileNotFoundException("The document could not be found.", Path);
        }

        // Disposing the hold ends the reference taken above, which may close the reader if it was
        // the only one.
        using(held)
        {
            try
            {
                count = reader!.NumberOfPages;
                _pageCount = count;
            }
            catch(Exception ex)
            {
                PdfExceptionHelper.HandleException(ex);
            }
            return count; 
        }
    }

    public bool TryHoldReferenceIfAny(out IDisposable held)
    { 
        return _referenceCounter.TryHoldReferenceIfAny(out held); 
    }

    /// <summary>
    /// Validation runs before the lock is taken; the lookup and insert then happen together under
    /// SyncLock, so concurrent callers asking for the same number get one shared page object.
    /// </summary>
    public IPdfPage GetPage(int pageNumber, CancellationToken token = default)
    {
        VerifyFile(pageNumber, token);
           
        using(TimedLocker locker = SyncLock.Lock())
        {
            if(_pages.ContainsKey(pageNumber))
            {
                return _pages[pageNumber];
            }
            IPdfPage page = CreatePage(pageNumber, token);
            _pages.Add(pageNumber, page);
            return page;
        }
    }

    /// <summary>
    /// Page numbers are 1-based: for a 5-page file, 1 through 5 pass while 0 and 6 throw
    /// ArgumentException.
    /// </summary>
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
    
    /// <summary>
    /// Repeats the range check as guards, then asks the media provider for a page bound to this
    /// document; GetPageCount normally returns its cached value here.
    /// </summary>
    protected IPdfPage CreatePage(int pageNumber, CancellationToken token)
    {
        Guard.IsTrue(pageNumber > 0);
        var pageCount = GetPageCount(token);
        Guard.IsTrue(pageNumber <= pageCount);
        return MediaContext.MediaProvider.GetPdfPage(this, pageNumber);
    }

    /// <summary>
    /// If the file is absent no reader is opened, so _reader stays null until a later first
    /// reference finds the file.
    /// </summary>
    protected void OnFirstReferenceAdded(CancellationToken token)
    {
        if(!Exists)
        {
            return;
        }
        EnsureReader(token);
    }

    /// <summary>
    /// Under SyncLock, captures the shared file and reader, closes every handed-out copy, clears
    /// the fields, then closes the shared reader and the file. The page cache and page count are
    /// left as they are.
    /// </summary>
    protected void OnLastReferenceRemoved()
    {
        using(TimedLocker locker = SyncLock.Lock())
        {
            RandomAccessFile? file = _file;
            PdfReader? reader = _reader;
            foreach(PdfReader heldReader in _heldReaders!.ToList())
            {
                heldReader.Close();
            }
            _heldReaders = new();
            _file = null;
            _reader = null;
            reader?.Close();
            file?.Close();
        }
    }
    
    /// <summary>
    /// Combines the requested clockwise degrees with the page's /Rotate value. When /Rotate is a
    /// multiple of 180 the matrix just rotates about the page centre; otherwise it rotates about
    /// the origin and translates by offsets taken from the rotated bounding box.
    /// </summary>
    [RequiresUnreferencedCode("Calls System.Drawing.Drawing2D.Matrix.TransformPoints(PointF[])")]
    private Matrix? GetRotationMatrix(float degreesClockwise, 
        PdfDictionary page, Size size)
    {
        PdfNumber? rotation = page.GetAsNumber(PdfName.Rotate);
        float halfWidth = size.Width / 2;
        float halfHeight = size.Height / 2;
        var matrix = new Matrix();

        // A page without /Rotate counts as 0.
        var angle = (rotation == null ? 0 : rotation.IntValue);
        degreesClockwise = degreesClockwise + angle;
        // Example: /Rotate 0 with a request of 90 gives RotateAt(-90) about (width/2, height/2).
        if(angle % 180 ==0)
        {
            // PDF spec doesn't require any repositioning either way
            matrix.RotateAt(-degreesClockwise, 
                new PointF(halfWidth, halfHeight));
            return matrix;
        }

        // PDF spec requires some repositioning - if not, this function fails
        RectangleF rect = new RectangleF(
            -size.Width / 2f, 
            -size.Height / 2f,
            size.Width,
            size.Height
        );

        var rotationMatrix = new Matrix();
        rotationMatrix.Rotate(-degreesClockwise);

        // Corners of the page rectangle centred on the origin, rotated below to measure the
        // rotated bounding box.
        PointF[] rotatedCorners = new PointF[]
        {
            new PointF(rect.Left, rect.Top),
            new PointF(rect.Right, rect.Top),
            new PointF(rect.Right, rect.Bottom),
            new PointF(rect.Left, rect.Bottom)
        };
        rotationMatrix.TransformPoints(rotatedCorners);

        // Determine the bounding box dimensions
        float rotatedWidth = rotatedCorners.Max(p => p.X)
            - rotatedCorners.Min(p => p.X);

        // Apply translation to center content
        float offsetX =
            (rotatedCorners.Max(p => p.Y) - rotatedCorners.Min(p => p.Y)
            - size.Width) / 2f;
        float offsetY = (rotatedWidth - size.Height) / 2f;

        matrix.Rotate(-degreesClockwise);
        // The offsets change sign when the total angle is below 90 or above 270, as for a total of
        // 45.
        if(degreesClockwise < 90 || degreesClockwise > 270)
        {
            offsetX *= -1;
            offsetY *= -1;
        }

        // move page close to the origin
        if(angle ==90)
        {
            // For /Rotate 90 the shift along x also includes the page width; any other angle
            // shifts along y by the page height instead. With the 200 by 100 page and a total of
            // 90, this translates by (-200, 0).
            matrix.Translate(-offsetX - size.Width, -offsetY);
        }
        else
        {
            matrix.Translate(-offsetX, -offsetY - size.Height);
        }
        return matrix;
    }

    /// <summary>
    /// Opens the file at the path from FileManager.PreparePath and a PdfReader over it with no
    /// password; both fields are set only after both objects are created. Any failure is translated
    /// by PdfExceptionHelper.
    /// </summary>
    void EnsureReader(CancellationToken token)
    {
        try
        {
            using(TimedLocker locker = SyncLock.Lock())
            {
                var file =
                    new RandomAccessFile(FileManager.PreparePath(Path));
                var reader = new PdfReader(file, null);
                _file = file;
                _reader = reader;
            }
        }
        catch(Exception ex)
        {
            PdfExceptionHelper.HandleException(ex);
        }
    }
}
